/*
 * Base class for panels that show animation detail rows, with a pool of spare rows. GetDisplayRow
 * reuses a hidden row from _availableRows or instantiates the prefab. Subclasses add the rows they
 * show to _displayedAnimationRows, and ClearAnimationRowList hides those rows and returns them to
 * the pool. Initialise must run before the other members, because it creates both lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public abstract class OrthogonalAnimationDisplayManager : MonoBehaviour
    {
        protected List<OrthogonalAnimationObjectDetailsRow> _availableRows;
        protected List<OrthogonalAnimationObjectDetailsRow> _displayedAnimationRows;

        public virtual void Initialise()
        {
            _availableRows = new List<OrthogonalAnimationObjectDetailsRow>();
            _displayedAnimationRows = new List<OrthogonalAnimationObjectDetailsRow>();
        }


        protected virtual void OnDestroy()
        {
            foreach (OrthogonalAnimationObjectDetailsRow r in _availableRows)
            {
                Destroy(r);
            }
            _availableRows.Clear();
        }

        /// <summary>
        /// Takes the first pooled row, reactivates it and removes it from the pool. Only when the
        /// pool is empty does it instantiate the prefab. The caller sets the parent and must track
        /// the row.
        /// </summary>
        protected OrthogonalAnimationObjectDetailsRow GetDisplayRow(OrthogonalAnimationObjectDetailsRow rowPrefab)
        {
            OrthogonalAnimationObjectDetailsRow row;

            if (_availableRows.Count > 0)
            {
                row = _availableRows[0];
                row.gameObject.SetActive(true);
                _availableRows.Remove(row);
            }
            else
            {
                row = Instantiate(rowPrefab);
            }
            return row;
        }

        /// <summary>
        /// Hides every displayed row and moves it to the pool. With two rows shown, the pool grows
        /// by two and the displayed list ends empty.
        /// </summary>
        protected void ClearAnimationRowList()
        {
            foreach (OrthogonalAnimationObjectDetailsRow animationRow in _displayedAnimationRows)
            {
                animationRow.gameObject.SetActive(false);
                _availableRows.Add(animationRow);
            }

            _displayedAnimationRows.Clear();
        }
    }
}

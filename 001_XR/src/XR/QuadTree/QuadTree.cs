/*
 * Acts as one trigger cell of a grid that switches renderers on and off according to where the
 * user is. CAD-layer objects that enter the cell's box collider, and that carry a QuadTreeItem
 * with the same root parent, are added to the contents list, and each such item records the cell
 * as one of its parents. Colliders on the user layer and the user-surrounds layer set the inner
 * and outer flags through DetermineRenderMode. Inner presence shows full meshes, outer-only
 * presence shows the registered box containers, and neither hides both. The collider starts
 * disabled after InitializeQuadTreeNew and is enabled on the first Update.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Serialization;

namespace XR.QuadTree
{
    public class QuadTree : MonoBehaviour
    {
        /// <summary>
        /// Layer fields default to -1, which no GameObject layer can have (layers run 0 to 31), so
        /// an unset field never matches in the trigger handlers.
        /// </summary>
        [FormerlySerializedAs("CADModelLayer"), SerializeField] private int _cadModelLayer = -1;
        [FormerlySerializedAs("UserLayer"), SerializeField] private int _userLayer = -1;
        [FormerlySerializedAs("UserSurroundsLayer"), SerializeField] private int _userSurroundsLayer = -1;
        [FormerlySerializedAs("Collider"), SerializeField] private BoxCollider _collider = null;
        /// <summary>
        /// Items currently inside this cell; each item keeps a matching list of cells, kept in step
        /// through AddParent and ForgetParent.
        /// </summary>
        [FormerlySerializedAs("QuadTreeContents"), SerializeField] private List<QuadTreeItem> _quadTreeContents = new List<QuadTreeItem>();
        /// <summary>
        /// Filled by QuadTreeBoxContainer as its items enter and leave; entries can become
        /// destroyed objects and are pruned only when box rendering is switched on or off.
        /// </summary>
        [FormerlySerializedAs("QuadTreeBoxContainers"), SerializeField] private List<QuadTreeBoxContainer> _quadTreeBoxContainers = new List<QuadTreeBoxContainer>();
        /// <summary>
        /// Ensures the collider is switched on once, on the first Update after creation.
        /// </summary>
        private bool _begun;
        private bool _meshRenderActive;
        private bool _boxIndicatorsActive;
        private bool _userSurroundsInner;
        private bool _userSurroundsOuter;
        private Transform _rootParent;

        public bool MeshRenderingActive
        {
            get { return _meshRenderActive; }
        }
        public bool BoxRenderingActive
        {
            get { return _boxIndicatorsActive; }
        }

        /// <summary>
        /// Places the cell's centre half a cell in from the given corner, e.g. xPos -3 and
        /// xDistance 2 put the centre at x -2 in the holder's local space.
        /// </summary>
        public void InitializeQuadTreeNew(float xPos, float yPos, float zPos, float xDistance, float yDistance, float zDistance, Transform rootParent)
        {
            transform.localPosition = new Vector3(xPos + xDistance / 2, yPos, zPos + zDistance / 2);

            _collider.enabled = false;

            // Dividing by lossyScale makes the world size equal the requested distances, e.g.
            // xDistance 2 under a lossyScale.x of 0.5 gives a local size of 4.
            _collider.size = new Vector3(xDistance / transform.lossyScale.x, yDistance / transform.lossyScale.y, zDistance / transform.lossyScale.z);

            _rootParent = rootParent;
        }

        /// <summary>
        /// When box mode is already on, a newly registered box is checked at once rather than
        /// waiting for the next mode change.
        /// </summary>
        public void AddQuadTreeBox(QuadTreeBoxContainer QTContainer)
        {
            _quadTreeBoxContainers.Add(QTContainer);
            if (_boxIndicatorsActive)
            {
                QTContainer.EnableCheck();
            }
        }
        public void RemoveQuadTreeBox(QuadTreeBoxContainer QTContainer)
        {
            _quadTreeBoxContainers.Remove(QTContainer);
            if (_boxIndicatorsActive)
            {
                QTContainer.DisableCheck();
            }
        }

        public void ForgetChild(QuadTreeItem qTI)
        {
            if (_quadTreeContents.Contains(qTI))
            {
                _quadTreeContents.Remove(qTI);
            }
        }

        public void ForceReset()
        {
            _quadTreeContents.Clear();
            _quadTreeBoxContainers.Clear();
        }

        /// <summary>
        /// Disabling only clears the flags and does not call the End methods, so renderers keep
        /// their state until a trigger or ReestablishRenderingMode changes it; forceReset empties
        /// both lists without telling items or boxes.
        /// </summary>
        public void SetColliderState(bool enabled, bool forceReset = false)
        {
            _collider.enabled = enabled;

            if (!enabled)
            {
                _meshRenderActive = false;
                _boxIndicatorsActive = false;
                _userSurroundsInner = false;
                _userSurroundsOuter = false;
            }

            if (forceReset)
            {
                ForceReset();
            }
        }

        /// <summary>
        /// Reapplies rendering from the stored flags alone, with inner presence taking priority
        /// over outer.
        /// </summary>
        public void ReestablishRenderingMode()
        {
            // inner enabled
            if (_userSurroundsInner)
            {
                BeginRenderQuadTree();

                if (_userSurroundsOuter)
                {
                    EndRenderBoxRenderers();
                }
            }
            // outer enabled, inner disabled
            else if (_userSurroundsOuter)
            {
                BeginRenderBoxRenderers();
            }
            // outer disabled, inner disabled
            else
            {
                EndRenderQuadTree();
            }
        }

        /// <summary>
        /// Each trigger call changes at most one flag, so an inner change is handled first. For
        /// example, with outer already true, inner becoming true starts meshes and hides boxes, and
        /// inner turning false again hides meshes and brings the boxes back.
        /// </summary>
        private void DetermineRenderMode(bool userSurroundsInner, bool userSurroundsOuter)
        {
            if (userSurroundsInner != _userSurroundsInner)
            {
                if (userSurroundsInner)
                {
                    BeginRenderQuadTree();

                    if (_userSurroundsOuter)
                    {
                        EndRenderBoxRenderers();
                    }
                }
                else
                {
                    EndRenderQuadTree();

                    if (_userSurroundsOuter)
                    {
                        BeginRenderBoxRenderers();
                    }
                }
            }
            else if (userSurroundsOuter != _userSurroundsOuter)
            {
                if (userSurroundsOuter)
                {
                    // Outer presence arriving while inner is set changes nothing, because mesh
                    // mode takes priority over boxes.
                    if (!_userSurroundsInner)
                    {
                        BeginRenderBoxRenderers();
                    }
                }
                else
                {
                    EndRenderBoxRenderers();
                }
            }

            // Stored only after the transitions, because the branches above compare against the
            // previous state.
            _userSurroundsInner = userSurroundsInner;
            _userSurroundsOuter = userSurroundsOuter;
        }

        private void BeginRenderQuadTree()
        {
            // Set before the loop so that box containers checked later in the same transition see
            // this cell as mesh-active and hide their box.
            _meshRenderActive = true;

            foreach (QuadTreeItem quadTreeItem in _quadTreeContents)
            {
                quadTreeItem.EnableCheck();
            }
        }
        private void EndRenderQuadTree()
        {
            // Cleared before the loop because item DisableCheck reads MeshRenderingActive of its
            // cells; if it were still true, this cell would keep every item visible.
            _meshRenderActive = false;

            foreach (QuadTreeItem quadTreeItem in _quadTreeContents)
            {
                quadTreeItem.DisableCheck();
            }
        }

        private void BeginRenderBoxRenderers()
        {
            _boxIndicatorsActive = true;

            bool nullItemPresent = false;
            foreach (QuadTreeBoxContainer QTBoxContainer in _quadTreeBoxContainers)
            {
                if (QTBoxContainer != null)
                {
                    QTBoxContainer.EnableCheck();
                }
                else
                {
                    nullItemPresent = true;
                }
            }
            // removal for boxes that have been deleted now occurs here for the new subscription system
            if (nullItemPresent)
            {
                // Destroyed Unity objects compare equal to null; removing backwards keeps RemoveAt
                // from skipping the entry after a removed one.
                for (int i = _quadTreeBoxContainers.Count - 1; i >= 0; i--)
                {
                    if (_quadTreeBoxContainers[i] == null)
                    {
                        _quadTreeBoxContainers.RemoveAt(i);
                    }
                }
            }
        }
        private void EndRenderBoxRenderers()
        {
            // Cleared first so each container's DisableCheck no longer counts this cell as
            // box-active and hides the box unless another parent still is.
            _boxIndicatorsActive = false;

            bool nullItemPresent = false;
            foreach (QuadTreeBoxContainer QTBoxContainer in _quadTreeBoxContainers)
            {
                if (QTBoxContainer != null)
                {
                    QTBoxContainer.DisableCheck();
                }
                else
                {
                    nullItemPresent = true;
                }
            }
            // removal for boxes that have been deleted now occurs here for the new subscription system
            if (nullItemPresent)
            {
                for (int i = _quadTreeBoxContainers.Count - 1; i >= 0; i--)
                {
                    if (_quadTreeBoxContainers[i] == null)
                    {
                        _quadTreeBoxContainers.RemoveAt(i);
                    }
                }
            }
        }

        private void Update()
        {
            // Enabling here, rather than in InitializeQuadTreeNew, lets triggers start only once
            // the cell has been sized and placed.
            if (!_begun)
            {
                _collider.enabled = true;
                _begun = true;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.layer == _cadModelLayer)
            {
                QuadTreeItem QTI = other.GetComponent<QuadTreeItem>();

                // Items belonging to a different root parent, such as another model's grid, are
                // ignored by this cell.
                if (QTI == null || QTI.RootParent != _rootParent)
                {
                    return;
                }

                QTI.AddParent(this);
                _quadTreeContents.Add(QTI);

                // Both branches end with DisableBoxBoundsCheck so the item's box container
                // re-evaluates with this cell now among its parents.
                if (_meshRenderActive)
                {
                    QTI.EnableCheck();

                    QTI.DisableBoxBoundsCheck();
                }
                else
                {
                    QTI.DisableCheck();

                    QTI.DisableBoxBoundsCheck();
                }
            }
            else if (other.gameObject.layer == _userLayer)
            {
                // The current outer flag is passed through so only the inner state changes.
                DetermineRenderMode(true, _userSurroundsOuter);
            }
            else if (other.gameObject.layer == _userSurroundsLayer)
            {
                DetermineRenderMode(_userSurroundsInner, true);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.gameObject.layer == _cadModelLayer)
            {
                QuadTreeItem QTI = other.GetComponent<QuadTreeItem>();
                if (QTI)
                {
                    if (QTI.RootParent != _rootParent)
                    {
                        return;
                    }

                    // ForgetParent runs first: if this was the item's last cell, the renderer is
                    // restored and DisableCheck returns early; otherwise DisableCheck judges by
                    // the remaining cells.
                    QTI.ForgetParent(this);
                    _quadTreeContents.Remove(QTI);
                    QTI.DisableCheck();

                    QTI.DisableBoxBoundsCheck();
                }
            }
            else if (other.gameObject.layer == _userLayer)
            {
                DetermineRenderMode(false, _userSurroundsOuter);
            }
            else if (other.gameObject.layer == _userSurroundsLayer)
            {
                DetermineRenderMode(_userSurroundsInner, false);
            }
        }

        private void OnDisable()
        {
            // Box mode is cleared first so RemoveQuadTreeBox calls, raised through the items' lost
            // events in the loop below, skip their extra DisableCheck.
            EndRenderBoxRenderers();
            foreach (QuadTreeItem QTI in _quadTreeContents)
            {
                if (QTI != null)
                {
                    QTI.ForgetParent(this);
                    QTI.DisableCheck();
                }
            }
            _quadTreeContents.Clear();

            _meshRenderActive = false;
            _boxIndicatorsActive = false;

            _userSurroundsInner = false;
            _userSurroundsOuter = false;
        }
    }
}

/*
 * Shows a thumbnail and name for one animated component, and its row type decides its behaviour.
 * An EditRow shows a delete button and starts editing when pressed. An AnimationControlRow makes
 * its component the manager's playback target, and a ViewOnlyRow's button cannot be pressed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.OrthogonalAnimation {
    public class OrthogonalAnimationObjectDetailsRow : MonoBehaviour
    {
        #region Inspector Fields

        [SerializeField] Image _componentThumbnail;
        [SerializeField] TextMeshProUGUI _componentNameText;
        [SerializeField] Button _rowButton;
        [SerializeField] GameObject _deleteButton;

        #endregion

        #region Private Fields
        OrthogonalAnimationComponent _linkedComponent;
        OrthogonalAnimationManager _manager;
        OrthogonalAnimationDisplayRowType _type;
        #endregion

        #region Public Properties
        public Image ComponentThumbnail => _componentThumbnail;
        public TextMeshProUGUI ComponentNameText => _componentNameText;
        #endregion

        /// <summary>
        /// Must run before either button handler, since both use the manager and component stored
        /// here. The manager singleton has to be initialised already.
        /// </summary>
        public void Intialise(OrthogonalAnimationComponent component, OrthogonalAnimationDisplayRowType type)
        {
            _componentThumbnail.sprite = component.LinkedComponentThumbnail;
            _componentNameText.text = component.LinkedComponentName;

            _linkedComponent = component;
            _manager = OrthogonalAnimationManager.Instance;
            _type = type;

            _deleteButton.SetActive(_type == OrthogonalAnimationDisplayRowType.EditRow);
            _rowButton.interactable = _type != OrthogonalAnimationDisplayRowType.ViewOnlyRow;
        }

        public void RowPressed()
        {
            switch (_type)
            {
                case OrthogonalAnimationDisplayRowType.EditRow:
                    // Goes through the same selection path as picking the part in the scene, then
                    // moves to SetStartPosition to begin setup.
                    _manager.ComponentPartSelected(_linkedComponent.LinkedComponent);
                    _manager.SetCurrentState(OrthogAnimState.SetStartPosition);
                    break;
                case OrthogonalAnimationDisplayRowType.AnimationControlRow:
                    _manager.ComponentToAnimateSelected(_linkedComponent);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The manager clears its selection if this component was the target and raises
        /// ComponentDeleted. The row itself stays where it is.
        /// </summary>
        public void DeleteComponentButtonPressed()
        {
            _manager.DestroyComponent(_linkedComponent);
        }

        public enum OrthogonalAnimationDisplayRowType
        {
            ViewOnlyRow,
            EditRow,
            AnimationControlRow,
        }
    }
}

/*
 * Plays audio feedback on a UI control: a gaze-over sound on pointer enter, and a tap or fail
 * sound on click or gaze selection. The Selectable found in Awake decides between tap and fail;
 * with no Selectable the control counts as interactable. Click and selection share the same rules,
 * both gated by _hasClickAudio, while hover is not.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace XR.General
{
    // This script handles applying feedback from inputting from different sources. Located on each button prefab
    [RequireComponent(typeof(Selectable))]
    public class BaseInputFeedbackBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, ISelectionHandler
    {
        [FormerlySerializedAs("hasClickAudio")]
        [SerializeField] protected bool _hasClickAudio = true;

        protected Selectable _control;

        #region Pointer Events

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            // Hover plays nothing on a non-interactable control; there is no fail sound for hover.
            if(_control == null || _control.interactable)
            {
                AudioFeedbackManager.Instance.GazeOver(transform.position);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if(!_hasClickAudio)
            {
                return;
            }

            // A click on a disabled control still gives feedback, but as the fail sound instead of
            // the tap.
            if(_control == null || _control.interactable)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
            else
            {
                AudioFeedbackManager.Instance.Fail(transform.position);
            }
        }

        #endregion

        #region ISelectionHandler

        // ISelectionHandler
        public virtual void OnSelect(IGazeRay rayHandler = null)
        {
            if (!_hasClickAudio)
            {
                return;
            }

            if (_control == null || _control.interactable)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
            else
            {
                AudioFeedbackManager.Instance.Fail(transform.position);
            }
        }

        #endregion

        #region Unity Events

        private void Awake()
        {
            // Leaves _control null when no Selectable is present, which the handlers treat as
            // always interactable.
            TryGetComponent(out _control);
        }
        #endregion
    }
}

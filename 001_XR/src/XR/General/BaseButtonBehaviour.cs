using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace XR.General
{
    // This is a button behaviour that also handles audio feedback
    [RequireComponent(typeof(Selectable), typeof(CanvasGroup))]
    public class BaseButtonBehaviour : UI.BaseTSButton, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [FormerlySerializedAs("disabledAlpha")]
        [SerializeField] private float _disabledAlpha = 0.3f;

        private Selectable _button;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Frame on which the button last went from interactable to not; lets CanClick accept that
        /// same frame's click.
        /// </summary>
        private int _lastActiveFrame = 0;

        public override bool interactable
        {
            get => Button.interactable;
            set
            {
                // Recorded only on the change from interactable to not, not on repeated false
                // assignments.
                if ( !value && Button.interactable )
                {
                    // Saving the last time this was active, so that we can play an "inactive feedback" 
                    _lastActiveFrame = Time.frameCount;
                }

                if (!value)
                {
                    // Deselects before disabling so the button does not stay in its selected
                    // visual state while disabled.
                    Button.OnDeselect(null);
                }

                Button.interactable = value;
                // Fades the whole group instead of relying on the Selectable's own disabled
                // colours.
                CanvasGroup.alpha = value ? 1f : _disabledAlpha;
            }
        }

        public Toggle ToggleButton => Button as Toggle;
        public Selectable Selectable => Button;

        #region Public Methods

        /// <summary>
        /// Select the button; Play OnClick() if button
        /// </summary>
        public void Select()
        {
            Button.Select();

            // Only a Button gets onClick invoked; other Selectables are just selected.
            if (Button is Button btn)
                btn.onClick.Invoke();
        }

        /// <summary>
        /// Deselect the button
        /// </summary>
        public void Deselect()
        {
            Button.OnPointerExit(null);
        }

        #endregion

        public override void SetToggleState(bool isOn, bool isIgnorable = false)
        {
            // don't search for toggle, as this will class call when done from inspector scripting, since button is not added to the scene yet
            ToggleButton.isOn = isOn;
        }

        public override void SetIsOnWithoutNotify(bool isOn)
        {
            ToggleButton.SetIsOnWithoutNotify(isOn);
        }

        #region Pointer Events

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            if (CanEnter)
            {
                AudioFeedbackManager.Instance.GazeOver(transform.position);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // required to toggle the visuals of the button; so that we do not rely on the Unity native button component.
            EventSystem.current.SetSelectedGameObject(null);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
        }

        #endregion

        protected bool CanEnter => Button.interactable;
        /// <summary>
        /// A click that itself disabled the button still plays the tap, because the setter ran on
        /// this same frame.
        /// </summary>
        protected bool CanClick => Button.interactable || _lastActiveFrame == Time.frameCount;

        private Selectable Button
        {
            get
            {
                // Resolved lazily so the property works even when used before Awake or OnEnable.
                if (_button == null && gameObject != null)
                {
                    _button = GetComponent<Selectable>();
                }

                return _button;
            }
        }

        private CanvasGroup CanvasGroup
        {
            get
            {
                if (_canvasGroup == null)
                {
                    _canvasGroup = GetComponent<CanvasGroup>();
                }

                return _canvasGroup;
            }
        }

        private void OnEnable()
        {
            // This is an ugly fix for the nuber 1 Question to ask a Unity Dev; When is OnEnable() called on objects?
            if (CanvasGroup != null)
            {
                // Reapplies the alpha on enable so it matches the interactable state even if the
                // state changed while inactive.
                CanvasGroup.alpha = Button.interactable ? 1f : _disabledAlpha;
            }
        }



    }
}

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using XR.General;
using XR.Utility;

namespace XR.Keyboard
{
    // A button to be found and used by the keyboard that can be represented by a string.
    // It returns that string to the SymbolController to process whatever commands are needed for each symbol.
    // The symbols consist of characters to be entered, shift keys, backspaces and the enter key.
    // This is the button that lives on the keyboard prefab and is not the stateful one used in the symbol control area.
    [RequireComponent(typeof(Button))]
    public class SymbolViewModel : BaseSymbolViewModel, IPointerEnterHandler, IPointerClickHandler
    {
        /// <summary>
        /// Set in Awake; RequireComponent guarantees a Button on this object, so it is never null
        /// after Awake.
        /// </summary>
        private Button _button;

        #region Pointer Events

        public void OnPointerEnter(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.GazeOver(transform.position);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.Tap(transform.position);
        }

        #endregion

        protected override void Awake()
        {
            // Runs before the Button lookup, so base setup cannot rely on _button.
            base.Awake();
            _button = GetComponent<Button>();
        }

        private void OnEnable()
        {
            // Paired with OnDisable, so each enable leaves a single OnButtonPress listener.
            _button.onClick.AddListener(OnButtonPress);
        }

        private void OnDisable()
        {
            // Clears every onClick listener on this Button, including any added by other
            // components, not just OnButtonPress.
            _button.onClick.RemoveAllListeners();
        }
    }
}

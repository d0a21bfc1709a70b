using System;
using UnityEngine;
using UnityEngine.UI;

namespace LanviTra{
    /// <summary>
    /// Simple implementation of a button for resusing for simple functionality.
    /// </summary>    
    public class WebButtonViewModel : MonoBehaviour
    {
        Text _text;
        Toggle _button;

        /// <summary>
        /// Web call to pass to the callback on button press.
        /// </summary>
        string _webCall;

        /// <summary>
        /// Callback for what to do with result from the _webCall
        /// </summary>
        Action<string> _callback;

        /// <summary>
        /// Each call resets the toggle to off and usable, so the button can fire once again.
        /// </summary>
        public void SetData(string label, string webCall, Action<string> callback)
        {
            _text.text = label;
            _webCall = webCall;
            _callback = callback;
            // Setting isOn to false without notifying keeps the toggle's listener from running the callback.
            _button.SetIsOnWithoutNotify(false);
            _button.interactable = true;
        }

        /// <summary>
        /// Runs on every toggle change, whether on or off, and disables the button afterwards so it
        /// cannot fire twice.
        /// </summary>
        private void OnClickHandler(bool isSelected)
        {
            if (_callback != null && _webCall!= null)
            {
                _callback(_webCall);
            }
            if (_button != null)
            {
                _button.interactable = false;
            }
        }

        private void Awake()
        {
            _text = GetComponentInChildren<Text>();
            _button = GetComponentInChildren<Toggle>();
            // The listener is added once here; SetData only swaps the call and callback it uses.
            _button.onValueChanged.AddListener(OnClickHandler);
        } 

        private void OnDestroy()
        {
            _button.onValueChanged.RemoveAllListeners();
        }
    }
}

using System;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using XR.Utility;

namespace XR.General
{
    // This manages a floating panel that allows a user to view the error should the client fail to connect to the server
    public class BaseErrorPanelViewModel : MonoBehaviour, IErrorDisplay
    {
        [FormerlySerializedAs("titleText")]
        [SerializeField] private TMP_Text _titleText;
        [FormerlySerializedAs("errorText")]
        [SerializeField] private TMP_Text _errorText;

        /// <summary>
        /// Only invoked by Close; the panel itself is not hidden here.
        /// </summary>
        protected Action _onClose;

        #region Public Methods

        /// <summary>
        /// Set an outside action for when the window closes
        /// </summary>
        public void SetCloseAction(Action onClose)
        {
            _onClose = onClose;
        }

        /// <summary>
        /// Set the text and activate the error window
        /// </summary>
        public virtual void ShowError(string title, string message, bool forceActiveRecursively = true)
        {
            // Texts are set before activation so the panel never shows stale content.
            _titleText.text = title;
            _errorText.text = message;

            if (forceActiveRecursively)
            {
                // An object can be active itself yet hidden by an inactive parent; SetActive(true)
                // alone only changes this object.
                if (!gameObject.activeInHierarchy)
                {
                    gameObject.EnsureActive();
                }
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Close the error window and run the close action
        /// </summary>
        public void OnClose()
        {
            Close();
        }

        public virtual void Close()
        {
            // Hiding the panel is left to _onClose or an override; with no action set, closing
            // does nothing.
            _onClose?.Invoke();
        }

        #endregion
    }
}

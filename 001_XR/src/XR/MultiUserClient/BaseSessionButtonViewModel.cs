using System;
using TMPro;
using UnityEngine;
using XR.External;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Represents a button that is used to visualise session data
    /// </summary>
    public class BaseSessionButtonViewModel : MonoBehaviour
    {
        #region Serialised Fields

        [SerializeField]
        protected TMP_Text sessionNameText;

        [SerializeField]
        protected TMP_Text createdByText;
        
        /// <summary>
        /// Show applies this value to the button, and Hide always turns interaction off regardless
        /// of it.
        /// </summary>
        protected bool _canInteract = true;
        
        #endregion

        #region Private Fields

        private ButtonBehaviour _button;
        private SessionData _sessionData;

        #endregion

        #region Properties

        /// <summary>
        /// The button is fetched lazily so that Show or Hide can be called before Awake or Start.
        /// </summary>
        protected ButtonBehaviour Button
        {
            get
            {
                if (_button == null)
                {
                    _button = GetComponent<ButtonBehaviour>();
                }
                
                return _button;
            }
        }

        #endregion
        
        #region Events

        public Action<SessionData> OnSelected;
        
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Shows the data inside of the session - Information will vary depdening on the sessions info
        /// </summary>
        /// <param name="session">The data of the session being shown</param>
        public virtual void Show(SessionData session)
        {
            _sessionData = session;
            sessionNameText.text = session.name;
            
            // The creator label is optional in some button layouts.
            if (createdByText != null)
            {
                createdByText.text = session.creator;
            }

            // Ensure interactable settings match our current state
            Button.interactable = _canInteract;
        }

        /// <summary>
        /// Hides the current data by removing the text from the UI and disabling interactability
        /// </summary>
        public virtual void Hide()
        {
            sessionNameText.text = "";
            
            if (createdByText != null)
            {
                createdByText.text = "";
            }

            // Remove the data and disable interactability
            Button.interactable = false;
           
        }

        /// <summary>
        /// This throws if no listener has subscribed to OnSelected. If Hide was called after Show,
        /// it passes the last session shown.
        /// </summary>
        public void Selected()
        {
            OnSelected.Invoke(_sessionData);
        }
        #endregion
    }
}

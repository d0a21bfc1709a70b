using UnityEngine;

using UnityEngine.XR.Interaction.Toolkit.UI;

namespace Solrelia.OpenXR
{
    /// <summary>
    /// Keeps at most one of the XR and CurvedUI input modules enabled at a time.
    /// </summary>
    public class EventSystemSwitcher : MonoBehaviour
    {
        public enum UIInputModuleType
        {
            /// <summary>
            /// Only the starting value. SetUIInputModuleType(Unknown) disables both modules.
            /// </summary>
            Unknown,
            XR,
            CurvedUI,
        }

        /// <summary>
        /// Reference to the class.
        /// </summary>
        public static EventSystemSwitcher Instance { get; private set; }

        public UIInputModuleType CurrentUIInputModuleType { get { return _currentUIInputModuleType; } }

        // Assigned in the inspector
        [SerializeField]
        private XRUIInputModule _xrUIInputModule;

        [SerializeField]
        private CurvedUIInputModule _curvedUIInputModule;

        // Local variable to use when we call on an autmatic update / "refresh" of the input module type
        private UIInputModuleType _currentUIInputModuleType = UIInputModuleType.Unknown;

        /// <summary>
        /// Sets the active UI Input Module type against the supplied enum value.
        /// </summary>
        /// <param name="moduleType"></param>
        public void SetUIInputModuleType(UIInputModuleType moduleType)
        {
            // Update XR UI Input state
            if(_xrUIInputModule != null)
                _xrUIInputModule.enabled = moduleType == UIInputModuleType.XR;

            // Update Curved UI Input state
            if(_curvedUIInputModule != null)
                _curvedUIInputModule.enabled = moduleType == UIInputModuleType.CurvedUI;

            // Cache the value
            _currentUIInputModuleType = moduleType;
        }

        /// <summary>
        /// Toggles the active UI Input Module.
        /// </summary>
        private void ChangeInputModuleType()
        {
            // Any state other than XR, including Unknown, toggles to XR. Only XR toggles to
            // CurvedUI.
            SetUIInputModuleType(_currentUIInputModuleType == UIInputModuleType.XR ? UIInputModuleType.CurvedUI : UIInputModuleType.XR);
        }

        /// <summary>
        /// Instance is assigned in Start rather than Awake, so other scripts must not read it from
        /// their Awake.
        /// </summary>
        private void Start()
        {
            // Assign instance
            Instance = this;


            // Defaults to CurvedUI unless a type was already set before Start.
            if(_currentUIInputModuleType == UIInputModuleType.Unknown)
                SetUIInputModuleType(UIInputModuleType.CurvedUI);
        }
    }
}

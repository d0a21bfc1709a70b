/*
 * Base MonoBehaviour for guide panels. Whether a panel is showing is the active state of its
 * GameObject, mirrored in _isShowing. Availability and closing are empty virtual hooks that
 * subclasses override.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class GuidesBasePanelVR : MonoBehaviour
    {
        #region Panel Title Bar Class
        public class PanelTitleBar
        {
            public void SetAutoPositionButtonActive(bool active)
            {
                
            }
        }
        #endregion

        protected bool _isAvailable = true;
        /// <summary>
        /// Starts true and stays in step with activeSelf only while shows and hides go through
        /// SetPanelIsShowing.
        /// </summary>
        protected bool _isShowing = true;
        protected bool _canBeClosed;

        protected bool _hasPanelInitialised;
        protected PanelTitleBar _panelTitleBar;

        public virtual void ShowPanel()
        {
            SetPanelIsShowing(true);
        }

        public virtual void SetPanelIsShowing(bool enabled)
        {
            // A hidden panel's GameObject is inactive, so its Update and coroutines stop as well.
            gameObject.SetActive(enabled);

            _isShowing = enabled;
        }

        protected void InitialisePanel()
        {
            if (!_hasPanelInitialised)
            {
                _hasPanelInitialised = true;
            }
        }

        protected virtual void Awake()
        {
        }

        public virtual void ClosePanel()
        {
        }

        public virtual void SetPanelIsAvailable(bool available)
        {
        }
    }
}

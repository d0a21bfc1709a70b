/*
 * Adds close and availability rules to the VR base panel. Closing hides the panel and marks it
 * unavailable, and Initialise starts the panel hidden.
 */
namespace Tallafen.Guides.UI
{
    public class GuidesBasePanel : GuidesBasePanelVR
    {
        public virtual void Initialise()
        {
            _canBeClosed = true;
            InitialisePanel();
            SetPanelIsShowing(false);
        }

        public override void ClosePanel()
        {
            SetPanelIsShowing(false);
            SetPanelIsAvailable(false);
        }

        /// <summary>
        /// Becoming unavailable also hides the panel. Becoming available does not show it; that
        /// still takes ShowPanel.
        /// </summary>
        public override void SetPanelIsAvailable(bool available)
        {
            _isAvailable = available;

            if (!_isAvailable)
            {
                SetPanelIsShowing(false);
            }
        }
        
        protected virtual void OnDestroy()
        {
        }
    }
}

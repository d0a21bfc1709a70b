using Solrelia.InteractionMenu;

namespace XR.MetaData
{
    public class MetaDataManager : BaseMetaDataManager
    {
        /// <summary>
        /// Resolved through the application manager on each access, so it may be null before that
        /// manager has a display.
        /// </summary>
        protected override MetaDataPanelViewModel MetaDataDisplay => ApplicationManager.Instance.MetaDataDisplay;
        
        /// <summary>
        /// Method defined here to be called as an event dispatch by the panel's close button.
        /// </summary>
        public void Close()
        {
            // Null check lets the close button be pressed before any display exists.
            if (MetaDataDisplay != null)
            {
                MetaDataDisplay.MinimisePanel();
            }
        }
    }
}

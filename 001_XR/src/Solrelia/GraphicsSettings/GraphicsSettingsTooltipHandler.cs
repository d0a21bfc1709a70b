using UnityEngine;
using Solrelia.InteractionMenu;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Handles showing and hiding the tooltip of a graphics settings control
    /// </summary>
    public class GraphicsSettingsTooltipHandler : MonoBehaviour
    {
        #region Editor Exposed Variables
        [SerializeField]
        private GraphicsSettingsTooltipBehaviour[] _tooltipBehaviours;
        #endregion

        #region Variables
        private CurvedUITooltipManager _tooltipManager;
        private GraphicsSettingsTooltip _tooltip;
        private bool _showingTooltip;
        
        #endregion

        #region Public Functions
        /// <summary>
        /// Used to define the name and description for the tooltip
        /// </summary>
        /// <param name="tooltipName">The name of the tooltip</param>
        /// <param name="tooltipDescription">The description of the tooltip</param>
        public void SetTooltipHandler(string tooltipName, string tooltipDescription)
        {
            // A new tooltip object is made on each call, and every behaviour is re-pointed at this
            // handler.
            _tooltip = new GraphicsSettingsTooltip(tooltipName, tooltipDescription);
            foreach (var tooltipBehaviour in _tooltipBehaviours)
            {
                tooltipBehaviour.OnTooltipRequestStateChanged = OnTooltipRequestStateChanged;
                tooltipBehaviour.SetEnabledState(true);
            }
        }

        /// <summary>
        /// Disables this tooltip control behaviour
        /// </summary>
        public void DisableTooltipHandler()
        {
            foreach (var tooltipBehaviour in _tooltipBehaviours)
            {
                tooltipBehaviour.SetEnabledState(false);
            }
        }
        
        /// <summary>
        /// Called whenever one of the 'GraphicsSettingsTooltipBehaviour' calls for a tooltip state to change
        /// </summary>
        /// <param name="state">The new state</param>
        /// <param name="rectTransform">The 'RectTransform' associated with the new state</param>
        private void OnTooltipRequestStateChanged(bool state, RectTransform rectTransform)
        {
            // Requests that do not change the state are dropped, so entering a second control
            // while the tooltip is shown does not move it.
            if (state == _showingTooltip)
            {
                return;
            }

            // The manager is looked up lazily, because its singleton may not exist yet when this
            // handler is created.
            if (_tooltipManager == null)
            {
                _tooltipManager = CurvedUITooltipManager.Instance;
            }

            // With no manager the request is dropped and _showingTooltip is left unchanged, so a
            // later request retries.
            if (_tooltipManager == null)
            {
                return;
            }

            _showingTooltip = state;
            
            _tooltip.SetTooltipRectTransform(rectTransform);
            if (_showingTooltip)
            {
                _tooltipManager.ShowTooltipTooltip(_tooltip);
            }
            else
            {
                _tooltipManager.HideTooltip();
            }
        }
        
        #endregion
        
        #region Internal Functions

        #endregion

        #region Monobehaviour Functions
        private void OnDisable()
        {
            if (_showingTooltip)
            {
                // The flag is cleared before the null check so the handler never thinks it is
                // still showing a tooltip once disabled.
                _showingTooltip = false;

                if (_tooltipManager == null)
                {
                    return;
                }
                
                _tooltipManager.HideTooltip();
            }
        }
        #endregion
    }
}

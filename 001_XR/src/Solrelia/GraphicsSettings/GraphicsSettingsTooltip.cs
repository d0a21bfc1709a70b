using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Defines the data relating to the graphics settings tooltip
    /// </summary>
    public class GraphicsSettingsTooltip
    {
        /// <summary>
        /// The name of the tooltip
        /// </summary>
        public string TooltipName { get; private set; }
        
        /// <summary>
        /// The description of the tooltip
        /// </summary>
        public string TooltipDescription { get; private set; }
        
        /// <summary>
        /// A reference to the relevant rect transform - could be found by searching up the heirarchy but 
        /// doesn't always match
        /// </summary>
        public RectTransform TooltipRectTransform { get; private set; }
        
        /// <summary>
        /// Constructor for a 'GraphicsSettingsTooltip'
        /// </summary>
        /// <param name="tooltipName">The name of the tooltip</param>
        /// <param name="tooltipDescription">The description of the tooltip</param>
        /// <param name="tooltipRectTransform">The nullable 'RectTransform' associated with the owning gameObject</param>
        public GraphicsSettingsTooltip(string tooltipName, string tooltipDescription, RectTransform tooltipRectTransform=null)
        {
            TooltipName = tooltipName;
            TooltipDescription = tooltipDescription;
            TooltipRectTransform = tooltipRectTransform;
        }

        /// <summary>
        /// Sets the tooltip rect transform for this tooltip
        /// </summary>
        /// <param name="rectTransform">The new 'RectTransform' to be applied to the tooltip</param>
        public void SetTooltipRectTransform(RectTransform rectTransform)
        {
            // The handler calls this on every show or hide request so the tooltip follows
            // whichever control sent the request.
            TooltipRectTransform = rectTransform;
        }
    }
}

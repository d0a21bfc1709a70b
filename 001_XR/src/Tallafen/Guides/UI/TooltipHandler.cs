namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Hides the pointer's tooltips when the guide changes what the user looks at.
    /// </summary>
    public static class TooltipHandler
    {
        public static void HideTooltip()
        {
            var tooltips = ApplicationManager.Instance != null ? ApplicationManager.Instance.PointerTooltip : null;
            if (tooltips == null)
            {
                return;
            }
            tooltips.HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
            tooltips.HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Far);
        }
    }
}

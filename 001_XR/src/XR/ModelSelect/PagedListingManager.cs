/*
 * Paged listing that reports errors through the application's error display.
 */
using Solrelia;
using XR.External;

namespace XR.ModelSelect
{
    public class PagedListingManager : BasePagedListingManager
    {
        protected override void ShowError(string title, string message)
        {
            ApplicationManager.Instance.ErrorDisplay.ShowError(title, message);
        }
    }
}

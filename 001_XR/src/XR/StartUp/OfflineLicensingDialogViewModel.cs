using XR.Utility;

namespace XR.StartUp
{
    /// <summary>
    /// Manages the UI and logic surrounding the Offline Licensing Dialog.
    /// </summary>
    public class OfflineLicensingDialogViewModel : BaseOfflineLicensingDialogViewModel
    {

    }
}

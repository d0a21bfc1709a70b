using System.Collections;
using XR.General;

/// <summary>
/// The single instance is built when the type is first used. BaseLicensingManager.Instance must
/// exist by then.
/// </summary>
public class TimeAndMotionLicenseManager
{
    private LicensingManager _licensingManager;
    private bool _timeAndMotionLicenseAvailable;
    private bool _hasCheckedOutTimeAndMotionLicense;

    public bool TimeAndMotionLicenseAvailable => _timeAndMotionLicenseAvailable;
    public bool HasCheckedOutTimeAndMotionLicense => _hasCheckedOutTimeAndMotionLicense;
    public static TimeAndMotionLicenseManager Instance => _instance;


    private static TimeAndMotionLicenseManager _instance = new TimeAndMotionLicenseManager();

    /// <summary>
    /// Availability is computed once here and not refreshed.
    /// </summary>
    private TimeAndMotionLicenseManager() 
    {
        _licensingManager = BaseLicensingManager.Instance;
        _timeAndMotionLicenseAvailable = GetTimeAndMotionLicenseAvailability();
    }

    /// <summary>
    /// Requests a time and motion license from the active licensing manager. Invokes callback with result of retrieving license
    /// </summary>
    /// <param name="TryGetLicenseCompleteCallback">Return: bool license retrieved</param>
    /// <param name="progressPanel"></param>
    /// <param name="errorPanel"></param>
    public void TryGetTimeAndMotionLicense(System.Action<bool> TryGetLicenseCompleteCallback, IProgressIndicator progressPanel, IErrorDisplay errorPanel)
    {
        // The coroutine runs on the licensing manager because this class is not a MonoBehaviour.
        // Once a licence is checked out, later calls succeed at once without a new request.
        if (!_hasCheckedOutTimeAndMotionLicense)
            _licensingManager.StartCoroutine(TryGetTimeAndMotionLicenseAsync(TryGetLicenseCompleteCallback, progressPanel, errorPanel));
        else
            TryGetLicenseCompleteCallback.Invoke(true);
    }

    /// <summary>
    /// Coroutine for retrieving a time and motion license. Accepts references to the progress and error panels.
    /// </summary>
    /// <param name="TryGetLicenseCompleteCallback">Return:bool license retrieved</param>
    /// <param name="progressPanel"></param>
    /// <param name="errorPanel"></param>
    /// <returns></returns>
    public IEnumerator TryGetTimeAndMotionLicenseAsync(System.Action<bool> TryGetLicenseCompleteCallback, IProgressIndicator progressPanel, IErrorDisplay errorPanel)
    {
        progressPanel.ShowProgress("Acquiring Time and Motion License...");
        progressPanel.SetProgress(0, true);
        yield return _licensingManager.GetTimeAndMotionLicense();

        // The error is shown, then cleared on the licensing manager.
        if (!_licensingManager.IsTimeAndMotionLicense)
        {
            errorPanel.ShowError("Time and Motion License", _licensingManager.Error);
            _licensingManager.ClearError();
        }

        progressPanel.SetProgress(1, true);
        bool result = _licensingManager.IsTimeAndMotionLicense;

        // Only success is remembered, so a failed attempt is retried on the next call.
        if (result)
            _hasCheckedOutTimeAndMotionLicense = true;

        TryGetLicenseCompleteCallback.Invoke(result);

    }

    /// <summary>
    /// Queries the availability of the Time and Motion license.
    /// </summary>
    /// <returns> bool indicating license availability </returns>
    public bool GetTimeAndMotionLicenseAvailability()
    {
        bool result = false;

        // Without user-based licensing the licence always counts as available.
        if (_licensingManager.UserBasedLicensing)
        {
            if (_licensingManager.IsTimeAndMotionAvailable)
                result = true;
        }
        else
        {
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Requests a time and motion license, invokes onLicenseConfirmed callback following confirmation of license availability
    /// </summary>
    /// <param name="onLicenseConfirmed">callback</param>
    /// <param name="progressPanel"></param>
    /// <param name="errorPanel"></param>
    public void CheckLicenseBeforeAction(System.Action onLicenseConfirmed, IProgressIndicator progressPanel, IErrorDisplay errorPanel)
    {
        // onLicenseConfirmed runs only on success. On failure nothing further happens here.
        TryGetTimeAndMotionLicense(successful =>
        {
            if (successful)
            {
                onLicenseConfirmed();
            }
        }, progressPanel, errorPanel);
    }
}

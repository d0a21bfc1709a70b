/*
 * Runs a Unity screen for offline licensing. It shows the status of licenses kept for offline work
 * and lets the user check out, return or extend them for the visualization, factory layout and
 * guides operator features. Each public entry point starts a coroutine that shows the progress
 * panel, waits on a LicensingManager coroutine, then reads the manager's lists of offline features
 * to set panels, toggles, buttons and message text. Expiry dates come from an async call run
 * through Task.Run and polled each frame with WaitUntil. Subclasses can change the progress,
 * message, error and blocking behaviour through the protected virtual hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using XR.UI;

namespace XR.StartUp
{
    /// <summary>
    ///  The base view model for the offline licensing.
    /// </summary>
    public class BaseOfflineLicensingViewModel : MonoBehaviour
    {
        #region Member Variables

        [Header("Offline Licensing Mode Buttons")]
        [SerializeField]
        protected BaseTSButton _offlineLicensesButton;

        [SerializeField]
        protected BaseTSButton _offlineLicensingButton;

        [Header("Offline Licenses Content")]
        [SerializeField]
        private GameObject _offlineLicensesPanel;
        
        /// <summary>
        /// Receives the status text built by ShowRetainedLicensesStatusMessage, which is the
        /// detection message followed by the expiry lines.
        /// </summary>
        [SerializeField]
        private TMP_Text _offlineLicensesText;

        [Header("Offline Licensing Content")]
        [SerializeField]
        private GameObject _offlineLicensingPanel;
        
        /// <summary>
        /// Holds the licensing options; it is hidden whenever _offlineLicensingErrorMessage is
        /// shown in its place.
        /// </summary>
        [SerializeField]
        private GameObject _offlineLicensingContent;
        
        /// <summary>
        /// Shown instead of _offlineLicensingContent when the options can't be used, with text that
        /// says what the user must do first.
        /// </summary>
        [SerializeField]
        private TMP_Text _offlineLicensingErrorMessage;

        /// <summary>
        /// The isOn state of these toggles picks the features that MonitorTakeLicensesOffline
        /// checks out. OnEnable limits them by availability, and ShowRetainedLicensingUI resets
        /// them to match the offline licenses already present.
        /// </summary>
        [Header("Licensing Toggles")]
        [SerializeField]
        protected BaseTSButton _visualization;

        [SerializeField]
        protected BaseTSButton _factoryLayout;

        [SerializeField]
        protected BaseTSButton _guidesOperator;

        [Header("Panels")]
        // Holds the message panel prefab.
        [SerializeField]
        protected MessagePanelViewModel _messagePanel;

        // Holds the progress panel prefab.
        [SerializeField]
        protected ProgressPanelViewModel _progressPanel;

        // Holds the app error/popup panel prefab.
        [SerializeField]
        protected ErrorPanelViewModel _errorPanel;

        /// <summary>
        /// These three buttons are shown in two arrangements: begin on its own, or cancel and
        /// extend together. Every place that changes them also calls SetBlockingState with the
        /// matching value.
        /// </summary>
        [Header("Buttons")]
        [SerializeField]
        private GameObject _beginWorkOfflineButton;
        
        [SerializeField]
        private GameObject _cancelWorkOfflineButton;
        
        [SerializeField]
        private GameObject _extendOfflineButton;

        // Offline Licenses have been altered.
        public Action OnOfflineLicensesChanged;

        // Holds the licensing manager.
        protected LicensingManager _licensingManager = null;
        
        // Features for which offline licenses will be taken
        private List<EFeatureType> _featuresToTakeOffline = new List<EFeatureType>();
        #endregion
        
        #region Unity Functions

        /// <summary>
        /// Caches the licensing manager singleton, because OnEnable, which Unity runs after Awake,
        /// reads _licensingManager at once.
        /// </summary>
        private void Awake()
        {
            _licensingManager = BaseLicensingManager.Instance;
        }

        /// <summary>
        /// Repeats the lookup done in Awake.
        /// </summary>
        private void Start()
        {
            _licensingManager = BaseLicensingManager.Instance;
        }
        
        /// <summary>
        /// Runs each time the object is enabled, including after Back hid it. The manager validates
        /// its stored offline data first. A toggle for an unavailable feature is made
        /// non-interactable and switched off, so MonitorTakeLicensesOffline can never select it.
        /// </summary>
        protected virtual void OnEnable()
        {
            BaseLicensingManager.Instance.CheckOfflinePrefsValid();

            bool visualizationAvailable = _licensingManager.IsVisualizationAvailable;
            bool factoryLayoutAvailable = _licensingManager.IsFactoryLayoutAvailable;
            bool guidesOperatorAvailable = _licensingManager.IsGuidesOperatorAvailable;
            
            _visualization.interactable = visualizationAvailable;
            if (!visualizationAvailable)
            {
                _visualization.isOn = false;
            }
            
            _factoryLayout.interactable = factoryLayoutAvailable;
            if (!factoryLayoutAvailable)
            {
                _factoryLayout.isOn = false;
            }
            
            _guidesOperator.interactable = guidesOperatorAvailable;
            if (!guidesOperatorAvailable)
            {
                _guidesOperator.isOn = false;
            }
        }
        #endregion
        
        # region Public Functions

        /// <summary>
        /// Shows the status panel, hides the licensing panel and refreshes the status text over the
        /// next frames.
        /// </summary>
        public virtual void ViewRetainedLicensesStatus()
        {
            _offlineLicensesPanel.SetActive(true);
            _offlineLicensingPanel.SetActive(false);
            StartCoroutine(ShowRetainedLicensesStatusMessage());
        }

        /// <summary>
        /// Shows the licensing panel, hides the status panel and starts the coroutine that fills it
        /// in.
        /// </summary>
        public virtual void ViewRetainLicensesUI()
        {
            _offlineLicensesPanel.SetActive(false);
            _offlineLicensingPanel.SetActive(true);
            StartCoroutine(ShowRetainedLicensingUI());
        }

        /// <summary>
        /// Rebuilds the status text without changing which panel is visible.
        /// </summary>
        public void RefreshOfflineLicenses()
        {
            StartCoroutine(ShowRetainedLicensesStatusMessage());
        }

        /// <summary>
        /// Returns at once; the checkout carries on across frames in the coroutine.
        /// </summary>
        public void TakeLicensesOffline()
        {
            StartCoroutine(MonitorTakeLicensesOffline());
        }

        public void ReturnOfflineLicenses()
        {
            StartCoroutine(MonitorConvertOfflineToOnline());
        }

        public void ExtendOfflineLicenses()
        {
            StartCoroutine(MonitorExtendOfflineLicenses());
        }
        
        /// <summary>
        /// Hiding the GameObject means OnEnable reruns its availability checks the next time the
        /// screen is shown.
        /// </summary>
        public void Back()
        {
            gameObject.SetActive(false);
        }
        #endregion


        /// <summary>
        /// Hook for subclasses. It is called with true when offline licenses are held, and with
        /// false when the begin button is offered again.
        /// </summary>
        protected virtual void SetBlockingState(bool isBlocking)
        {
            // Do nothing.
        }

        protected virtual void ShowError(string title, string message)
        {
            _errorPanel.ShowError(title, message, true);
        }

        protected virtual void ShowProgress(string message)
        {
            _progressPanel.SetMessage(message);
        }

        /// <summary>
        /// Ends the progress display by setting it to 1 rather than hiding the panel directly.
        /// </summary>
        protected virtual void HideProgress()
        {
            _progressPanel.SetProgress(1f, true);
        }

        protected virtual void ShowMessage(string message)
        {
            _messagePanel.ShowMessage("Offline Licensing", message);
        }

        /// <summary>
        /// Builds the feature list from the toggles in a fixed order. With nothing selected it
        /// reports an error and stops before any progress is shown.
        /// </summary>
        private IEnumerator MonitorTakeLicensesOffline()
        {
            List<EFeatureType> featuresToCheckout = new List<EFeatureType>();
            
            if (_visualization.isOn)
            {
                featuresToCheckout.Add(EFeatureType.Visualization);
            }

            if (_factoryLayout.isOn)
            {
                featuresToCheckout.Add(EFeatureType.FactoryLayout);
            }

            if (_guidesOperator.isOn)
            {
                featuresToCheckout.Add(EFeatureType.GuidesOperator);
            }
            
            if (featuresToCheckout.Count == 0)
            {
                ShowError("Experience License Check", "No licenses selected to take offline");
                yield break;
            }
            
            ShowProgress("Acquiring Licenses");
            // Set indeterminate progress to indicate the process is not yet complete,
            // and to show the messages.
            _progressPanel.SetProgress(0f, true);

            // Checks each feature's license one at a time. On the first failure it shows the
            // manager's error and clears it so it doesn't affect later checks, ends the progress
            // and stops, so no feature is taken offline.
            for (int featureIndex = 0; featureIndex < featuresToCheckout.Count; featureIndex++)
            {
                yield return StartCoroutine(_licensingManager.CheckFeatureLicense(featuresToCheckout[featureIndex]));
                
                if (!_licensingManager.IsValid)
                {
                    ShowError("Experience License Check", _licensingManager.Error);
                    _licensingManager.ClearError();

                    _progressPanel.SetProgress(1f, true);
                    yield break;
                }
            }

            // The checked list is stored in the field only after every feature has passed.
            _featuresToTakeOffline = featuresToCheckout;
            
            yield return StartCoroutine(_licensingManager.MonitorTakeLicensesOffline(_featuresToTakeOffline));
            OnOfflineLicensesChanged?.Invoke();
            
            
            // The async expiry lookup runs on a thread-pool thread while WaitUntil polls each
            // frame. By the time Result is read the task has completed, so reading it doesn't
            // block the main thread.
            Task<List<Tuple<EFeatureType, DateTime>>> expiryTask = Task.Run(() =>
                _licensingManager.GetOfflineLicenseExpiryDatesAsync(_featuresToTakeOffline));
            yield return new WaitUntil(() => expiryTask.IsCompleted);
            List<Tuple<EFeatureType, DateTime>> expiryDates = expiryTask.Result;
            
            // Each line reads like "<feature name> is valid until <date>". ToLocalTime converts
            // the date to local time, and it treats a date of unspecified kind as UTC.
            string expiryString = "Licenses have been checked out for offline work.\n";
            for (int i = 0; i < expiryDates.Count; i++)
            {
                expiryString = expiryString + _licensingManager.GetFeatureNameFromFeatureType(expiryDates[i].Item1) + " is valid until " + expiryDates[i].Item2.ToLocalTime() + "\n";
            }

            // Offline licenses are now held, so the begin button is swapped for cancel and extend.
            _beginWorkOfflineButton.SetActive(false);
            _cancelWorkOfflineButton.SetActive(true);
            _extendOfflineButton.SetActive(true);
            SetBlockingState(true);
            
            _progressPanel.SetProgress(1f, true);
            ShowMessage(expiryString);
        }

        /// <summary>
        /// Waits for the manager's return coroutine. It then restores the begin-only buttons and
        /// clears the blocking state without checking the outcome.
        /// </summary>
        private IEnumerator MonitorConvertOfflineToOnline()
        {
            ShowProgress("Returning Licenses");

            // Set indeterminate progress to indicate the process is not yet complete,
            // and to show the messages.
            _progressPanel.SetProgress(0f, true);

            yield return StartCoroutine(_licensingManager.MonitorConvertOfflineLicensesToOnline());
            OnOfflineLicensesChanged?.Invoke();
            
            _beginWorkOfflineButton.SetActive(true);
            _cancelWorkOfflineButton.SetActive(false);
            _extendOfflineButton.SetActive(false);
            SetBlockingState(false);
            
            HideProgress();
        }
        
        /// <summary>
        /// After extending, it looks up expiry dates for all currently valid offline features, not
        /// only those checked out on this screen. The header line is the same one the checkout
        /// uses.
        /// </summary>
        private IEnumerator MonitorExtendOfflineLicenses()
        {
            ShowProgress("Extending Licenses");

            // Set indeterminate progress to indicate the process is not yet complete,
            // and to show the messages.
            _progressPanel.SetProgress(0f, true);

            yield return StartCoroutine(_licensingManager.MonitorExtendOfflineLicenses());
            
            Task<List<Tuple<EFeatureType, DateTime>>> expiryTask = Task.Run(() =>
                _licensingManager.GetOfflineLicenseExpiryDatesAsync(_licensingManager.ValidOfflineLicenseFeatures));
            yield return new WaitUntil(() => expiryTask.IsCompleted);
            List<Tuple<EFeatureType, DateTime>> expiryDates = expiryTask.Result;
            
            string expiryString = "Licenses have been checked out for offline work.\n";
            for (int i = 0; i < expiryDates.Count; i++)
            {
                expiryString = expiryString + _licensingManager.GetFeatureNameFromFeatureType(expiryDates[i].Item1) + " is valid until " + expiryDates[i].Item2.ToLocalTime() + "\n";
            }
            
            _progressPanel.SetProgress(1f, true);
            ShowMessage(expiryString);
        }
        
        /// <summary>
        /// Refreshes the manager's offline status first. When OfflinePlayerPrefsMatch is true and
        /// some licenses are missing, it tries to reacquire them before reading any lists.
        /// </summary>
        private IEnumerator ShowRetainedLicensingUI()
        {
            ShowProgress("Updating Information");
            _progressPanel.SetProgress(0f, true);
            
            yield return StartCoroutine(_licensingManager.UpdateOfflineLicenseFeatureStatus());

            if (_licensingManager.OfflinePlayerPrefsMatch)
            {
                if (_licensingManager.MissingOfflineLicenseFeatures.Count > 0)
                {
                    yield return StartCoroutine(_licensingManager.MonitorReacquireMissingOfflineLicenses());
                }
            }

            // These lists are read once, after any reacquisition. allExpiredFeatures may be read
            // again at the second reacquisition below.
            List<EFeatureType> allOfflineFeaturesPresent = _licensingManager.AllOfflineLicenseFeatures;
            List<EFeatureType> validOfflineFeatures = _licensingManager.ValidOfflineLicenseFeatures;
            List<EFeatureType> allExpiredFeatures = _licensingManager.ExpiredOfflineLicenseFeatures;
            List<Tuple<EFeatureType, string>> allMissingFeatures = _licensingManager.MissingOfflineLicenseFeatures;
            
            // The lambda captures the allExpiredFeatures variable itself, so if it is reassigned
            // below, the close action removes the newer list. Expired licenses are removed only
            // when the message panel is closed.
            _messagePanel.SetCloseAction(() => {
                _licensingManager.RemoveExpiredOfflineLicenses(allExpiredFeatures);
                HideProgress();
            });

            // Starts from the content-visible state; the branches below hide it again when they
            // show an error.
            _offlineLicensingContent.SetActive(true);
            _offlineLicensingErrorMessage.gameObject.SetActive(false);
            
            _licensingManager.CheckOfflinePrefsValid();
            // If offline data is stored, the toggles and buttons reflect it. Otherwise the first
            // failed precondition, checked in order (user based licensing, sign-in, offline
            // capability), decides the error text.
            if (_licensingManager.OfflinePlayerPrefsFound)
            {
                // Clears every toggle, then switches on one per feature present. DesignReview
                // shares the factory layout toggle, and other feature types change nothing.
                _visualization.isOn = false;
                _factoryLayout.isOn = false;
                _guidesOperator.isOn = false;
                
                for (int i = 0; i < allOfflineFeaturesPresent.Count; i++)
                {
                    switch (allOfflineFeaturesPresent[i])
                    {
                        case EFeatureType.Visualization:
                            _visualization.isOn = true;
                            break;
                        case EFeatureType.FactoryLayout:
                        case EFeatureType.DesignReview:
                            _factoryLayout.isOn = true;
                            break;
                        case EFeatureType.GuidesOperator:
                            _guidesOperator.isOn = true;
                            break;
                    }
                }
                
                if (_licensingManager.OfflinePlayerPrefsMatch)
                {
                    if (allMissingFeatures.Count != 0)
                    {
                        // A second reacquisition attempt, after which the expired list is read
                        // again because it may have changed.
                        yield return StartCoroutine(_licensingManager.MonitorReacquireMissingOfflineLicenses());
                        allExpiredFeatures = _licensingManager.ExpiredOfflineLicenseFeatures;
                    }

                    if (allExpiredFeatures.Count != 0)
                    {
                        Task<string> expiryTask = Task.Run(() => GetLicensesExpiryDateStringAsync());
                        yield return new WaitUntil(() => expiryTask.IsCompleted);
                        string expiryString = expiryTask.Result;

                        // Compares counts only. For example, 2 expired out of 2 present means
                        // everything expired, so the user is sent back to the begin-only state and
                        // progress ends here instead of through HideProgress.
                        if (allExpiredFeatures.Count == allOfflineFeaturesPresent.Count)
                        {
                            _messagePanel.ShowMessage("Offline Licensing", "All offline licenses have expired, in order to perform offline work you will need to re-acquire offline licenses.\n" + expiryString);
                            _beginWorkOfflineButton.SetActive(true);
                            _cancelWorkOfflineButton.SetActive(false);
                            _extendOfflineButton.SetActive(false);
                            SetBlockingState(false);
                            
                            _progressPanel.SetProgress(1f, true);
                            yield break;
                        }

                        // Commas go only between names. For expired A and B the text reads "The
                        // following licenses have expired: A, B." followed by the advice sentence.
                        string errorMessage = "The following licenses have expired: ";
                        for (int i = 0; i < allExpiredFeatures.Count; i++)
                        {
                            errorMessage = errorMessage + _licensingManager.GetFeatureNameFromFeatureType(allExpiredFeatures[i]);
                            if (i + 1 < allExpiredFeatures.Count)
                            {
                                errorMessage = errorMessage + ", ";
                            }
                        }

                        errorMessage = errorMessage +
                                       ". Please review your offline license settings, and re-acquire the licenses which have expired.\n";
                        _messagePanel.ShowMessage("Offline Licensing", errorMessage + expiryString);
                    }
                    
                    // Reached when nothing expired or only some licenses expired, so the held
                    // licenses can still be cancelled or extended.
                    _beginWorkOfflineButton.SetActive(false);
                    _cancelWorkOfflineButton.SetActive(true);
                    _extendOfflineButton.SetActive(true);

                    SetBlockingState(true);
                }
                else if (_licensingManager.IsWorkingOffline)
                {
                    // Offline licenses exist and the app is working offline, so changes are
                    // blocked until the user reconnects to the named server as the licensing user.
                    _offlineLicensingContent.SetActive(false);
                    _offlineLicensingErrorMessage.gameObject.SetActive(true);

                    // The server name comes from the FileCacheManager's current server cache.
                    string serverName = Managers.Get<FileCacheManager>().CurrentServerCache.ServerName;
                    string serverUser = _licensingManager.OfflineLicensingUser;
                    
                    _offlineLicensingErrorMessage.text = "Offline licensing already present, in order to change offline licenses, reconnect to '" + serverName + "' as '" + serverUser + "'";
                }
                else
                {
                    // Offline licenses are stored but belong to another sign-in, so the options
                    // are hidden and the owning user is named.
                    _beginWorkOfflineButton.SetActive(true);
                    _cancelWorkOfflineButton.SetActive(false);
                    _extendOfflineButton.SetActive(false);
                    SetBlockingState(false);
                    
                    string user = _licensingManager.OfflineLicensingUser;
                    
                    _offlineLicensingContent.SetActive(false);
                    _offlineLicensingErrorMessage.gameObject.SetActive(true);
                    _offlineLicensingErrorMessage.text = "Offline licenses detected from this web service. Sign in as the user responsible for these offline licenses for the ability to change them.\n\nSign in as '" + user + "' to access the offline licensing options.";
                }
            }
            
            else if (!_licensingManager.UserBasedLicensing)
            {
                _offlineLicensingContent.SetActive(false);
                _offlineLicensingErrorMessage.gameObject.SetActive(true);
                _offlineLicensingErrorMessage.text = "In order to request offline licenses, first connect to a web service that is using User Based Licensing";
            }
            else if (!WebClientManager.Instance.IsSignedIn)
            {
                _offlineLicensingContent.SetActive(false);
                _offlineLicensingErrorMessage.gameObject.SetActive(true);
                _offlineLicensingErrorMessage.text = "Sign in to begin the process of requesting offline licenses";
            }
            else if (!_licensingManager.RetainLicensesPossible)
            {
                _offlineLicensingContent.SetActive(false);
                _offlineLicensingErrorMessage.gameObject.SetActive(true);
                _offlineLicensingErrorMessage.text = "In order to request offline licenses, first connect to a web service that has offline licensing capability";
            }
            else
            {
                // Every precondition holds and no offline data is stored, so only the begin button
                // is offered.
                _beginWorkOfflineButton.SetActive(true);
                _cancelWorkOfflineButton.SetActive(false);
                _extendOfflineButton.SetActive(false);
                SetBlockingState(false);
            }
            
            // Skipped only by the all-expired early exit above.
            HideProgress();
        }

        /// <summary>
        /// Refreshes status and reacquires missing licenses the same way as
        /// ShowRetainedLicensingUI, then writes a one-line summary plus the expiry lines into the
        /// status panel.
        /// </summary>
        private IEnumerator ShowRetainedLicensesStatusMessage()
        {
            ShowProgress("Updating Information");
            _progressPanel.SetProgress(0f, true);
            
            yield return StartCoroutine(_licensingManager.UpdateOfflineLicenseFeatureStatus());

            if (_licensingManager.OfflinePlayerPrefsMatch)
            {
                if (_licensingManager.MissingOfflineLicenseFeatures.Count > 0)
                {
                    yield return StartCoroutine(_licensingManager.MonitorReacquireMissingOfflineLicenses());
                }
            }
                
            List<EFeatureType> allOfflineFeaturesPresent = _licensingManager.AllOfflineLicenseFeatures;
            List<EFeatureType> allExpiredFeatures = _licensingManager.ExpiredOfflineLicenseFeatures;
            
            // The expiry text is built before the removal below, so expired licenses still appear
            // in it.
            Task<string> expiryTask = Task.Run(() => GetLicensesExpiryDateStringAsync());
            yield return new WaitUntil(() => expiryTask.IsCompleted);
            string expiryString = expiryTask.Result;
            
            string displayMessage;
            // For example, with 3 present and 1 expired, the "one or more" text is chosen. Unlike
            // ShowRetainedLicensingUI, expired licenses are removed here at once rather than when
            // a message is closed.
            if (allExpiredFeatures.Count != 0)
            {
                if (allExpiredFeatures.Count == allOfflineFeaturesPresent.Count)
                {
                    displayMessage = "Offline licenses have been detected, all licenses have expired, all expired offline licenses will automatically be removed.\n";
                }
                else
                {
                    displayMessage = "Offline licenses have been detected, one or more licenses have expired, expired offline licenses will automatically be removed.\n";
                }
                _licensingManager.RemoveExpiredOfflineLicenses(allExpiredFeatures);
            }
            else if (allOfflineFeaturesPresent.Count != 0)
            {
                displayMessage = "Offline licenses have been detected.\n";
            }
            else
            {
                displayMessage = "No offline licenses have been detected.\n";
            }
            _offlineLicensesText.text = displayMessage + expiryString;
            
            HideProgress();
        }

        /// <summary>
        /// Runs inside Task.Run, so the manager's properties are read on a thread-pool thread. It
        /// returns an empty string when there are no valid or missing features.
        /// </summary>
        private async Task<string> GetLicensesExpiryDateStringAsync()
        {
            List<Tuple<EFeatureType, DateTime>> expiryDates = await _licensingManager.GetOfflineLicenseExpiryDatesAsync(_licensingManager.ValidOfflineLicenseFeatures);
            List<Tuple<EFeatureType, string>> missingFeatures = _licensingManager.MissingOfflineLicenseFeatures;
            DateTime missingLicensesExpiryDate = _licensingManager.MissingOfflineLicensesExpiryDate;
            
            string expiryString = "";
            for (int i = 0; i < expiryDates.Count; i++)
            {
                expiryString = expiryString + _licensingManager.GetFeatureNameFromFeatureType(expiryDates[i].Item1) + " is valid until " + expiryDates[i].Item2.ToLocalTime();
                // The raw date is compared with UtcNow, so stored dates are treated as UTC even
                // though the text shows local time.
                if (expiryDates[i].Item2 < DateTime.UtcNow)
                {
                    expiryString = expiryString + " (Expired)";
                }
                expiryString = expiryString + "\n";
            }
            
            // Every missing feature shows the same shared MissingOfflineLicensesExpiryDate, marked
            // "(Missing)".
            for (int i = 0; i < missingFeatures.Count; i++)
            {
                expiryString = expiryString + _licensingManager.GetFeatureNameFromFeatureType(missingFeatures[i].Item1) + " is valid until " + missingLicensesExpiryDate.ToLocalTime();
                expiryString = expiryString + " (Missing)";
                
                expiryString = expiryString + "\n";
            }

            return expiryString;
        }
    }
}

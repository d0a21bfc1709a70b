/*
 * Shows a dialog that reports the offline licence state and lets the user keep, return or extend
 * those licences. ShowDialogPanel hides every button and then starts a coroutine. That coroutine
 * refreshes the licensing manager's feature status and reacquires missing features when the stored
 * preferences match. It then fetches expiry dates on a worker task and builds one line per feature
 * before choosing which buttons to show. Returning or keeping closes the dialog and raises
 * OnClose, while extending shows the new expiry dates in a message panel and reopens the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using XR.External;
using XR.General;
using XR.ManageCache;

namespace XR.StartUp
{
    public class BaseOfflineLicensingDialogViewModel : MonoBehaviour
    {
        /// <summary>
        /// Receives the header sentence followed by one line per feature, as built in
        /// MonitorProcessOfflineMessages.
        /// </summary>
        [SerializeField]
        private TMP_Text _messageText = null;
        /// <summary>
        /// Protected because the virtual ShowExtendedOfflineLicenseMessage uses it, so an override
        /// can reach it as well.
        /// </summary>
        [SerializeField]
        protected MessagePanelViewModel _messagePanelViewModel = null;

        /// <summary>
        /// Filled from the file cache manager's current server cache when processing starts, with
        /// both other arguments passed as null.
        /// </summary>
        [SerializeField, Header("Server Cache Info")]
        private CacheSelectionRow _serverCacheEntry = null;

        /// <summary>
        /// Parent of every option button; it stays hidden while processing runs, so no action can
        /// start before the message and button set are ready.
        /// </summary>
        [SerializeField, Header("Buttons")]
        private GameObject _allButtonOptions = null;
        /// <summary>
        /// Group holding the normal choices; offline users never see it and get only the offline
        /// continue button instead.
        /// </summary>
        [SerializeField]
        private GameObject _buttonOptions = null;
        [SerializeField]
        private GameObject _keepLicensesButton = null;
        [SerializeField]
        private GameObject _continueButton = null;
        [SerializeField]
        private GameObject _offlineContinueButton = null;

        [SerializeField, Header("ProgressPanel")]
        private ProgressPanelViewModel _progressPanelVM = null;

        /// <summary>
        /// Raised after licences are kept or returned; extending does not raise it and reopens the
        /// dialog instead.
        /// </summary>
        [SerializeField, Header("Events")]
        private UnityEvent OnClose;

        /// <summary>
        /// The buttons are hidden before the object is activated, and the object must be active for
        /// StartCoroutine to run; the buttons come back only at the end of the processing
        /// coroutine.
        /// </summary>
        public void ShowDialogPanel(bool asOfflineUser = false)
        {
            _allButtonOptions.SetActive(false);
            gameObject.SetActive(true);

            StartCoroutine(MonitorProcessOfflineMessages(asOfflineUser));
        }

        public void RemoveExpiredLicenses()
        {
            // Hands the manager its own expired list, so whatever features the last status update
            // marked expired are the ones removed.
            BaseLicensingManager.Instance.RemoveExpiredOfflineLicenses(BaseLicensingManager.Instance.ExpiredOfflineLicenseFeatures);
        }

        public void ReturnLicenses()
        {
            StartCoroutine(MonitorConvertOfflineToOnline());
        }

        public void ExtendLicenses()
        {
            StartCoroutine(MonitorExtendLicenses());
        }

        public void KeepLicenses()
        {
            // Expired entries are dropped even on keep, so only features outside the expired list
            // remain before the dialog hides and OnClose fires.
            BaseLicensingManager.Instance.RemoveExpiredOfflineLicenses(BaseLicensingManager.Instance.ExpiredOfflineLicenseFeatures);
            gameObject.SetActive(false);
            OnClose?.Invoke();
        }

        private IEnumerator MonitorProcessOfflineMessages(bool asOfflineUser = false)
        {
            _progressPanelVM.ShowProgress("Processing Offline Licenses");
            _progressPanelVM.SetProgress(0.0f);

            // Setup server Info
            ServerCacheHandler cachedServerData = Managers.Get<FileCacheManager>().CurrentServerCache;
            _serverCacheEntry.SetServerCache(cachedServerData, null, null);

            // Get licenses
            string licensesMessageString = "";

            LicensingManager licensingManager = BaseLicensingManager.Instance;
            // Must finish first, because the valid, expired, missing and all-feature lists read
            // below all come from this update.
            yield return StartCoroutine(licensingManager.UpdateOfflineLicenseFeatureStatus());

            // Missing features are reacquired only when the stored preferences match. The
            // reacquire coroutine reopens the dialog with a fresh pass, while this pass carries on
            // with the lists as they now stand.
            if(licensingManager.OfflinePlayerPrefsMatch && licensingManager.MissingOfflineLicenseFeatures.Count > 0)
            {
                yield return StartCoroutine(MonitorReacquireMissingLicenses());
            }

            List<EFeatureType> allOfflineFeaturesPresent = licensingManager.AllOfflineLicenseFeatures;

            // A copy, so the AddRange below leaves the manager's valid list unchanged; the expiry
            // lookup covers valid and expired features, not missing ones.
            List<EFeatureType> allPresentLicenses = new List<EFeatureType>(licensingManager.ValidOfflineLicenseFeatures);
            allPresentLicenses.AddRange(licensingManager.ExpiredOfflineLicenseFeatures);

            // The dates are fetched on a worker thread while the coroutine polls IsCompleted each
            // frame, so rendering continues. Reading Result afterwards does not block, but it
            // rethrows if the task failed.
            Task<List<Tuple<EFeatureType, DateTime>>> expiryTask = Task.Run(() =>
            {
                return licensingManager.GetOfflineLicenseExpiryDatesAsync(allPresentLicenses);
            });

            yield return new WaitUntil(() => { return expiryTask.IsCompleted; });

            // Process results
            List<Tuple<EFeatureType, DateTime>> licenseExpiryDates = expiryTask.Result;
            List<Tuple<EFeatureType, string>> missingLicenses = licensingManager.MissingOfflineLicenseFeatures;
            DateTime missingLicenseExpiryDate = licensingManager.MissingOfflineLicensesExpiryDate;

            // Set only by a past expiry date; missing features never set it, so they alone do not
            // change which buttons show.
            bool bHasExpired = false;
            for (int i = 0; i < licenseExpiryDates.Count; ++i)
            {
                licensesMessageString += licensingManager.GetFeatureNameFromFeatureType(licenseExpiryDates[i].Item1) + " is valid until " + licenseExpiryDates[i].Item2.ToLocalTime().ToString();
                // Dates are compared in UTC but displayed in local time; a date exactly equal to
                // now still counts as valid.
                if (licenseExpiryDates[i].Item2 < DateTime.UtcNow)
                {
                    licensesMessageString += " (Expired)";
                    bHasExpired = true;
                }

                licensesMessageString += "\n";
            }

            for(int i = 0; i < missingLicenses.Count; ++i)
            {
                // Missing features have no date of their own, so every such line shows the
                // manager's single missing-licence expiry date.
                licensesMessageString += licensingManager.GetFeatureNameFromFeatureType(missingLicenses[i].Item1) + " is valid until " + missingLicenseExpiryDate.ToLocalTime().ToString();
                licensesMessageString += " (Missing)";
                licensesMessageString += "\n";
            }

            // Show Options
            _buttonOptions.SetActive(true);
            _keepLicensesButton.SetActive(true);
            _continueButton.SetActive(false);
            _offlineContinueButton.SetActive(false);

            string dialogMessage;
            if (bHasExpired)
            {
                // Every feature has expired, for example 3 expired out of 3, so keep is swapped
                // for continue. With 1 expired out of 3, keep stays.
                if (licensingManager.ExpiredOfflineLicenseFeatures.Count == allOfflineFeaturesPresent.Count)
                {
                    dialogMessage = "Offline licenses have been detected, all licenses have expired, all expired offline licenses will automatically be removed when proceeding.\n";
                    _keepLicensesButton.SetActive(false);
                    _continueButton.SetActive(true);
                }
                else
                {
                    dialogMessage = "Offline licenses have been detected, one or more licenses have expired, expired offline licenses will automatically be removed when proceeding.\n";
                }                

                // For offline users the whole choice group is replaced by the offline continue
                // button, in both expired cases.
                if (asOfflineUser)
                {
                    _buttonOptions.SetActive(false);
                    _offlineContinueButton.SetActive(true);
                }
            }
            else
            {
                if (asOfflineUser)
                {
                    dialogMessage = "Offline licenses have been detected.\n";
                    _buttonOptions.SetActive(false);
                    _offlineContinueButton.SetActive(true);
                }
                else
                {
                    dialogMessage = "Offline licenses have been detected, please determine what action to take.\n";
                }
            }
                        
            _messageText.text = dialogMessage + licensesMessageString;

            // Shown last so the buttons appear together with the finished message.
            _allButtonOptions.SetActive(true);
            _progressPanelVM.SetProgress(1.0f);
        }

        private IEnumerator MonitorConvertOfflineToOnline()
        {
            _progressPanelVM.ShowProgress("Returning Licenses");
            _progressPanelVM.SetProgress(0.0f);

            // Waits for the manager's conversion coroutine to finish; OnClose is raised before the
            // object is deactivated.
            yield return StartCoroutine(BaseLicensingManager.Instance.MonitorConvertOfflineLicensesToOnline());

            _progressPanelVM.SetProgress(1.0f);

            OnClose?.Invoke();
            gameObject.SetActive(false);
        }

        private IEnumerator MonitorExtendLicenses()
        {
            _progressPanelVM.ShowProgress("Extending Licenses");
            _progressPanelVM.SetProgress(0.0f);

            // Once the manager's extension finishes, the dates are read again and shown.
            yield return StartCoroutine(BaseLicensingManager.Instance.MonitorExtendOfflineLicenses());

            _progressPanelVM.SetProgress(1.0f);

            yield return StartCoroutine(ShowExtendedOfflineLicenseMessage());
        }

        /// <summary>
        /// Virtual so a subclass can change how the result is presented. Status is refreshed before
        /// the expiry dates are requested, so the lines reflect the extension. Dates are fetched
        /// for every offline feature, using the same worker-task polling as the main pass.
        /// Afterwards the dialog is reopened as a non-offline user.
        /// </summary>
        protected virtual IEnumerator ShowExtendedOfflineLicenseMessage()
        {
            yield return StartCoroutine(BaseLicensingManager.Instance.UpdateOfflineLicenseFeatureStatus());

            Task<List<Tuple<EFeatureType, DateTime>>> expiryTask = Task.Run(() =>
            {
                return BaseLicensingManager.Instance.GetOfflineLicenseExpiryDatesAsync(BaseLicensingManager.Instance.AllOfflineLicenseFeatures);
            });

            yield return new WaitUntil(() => { return expiryTask.IsCompleted; });

            // Process results
            List<Tuple<EFeatureType, DateTime>> licenseExpiryDates = expiryTask.Result;

            string licensesMessageString = "Offline licenses have been extended.\n";

            for (int i = 0; i < licenseExpiryDates.Count; ++i)
            {
                licensesMessageString += BaseLicensingManager.Instance.GetFeatureNameFromFeatureType(licenseExpiryDates[i].Item1 ) + " is valid until " + licenseExpiryDates[i].Item2.ToLocalTime().ToString();
                if (licenseExpiryDates[i].Item2 < DateTime.UtcNow)
                {
                    licensesMessageString += " (Expired)";
                }

                licensesMessageString += "\n";
            }

            _messagePanelViewModel.ShowMessage("Offline Licensing Extension", licensesMessageString);

            ShowDialogPanel(false);
        }

        private IEnumerator MonitorReacquireMissingLicenses()
        {
            _progressPanelVM.ShowProgress("Acquiring Missing Licenses");
            _progressPanelVM.SetProgress(0.0f);

            // ShowDialogPanel is called after this, which starts a new processing pass from the
            // top; progress is then set to 1.
            yield return StartCoroutine(BaseLicensingManager.Instance.MonitorReacquireMissingOfflineLicenses());

            ShowDialogPanel(false);
            _progressPanelVM.SetProgress(1.0f);
        }
    }
}

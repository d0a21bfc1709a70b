/*
 * Drives the startup dialog for choosing how the app connects. Show chooses between a
 * default-or-custom layout and a predefined-URL layout and restores the previously used address.
 * It also enables the local option only when some server cache is offline capable. Apply either
 * starts offline working through a chosen cache or validates a URL, creates and enables the web
 * client, and runs the validation coroutine. That coroutine refreshes licensing and preferences,
 * records the chosen service and runs the license check. The callback receives true when a
 * connection or offline mode is set up and false on exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.BootFiles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Keyboard;
using XR.ManageCache;
using XR.Utility;

namespace XR.StartUp
{
    public class WebServiceViewModel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI errorText = null;
        [SerializeField] private Toggle localToggle = null;
        [SerializeField] private Toggle defaultToggle = null;
        [SerializeField] private Toggle customToggle = null;
        [SerializeField] private Toggle configFileToggle = null;
        [SerializeField] private ConfigURLListingRow openConfigURLSelectionPanelButton = null;
        [SerializeField] private ConfigURLSelectionPanel configFileURLSelectionPanel = null;
        [SerializeField] private TMP_InputField customUrl = null;
        [SerializeField] private GameObject exitButton = null;
        [SerializeField] private GameObject backButton = null;
        [SerializeField] private ProgressPanelViewModel progressBar = null;
        [SerializeField] private Button workOfflineButton = null;
        [SerializeField] private GameObject _offlineModeUI = null;
        [SerializeField] private OfflineLicensingViewModel _offlineLicensingViewModel = null;
        [SerializeField] private GameObject _ignoreProxyIndicator = null;

        [Header("Server Cache Selection")]
        [SerializeField] private CacheSelectionPanel _cacheSelectionPanel = null;

        private const string CUSTOM_URLS = "CustomURLs";
        private const int MAX_ADDRESS_HISTORY_COUNT = 50;
        /// <summary>
        /// History of custom addresses that passed validation. It is loaded in Start from a
        /// comma-separated player pref, offered as keyboard suggestions, and capped at the same
        /// count used as the Append limit.
        /// </summary>
        private readonly List<string> _urls = new List<string>(MAX_ADDRESS_HISTORY_COUNT);

        /// <summary>
        /// Grants one automatic retry when validation reports a startup-in-progress error. It is
        /// cleared once that retry is used and set back to true after any other outcome.
        /// </summary>
        private bool _autoRetryOnStartupError = true;
        private float _autoRetryDelayTime = 10.0f;
        private Action<bool> _callback;

        /// <summary>
        /// Replaced on every CheckLocalToggleAvailability call; Apply works from whatever list that
        /// call last produced.
        /// </summary>
        private List<ServerCacheHandler> _offlineCapableCaches = new List<ServerCacheHandler>();
        private bool isPreDefinedURLsToggleLayout;
        private FileCacheManager _fileCacheManager;

        public void Show(Action<bool> callback, bool hasExitButton = true)
        {
            _callback = callback;

            exitButton.SetActive(hasExitButton);
            backButton.SetActive(!hasExitButton);

            errorText.text = BaseLicensingManager.Instance.Error;

            // A null or empty predefined list gives the default/custom layout; any entries switch
            // to the config-file layout. The layout must be chosen before SetConnectionUIState,
            // which reads the layout flag.
            if (ApplicationManager.Instance.PreDefinedURLs != null)
            {
                if (ApplicationManager.Instance.PreDefinedURLs.Length == 0)
                    ShowDefaultToggleLayout();
                else
                    ShowPreDefinedURLsToggleLayout();
            }
            else
            {
                ShowDefaultToggleLayout();
            }

            SetConnectionUIState();

            var isLocalAvailable = CheckLocalToggleAvailability();
            // An enabled web client means the app is online, so local is deselected. Otherwise, if
            // any offline cache exists, local is preselected and the other options are cleared. If
            // neither holds, the toggles stay as the layout set them.
            if (WebClientManager.Instance.IsEnabled)
            {
                localToggle.isOn = false;
            }
            else if (isLocalAvailable)
            {
                localToggle.isOn = true;
                defaultToggle.isOn = false;
                customToggle.isOn = false;
            }

            _ignoreProxyIndicator.SetActive(ApplicationManager.Instance.UseNullProxy);

            gameObject.SetActive(true);
        }

        public void OnCustomWebToggle(bool isOn)
        {
            customUrl.interactable = isOn;
            // The scheme prefix is added only to an empty field, so an address restored or typed
            // earlier is kept.
            if (customUrl.text.Length == 0)
            {
                customUrl.text = "http://";
            }
        }

        public void OnConfigFileToggleChanged(bool isOn)
        {
            openConfigURLSelectionPanelButton.gameObject.SetActive(isOn);
            // Fills the button with the first predefined entry only when it is turned on and has
            // no linked content yet, so an earlier selection is not overwritten.
            if (isOn && !openConfigURLSelectionPanelButton.HasLinkedContent && ApplicationManager.Instance.PreDefinedURLs != null && ApplicationManager.Instance.PreDefinedURLs[0] != null)
                openConfigURLSelectionPanelButton.SetText(ApplicationManager.Instance.PreDefinedURLs[0], configFileURLSelectionPanel);
        }

        public void ConfigFileURLSelected(ConfigurationFileURL configurationFileURL)
        {
            CloseConfigURLSelectionPanel();
            openConfigURLSelectionPanelButton.SetText(configurationFileURL, configFileURLSelectionPanel);
        }

        public void Apply()
        {
            if (localToggle.isOn)
            {
                // With exactly one offline-capable cache it is used at once; otherwise the
                // selection panel lists the caches and the choice comes back through the same
                // handler.
                if (_offlineCapableCaches.Count == 1)
                {
                    OnOfflineServerCacheSelected(_offlineCapableCaches[0]);
                    return;
                }

                _cacheSelectionPanel.ShowCacheListing(_offlineCapableCaches, OnOfflineServerCacheSelected);
                return;
            }

            string url = string.Empty;
            if (customToggle.isOn)
            {
                url = customUrl.text;

                // The custom address must be an absolute, well-formed URI; a relative entry such
                // as "server/api" stops here with an error message.
                if (string.IsNullOrEmpty(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    errorText.text = "Please enter a valid URL address.";
                    return;
                }
            }
            else if (configFileToggle.isOn)
            {
                url = openConfigURLSelectionPanelButton.URL;
                if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    errorText.text = "Please choose a valid URL address.";
                    return;
                }
            }

            // When the default option is selected, neither branch sets the address, so it falls
            // back to the built-in default service address.
            if (string.IsNullOrEmpty(url))
                url = "https://webservice.example";

            WebClientManager.Create(url);
            WebClientManager.Instance.SetEnabled(true);
            progressBar.ShowProgress("Connecting to Web Service...", null, true);

            // The progress bar stays up while the coroutine below polls the licensing manager for
            // the result.
            StartCoroutine(PerformTVPUrlValidateCheck());
        }

        public void Exit()
        {
            gameObject.SetActive(false);
            // False tells the caller the dialog closed without connecting or going offline.
            _callback(false);
        }

        public void ViewWorkOfflinePanel()
        {
            _offlineModeUI.SetActive(true);
        }

        public void OpenConfigURLSelectionPanel()
        {
            workOfflineButton.gameObject.SetActive(false);
            configFileURLSelectionPanel.gameObject.SetActive(true);
            configFileURLSelectionPanel.Initialise();
        }

        public void CloseConfigURLSelectionPanel()
        {
            workOfflineButton.gameObject.SetActive(true);
            configFileURLSelectionPanel.gameObject.SetActive(false);
        }

        private void OnOfflineServerCacheSelected(ServerCacheHandler serverCacheHandler)
        {
            _fileCacheManager.ChangeServerCache(serverCacheHandler);

            _cacheSelectionPanel.CloseSelectionPanel();

            BeginOfflineWorking();
        }

        private void BeginOfflineWorking()
        { 
            // A client is created if none exists, so that there is one to disable; offline mode
            // keeps a client instance but leaves it disabled.
            if (WebClientManager.Instance == null)
            {
                WebClientManager.Create("https://webservice.example");
            }

            WebClientManager.Instance.SetEnabled(false);
            BaseLicensingManager.Instance.SetWorkOfflineStatus(true);
            gameObject.SetActive(false);
            _callback(true);
            ApplicationManager.Instance.NotifyTVPConnectionChanged();
        }

        private IEnumerator PerformTVPUrlValidateCheck()
        {
            var automaticRetry = false;

            BaseLicensingManager.Instance.StartTVPValidateRequest();

            // Allows 30 seconds; if the check is still running by then it is aborted, and the
            // outcome is read from IsValid below.
            var waitUntil = Time.time + 30.0f;

            while (BaseLicensingManager.Instance.IsChecking)
            {
                if (Time.time > waitUntil)
                {
                    BaseLicensingManager.Instance.AbortValidateTVP();
                    break;
                }

                yield return null;
            }

            if (BaseLicensingManager.Instance.IsValid)
            {
                // If we get here we have either a valid config file URL or Web Service URL so its valid to refresh the licensing info
                BaseLicensingManager.Instance.RefreshClientFunctionality();

                // Wait for the license refresh to complete
                yield return new WaitWhile(() => BaseLicensingManager.Instance.IsProcessing);

                // Runs only after the licensing refresh has finished, because of the wait above.
                // The local option is then re-evaluated, since the refresh may change which caches
                // are offline capable.
                BaseLicensingManager.Instance.WriteTVPLicensingVersionToPlayerPrefs();

                localToggle.interactable = CheckLocalToggleAvailability();

                progressBar.ShowProgress("Requesting Client Preferences...", null, true);
                PreferenceManager.Instance.BeginRefresh();

                yield return new WaitWhile(() => PreferenceManager.Instance.IsProcessing);

                if (customToggle.isOn)
                {
                    var validUrl = customUrl.text;

                    // This is the same list object as the history field, so appending here also
                    // updates the keyboard suggestions for this session.
                    var domainAddressList = _urls;

                    domainAddressList.Append(validUrl, MAX_ADDRESS_HISTORY_COUNT);

                    // Store for next launch
                    PlayerPrefs.SetString(CUSTOM_URLS, domainAddressList.ToCSV());

                    ApplicationManager.Instance.UseCustomWebService(validUrl);
                }
                else if (configFileToggle.isOn)
                {
                    string validUrl = openConfigURLSelectionPanelButton.URL;
                    ApplicationManager.Instance.UseCustomWebService(validUrl);
                }
                else
                {
                    ApplicationManager.Instance.UseDefaultWebService();
                }

                yield return StartCoroutine(PerformLicenseCheck());

                progressBar.SetProgress(1.0f, true);

                _autoRetryOnStartupError = true;

                // The dialog hides only if the license check passed, but the callback reports true
                // in this branch either way.
                if (BaseLicensingManager.Instance.IsValid)
                    gameObject.SetActive(false);

                _callback(true);
            }
            else if (!string.IsNullOrEmpty(BaseLicensingManager.Instance.Error) && BaseLicensingManager.Instance.Error.EndsWith(" StartupInProgress."))
            {
                if (_autoRetryOnStartupError)
                {
                    _autoRetryOnStartupError = false;
                    automaticRetry = true;
                }
                else
                {
                    _autoRetryOnStartupError = true;
                    progressBar.SetProgress(1.0f, true);
                }
            }
            else
            {
                // The error is captured before the five-second pause, so the message shown is the
                // one from this attempt.
                var error = BaseLicensingManager.Instance.Error;
                yield return new WaitForSeconds(5.0f);

                errorText.text = error;
                _autoRetryOnStartupError = true;

                progressBar.SetProgress(1.0f, true);
            }

            // The connection-changed notice is sent only when no retry is queued; a queued retry
            // runs Apply again, which starts a new validation.
            if (automaticRetry)
            {
                StartCoroutine(AutomaticRetryConnection(_autoRetryDelayTime));
            }
            else
            {
                ApplicationManager.Instance.NotifyTVPConnectionChanged();
            }
        }

        private IEnumerator PerformLicenseCheck()
        {
            // User-based licensing requests the available features without waiting. The other path
            // polls the license request and reports any error in the dialog.
            if (BaseLicensingManager.Instance.UserBasedLicensing)
            {
                BaseLicensingManager.Instance.SetWorkOfflineStatus(false);
                BaseLicensingManager.Instance.GetAvailableUserFeatures();
            }
            else
            {
                BaseLicensingManager.Instance.StartLicenseRequest();
                while (BaseLicensingManager.Instance.IsChecking)
                    yield return null;

                if (BaseLicensingManager.Instance.IsValid)
                {
                    BaseLicensingManager.Instance.SetWorkOfflineStatus(false);
                    progressBar.SetProgress(1.0f, true);
                }
                else
                {
                    errorText.text = BaseLicensingManager.Instance.Error;
                    _autoRetryOnStartupError = true;

                    progressBar.SetProgress(1.0f, true);
                }
            }

            yield return null;
        }

        private void KeyboardViewModel_KeyboardInvoked(KeyboardViewModel keyboardVM)
        {
            // Suggestions are offered only for the custom address field and only when some history
            // exists.
            if (keyboardVM.InputField == customUrl && _urls.Count > 0)
            {
                keyboardVM.SetSuggestions(_urls);
            }
        }

        private IEnumerator AutomaticRetryConnection(float delayTime)
        {
            yield return new WaitForSeconds(delayTime);
            Apply();
        }

        private void ShowDefaultToggleLayout()
        {
            defaultToggle.gameObject.SetActive(true);
            customToggle.gameObject.SetActive(true);
            configFileToggle.gameObject.SetActive(false);

            customToggle.isOn = true;

            customUrl.gameObject.SetActive(true);

            // Records which layout is showing so SetConnectionUIState knows whether to fill the
            // config-file button or the custom field.
            isPreDefinedURLsToggleLayout = false;
        }

        private void ShowPreDefinedURLsToggleLayout()
        {
            defaultToggle.gameObject.SetActive(false);
            customToggle.gameObject.SetActive(false);
            configFileToggle.gameObject.SetActive(true);

            configFileToggle.isOn = true;

            customUrl.gameObject.SetActive(false);

            isPreDefinedURLsToggleLayout = true;
        }

        private void OnOfflineLicensesChanged()
        {
            // The UI is reset only when no cache is offline capable any more; the check also
            // refreshes the cache list and the local toggle's interactivity.
            if (!CheckLocalToggleAvailability())
                SetConnectionUIState();
        }

        private void SetConnectionUIState()
        {
            var customURL = ApplicationManager.Instance.CustomUrl;
            if (!string.IsNullOrEmpty(customURL))
            {
                // In the predefined layout, the stored address is matched against entry names. The
                // first match fills the button, and with no match the button is left unchanged.
                // Returning here leaves the default and custom toggles alone.
                if (isPreDefinedURLsToggleLayout)
                {
                    ConfigurationFileURL cfu = null;
                    if (ApplicationManager.Instance.PreDefinedURLs != null)
                    {
                        foreach (var item in ApplicationManager.Instance.PreDefinedURLs)
                        {
                            if (customURL == item.Name)
                            {
                                cfu = item;
                                break;
                            }
                        }
                    }

                    if (cfu != null && ApplicationManager.Instance.PreDefinedURLs.Length > 0)
                        openConfigURLSelectionPanelButton.SetText(cfu, configFileURLSelectionPanel);
                    return;
                }

                // A stored custom address selects the custom option and refills the field; with
                // none stored, the default option is selected.
                defaultToggle.isOn = false;
                customToggle.isOn = true;
                customUrl.text = customURL;
            }
            else
            {
                defaultToggle.isOn = true;
                customToggle.isOn = false;
            }
        }

        private bool CheckLocalToggleAvailability()
        {
            var isAnyCacheOfflineCompatible = false;

            _offlineCapableCaches = BaseLicensingManager.Instance.GetOfflineCapableServerCaches();
            isAnyCacheOfflineCompatible = _offlineCapableCaches.Count > 0;

            // The local option can be picked only while at least one cache is offline capable.
            localToggle.interactable = isAnyCacheOfflineCompatible;

            return isAnyCacheOfflineCompatible;
        }

        private void Start()
        {
            _fileCacheManager = Managers.Get<FileCacheManager>();
            // History is split on commas, matching how it is written with ToCSV after a successful
            // custom connection.
            _offlineLicensingViewModel.OnOfflineLicensesChanged = OnOfflineLicensesChanged;

            var domainAddresses = PlayerPrefs.GetString(CUSTOM_URLS, string.Empty);
            if (!string.IsNullOrEmpty(domainAddresses))
            {
                _urls.AddRange(domainAddresses.Split(','));
            }
            KeyboardViewModel.KeyboardInvoked += KeyboardViewModel_KeyboardInvoked;

            // Brings the config-file button's visibility into line with the toggle's starting
            // value.
            OnConfigFileToggleChanged(configFileToggle.isOn);
        }

        private void OnDestroy()
        {
            // The keyboard event is static, so this handler must be removed or it keeps being
            // called after this view is destroyed.
            KeyboardViewModel.KeyboardInvoked -= KeyboardViewModel_KeyboardInvoked;
        }
    }
}

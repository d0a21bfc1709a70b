/*
 * Drives a sign-in panel that authenticates either with a typed user name and password or through
 * a named Active Directory provider, and reflects the result in its header, containers and
 * buttons. SignIn and SignOut run the network work through Task.Run. Each then starts a coroutine
 * that polls a completion flag every frame and applies the outcome on the main thread. The
 * background task and the coroutine share _hasSignedIn, _userName, _error and the completion
 * flags. An Active Directory attempt also starts a timeout coroutine that cancels the provider
 * request. Start restores remembered credentials from PlayerPrefs and wires the input listeners,
 * while Show and UpdateState apply whether sign-in is allowed.
 */
using ActiveDirectory;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Solrelia.BootFiles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Utility;

namespace XR.StartUp
{
    /// <summary>
    /// Manages the UI and logic surrounding the Sign In page.
    /// </summary>
    public class BaseSignInViewModel : MonoBehaviour
    {
        /// <summary>
        /// Shown with true when the offline-licence status check finds features, and with false
        /// after a sign-in whose offline preferences match.
        /// </summary>
        [SerializeField] private OfflineLicensingDialogViewModel _offlineLicensingDialogViewModel = default;
        [SerializeField] private ProgressPanelViewModel _progressPanelVM;
        [SerializeField] private ErrorPanelViewModel _errorPanelVM;
        /// <summary>
        /// Protected so SignInViewModel can recognise keyboard requests aimed at this field.
        /// </summary>
        [SerializeField] protected TMP_InputField _userNameField = default;
        [SerializeField] private TMP_InputField _passwordField = default;
        [SerializeField] private Toggle _rememberMe = default;
        [SerializeField] private ButtonBehaviour _signInButton = default;
        [SerializeField] private ButtonBehaviour _signOutButton = default;
        /// <summary>
        /// Switched on whenever sign-in is not allowed (see Show and UpdateState) and off when it
        /// is.
        /// </summary>
        [SerializeField] private GameObject _disableAll = default;
        /// <summary>
        /// Filled with the static _userName whenever the panel shows a signed-in state.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _connectedAsText = default;

        // SignIn/Out
        [Header("Sign In/Out")]
        [SerializeField] private TextMeshProUGUI _headerText = default;
        /// <summary>
        /// Toggled in opposite states by ChangeSignInUIState from _hasSignedIn; never touched on
        /// the share-link panel.
        /// </summary>
        [SerializeField] private GameObject _signInUI = default;
        [SerializeField] private GameObject _signOutUI = default;

        // ShareLink
        [Header("ShareLink")]
        [SerializeField] private bool _isShareLinkPanel = false;
        [SerializeField] private LobbyViewModel _lobbyVM = default;
        [SerializeField] private TextMeshProUGUI _shareLinkServerNameText = default;
        [SerializeField] private TextMeshProUGUI _shareLinkSessionNameText = default;

        // ActiveDirectory
        private const string USER = "UserName";
        private const string USERS = "UserNames";
        private const string PASSWORD = "Password";
        /// <summary>
        /// Loaded in Start by splitting the USERS pref on commas and written back with ToCSV on
        /// each remembered sign-in.
        /// </summary>
        protected readonly List<string> _userNames = new List<string>();
        /// <summary>
        /// Seconds added to Time.time, so an AD attempt not finished within 120 seconds is timed
        /// out and cancelled.
        /// </summary>
        private readonly float _activeDirectoryTimeoutDuration = 120f;

        [Header("AD Support")]
        [SerializeField] protected ActiveDirectoryUIManager _adUIManager;

        /// <summary>
        /// Invoked with the outcome after each completed sign-in (except on the share-link success
        /// path) and with false after every sign-out.
        /// </summary>
        public Action<bool> SignInStatusChanged;

        /// <summary>
        /// Static, so every instance shares it; Start shows it when the web client already reports
        /// being signed in.
        /// </summary>
        private static string _userName;
        /// <summary>
        /// Kept in step with the input fields by the listeners added in Start and read by
        /// ConnectAsync for password sign-in.
        /// </summary>
        private string _name;
        private string _password;
        /// <summary>
        /// Set in the finally blocks of ConnectAsync and DisconnectAsync and polled per frame by
        /// MonitorSignIn and MonitorSignOut; cleared before each task starts so the monitor waits
        /// for the new task.
        /// </summary>
        private bool _isSignInComplete;
        private bool _isSignOutComplete;
        private bool _hasSignedIn;
        /// <summary>
        /// Reason for the last failed attempt, appended to "Failed to sign in." by MonitorSignIn; a
        /// user cancel leaves it empty.
        /// </summary>
        private string _error;
        /// <summary>
        /// Checked after the awaited endpoint probe so a destroyed panel does not update the AD UI
        /// manager.
        /// </summary>
        private bool _isDestroyed;
        /// <summary>
        /// Handle kept so MonitorSignIn can stop the timeout watcher once the attempt finishes.
        /// </summary>
        private Coroutine _activeDirectoryTimeoutCoroutine;
        /// <summary>
        /// Both flags are reset at each SignIn; a timeout sets both, a user cancel sets only the
        /// cancel flag.
        /// </summary>
        private bool _activeDirectorySignInCancelled;
        private bool _activeDirectoryTimedOut;

        /// <summary>
        /// Method called to show the panel after initialisation.
        /// </summary>
        public void Show(bool canSignIn)
        {
            // Activated before the state refresh so the panel is visible whichever branch follows.
            gameObject.SetActive(true);

            ChangeSignInUIState();

            // When sign-in is not allowed, the panel is covered and AD is marked unavailable;
            // offline-licence status is checked only if the previous licensing version was
            // flexible.
            if (!canSignIn)
            {
                _disableAll.SetActive(true);
                _adUIManager.SetADSignInAvailableAsync(false);

                // Check to see if cached offline licence has been used
                if (BaseLicensingManager.Instance.PreviousLicensingVersion == BaseLicensingManager.LicensingVersion.FlexibleLicensing)
                {
                    CoroutineManager.Start(CheckOfflineLicenseStatus());
                }               
            }
            else if (!_isShareLinkPanel)
            {
                _adUIManager.SetSignInElementsActive(false);
                // Not awaited, so Show returns while the endpoint check continues; CheckForADAsync
                // enables AD sign-in from its result.
                CheckForADAsync();
            }

        }

        /// <summary>
        /// Re-reads the web client's sign-in state and applies the given permission; unlike Show,
        /// it re-enables the credential controls when signed out and probes AD only when not signed
        /// in.
        /// </summary>
        public void UpdateState(bool canSignIn)
        {
            _disableAll.SetActive(!canSignIn);

            _hasSignedIn = WebClientManager.Instance.IsSignedIn;
            ChangeSignInUIState();

            if (!_hasSignedIn)
            {
                SetSignInDetailsGroupBlocked(false);
                _signInButton.interactable = true;

                if (!_isShareLinkPanel)
                {
                    _signOutButton.interactable = false;
                }
            }

            if (!canSignIn)
            {
                // Check to see if cached offline licence has been used
                if (BaseLicensingManager.Instance.PreviousLicensingVersion == BaseLicensingManager.LicensingVersion.FlexibleLicensing)
                {
                    StartCoroutine(CheckOfflineLicenseStatus());
                }
            }
            else if (!_isShareLinkPanel && !_hasSignedIn)
            {
                _adUIManager.SetSignInElementsActive(false);
                CheckForADAsync();
            }
        }

        /// <summary>
        /// Called when the InputField has changed.
        /// </summary>
        public void CheckIfValid()
        {
            // Needs a name longer than 3 characters and a password longer than 1. For example,
            // "abcd" with "ab" enables the button, while "abc" or "a" leaves it disabled.
            _signInButton.interactable = !string.IsNullOrEmpty(_name) && _name.Length > 3 && !string.IsNullOrEmpty(_password) && _password.Length > 1;
        }

        /// <summary>
        /// Starts the sign in procedure, using Active Directory when a provider is given
        /// </summary>
        /// <param name="arg">The identifier of the AD Provider with which to sign in</param>
        public void SignIn(string arg = null)
        {
            if (PreferenceManager.Instance.IsVerboseDebug)
            {
                Debug.Log("[SignIn] Sign in using AD Provider: " + arg);
            }

            // With Remember Me on, the name joins the remembered list and the name, encrypted
            // password and list are saved. With it off, only the name and password keys are
            // removed and the list of names stays.
            if (_rememberMe.isOn)
            {
                _userNames.Append(_userNameField.text, 50);
                PlayerPrefs.SetString(USER, _userNameField.text);
                PlayerPrefs.SetString(PASSWORD, _passwordField.text.Encrypt());
                PlayerPrefs.SetString(USERS, _userNames.ToCSV());
            }
            else
            {
                PlayerPrefs.DeleteKey(USER);
                PlayerPrefs.DeleteKey(PASSWORD);
            }

            // Reset first so a cancel or timeout from an earlier attempt cannot end this one.
            _activeDirectorySignInCancelled = false;
            _activeDirectoryTimedOut = false;

            SetSignInProgressPanelStatus(arg);
            // Cleared before the task starts so MonitorSignIn waits for this attempt's completion
            // rather than a previous one.
            _isSignInComplete = false;
            // Not awaited; ConnectAsync reports back only through the shared fields read by
            // MonitorSignIn.
            Task.Run(async () => await ConnectAsync(arg));

            // A non-empty argument means an AD provider, so the user is told to finish in the
            // browser and the timeout watcher starts.
            if (!string.IsNullOrEmpty(arg))
            {
                _adUIManager.MessagePanel.ShowMessage("Active Directory Sign In", "Check web browser for sign in requirements");
                _activeDirectoryTimeoutCoroutine = StartCoroutine(MonitorActiveDirectorySignInTimeout());
            }

            StartCoroutine(MonitorSignIn());
        }

        /// <summary>
        /// Starts the sign out procedure.
        /// </summary>
        public void SignOut(bool signOutOfActiveDirectory = false)
        {
            _progressPanelVM.ShowProgress("Signing out...", null, true);
            _progressPanelVM.SetProgress(0f, true);
            // Cleared before DisconnectAsync starts so MonitorSignOut waits for it.
            _isSignOutComplete = false;

            Task.Run(async () => await DisconnectAsync(signOutOfActiveDirectory));
            StartCoroutine(MonitorSignOut());
        }

        public void SignInWithProvider(int providerIndex)
        {
            // providerIndex selects an entry of AADManager's ProviderNames, and that name is
            // passed to SignIn as the provider.
            SignIn(AADManager.Instance.ProviderNames[providerIndex]);
        }

        /// <summary>
        /// Resets progress to zero; only AD attempts get a cancel action, wired to
        /// CancelActiveDirectorySignIn.
        /// </summary>
        private void SetSignInProgressPanelStatus(string arg = null)
        {
            _progressPanelVM.SetProgress(0f, true);

            if (string.IsNullOrEmpty(arg))
            {
                _progressPanelVM.ShowProgress("Signing in...", null, true);
            }
            else
            {
                _progressPanelVM.ShowProgress("Active Directory Sign in...", CancelActiveDirectorySignIn, true);
            }
        }

        private async Task CheckForADAsync()
        {
            _adUIManager.SetErrorText("Checking for Active Directory...");

            await AADManager.Instance.StartCheckingForADEndPointsAsync();

            if (!_isDestroyed)
            {
                await _adUIManager.SetADSignInAvailableAsync(AADManager.Instance.IsADSignInAvailable);
            }
        }

        /// <summary>
        /// Runs on the background task and sets _hasSignedIn, _userName and _error; the finally
        /// block sets _isSignInComplete even if an exception escapes, so MonitorSignIn is always
        /// released.
        /// </summary>
        private async Task ConnectAsync(string activeDirectoryProvider)
        {
            try
            {
                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    BaseLicensingManager.Instance.CheckInAllFeatureLicenses();
                }

                // Standard user sign in
                _hasSignedIn = false;

                if (!string.IsNullOrEmpty(activeDirectoryProvider))
                {
                    if (PreferenceManager.Instance.IsVerboseDebug)
                    {
                        Debug.Log($"[SignIn] Requesting AD sign in...");
                    }

                    ADSignInResult signInResult = await AADManager.Instance.SignIn(activeDirectoryProvider);

                    // A FailedWithCache result gets exactly one more attempt, and only if the
                    // first was neither timed out nor cancelled.
                    if (signInResult.result == SignInResult.FailedWithCache && !_activeDirectoryTimedOut && !_activeDirectorySignInCancelled)
                    {
                        if (PreferenceManager.Instance.IsVerboseDebug)
                        {
                            Debug.Log($"[SignIn] Retrying with cleared cache...");
                        }

                        signInResult = await AADManager.Instance.SignIn(activeDirectoryProvider);
                    }

                    if (PreferenceManager.Instance.IsVerboseDebug)
                    {
                        Debug.Log($"[SignIn] Result = {signInResult.result}");
                    }

                    // Timeout is tested before cancel because a timeout sets both flags; with this
                    // order a timeout yields a message, while a user cancel leaves _error empty.
                    if (_activeDirectoryTimedOut)
                    {
                        _error = "Timeout detected whilst performing Active Directory Sign In";
                    }
                    else if (_activeDirectorySignInCancelled)
                    {
                        _error = "";
                    }
                    else if(signInResult.result == SignInResult.SignedIn)
                    {
                        // The AD tokens are passed to the web client; a null or empty returned
                        // string means success.
                        string error = await WebClientManager.Instance.SignInOIDCAsync(signInResult.idToken, signInResult.accessToken);

                        if (string.IsNullOrEmpty(error))
                        {
                            if (PreferenceManager.Instance.IsVerboseDebug)
                            {
                                Debug.Log("[SignIn] Signed in to TVP as " + signInResult.userName + $" ({error})");
                            }

                            _hasSignedIn = true;
                            _userName = signInResult.userName;

                            ApplicationManager.Instance.NotifyTVPConnectionChanged();
                        }
                        else
                        {
                            _error = "Failed to sign in to the TVP server using Active Directory";
                            Debug.LogError("[SignIn] Failed to sign in to TVP - " + error);
                        }
                    }
                    else if (signInResult.result == SignInResult.FailedWithBadID)
                    {
                        _error = "Active Directory sign in failed due to an invalid Client ID.";
                        Debug.LogError("[SignIn] Failed to sign in to AD - Bad Client ID");
                    }
                    else
                    {
                        _error = "Active Directory sign in failed. Please review the log for further details.";
                        Debug.LogError("[SignIn] Failed to sign in to AD");
                    }
                }
                else
                {
                    // _error takes the returned string directly, so a success leaves it null or
                    // empty.
                    string error = await WebClientManager.Instance.SignInAsync(_name, _password);
                    _error = error;

                    if (string.IsNullOrEmpty(error))
                    {
                        _userName = _name;
                        _hasSignedIn = true;

                        ApplicationManager.Instance.NotifyTVPConnectionChanged();
                    }
                }

                // Feature refresh only after a successful sign-in under user-based licensing.
                if (_hasSignedIn && BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    await BaseLicensingManager.Instance.RefreshAvailableUserFeaturesAsync();
                }
            }
            finally
            {
                _isSignInComplete = true;
            }
        }

        /// <summary>
        /// Mirrors ConnectAsync: the web client is always signed out and AD only when requested;
        /// the finally block releases MonitorSignOut.
        /// </summary>
        private async Task DisconnectAsync(bool isActiveDirectory)
        {
            try
            {
                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    await BaseLicensingManager.Instance.CheckInAllFeatureLicensesAsync();
                }

                // Sign out
                WebClientManager.Instance.SignOut();

                if (isActiveDirectory)
                {
                    AADManager.Instance.SignOut();
                }

                if (BaseLicensingManager.Instance.UserBasedLicensing)
                {
                    await BaseLicensingManager.Instance.RefreshAvailableUserFeaturesAsync();
                }
            }
            finally
            {
                _isSignOutComplete = true;
            }
        }

        /// <summary>
        /// Runs on the main thread, waiting frame by frame until ConnectAsync finishes, then
        /// applies the result to the UI.
        /// </summary>
        private IEnumerator MonitorSignIn()
        {
            while (!_isSignInComplete)
            {
                yield return null;
            }

            // The browser message is hidden and the timeout watcher stopped on both success and
            // failure.
            _adUIManager.MessagePanel.gameObject.SetActive(false);

            if (_activeDirectoryTimeoutCoroutine != null)
            {
                StopCoroutine(_activeDirectoryTimeoutCoroutine);
                _activeDirectoryTimeoutCoroutine = null;
            }

            if (_hasSignedIn)
            {
                // Share-link success opens the session and ends here, so progress is not set to 1
                // and SignInStatusChanged is not invoked.
                if (_isShareLinkPanel)
                {
                    OpenShareLinkSession();
                    yield break;
                }

                SetSignInDetailsGroupBlocked(true);
                _signInButton.interactable = false;

                if (!_isShareLinkPanel)
                {
                    _signOutButton.interactable = true;
                }

                _connectedAsText.text = _userName;
                ChangeSignInUIState();

                if (!_isShareLinkPanel)
                {
                    _adUIManager.ProviderSelectionPanel.SetActive(false);
                }

                // With offline licences present, their status is refreshed first (this coroutine
                // waits for it), and the dialog opens only if features exist and the offline
                // preferences match.
                if(BaseLicensingManager.Instance.CheckOfflineLicensesPresent())
                {
                    yield return StartCoroutine(BaseLicensingManager.Instance.UpdateOfflineLicenseFeatureStatus());

                    if(BaseLicensingManager.Instance.AllOfflineLicenseFeatures.Count > 0)
                    {
                        BaseLicensingManager.Instance.CheckOfflinePrefsValid();

                        if(BaseLicensingManager.Instance.OfflinePlayerPrefsMatch)
                        {
                            _offlineLicensingDialogViewModel.ShowDialogPanel(false);
                        }
                    }
                }
            }
            else if (!_activeDirectorySignInCancelled || (_activeDirectorySignInCancelled && _activeDirectoryTimedOut))
            {
                _errorPanelVM.ShowError("Sign In", "Failed to sign in.\n" + _error, true);
            }

            _progressPanelVM.SetProgress(1f, true);
            SignInStatusChanged?.Invoke(_hasSignedIn);
        }

        private IEnumerator MonitorActiveDirectorySignInTimeout()
        {
            // For example, starting at Time.time 10 gives a deadline of 130.
            float timeoutTime = Time.time + _activeDirectoryTimeoutDuration;

            // Ends quietly if the user cancels or sign-in completes first.
            while (!_activeDirectorySignInCancelled && !_isSignInComplete)
            {
                if (Time.time >= timeoutTime)
                {
                    // Set before cancelling so ConnectAsync and MonitorSignIn treat this as a
                    // timeout, not a silent user cancel.
                    _activeDirectoryTimedOut = true;
                    CancelActiveDirectorySignIn();

                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Also the progress panel's cancel action for AD attempts.
        /// </summary>
        private void CancelActiveDirectorySignIn()
        {
            _activeDirectorySignInCancelled = true;
            AADManager.Instance.CancelSignIn();
        }

        /// <summary>
        /// Resets the controls whatever DisconnectAsync did; _hasSignedIn is forced false here
        /// because DisconnectAsync never changes it.
        /// </summary>
        private IEnumerator MonitorSignOut()
        {
            while (!_isSignOutComplete)
            {
                yield return null;
            }

            _hasSignedIn = false;

            _progressPanelVM.SetProgress(1f, true);

            SetSignInDetailsGroupBlocked(false);
            _signInButton.interactable = true;

            if (!_isShareLinkPanel)
            {
                _signOutButton.interactable = false;
            }

            ChangeSignInUIState();
            SignInStatusChanged?.Invoke(false);
        }

        private void ChangeSignInUIState()
        {
            // The share-link panel keeps its authored header and containers.
            if (_isShareLinkPanel)
            {
                return;
            }

            _headerText.text = _hasSignedIn ? "Signed In" : "Sign In";

            _signInUI.SetActive(!_hasSignedIn);
            _signOutUI.SetActive(_hasSignedIn);

            _adUIManager.SetSignedInState(_hasSignedIn);
        }

        /// <summary>
        /// Waits on the status coroutine, then also polls the manager's refreshing flag each frame
        /// before checking for features.
        /// </summary>
        private IEnumerator CheckOfflineLicenseStatus()
        {
            LicensingManager licensingManager = BaseLicensingManager.Instance;

            yield return CoroutineManager.Start(licensingManager.UpdateOfflineLicenseFeatureStatus());

            while(licensingManager.RefreshingOfflineLicenseFeatureStatus)
            {
                yield return null;
            }

            if(licensingManager.AllOfflineLicenseFeatures.Count > 0)
            {
                _offlineLicensingDialogViewModel.ShowDialogPanel(true);
            }
        }

        private void OpenShareLinkSession()
        {
            // Acts only on the share-link panel when the boot files requested a share-link start.
            if (_isShareLinkPanel && BaseBootFilesManager.Instance.StartAsShareLink)
            {
                _lobbyVM.OpenSessionFromShareLink(BaseBootFilesManager.Instance.SessionData);
            }
        }

        /// <summary>
        /// Hook with an empty body here: called with true when signed in and false when signed out,
        /// so derived panels can lock the credential inputs.
        /// </summary>
        protected virtual void SetSignInDetailsGroupBlocked(bool blockSignIn) { }

        #region UNITY

        private void Awake()
        {
            // Runs before any Start, so the AD UI manager is initialised before the panel wires
            // inputs or probes endpoints.
            _adUIManager.Initialise(this as SignInViewModel);
        }

        /// <summary>
        /// Unity's OnDestroy method.
        /// </summary>
        protected virtual void OnDestroy()
        {
            // Lets a pending CheckForADAsync skip the UI update; the listeners removed here are
            // the ones Start added.
            _isDestroyed = true;
            _userNameField.onValueChanged.RemoveAllListeners();
            _passwordField.onValueChanged.RemoveAllListeners();
        }

        /// <summary>
        /// Unity's Start method.
        /// </summary>
        protected virtual void Start()
        {
            // get usernames
            var users = PlayerPrefs.GetString(USERS, string.Empty);

            // An empty pref is skipped, so no empty name enters the list.
            if (!string.IsNullOrEmpty(users))
            {
                _userNames.AddRange(users.Split(','));
            }

            _name = PlayerPrefs.GetString(USER);
            _password = PlayerPrefs.GetString(PASSWORD).Decrypt();
            // Listeners are not attached yet, so the fields are filled and CheckIfValid is called
            // explicitly from the restored values.
            _userNameField.text = _name;
            _passwordField.text = _password;
            _errorPanelVM.SetCloseAction(() => { });
            CheckIfValid();

            // WebClientManager
            _hasSignedIn = WebClientManager.Instance.IsSignedIn;
            // A session already open in the web client is shown as signed in without a new
            // attempt.
            if (_hasSignedIn)
            {
                SetSignInDetailsGroupBlocked(true);
                _signInButton.interactable = false;

                if (!_isShareLinkPanel)
                {
                    _signOutButton.interactable = true;
                }

                _connectedAsText.text = _userName;
            }
            else if (!_isShareLinkPanel)
            {
                _signOutButton.interactable = false;
            }

            ChangeSignInUIState();

            // Add event listener for when the value of the Input Field changes, to make sure the correct text is being displayed.
            _userNameField.onValueChanged.AddListener(delegate (string name)
            {
                _name = name;
                CheckIfValid();
            });
            _passwordField.onValueChanged.AddListener(delegate (string pw)
            {
                _password = pw;
                CheckIfValid();
            });

            // The share-link panel shows the server and session it will open after sign-in.
            if (_isShareLinkPanel && BaseBootFilesManager.Instance.StartAsShareLink)
            {
                _shareLinkServerNameText.text = BaseBootFilesManager.Instance.SessionData.Server;
                _shareLinkSessionNameText.text = BaseBootFilesManager.Instance.SessionData.Name;
            }
        }

        #endregion
    }
}

/*
 * Runs the start-up scene. It prepares singletons, positions the player rig, connects to the
 * licensing and web server, and then shows either the start panels or the multi-user lobby. Awake
 * hides the sign-in, options and share-link panels and registers a file cache manager if none
 * exists. Start fades in and centres the rig, then either creates the web client and runs
 * StartOnValidate, or resets the sign-in state when a client already exists. StartOnValidate waits
 * for licence validation and refreshes preferences, content and licences before showing sign-in
 * options. On a startup-in-progress error it may retry once after a delay.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.Management;
using Solrelia.BootFiles;
using Solrelia.Minimap;
using Solrelia.OpenXR;
using Unity.XR.CoreUtils;
using XR.Utility;
using XR.General;
using XR.External;
using XR.VersionCompatibility;

namespace XR.StartUp
{
    public class StartUpManager : MonoBehaviour
    {
        [SerializeField, Header("Lobby Logo")]
        private Sprite _defaultSolreliaLogo = null;
        [SerializeField]
        private Image _companyLogoImage = null;

        [SerializeField, Header("UI Panel Groups")]
        private GameObject _startUpGroup = null;
        [SerializeField]
        private GameObject _multiUserLobbyGroup = null;

        [SerializeField, Header("Start Up")] 
        private MessagePanelViewModel messagePanelVM = null;
        [SerializeField, Tooltip("The View Model for showing an error panel.")]
        private ErrorPanelViewModel errorPanelVM = null;
        [SerializeField, Tooltip("The View Model for the options dialog.")]
        private StartOptionsViewModel optionsVM = null;
        [SerializeField]
        private GameObject _shareLinkPanel = null;
        [SerializeField, Tooltip("The View Model for showing a progress bar.")]
        private ProgressPanelViewModel progressPanelVM = null;
        [SerializeField, Tooltip("The View Model for the sign in dialog.")]
        private SignInViewModel signInVM = null;
        [SerializeField]
        private ButtonBehaviour startButton = null;
        [SerializeField, Tooltip("The View Model for the Web Service dialog.")]
        private WebServiceViewModel webServiceVM = null;

        /// <summary>
        /// Boot-files singleton read in Awake; its StartAsShareLink flag decides which panel
        /// ShowSignInOptions opens and which server Start connects to.
        /// </summary>
        private BaseBootFilesManager _shareLink = null;
        /// <summary>
        /// Chosen in Start from ApplicationManager.ShowMultiUserLobby and applied through
        /// SetCurrentUIState at the end of Start.
        /// </summary>
        private UIState _currentUIState = UIState.StartUp;
        /// <summary>
        /// Taken from a BoxCollider on this object; its bounds limit navigation in the start-up
        /// scene.
        /// </summary>
        private BoxCollider _navBounds = null;
        /// <summary>
        /// Flips on each startup-in-progress failure, so consecutive failures alternate between an
        /// automatic retry and giving up. A failed keyserver licence check also sets it back to
        /// true.
        /// </summary>
        private bool _autoRetryOnStartupError = true;
        /// <summary>
        /// Seconds AutomaticRetryConnection waits before running StartOnValidate again.
        /// </summary>
        private float _autoRetryDelayTime = 10f;

        public void OnExit() => ApplicationManager.Instance.Exit();

        /// <summary>
        /// Single user goes straight to loading the visualisation scene, while multi-user only
        /// switches the panel groups.
        /// </summary>
        public void OnStart(bool isMultiUser)
        {
            if (isMultiUser)
            {
                SetCurrentUIState(UIState.MultiUserLobby);
            }
            else
            {
                StartCoroutine(MonitorVisualisationSceneLoad());
            }
        }

        public void SetCurrentUIState(UIState newUIState)
        {
            // The lobby needs server version data; without it an error is shown and both the state
            // and the visible groups stay as they were.
            if(newUIState == UIState.MultiUserLobby)
            {
                if(SoftwareVersionManager.Instance.XRServerData == null || SoftwareVersionManager.Instance.XRServerData.VersionNumberData == null)
                {
                    errorPanelVM.ShowError("Collaboration Not Available", "Unable to find Collaboration Software, please check TVP installation");
                    return;
                }
            }

            _currentUIState = newUIState;

            // Both groups are hidden first so that exactly one is visible afterwards; a value the
            // switch does not match leaves both hidden.
            _startUpGroup.SetActive(false);
            _multiUserLobbyGroup.SetActive(false);

            switch (newUIState)
            {
                case UIState.StartUp:
                    _startUpGroup.SetActive(true);
                    break;

                case UIState.MultiUserLobby:
                    // Checked each time the lobby opens, but the HasShown flag limits the warning
                    // to one showing.
                    ShowSoftwareCompatibilityMessageIfNeeded(SoftwareType.XRServer);
                    _multiUserLobbyGroup.SetActive(true);
                    break;
            }
        }

        /// <summary>
        /// Applies preference values to the start UI and checks this client's version against the
        /// server. When refreshSoftwareVersionManager is true, the check runs as the refresh's
        /// callback and so uses freshly fetched data. When it is false, the check uses the data
        /// already held.
        /// </summary>
        public void UpdateContentFromTVP(bool refreshSoftwareVersionManager)
        {
            // Only change if visible
            if (startButton.gameObject.activeSelf)
            {                
                startButton.interactable = !PreferenceManager.Instance.IsSingleUserDisabled;
            }

            ApplicationManager.Instance.HideSceneryBounds(PreferenceManager.Instance.IsHideSceneryBounds);
            DownloadCompanyLogo();

            Task.Run(() => { WebClientManager.Instance.GetDefaultLayoutAsync(); }).Wait();

            // Version checks run only when the web client is enabled.
            if (WebClientManager.Instance.IsEnabled)
            {
                if (refreshSoftwareVersionManager)
                {
                    SoftwareVersionManager.Instance.BeginRefresh(() => ShowSoftwareCompatibilityMessageIfNeeded(SoftwareType.TVP));
                }
                else
                {
                    ShowSoftwareCompatibilityMessageIfNeeded(SoftwareType.TVP);
                }
            }

            ControllerCanvasManager.Instance.DebugPanel.RefreshVisibility();
        }

        /// <summary>
        /// Async void method that returns to the caller at the first await; Unity's synchronization
        /// context resumes OnLogoDownloadFinished on the main thread once the download ends.
        /// </summary>
        private async void DownloadCompanyLogo() => OnLogoDownloadFinished(await WebClientManager.Instance.GetCompanyLogoAsync());

        private void OnLogoDownloadFinished(Texture2D downloadedLogoTex)
        {
            // A null texture falls back to the default logo. Otherwise the sprite covers the whole
            // texture with a centred pivot; for example, a 256x128 texture gives a 256x128 rect
            // with pivot (0.5, 0.5).
            Sprite logoSprite = downloadedLogoTex != null
                ? Sprite.Create(downloadedLogoTex, new Rect(0f, 0f, downloadedLogoTex.width, downloadedLogoTex.height), new Vector2(0.5f, 0.5f))
                : _defaultSolreliaLogo;

            _companyLogoImage.sprite = logoSprite;
            // Kept on the application manager so Start can restore the logo when this scene loads
            // again.
            ApplicationManager.Instance.CompanyLogo = logoSprite;
        }

        /// <summary>
        /// Shows a version warning at most once per software type by reading and then setting the
        /// manager's HasShown flags. A flag is set only when a warning is actually displayed, so a
        /// matching version leaves it unset and the check runs again next time.
        /// </summary>
        private void ShowSoftwareCompatibilityMessageIfNeeded(SoftwareType software)
        {
            SoftwareVersionManager versionManger = SoftwareVersionManager.Instance;

            string messageTitle = "Version Mismatch";
            VersionNumberData compareVersionNumber;

            switch (software)
            {
                case SoftwareType.TVP:
                    // Check if TVP version message has been shown
                    if(versionManger.HasShownTVPMessage)
                    {
                        // TVP message has already been shown, return
                        return;
                    }

                    // A missing server record yields a null version here, which the comparison
                    // below treats as a mismatch.
                    compareVersionNumber = versionManger.TVPData?.VersionNumberData;

                    break;

                case SoftwareType.XRServer:
                    // Check if XRServer version message has been shown
                    if (versionManger.HasShownXRServerMessage)
                    {
                        // XRServer message has already been shown, return
                        return;
                    }

                    compareVersionNumber = versionManger.XRServerData?.VersionNumberData;

                    break;

                default:
                    Debug.LogError("Unhandled SoftwareType in ShowSoftwareCompatibilityMessageIfNeeded, returning");
                    return;
            }

            // Starts at -1, so a missing version number still produces a warning; only a Compare
            // result of 0 at Release detail counts as a match.
            int versionComparison = -1;
            if (compareVersionNumber != null)
            {
                versionComparison = versionManger.ThisAppVersionNumber.Compare(compareVersionNumber, DetailLevel.Release);
            }
            if (versionComparison != 0)
            {
                // Versions do not match, inform user
                string messageBody = versionManger.GetCompatibilityWarningText(software, DetailLevel.Release, versionManger.ThisAppVersionNumber, compareVersionNumber);

                messagePanelVM.ShowMessage(messageTitle, messageBody);

                switch (software)
                {
                    case SoftwareType.TVP:
                        versionManger.HasShownTVPMessage = true;
                        break;
                    case SoftwareType.XRServer:
                        versionManger.HasShownXRServerMessage = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Starts a licence request and polls every frame for up to 120 seconds, aborting the
        /// request on timeout. A valid result shows the sign-in options with sign-in disabled. Any
        /// other result shows an error panel whose close action exits the application.
        /// </summary>
        private IEnumerator PostRegisterLicenseCheck()
        {
            // Start looking for licenses
            BaseLicensingManager.Instance.StartLicenseRequest();

            // Wait for response from server
            progressPanelVM.ShowProgress("Starting Up...");

            float waitUntil = Time.time + 120f;
            while (BaseLicensingManager.Instance.IsChecking)
            {
                if (Time.time > waitUntil)
                {
                    // Waited too long, fake a response
                    BaseLicensingManager.Instance.Abort();
                    break;
                }

                yield return null;
            }

            progressPanelVM.SetProgress(1);

            // Check the timeout error message
            if (BaseLicensingManager.Instance.IsValid)
            {
                ShowSignInOptions(false);
            }
            else
            {            
                errorPanelVM.SetCloseAction(() => ApplicationManager.Instance.Exit());
                errorPanelVM.ShowError("License Error", BaseLicensingManager.Instance.Error);
            }
        }

        private void ShowSignInOptions(bool canSignIn)
        {
            // Share-link launches skip sign-in: the sign-in and options panels are hidden and only
            // the share-link panel shows.
            if (_shareLink.StartAsShareLink)
            {
                signInVM.gameObject.SetActive(false);
                optionsVM.gameObject.SetActive(false);
                _shareLinkPanel.SetActive(true);
            }
            else
            {
                signInVM.Show(canSignIn);
                optionsVM.Show(this);
                signInVM.gameObject.EnsureActive();
                _shareLinkPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Validates against the server, waiting at most 30 seconds and checking once per second.
        /// If IsChecking is already false right after the request is started, the wait and its
        /// progress panel are skipped entirely. The outcome is either success, a scheduled retry,
        /// or the web service dialog.
        /// </summary>
        private IEnumerator StartOnValidate()
        {
            // Start looking for licenses
            bool automaticRetry = false;

            BaseLicensingManager.Instance.StartTVPValidateRequest();

            // Wait for some sort of response from server
            // If licensing validation is already waiting or running then will just report on its status
            if (BaseLicensingManager.Instance.IsChecking)
            {
                progressPanelVM.ShowProgress("Starting Up...");

                float waitUntil = Time.time + 30f;
                while (BaseLicensingManager.Instance.IsChecking)
                {
                    if (Time.time > waitUntil)
                    {
                        // Waited too long, fake a response
                        BaseLicensingManager.Instance.AbortValidateTVP();
                        break;
                    }

                    yield return new WaitForSeconds(1.0f);
                }
            }

            // On success the manager's functionality refresh and the preference refresh are each
            // awaited before content is updated and the keyserver check runs. Sign-in options
            // therefore appear only after both refreshes have finished.
            if (BaseLicensingManager.Instance.IsValid)
            {
                // Need to ensure licences are correctly updated
                // Force refresh of licenses to ensure permissions
                BaseLicensingManager.Instance.RefreshClientFunctionality();
                yield return new WaitWhile(() => BaseLicensingManager.Instance.IsProcessing);

                // Written only after the functionality refresh has completed.
                BaseLicensingManager.Instance.WriteTVPLicensingVersionToPlayerPrefs();

                // Request preport refresh
                PreferenceManager.Instance.BeginRefresh();
                yield return new WaitWhile(() => PreferenceManager.Instance.IsProcessing);

                // Update features from tvp
                UpdateContentFromTVP(true);

                // Keyserver
                yield return StartCoroutine(PerformLicenseCheck());

                ShowSignInOptions(WebClientManager.Instance.IsEnabled);

                progressPanelVM.SetProgress(1);
            }
            else
            {
                // Only an error ending in " StartupInProgress." takes the retry path. On the first
                // such failure the flag flips from true to false and a retry is scheduled after 10
                // seconds. If that retry fails the same way, the flag flips back to true, progress
                // closes and no further retry is scheduled.
                if (!string.IsNullOrEmpty(BaseLicensingManager.Instance.Error) && BaseLicensingManager.Instance.Error.EndsWith(" StartupInProgress."))
                {
                    if (_autoRetryOnStartupError)
                    {
                        _autoRetryOnStartupError = false;
                        automaticRetry = true;
                    }
                    else
                    {
                        _autoRetryOnStartupError = true;
                        progressPanelVM.SetProgress(1);
                    }
                }
                else
                {   
                    // Other failures wait 5 seconds and then open the web service dialog.
                    // Accepting reloads the content and shows sign-in options; declining exits the
                    // application.
                    yield return new WaitForSeconds(5);

                    webServiceVM.Show((state) =>
                    {
                        if (state == true)
                        {
                            UpdateContentFromTVP(true);
                            ShowSignInOptions(WebClientManager.Instance.IsEnabled);
                        }
                        else
                        {
                            ApplicationManager.Instance.Exit();
                        }
                    });

                    webServiceVM.gameObject.EnsureActive();
                    progressPanelVM.SetProgress(1);
                }
            }

            // The connection-changed notification is skipped while a retry is pending, so it is
            // sent for the final outcome rather than for the attempt being retried.
            if (automaticRetry)
            {
                StartCoroutine(AutomaticRetryConnection(_autoRetryDelayTime));
            }
            else
            {
                ApplicationManager.Instance.NotifyTVPConnectionChanged();
            }
        }

        /// <summary>
        /// With user-based licensing the features are requested without waiting. Otherwise the
        /// licence request is polled each frame with no timeout, and a failure re-arms the
        /// automatic retry by setting the flag to true. The final yield always adds one frame.
        /// </summary>
        private IEnumerator PerformLicenseCheck()
        {
            if (BaseLicensingManager.Instance.UserBasedLicensing)
            {
                // Allow the client to work as configured
                BaseLicensingManager.Instance.SetWorkOfflineStatus(false);

                // Retrieve licenses from KeyServer
                BaseLicensingManager.Instance.GetAvailableUserFeatures();
            }
            else
            {
                // Start looking for licenses
                BaseLicensingManager.Instance.StartLicenseRequest();

                // Wait for response from server
                while (BaseLicensingManager.Instance.IsChecking)
                {
                    yield return null;
                }

                // Check the timeout error message
                if (BaseLicensingManager.Instance.IsValid)
                {
                    // Allow the client to work as configured
                    BaseLicensingManager.Instance.SetWorkOfflineStatus(false);                    

                    progressPanelVM.SetProgress(1);
                }
                else
                {
                    _autoRetryOnStartupError = true;
                    progressPanelVM.SetProgress(1);
                }
            }

            yield return null;
        }

        /// <summary>
        /// After the delay a fresh StartOnValidate runs as its own coroutine; this one does not
        /// wait for it.
        /// </summary>
        private IEnumerator AutomaticRetryConnection(float delayTime)
        {
            yield return new WaitForSeconds(delayTime);
            StartCoroutine(StartOnValidate());

            yield break;
        }

        /// <summary>
        /// Called from Start when a web client already exists. It shows sign-in and starts the
        /// preference and functionality refreshes without waiting for them. It passes false so the
        /// version manager is not refreshed again.
        /// </summary>
        private void ResetSignInConnectionState()
        {
            ShowSignInOptions(WebClientManager.Instance.IsEnabled);
            UpdateContentFromTVP(false);
            PreferenceManager.Instance.BeginRefresh();          
            BaseLicensingManager.Instance.RefreshClientFunctionality();
            
            if (BaseLicensingManager.Instance.UserBasedLicensing)
            {
                BaseLicensingManager.Instance.GetAvailableUserFeatures();
            }
        }

        /// <summary>
        /// The fade and the wait both last 0.2 seconds, so the scene switch happens behind a black
        /// screen. The load is polled each frame, and progress jumps from 0 to 1 with no steps in
        /// between.
        /// </summary>
        private IEnumerator MonitorVisualisationSceneLoad()
        {
            // Show the progress count
            progressPanelVM.ShowProgress("Starting Single User ...");
            progressPanelVM.SetProgress(0f);

            // Fade the screen to black and wait for it to finish.
            CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.2f);
            yield return new WaitForSeconds(0.2f);

            // Load the main scene
            AsyncOperation loadOp = SceneManager.LoadSceneAsync("Visualisation");

            //  Wait until the scene has finished being loaded
            while (!loadOp.isDone)
            {
                yield return null;
            }

            // Show the progress count
            progressPanelVM.SetProgress(1.0f);
        }

        private void Awake()
        {
            Camera.main.clearFlags = CameraClearFlags.SolidColor;

            // Create ApplicationManager now so it can call Awake()
            _shareLink = BaseBootFilesManager.Instance;
            ApplicationManager instance = ApplicationManager.Instance;
            // These panels stay hidden until ShowSignInOptions decides which of them to show after
            // validation.
            signInVM.gameObject.SetActive(false);
            optionsVM.gameObject.SetActive(false);
            _shareLinkPanel.SetActive(false);

            // Hide 2D minimap
            MinimapManager.Instance.SetMinimapAvailability(false);

            // A cache manager is added only when none is registered, so an existing one is kept;
            // the offline licensing dialog reads its CurrentServerCache.
            if(!Managers.Has<FileCacheManager>())
            {
                Managers.Add<FileCacheManager>(new TutorialSupportedCacheManager(ApplicationManager.XR_COMMON_FOLDER_PATH));
            }
        }

        private void Start()
        {
            _navBounds = GetComponent<BoxCollider>();

            SceneColoursManager.Instance.Initialise();

            // Fade the screen from black and wait for it to finish.
            Color fromColor = new Color(0f, 0f, 0f, 0f);
            CameraFadeManager.Instance.FadeToColorOverTime(fromColor, 2f);

            // Read here but applied only at the end of Start, after the server connection has
            // begun.
            _currentUIState = ApplicationManager.Instance.ShowMultiUserLobby ? UIState.MultiUserLobby : UIState.StartUp;
            NavigationBehaviour.Instance.SetNavigationBounds(_navBounds.bounds);
            NavigationBehaviour.Instance.StartNavigation();

            // Need to centre the Rig to the walls viewing box
            ApplicationManager.Instance.PlayerTransform.position = new Vector3(0, 0, 0);
            // The rig is zeroed first, so the camera's world position reflects only its offset
            // within the rig. Negating x and z places the camera over the origin; for example, a
            // camera at (1.5, 1.7, -0.5) moves the rig to (-1.5, 0, 0.5). Zeroing y keeps the
            // floor height.
            Vector3 xzAdjust = -Camera.main.transform.position;
            xzAdjust.y = 0;
            ApplicationManager.Instance.PlayerTransform.position = xzAdjust;

            // Reuses a logo from an earlier visit; otherwise the image keeps its serialized sprite
            // until a download finishes.
            if(ApplicationManager.Instance.CompanyLogo != null)
            {
                _companyLogoImage.sprite = ApplicationManager.Instance.CompanyLogo;
            }

            // Need to set the tracking origin back as it may have been changed during previous sessions
            BaseDeviceManager.Instance.SetXROriginTrackingMode(XROrigin.TrackingOriginMode.Floor);

            // Setup the login server by checking if a web client has been created
            if (WebClientManager.Instance == null)
            {
                // Check if we were launched as share link
                string baseServerUrl;

                // The server is chosen in this order: the share-link session server, then the
                // saved custom URL, then a built-in default picked by IsProApp.
                if(_shareLink.StartAsShareLink)
                {
                    // Get the server (and protocol)
                    baseServerUrl = _shareLink.SessionData.Server;
                }
                else
                {
                    ApplicationManager appInstance = ApplicationManager.Instance;

                    // Check for last server from last launch if Pres or Teach/Learn/Assess
                    baseServerUrl = appInstance.CustomUrl;

                    if (string.IsNullOrEmpty(baseServerUrl))
                    {
                        if (appInstance.IsProApp)
                        {                            
                            // App is Pres, use the default Pres server
                            baseServerUrl = "https://pres-server.example";
                        }
                        else
                        {                            
                            // Is Learn/Assess, use the default Learn/Assess server
                            baseServerUrl = "http://203.0.113.10";                            
                        }
                    }
                }

                // Create a valid web client manager (this will complete a server get request)
                WebClientManager.Create(baseServerUrl);

                // Wait until some sort of server response before allowing connection
                StartCoroutine(StartOnValidate());
            }
            else
            {
                // Reset the server connection status for a new sign in
                ResetSignInConnectionState();
            }

            // Applied last. If the lobby is requested without server version data,
            // SetCurrentUIState shows an error and leaves the panel groups untouched.
            SetCurrentUIState(_currentUIState);
        }
    }
}

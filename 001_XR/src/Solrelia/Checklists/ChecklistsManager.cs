/*
 * Runs the checklist feature for a multi-user session: the host browses checklist templates and
 * saved instances, checks one out and edits it, and every client mirrors the host's view through
 * network actions. On the host, a template or instance id goes to the file cache, which returns a
 * cached file. That file is loaded in the background and monitored by a coroutine, and the result
 * becomes _currentChecklist. Local edits raise C# events and, on the host, are sent through the
 * layout action listener. Clients apply the matching NetworkReceive calls, or queue them as
 * late-join actions until a checklist has loaded. Exiting offers to save, delete or discard, then
 * broadcasts that no checklist is open.
 */
using Solrelia.InteractionMenu;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Solrelia.OpenXR;
using System.IO;
using XR;
using XR.Assembly;
using XR.General;
using XR.External;
using XR.MultiUserClient;
using XR.UI;
using XR.Utility;
using System;
using XR.ProductionLayout;

namespace Solrelia.Checklists
{
    /// <summary>
    /// Only one of these is expected per scene, because Awake overwrites Instance. Whether it acts
    /// as host or client follows the presenter state reported by the network client.
    /// </summary>
    public class ChecklistsManager : MonoBehaviour
    {
        /// <summary>
        /// Starts as true, so a session without a network client behaves as host.
        /// OnPresenterStateChanged keeps it in sync with the presenter role.
        /// </summary>
        private bool _isHost = true;
        
        [SerializeField] private ChecklistsPanel _checklistsPanel;
        [SerializeField] private GameObject _hostNotViewingChecklistBlockingPanel;
        [SerializeField] private CanvasGroup _panelCanvasGroup;
        [SerializeField] private ChecklistPinManager _pinManager;
        [SerializeField] private ChecklistPartSelectManager _partSelectManager;
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private Button _backButton;
        [SerializeField] private InteractionMenuToggle _pinToggle;
        [SerializeField] private InteractionMenuToggle _partSelectToggle;

        [Header("Panels")]
        [SerializeField] private ChecklistIdentifierSelectionPanel _checklistIdentifierSelectionPanel;
        [SerializeField] private ChecklistInstanceSelectionPanel _checklistInstanceSelectionPanel;
        [SerializeField] private ChecklistOverviewPanel _checklistOverviewPanel;
        [SerializeField] private ChecklistStepPanel _checklistStepPanel;

        [SerializeField] private ProgressPanelViewModel _progressPanelVM;
        [SerializeField] private ErrorPanelViewModel _errorPanelVM;
        [SerializeField] private QuestionDialogViewModel _openChecklistQDVM;
        [SerializeField] private QuestionDialogViewModel _saveChecklistQDVM;

        [Header("Licensing")]
        [SerializeField] private CanvasGroup _licensedCommentsCV;
        [SerializeField] private GameObject _noLicensedCommentsMessage;

        [Header("Step Status Indicator Settings")]
        [SerializeField] private StepStatusIndicatorSettings _settingsGreen;
        [SerializeField] private StepStatusIndicatorSettings _settingsOrange;
        [SerializeField] private StepStatusIndicatorSettings _settingsRed;
        [SerializeField] private StepStatusIndicatorSettings _settingsUndefined;

        private FileCacheManager _cacheManager;
        private LoadChecklistFile _loadChecklistFile;
        private ExperienceFileLoaded _checklistExpFileLoader;
        /// <summary>
        /// Set in Awake. A later instance replaces an earlier one.
        /// </summary>
        public static ChecklistsManager Instance { get; private set; }

        private ChecklistIdentifier _currentIdentifier;
        private ChecklistInstanceIdentifier _currentInstanceIdentifier;
        [Header("Serialized for Debug")]
        private Checklist _currentChecklist;
        private ChecklistInstanceIdentifier[] _templateInstances;

        /// <summary>
        /// Kept so that the back button knows which screen to return from. Only SetInterfaceState
        /// assigns it.
        /// </summary>
        private ChecklistInterfaceState _currentInterfaceState;

        public Checklist CurrentChecklist { get { return _currentChecklist; } }

        public StepStatusIndicatorSettings StatusIndicatorGreen { get { return _settingsGreen; } }
        public StepStatusIndicatorSettings StatusIndicatorOrange { get { return _settingsOrange; } }
        public StepStatusIndicatorSettings StatusIndicatorRed { get { return _settingsRed; } }
        public StepStatusIndicatorSettings StatusIndicatorUndefined { get { return _settingsUndefined; } }
        public bool IsHost { get { return _isHost; } }
        public bool IsAdhocCreationMode { get; private set; }
        public ErrorPanelViewModel ErrorPanel { get { return _errorPanelVM; } }

        /// <summary>
        /// Assigned only in Awake, and only when a network client exists. While it is null, no
        /// Network* send does anything.
        /// </summary>
        private ILayoutActionListener _actionListener;
        private bool _initialised = false;

        /// <summary>
        /// True after a template load, which creates a new instance, and false after loading a
        /// saved instance. It decides whether exiting offers save or delete, and it forces a save
        /// even when nothing was edited.
        /// </summary>
        private bool _isFirstCheckout = false;

        private bool _hostIsViewingChecklist;
        /// <summary>
        /// Set when the late-join queues receive an entry. It is cleared only after those queues
        /// have been replayed onto a loaded checklist.
        /// </summary>
        private bool _hasUnappliedLateJoinActions = false;
        /// <summary>
        /// Holds the most recent server error from either identifier query. It is overwritten on
        /// each call, including with an empty value on success.
        /// </summary>
        private string _error;

        /// <summary>
        /// Each event below fires locally on host and client alike. Only the host also forwards the
        /// change over the network.
        /// </summary>
        public System.Action<ChecklistInterfaceState> InterfaceStateChanged;
        public System.Action<ChecklistStep> CurrentStepChanged;
        public System.Action<ChecklistStep> StepEdited;
        public System.Action<ChecklistStep> StepAdded;
        public System.Action StepRemoved;
        public System.Action<bool> HostStatusChanged;
        public System.Action<bool> AdhocCreationModeChanged;

        /// <summary>
        /// When the feature is disabled by preference, by licence, or by a single-user or panoramic
        /// menu mode, the method returns early. In that case the presenter-change handler is never
        /// attached.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _checklistsPanel.Initialise(this);

            if (!PreferenceManager.Instance.EnableChecklists
                    || !BaseLicensingManager.Instance.ChecklistsLicense
                    || InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.SingleUserLayouts
                    || InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.PanoramicImages)
            {
                SetModeActiveState(false);
                _checklistsPanel.ClosePanel();
                return;
            }

            // Everything in this block applies only in a networked session.
            if (BaseNetworkClientMain.Instance != null)
            {
                if (!BaseLicensingManager.Instance.CommentsLicense)
                {
                    _licensedCommentsCV.interactable = false;
                    _noLicensedCommentsMessage.SetActive(true);
                }

                // Applies the current presenter role once before subscribing, so the first role is
                // handled even if no change event ever arrives.
                OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
                BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
                _actionListener = ApplicationManager.Instance.LayoutActionListener;
            }
        }

        private void Start()
        {
            _checklistsPanel.SetPanelIsShowing(false);
        }

        private void OnDestroy()
        {
            if (BaseNetworkClientMain.Instance != null && BaseLicensingManager.Instance.ChecklistsLicense)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            }
        }

        /// <summary>
        /// Detaches the menu-mode handler that Initialise attached, then destroys the panel and its
        /// object.
        /// </summary>
        public void Deactivate()
        {
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            _checklistsPanel.DestroyPanel();
            Destroy(_checklistsPanel.gameObject);
        }

        /// <summary>
        /// Runs its body only once, however many times the mode is activated. Only the host fetches
        /// templates, because clients wait for the host to broadcast what to load.
        /// </summary>
        private void Initialise()
        {
            if (!_initialised)
            {
                _cacheManager = Managers.Get<FileCacheManager>();

                _checklistStepPanel.Initialise();
                InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
                BaseComponentManagerBase.Instance.NewComponentInstanceAdded += OnNewComponentInstanceAdded;

                if (_isHost)
                {
                    // The templates are fetched on a worker thread and shown on the main thread,
                    // so a slow server does not stall rendering.
                    Task.Run(GetAvailableChecklistIdentifiers).ContinueWith(t => DisplayChecklistIdentifiersSelection(t.Result), TaskScheduler.FromCurrentSynchronizationContext());
                }
                else
                {
                    SetInterfaceState(ChecklistInterfaceState.NoHostChecklist);
                }
            }

            _initialised = true;
        }

        /// <summary>
        /// Activating also triggers the one-time Initialise. Deactivating turns off the pin and
        /// part-select toggles if they are on, so neither placement nor part selection stays active
        /// while the mode is off.
        /// </summary>
        public void SetModeActiveState(bool active)
        {
            if (active)
            {
                Initialise();
            }

            _pinManager.SetPinActiveStates(active);

            if (!active)
            {
                if (_pinToggle.LinkedToggle != null && _pinToggle.LinkedToggle.isOn)
                {
                    _pinToggle.SetToggleState(false);
                }

                if (_partSelectToggle.LinkedToggle != null && _partSelectToggle.LinkedToggle.isOn)
                {
                    _partSelectToggle.SetToggleState(false);
                }
            }
        }

        private void SetAdhocMode(bool isAdhocMode)
        {
            IsAdhocCreationMode = isAdhocMode;
            AdhocCreationModeChanged?.Invoke(IsAdhocCreationMode);
        }

        /// <summary>
        /// Asks whether to start a fresh ad-hoc checklist or open a saved one. The first action
        /// creates one locally. The second fetches the saved ad-hoc instances on a worker thread
        /// and awaits them before showing the list.
        /// </summary>
        public void AdhocModeSelected()
        {
            _openChecklistQDVM.Show("Do you want to start a new Ad-Hoc Checklist, or open a previously saved Ad-Hoc Checklist?", EDialogButtons.All,
            () =>
            {
                EnterAdhocCreationMode();
            },
            async () =>
            {
                // Passing a null identifier makes the filter keep only instances whose TemplateId
                // is "Adhoc".
                DisplayChecklistInstancesSelection(await Task.Run(() => GetChecklistInstanceIdentifiersForChecklist(null)));
            });

            _openChecklistQDVM.SetTitleText("Ad-Hoc Checklists");
        }

        /// <summary>
        /// Builds an in-memory checklist with one default step, without loading a file. The host
        /// announces it with an empty id and an instance flag of true. A client reaches this method
        /// from that same broadcast and then replays any queued late-join actions onto the new
        /// checklist.
        /// </summary>
        private void EnterAdhocCreationMode()
        {
            UnityEngine.Debug.LogWarning("Entering Adhoc Creation Mode");
            SetAdhocMode(true);

            _currentChecklist = new Checklist();
            _currentChecklist.InitialiseAsAdhoc();
            _currentChecklist.Steps.Add(GetDefaultAdhocStep());

            SetInterfaceState(ChecklistInterfaceState.ChecklistOverview);
            _checklistOverviewPanel.DisplayOverview(_currentChecklist, IsHost);
            _checklistStepPanel.ResetInterface();

            if (_isHost)
            {
                // An empty id with isInstanceLoad set to true is what
                // NetworkReceiveChecklistLoadAsync reads as "enter ad-hoc mode" on the clients.
                NetworkSendChecklistLoad(true, Guid.Empty);
            }
            else
            {
                ApplyLateUserJoinActions();
            }
        }

        /// <summary>
        /// On a server error this returns an empty list rather than null, so the selection panel
        /// shows no entries instead of failing.
        /// </summary>
        public List<ChecklistIdentifier> GetAvailableChecklistIdentifiers()
        {
            (ChecklistIdentifier[] identifiers, string error) = Task.Run<(ChecklistIdentifier[], string)>(() => { return WebClientManager.Instance.GetAvailableChecklistsAsync(); }).Result;
            _error = error;

            if (!string.IsNullOrEmpty(_error))
            {
                UnityEngine.Debug.LogError("Error acquiring checklists - " + _error);
                return new List<ChecklistIdentifier>();
            }

            return new List<ChecklistIdentifier>(identifiers);
        }

        /// <summary>
        /// Fetches every instance for the current session and filters them on the client. A null
        /// identifier keeps instances whose TemplateId is "Adhoc". Otherwise an instance is kept
        /// only if its TemplateId parses as a GUID equal to identifier.Id. For example, a
        /// TemplateId of "Adhoc" fails the parse and is dropped when a template is given.
        /// </summary>
        private List<ChecklistInstanceIdentifier> GetChecklistInstanceIdentifiersForChecklist(ChecklistIdentifier identifier)
        {
            (ChecklistInstanceIdentifier[] instances, string error) = Task.Run<(ChecklistInstanceIdentifier[], string)>(() => { return WebClientManager.Instance.GetChecklistInstancesAsync(MultiUserGlobalData.SessionName); }).Result;
            _error = error;

            // An error is logged but does not return early. Any instances that came back alongside
            // it are still filtered.
            if (!string.IsNullOrEmpty(_error))
            {
                UnityEngine.Debug.LogError("Error acquiring checklist instances - " + _error);
            }

            List<ChecklistInstanceIdentifier> filteredInstances = new List<ChecklistInstanceIdentifier>();
            
            if (instances != null)
            {
                foreach (ChecklistInstanceIdentifier instance in instances)
                {
                    Guid checklistTemplateId = Guid.Empty;
                    bool ingoredParseResult = Guid.TryParse(instance.TemplateId, out checklistTemplateId);

                    if ((identifier == null && instance.TemplateId == "Adhoc") || (identifier != null && ingoredParseResult && checklistTemplateId == identifier.Id))
                    {
                        filteredInstances.Add(instance);
                    }
                }
            }

            return filteredInstances;
        }

        [System.Obsolete]
        private void AcquireChecklistFile(bool isInstanceLoad, Guid checklistID)
        {
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            string expFilename = isInstanceLoad ? "ChecklistInstance.exp" : "Checklist.exp";
            string filename = _cacheManager.RequestTemplate(checklistID, expFilename, isInstanceLoad);

            if (string.IsNullOrEmpty(filename))
            {
                UnityEngine.Debug.LogError("Failed to acquire checklist");
                _errorPanelVM.ShowError("Checklist Error", "Failed to acquire checklist", true);
                return;
            }

            if (_isHost)
            {
                NetworkSendChecklistLoad(isInstanceLoad, checklistID);
            }

            UnityEngine.Debug.Log("Successfully acquired checklist with filename = " + filename);
            LoadChecklist(Path.Combine(_cacheManager.CachePath, filename), isInstanceLoad);
        }

        /// <summary>
        /// Follows the same steps as AcquireChecklistFile but awaits the cache request. Clients use
        /// this from NetworkReceiveChecklistLoadAsync.
        /// </summary>
        private async Task AcquireChecklistFileAsync(bool isInstanceLoad, Guid checklistID)
        {
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            string expFilename = isInstanceLoad ? "ChecklistInstance.exp" : "Checklist.exp";
            string filename = await _cacheManager.RequestTemplateAsync(checklistID, expFilename, isInstanceLoad);

            if (string.IsNullOrEmpty(filename))
            {
                UnityEngine.Debug.LogError("Failed to acquire checklist");
                _errorPanelVM.ShowError("Checklist Error", "Failed to acquire checklist", true);
                return;
            }

            if (_isHost)
            {
                NetworkSendChecklistLoad(isInstanceLoad, checklistID);
            }

            UnityEngine.Debug.Log("Successfully acquired checklist with filename = " + filename);
            LoadChecklist(Path.Combine(_cacheManager.CachePath, filename), isInstanceLoad);
        }

        [System.Obsolete]
        private bool SaveChecklistInstance(Checklist checklist, bool isAdhocSave = false)
        {
            checklist.ModelId = AssemblyManager.Instance.Id;
            checklist.SessionName = MultiUserGlobalData.SessionName;
            if (ExperienceData.Experience != null)
            {
                checklist.ExperienceName = ExperienceData.Experience.Name;
            }

            PrepareChecklistForSave(checklist);

            // Built only after the fields above and PrepareChecklistForSave have run, so the
            // captured values are part of what gets packed.
            checklist.ZipData = ZipUtilities.SaveToZipBytes(checklist, "Checklist.xml");

            string error = Task.Run<string>(() => { return WebClientManager.Instance.UploadChecklistAsync(checklist, checklist.CheckedOutInstanceID, isAdhocSave); }).Result;
            if (!string.IsNullOrEmpty(error))
            {
                _errorPanelVM.ShowError("Failed to Save Checklist", error, true);
                return false;
            }

            UnityEngine.Debug.Log("Successfully saved and uploaded checklist to server");
            return true;
        }

        /// <summary>
        /// Follows the same steps as SaveChecklistInstance, with the upload awaited.
        /// </summary>
        private async Task<bool> SaveChecklistInstanceAsync(Checklist checklist, bool isAdhocSave = false)
        {
            checklist.ModelId = AssemblyManager.Instance.Id;
            checklist.SessionName = MultiUserGlobalData.SessionName;
            if (ExperienceData.Experience != null)
            {
                checklist.ExperienceName = ExperienceData.Experience.Name;
            }

            PrepareChecklistForSave(checklist);

            checklist.ZipData = ZipUtilities.SaveToZipBytes(checklist, "Checklist.xml");

            string error = await WebClientManager.Instance.UploadChecklistAsync(checklist, checklist.CheckedOutInstanceID, isAdhocSave);
            if (!string.IsNullOrEmpty(error))
            {
                _errorPanelVM.ShowError("Failed to Save Checklist", error, true);
                return false;
            }

            UnityEngine.Debug.Log("Successfully saved and uploaded checklist to server");
            return true;
        }

        /// <summary>
        /// The result is only logged, so a failed delete does not stop the caller from continuing.
        /// </summary>
        public async Task DeleteChecklistInstanceAsync(Guid checklistInstanceID)
        {
            string error = await WebClientManager.Instance.DeleteTemplateInstanceAsync(checklistInstanceID);
            UnityEngine.Debug.Log(string.Format("Delete for {0}, error = '{1}'", checklistInstanceID, error));
        }

        /// <summary>
        /// Must run before the checklist is packed for upload, so that the viewpoint and the linked
        /// part ids are current.
        /// </summary>
        public void PrepareChecklistForSave(Checklist checklist)
        {
            CapturePositionsForChecklist(checklist);
            checklist.SaveAllStepsLinkedPartComponentInstanceIDs();
        }

        /// <summary>
        /// Stores the user's viewpoint relative to the model root, so it stays valid if the model
        /// is moved. The camera position and the gaze hit point are converted into root-local
        /// space. The rotation is made relative by applying the inverse root rotation, then kept as
        /// Euler angles.
        /// </summary>
        private void CapturePositionsForChecklist(Checklist checklist)
        {
            Transform camTransform = Camera.main.transform;
            Transform modelRootTransform = null; // Checklists should always use the model root even if exp has transform
            if (modelRootTransform == null) modelRootTransform = AssemblyManager.Instance.Root.transform;

            Vector3 modelLookAtPosition = modelRootTransform.InverseTransformPoint(GazeManager.Instance.PointerRay.Hit.point);
            Vector3 userPosition = modelRootTransform.InverseTransformPoint(camTransform.position);
            Vector3 userRotation = (Quaternion.Inverse(modelRootTransform.rotation) * camTransform.rotation).eulerAngles;

            checklist.UserPosition = userPosition.ToFullString();
            checklist.UserRotation = userRotation.ToFullString();
            checklist.ModelPosition = modelLookAtPosition.ToFullString();
        }

        /// <summary>
        /// Creates a fresh loader for every load. MonitorChecklistLoad polls it each frame. A
        /// template load, where isInstanceLoad is false, is passed on as a first checkout.
        /// </summary>
        private void LoadChecklist(string checklistFileFullPath, bool isInstanceLoad)
        {
            _loadChecklistFile = new LoadChecklistFile();
            _loadChecklistFile.IsInstanceLoad = isInstanceLoad;
            _checklistExpFileLoader = new ExperienceFileLoaded(_loadChecklistFile);
            _checklistExpFileLoader.LoadInBackground(false, checklistFileFullPath);

            _checklistsPanel.SetPanelIsShowing(true);

            _progressPanelVM.ShowProgress("Checking out Checklist...", null, true);
            StartCoroutine(MonitorChecklistLoad(OnChecklistLoadCompleted, !isInstanceLoad));
        }

        /// <summary>
        /// Updates the progress panel once per frame until the loader completes. The loaded
        /// callback runs only when there is no error. The loader reference is cleared afterwards,
        /// so the loader object is not kept after the load.
        /// </summary>
        private IEnumerator MonitorChecklistLoad(System.Action<bool> onChecklistLoadedAction, bool isFirstCheckout)
        {
            bool hasLoaded = false;
            // Update progress while loading
            while (!_checklistExpFileLoader.IsComplete)
            {
                _progressPanelVM.SetProgress(_checklistExpFileLoader.Progress, true);

                yield return null;
            }

            if (_checklistExpFileLoader.IsError)
            {
                _errorPanelVM.SetCloseAction(() => { });
                _errorPanelVM.ShowError("Checklist", _checklistExpFileLoader.Error, true);
            }
            else
            {
                hasLoaded = true;
            }

            if (hasLoaded)
            {
                onChecklistLoadedAction.Invoke(isFirstCheckout);
            }

            _checklistExpFileLoader = null;
            _progressPanelVM.SetProgress(1f, true);
        }

        /// <summary>
        /// Takes the parsed checklist from the file loader. A first checkout with a known template
        /// is initialised under the template's name. A host then checks out a new server instance
        /// and shows the overview only if that succeeds. Every other case shows the overview at
        /// once. Parts are linked in a coroutine after the layout has loaded.
        /// </summary>
        private void OnChecklistLoadCompleted(bool isFirstCheckout)
        {
            SetAdhocMode(false);

            _isFirstCheckout = isFirstCheckout;

            _currentChecklist = _loadChecklistFile.ChecklistDefinition;

            // On a client, _currentIdentifier is normally null because clients never pick a
            // template, so a template load falls through to a plain Initialise.
            if (isFirstCheckout && _currentIdentifier != null)
            {
                _currentChecklist.InitialiseAsHost(_currentIdentifier.Name);
            }
            else
            {
                _currentChecklist.Initialise();
            }

            if (isFirstCheckout && _isHost)
            {
                bool checkoutSucess = CheckoutChecklistInstance(_currentIdentifier, _currentChecklist);

                if (checkoutSucess)
                {
                    DisplayChecklistOverview(_currentChecklist, true);
                }
            }
            else
            {
                // A host that opened a saved instance reuses that instance's id, so later saves
                // overwrite it on the server instead of creating a new one.
                if (_isHost)
                {
                    _currentChecklist.CheckedOutInstanceID = _currentInstanceIdentifier.Id;
                }

                DisplayChecklistOverview(_currentChecklist, false);
                // If the client's late-join queue filled before this checklist arrived, it is
                // replayed now, once the steps exist.
                if (!_isHost && _hasUnappliedLateJoinActions)
                {
                    ApplyLateUserJoinActions();
                }
            }

            _checklistStepPanel.ResetInterface();

            StartCoroutine(GetSelectedPartsWhenLayoutLoadComplete());
        }

        /// <summary>
        /// Lets the open checklist resolve parts that appear after it was loaded. This handler is
        /// attached in Initialise.
        /// </summary>
        void OnNewComponentInstanceAdded(int componentInstance)
        {
            if (_currentChecklist != null)
            {
                _currentChecklist.NotifyComponentInstanceAvailable(componentInstance);
            }
        }

        /// <summary>
        /// Steps store part ids. These can only be linked to component instances once the
        /// production layout has loaded them.
        /// </summary>
        private IEnumerator GetSelectedPartsWhenLayoutLoadComplete()
        {
            yield return new WaitUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded);
            _currentChecklist.LinkAllStepsComponentInstancesFromIDs();
        }

        /// <summary>
        /// Replays queued edits in a fixed order: step additions and removals in the order they
        /// arrived, then the latest value of each field for each step, and then the current step.
        /// Adds must come first, because later modifications and the step change index into steps
        /// that the adds create.
        /// </summary>
        private void ApplyLateUserJoinActions()
        {
            if (_lateUserJoinChecklistStepAddCommands != null)
            {
                foreach (KeyValuePair<ChecklistModificationType, int> stepAddCommand in _lateUserJoinChecklistStepAddCommands)
                {
                    // Stored pairs hold the type as the Key and the step index as the Value, so
                    // the two are swapped back into argument order here.
                    NetworkReceiveChecklistStepModify(stepAddCommand.Value, (int)stepAddCommand.Key, "");
                }
            }

            if (_lateUserJoinChecklistModifications != null)
            {
                foreach (var stepModifications in _lateUserJoinChecklistModifications)
                {
                    foreach (var stepModification in stepModifications.Value)
                    {
                        NetworkReceiveChecklistStepModify(stepModifications.Key, stepModification.Key, stepModification.Value);
                    }
                }
            }

            // With no stored step, this is -1, which shows the overview.
            NetworkReceiveChecklistStepChange(_lateUserJoinChecklistStep);

            _hasUnappliedLateJoinActions = false;
        }

        /// <summary>
        /// Asks the server for a new instance of the chosen template in this session and records
        /// the returned id on the checklist. Later saves and deletes address that id.
        /// </summary>
        private bool CheckoutChecklistInstance(ChecklistIdentifier identifier, Checklist checklist)
        {
            (Guid instanceId, string error) = Task.Run<(Guid, string)>(() => { return WebClientManager.Instance.CheckoutNewTemplateInstanceAsync(_currentIdentifier.Id, _currentIdentifier.Name, _currentIdentifier.Description, MultiUserGlobalData.SessionName); }).Result;

            if (string.IsNullOrEmpty(error) || instanceId != Guid.Empty)
            {
                checklist.CheckedOutInstanceID = instanceId;
                UnityEngine.Debug.Log("Successfully checked out checklist, checked out with InstanceID = " + checklist.CheckedOutInstanceID);
                return true;
            }
            else
            {
                _errorPanelVM.ShowError("Failed to Checkout Checklist", error, true);
                return false;
            }
        }

        /// <summary>
        /// The comparison ignores case. For example, "Line A" clashes with an existing "line a". It
        /// queries the server on every call and compares against the current template's instances
        /// only.
        /// </summary>
        public bool CheckNewInstanceNameIsUnique(string newInstanceName)
        {
            newInstanceName = newInstanceName.ToLower();

            foreach (ChecklistInstanceIdentifier instanceIdentifier in GetChecklistInstanceIdentifiersForChecklist(_currentIdentifier))
            {
                if (newInstanceName == instanceIdentifier.Name.ToLower())
                {
                    return false;
                }
            }

            return true;
        }

        private void DisplayChecklistIdentifiersSelection(List<ChecklistIdentifier> identifiersToShow)
        {
            SetInterfaceState(ChecklistInterfaceState.SelectChecklistIdentifier);
            _checklistIdentifierSelectionPanel.DisplayChecklistIdentifiers(identifiersToShow);
        }

        /// <summary>
        /// An empty list shows an error instead of switching to an empty selection screen.
        /// </summary>
        private void DisplayChecklistInstancesSelection(List<ChecklistInstanceIdentifier> instanceIdentifiersToShow)
        {
            if (instanceIdentifiersToShow.Count > 0)
            {
                SetInterfaceState(ChecklistInterfaceState.SelectChecklistInstance);
                _checklistInstanceSelectionPanel.DisplayChecklistInstances(instanceIdentifiersToShow);
            }
            else
            {
                _errorPanelVM.ShowError("No Instances Found", "No Instances of the selected Checklist were found. Checkout a new Instance to view and modify this Checklist", true);
            }
        }

        private void DisplayChecklistOverview(Checklist checklist, bool isHostNewInstance)
        {
            SetInterfaceState(ChecklistInterfaceState.ChecklistOverview);
            _checklistOverviewPanel.DisplayOverview(checklist, isHostNewInstance);
        }

        /// <summary>
        /// The panel is given the step's position found by reference in the list. The network
        /// message carries the step's own StepIndex.
        /// </summary>
        public void DisplayChecklistStepDetails(ChecklistStep step)
        {
            SetInterfaceState(ChecklistInterfaceState.StepDetails);
            int stepIndex = GetStepIndex(step);
            _checklistStepPanel.DisplayChecklist(_currentChecklist, stepIndex);
            NetworkSendChecklistStepChanged(step.StepIndex);
        }

        /// <summary>
        /// Every sub-panel and the pin toggle are hidden first, and both mode toggles are reset.
        /// Each state then shows only what it needs, so no stale panel or active placement mode
        /// remains from a previous screen. The back button appears only on the host.
        /// </summary>
        private void SetInterfaceState(ChecklistInterfaceState newInterfaceState)
        {
            _currentInterfaceState = newInterfaceState;

            _checklistIdentifierSelectionPanel.gameObject.SetActive(false);
            _checklistInstanceSelectionPanel.gameObject.SetActive(false);
            _checklistOverviewPanel.gameObject.SetActive(false);
            _checklistStepPanel.gameObject.SetActive(false);
            _pinToggle.gameObject.SetActive(false);
            _pinToggle.SetToggleState(false);
            _partSelectToggle.SetToggleState(false);

            switch (_currentInterfaceState)
            {
                case ChecklistInterfaceState.SelectChecklistIdentifier:
                    _backButton.gameObject.SetActive(false);
                    _checklistIdentifierSelectionPanel.gameObject.SetActive(true);
                    _titleText.text = "Available Checklists";
                    break;
                case ChecklistInterfaceState.SelectChecklistInstance:
                    _backButton.gameObject.SetActive(_isHost);
                    _checklistInstanceSelectionPanel.gameObject.SetActive(true);
                    _titleText.text = "Saved Checklists";
                    break;
                case ChecklistInterfaceState.ChecklistOverview:
                    _backButton.gameObject.SetActive(_isHost);
                    _checklistOverviewPanel.gameObject.SetActive(true);
                    _titleText.text = "Checklist Overview";
                    break;
                case ChecklistInterfaceState.StepDetails:
                    _backButton.gameObject.SetActive(_isHost);
                    _checklistStepPanel.gameObject.SetActive(true);
                    _pinToggle.gameObject.SetActive(_isHost);
                    _titleText.text = "Step Details";
                    break;
                // Clients wait on this state until the host loads something. No sub-panel is
                // shown.
                case ChecklistInterfaceState.NoHostChecklist:
                    _backButton.gameObject.SetActive(false);
                    _pinToggle.gameObject.SetActive(false);
                    _titleText.text = "Checklists";
                    break;
            }

            InterfaceStateChanged?.Invoke(newInterfaceState);
        }

        /// <summary>
        /// The host layout mode shows the pins and the client mode hides them. Model selection
        /// leaves everything as it is. Any other mode destroys this manager's game object.
        /// </summary>
        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            switch (newMenuMode)
            {
                case InteractionMenuMode.MultiUserHostLayouts:
                    _pinManager.SetPinActiveStates(true);
                    break;
                case InteractionMenuMode.MultiUserClient:
                    _pinManager.SetPinActiveStates(false);
                    break;
                case InteractionMenuMode.SelectModel:
                    break;
                default:
                    // Guards against the handler firing after this object has already been
                    // destroyed.
                    if (this != null && gameObject != null) {
                        Destroy(gameObject);
                    }
                    break;
            }
        }

        public void RefreshMenuModeUnderstanding()
        {
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
        }

        /// <summary>
        /// The blocking panel appears only on a client whose host has no checklist open. The panel
        /// accepts input only on the host, so clients can view but not edit.
        /// </summary>
        private void SetHostIsViewingChecklistState(bool hostIsViewingChecklist)
        {
            _hostIsViewingChecklist = hostIsViewingChecklist;
            _hostNotViewingChecklistBlockingPanel.SetActive(!_isHost && !hostIsViewingChecklist);
            _panelCanvasGroup.interactable = _isHost;
        }

        /// <summary>
        /// Moves one screen back. From the overview, this starts the exit flow with its save
        /// prompt. From step details, it also tells clients to return to the overview by sending
        /// -1.
        /// </summary>
        public void OnBackButtonPressed()
        {
            switch (_currentInterfaceState)
            {
                case ChecklistInterfaceState.SelectChecklistInstance:
                    _checklistIdentifierSelectionPanel.OnReturnFromChecklistOverview();
                    SetInterfaceState(ChecklistInterfaceState.SelectChecklistIdentifier);
                    break;
                case ChecklistInterfaceState.ChecklistOverview:
                    ExitChecklist();
                    break;
                case ChecklistInterfaceState.StepDetails:
                    _checklistOverviewPanel.OnReturnFromStepDetails();
                    SetInterfaceState(ChecklistInterfaceState.ChecklistOverview);
                    NetworkSendChecklistStepChanged(-1);
                    break;
                default:
                    UnityEngine.Debug.LogError("Back button pressed with no state to return to");
                    break;
            }
        }

        /// <summary>
        /// Remembers the chosen template and then asks whether to start new or open saved. The
        /// first action checks out a fresh copy of the template. The second lists the saved
        /// instances of this template, fetched on a worker thread.
        /// </summary>
        public void ChecklistIdentifierSelected(ChecklistIdentifier identifier)
        {
            UnityEngine.Debug.LogFormat("{0} Checklist selected with ID = {1}", identifier.Name, identifier.Id);
            _currentIdentifier = identifier;
            _openChecklistQDVM.Show("Do you want to start a new Checklist, or open a previously saved Checklist?", EDialogButtons.All,
            () =>
            {
                ProgressToChecklistOverview();
            },
            async () =>
            {
                DisplayChecklistInstancesSelection(await Task.Run(() => GetChecklistInstanceIdentifiersForChecklist(_currentIdentifier)));
            });

            _openChecklistQDVM.SetTitleText(identifier.Name);
        }

        /// <summary>
        /// The false flag selects the template file rather than an instance file, which makes the
        /// load a first checkout.
        /// </summary>
        private void ProgressToChecklistOverview()
        {
            AcquireChecklistFile(false, _currentIdentifier.Id);
        }


        [System.Obsolete]
        public void ExitChecklist(bool isChangeHostIntercept = false)
        {
            bool checklistModified = _currentChecklist.GetChecklistModifiedStatus();
            UnityEngine.Debug.LogWarning("Exiting out of Checklist - ChecklistModified = " + checklistModified);
            UnityEngine.Debug.LogWarning("Exiting out of Checklist - IsFirstCheckout = " + _isFirstCheckout);

            string presenterChangeMessage = "All unsaved changes to this Checklist will be lost when changing Presenter. Do you want to Save this Checklist?";

            if (_checklistOverviewPanel.ChecklistNewNameRequired)
            {
                DeleteChecklistInstanceAndReturn();
            }
            else if (_isFirstCheckout)
            {
                _saveChecklistQDVM.Show(!isChangeHostIntercept ? "Do you want to save this Checklist to the server?" : presenterChangeMessage, EDialogButtons.All,
                () =>
                {
                    SaveChecklistAndReturn();
                },
                () =>
                {
                    DeleteChecklistInstanceAndReturn();
                });
            }
            else // Existing Checklist
            {
                _saveChecklistQDVM.Show(!isChangeHostIntercept ? "Do you want to save the changes to this Checklist?" : presenterChangeMessage, EDialogButtons.All,
                () =>
                {
                    SaveChecklistAndReturn();
                },
                () =>
                {
                    ReturnToChecklistSelection(false);
                });
            }
        }

        /// <summary>
        /// Takes the same three paths as ExitChecklist, awaiting the save and delete calls.
        /// </summary>
        public async Task ExitChecklistAsync(bool isChangeHostIntercept = false)
        {
            bool checklistModified = _currentChecklist.GetChecklistModifiedStatus();
            UnityEngine.Debug.LogWarning("Exiting out of Checklist - ChecklistModified = " + checklistModified);
            UnityEngine.Debug.LogWarning("Exiting out of Checklist - IsFirstCheckout = " + _isFirstCheckout);

            string presenterChangeMessage = "All unsaved changes to this Checklist will be lost when changing Presenter. Do you want to Save this Checklist?";

            if (_checklistOverviewPanel.ChecklistNewNameRequired)
            {
                DeleteChecklistInstanceAndReturn();
            }
            else if (_isFirstCheckout)
            {
                _saveChecklistQDVM.Show(!isChangeHostIntercept ? "Do you want to save this Checklist to the server?" : presenterChangeMessage, EDialogButtons.All,
                async () =>
                {
                    await SaveChecklistAndReturnAsync();
                },
                async () =>
                {
                    await DeleteChecklistInstanceAndReturnAsync();
                });
            }
            else // Existing Checklist
            {
                _saveChecklistQDVM.Show(!isChangeHostIntercept ? "Do you want to save the changes to this Checklist?" : presenterChangeMessage, EDialogButtons.All,
                async () =>
                {
                    await SaveChecklistAndReturnAsync();
                },
                () =>
                {
                    ReturnToChecklistSelection(false);
                });
            }
        }

        [System.Obsolete]
        public void SaveChecklistAndReturn()
        {
            if (IsAdhocCreationMode)
            {
                if (!SaveChecklistInstance(_currentChecklist, true))
                {
                    return;
                }
            }
            else
            {
                if (IsAdhocCreationMode || _currentChecklist.GetChecklistModifiedStatus() || _isFirstCheckout)
                {
                    if (!SaveChecklistInstance(_currentChecklist))
                    {
                        return;
                    }
                }
            }

            ReturnToChecklistSelection(false);
        }

        /// <summary>
        /// Takes the same paths as SaveChecklistAndReturn, with the uploads awaited.
        /// </summary>
        public async Task SaveChecklistAndReturnAsync()
        {
            if (IsAdhocCreationMode)
            {
                if (!await SaveChecklistInstanceAsync(_currentChecklist, true))
                {
                    return;
                }
            }
            else
            {
                if (IsAdhocCreationMode || _currentChecklist.GetChecklistModifiedStatus() || _isFirstCheckout)
                {
                    if (!await SaveChecklistInstanceAsync(_currentChecklist))
                    {
                        return;
                    }
                }
            }

            ReturnToChecklistSelection(false);
        }

        [System.Obsolete]
        public void DeleteChecklistInstanceAndReturn()
        {
            if (_currentChecklist != null)
            {
                DeleteChecklistInstanceAsync(_currentChecklist.CheckedOutInstanceID);
            }

            ReturnToChecklistSelection(false);
        }

        /// <summary>
        /// Awaits the delete before leaving, so the selection screen appears only after the server
        /// has answered.
        /// </summary>
        public async Task DeleteChecklistInstanceAndReturnAsync()
        {
            if (_currentChecklist != null)
            {
                await DeleteChecklistInstanceAsync(_currentChecklist.CheckedOutInstanceID);
            }

            ReturnToChecklistSelection(false);
        }

        public void DiscardChangesAndReturn()
        {
            ReturnToChecklistSelection(false);
        }

        /// <summary>
        /// Clearing _currentChecklist and broadcasting the destroy come after the screen change.
        /// Clients receive the load message with an empty id and no instance flag, and move to
        /// their no-checklist state.
        /// </summary>
        public void ReturnToChecklistSelection(bool refreshChecklistSelection)
        {
            _checklistIdentifierSelectionPanel.OnReturnFromChecklistOverview(refreshChecklistSelection);
            SetInterfaceState(ChecklistInterfaceState.SelectChecklistIdentifier);
            _currentChecklist = null;
            NetworkSendChecklistDestroy();
        }

        /// <summary>
        /// False when nothing is open.
        /// </summary>
        public bool HasUnsavedChecklist()
        {
            return _currentChecklist != null && _currentChecklist.GetChecklistModifiedStatus();
        }

        /// <summary>
        /// Each Notify method raises its local event first and, on the host only, mirrors the
        /// change to clients.
        /// </summary>
        public void NotifyCurrentStepChanged(ChecklistStep newCurrentStep)
        {
            CurrentStepChanged?.Invoke(newCurrentStep);
            if (_isHost)
            {
                NetworkSendChecklistStepChanged(newCurrentStep.StepIndex);
            }
        }

        public void NotifyStepEdited(ChecklistStep editedStep, ChecklistModificationType modificationType)
        {
            StepEdited?.Invoke(editedStep);
            if (_isHost)
            {
                NetworkSendChecklistStepModified(editedStep, modificationType);
            }
        }

        public void NotifyStepAdded(ChecklistStep newStep)
        {
            StepAdded?.Invoke(newStep);
            if (_isHost)
            {
                NetworkSendChecklistStepAdded(newStep.StepIndex);
            }
        }

        public void NotifyStepRemoved(int removedIndex)
        {
            StepRemoved?.Invoke();
            if (_isHost)
            {
                NetworkSendChecklistStepRemoved(removedIndex);
            }
        }

        /// <summary>
        /// The name sent over the network is read from _currentChecklist inside the send path, so
        /// the checklist must already hold the new name when this is called.
        /// </summary>
        public void NotifyChecklistNameEdited()
        {
            UnityEngine.Debug.LogWarning("In ChecklistsManager, ChecklistNameEdited, with name = " + _currentChecklist.Name);
            if (_isHost)
            {
                NetworkSendChecklistNameModified(_currentChecklist.Name);
            }
        }

        public void NotifyChecklistSummaryEdited()
        {
            UnityEngine.Debug.LogWarning("In ChecklistsManager, ChecklistSummaryEdited, with summary = " + _currentChecklist.Summary);
            if (_isHost)
            {
                NetworkSendChecklistSummaryModified(_currentChecklist.Summary);
            }
        }

        public void NotifyChecklistDescriptionEdited()
        {
            UnityEngine.Debug.LogWarning("In ChecklistsManager, ChecklistDescriptionEdited, with description = " + _currentChecklist.Description);
            if (_isHost)
            {
                NetworkSendChecklistDescriptionModified(_currentChecklist.Description);
            }
        }

        /// <summary>
        /// Only the host keeps part links up to date when a layout model is removed.
        /// </summary>
        public void NotifyLayoutsModelRemoved(ComponentInstance component)
        {
            if (_isHost && _currentChecklist != null)
            {
                _partSelectManager.OnLayoutsModelRemoved(component);
            }
        }

        public void SetInPinMode(bool inPinMode)
        {
            _pinManager.SetPlacementModeActive(inPinMode);
        }

        public void SetInPartSelectMode(bool inPartSelectMode)
        {
            _partSelectManager.SetPartSelectModeActive(inPartSelectMode);
        }

        /// <summary>
        /// The instance identifier is kept so that OnChecklistLoadCompleted can reuse its id as the
        /// checked-out instance on the host.
        /// </summary>
        public void ChecklistInstanceIdentifierSelected(ChecklistInstanceIdentifier instanceIdentifier)
        {
            _currentInstanceIdentifier = instanceIdentifier;
            AcquireChecklistFile(true, instanceIdentifier.Id);
        }

        /// <summary>
        /// Finds the step by reference, not by value. Returns -1 if it is not in the current
        /// checklist.
        /// </summary>
        public int GetStepIndex(ChecklistStep step)
        {
            for (int i = 0; i < _currentChecklist.Steps.Count; i++)
            {
                if (_currentChecklist.Steps[i] == step)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Any status other than Green, Orange or Red falls back to the undefined style.
        /// </summary>
        public StepStatusIndicatorSettings GetStepIndicatorSettings(StepStatus status)
        {
            switch (status)
            {
                case StepStatus.Green:
                    return _settingsGreen;
                case StepStatus.Orange:
                    return _settingsOrange;
                case StepStatus.Red:
                    return _settingsRed;
                case StepStatus.Undefined:
                default:
                    return _settingsUndefined;
            }
        }

        /// <summary>
        /// The step is initialised against _currentChecklist, so a checklist must exist before this
        /// is called.
        /// </summary>
        public ChecklistStep GetDefaultAdhocStep()
        {
            ChecklistStep step = new ChecklistStep();
            step.InitialiseAsAdhoc(_currentChecklist);
            return step;
        }

        public void AddNewStepAtEnd(ChecklistStep step)
        {
            AddNewStepAtIndex(step, _currentChecklist.Steps.Count);
        }
        
        /// <summary>
        /// Accepts indices from 0 to Count inclusive, where Count appends. For example, with 3
        /// steps, index 3 appends and index 4 is logged and ignored. The host then broadcasts the
        /// addition.
        /// </summary>
        public void AddNewStepAtIndex(ChecklistStep step, int stepIndex)
        {
            if (stepIndex < 0 || stepIndex > _currentChecklist.Steps.Count)
            {
                UnityEngine.Debug.LogError("Can not add step at index: " + stepIndex);
                return;
            }

            _currentChecklist.Steps.Insert(stepIndex, step);
            NotifyStepAdded(step);
        }

        /// <summary>
        /// Used by the network receiver to check that a per-step edit names an existing step, from
        /// 0 to Count-1, before indexing.
        /// </summary>
        private bool IsExistingStepIndex(int stepIndex)
        {
            if (stepIndex >= 0 && stepIndex < _currentChecklist.Steps.Count)
            {
                return true;
            }

            UnityEngine.Debug.LogError("In NetworkReceiveChecklistStepModify, received step index out of range: " + stepIndex);
            return false;
        }

        /// <summary>
        /// Valid indices run from 0 to Count-1. Out-of-range indices are logged and ignored, with
        /// no event.
        /// </summary>
        public void RemoveStepAtIndex(int index)
        {
            if (index >= 0 && index < _currentChecklist.Steps.Count)
            {
                _currentChecklist.Steps.RemoveAt(index);
                NotifyStepRemoved(index);
            }
            else
            {
                UnityEngine.Debug.LogError("Can not remove step at index: " + index);
            }
        }

        /// <summary>
        /// When this user stops being host, open dictation and both dialogs are cancelled so they
        /// cannot act after the role has passed. A new host drops any mirrored checklist, unblocks
        /// the panel and returns to a refreshed template list, which also broadcasts that no
        /// checklist is open.
        /// </summary>
        private void OnPresenterStateChanged(bool isHost)
        {
            if (_isHost && !isHost)
            {
                _checklistStepPanel.CancelDictation();
                _openChecklistQDVM.Cancel();
                _saveChecklistQDVM.Cancel();
            }

            _isHost = isHost;
            _backButton.gameObject.SetActive(isHost);
            HostStatusChanged?.Invoke(isHost);
            
            if (isHost)
            {
                _currentChecklist = null;
                SetHostIsViewingChecklistState(true);
                ReturnToChecklistSelection(true);
            }
        }

        /// <summary>
        /// An empty id with the instance flag false is the signal clients read as "no checklist
        /// open".
        /// </summary>
        private void NetworkSendChecklistDestroy()
        {
            NetworkSendChecklistLoad(false, Guid.Empty);
        }

        /// <summary>
        /// Sends only when this user is the presenter and a listener exists. In a single-user
        /// session, nothing is sent.
        /// </summary>
        private void NetworkSendChecklistLoad(bool isInstanceLoad, Guid checklistID)
        {
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter && _actionListener != null)
            {
                _actionListener.ChecklistLoad(isInstanceLoad, checklistID.ToString());
            }
        }

        private void NetworkSendChecklistStepChanged(int stepIndex)
        {
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter && _actionListener != null)
            {
                UnityEngine.Debug.LogWarningFormat("In NetworkSendChecklistStepChanged with stepIndex = {0}", stepIndex);
                _actionListener.ChecklistStepChanged(stepIndex);
            }
        }

        /// <summary>
        /// Chooses what text to send for each kind of edit. Checklist-level edits pass a null step
        /// and go out with step index -1. Status is sent as its integer value, which the receiver
        /// parses back and checks against StepStatus. Any other type is logged and not sent. Unlike
        /// the load and step-change sends, this one does not check the presenter role, so callers
        /// gate it on _isHost.
        /// </summary>
        private void NetworkSendChecklistStepModified(ChecklistStep step, ChecklistModificationType modificationType)
        {
            UnityEngine.Debug.LogWarning("In NetworkSendChecklistStepModified with modificationType = " + modificationType);

            string modificationValue;
            switch (modificationType)
            {
                case ChecklistModificationType.ChecklistNameChanged:
                    modificationValue = _currentChecklist.Name;
                    break;
                case ChecklistModificationType.ChecklistSummaryChanged:
                    modificationValue = _currentChecklist.Summary;
                    break;
                case ChecklistModificationType.ChecklistDescriptionChanged:
                    modificationValue = _currentChecklist.Description;
                    break;
                case ChecklistModificationType.StepStatus:
                    modificationValue = ((int)step.StepStatus).ToString();
                    break;
                case ChecklistModificationType.StepSummary:
                    modificationValue = step.Summary;
                    break;
                case ChecklistModificationType.StepDescription:
                    modificationValue = step.Description;
                    break;
                case ChecklistModificationType.StepPinTransform:
                    modificationValue = step.GetPinTransformCSVString();
                    break;
                case ChecklistModificationType.StepTextComment:
                    modificationValue = step.Comment;
                    break;
                case ChecklistModificationType.StepLinkedSessionComment:
                    modificationValue = step.AttachedSessionCommentGUID;
                    break;
                case ChecklistModificationType.StepLinkedPartsChanged:
                    modificationValue = step.GetHighlightedPartsInstanceIDCSVString();
                    break;
                default:
                    UnityEngine.Debug.LogWarning("In NetworkSendChecklistStepModified, received step modification that will not be networked");
                    return;
            }

            if (_actionListener != null)
            {
                _actionListener.ChecklistStepModify(step != null?step.StepIndex:-1, (int)modificationType, modificationValue);
            }
            else
            {
                UnityEngine.Debug.LogError("Action listener is null");
            }
        }

        /// <summary>
        /// Additions and removals carry only the index. The receiver rebuilds an added step as a
        /// default step, and its field values follow as separate modifications.
        /// </summary>
        private void NetworkSendChecklistStepAdded(int stepIndex)
        {
            if (_actionListener != null)
            {
                _actionListener.ChecklistStepModify(stepIndex, (int)ChecklistModificationType.ChecklistStepAdded, string.Empty);
            }
        }

        private void NetworkSendChecklistStepRemoved(int stepIndex)
        {
            if (_actionListener != null)
            {
                _actionListener.ChecklistStepModify(stepIndex, (int)ChecklistModificationType.ChecklistStepRemoved, string.Empty);
            }
        }

        /// <summary>
        /// The parameter is not used. The value comes from _currentChecklist.Name in
        /// NetworkSendChecklistStepModified. The same holds for the summary and description
        /// variants below.
        /// </summary>
        private void NetworkSendChecklistNameModified(string newName)
        {
            NetworkSendChecklistStepModified(null, ChecklistModificationType.ChecklistNameChanged);
        }

        private void NetworkSendChecklistSummaryModified(string newSummary)
        {
            NetworkSendChecklistStepModified(null, ChecklistModificationType.ChecklistSummaryChanged);
        }

        private void NetworkSendChecklistDescriptionModified(string newDescription)
        {
            NetworkSendChecklistStepModified(null, ChecklistModificationType.ChecklistDescriptionChanged);
        }

        /// <summary>
        /// Decodes the host's load message. An empty id with the instance flag set starts ad-hoc
        /// mode. An empty id without it closes the checklist, clears the late-join queues and shows
        /// the waiting state. Any other id fetches and loads that file. An id that does not parse
        /// as a GUID is logged and ignored.
        /// </summary>
        public async Task NetworkReceiveChecklistLoadAsync(bool isInstanceLoad, string checklistID)
        {
            if (Guid.TryParse(checklistID, out Guid parsedID))
            {
                if (parsedID == Guid.Empty)
                {
                    if (isInstanceLoad)
                    {
                        _checklistsPanel.SetPanelIsShowing(true);
                        SetHostIsViewingChecklistState(true);
                        EnterAdhocCreationMode();
                    }
                    else
                    {
                        _currentChecklist = null;
                        // Queued edits belong to the checklist that just closed, so they are
                        // dropped before a new one can load.
                        _lateUserJoinChecklistStepAddCommands.Clear();
                        _lateUserJoinChecklistModifications.Clear();
                        SetHostIsViewingChecklistState(false);
                        SetInterfaceState(ChecklistInterfaceState.NoHostChecklist);
                    }
                }
                else
                {
                    _checklistsPanel.SetPanelIsShowing(true);
                    SetHostIsViewingChecklistState(true);
                    await AcquireChecklistFileAsync(isInstanceLoad, parsedID);

                }
            }
            else
            {
                UnityEngine.Debug.LogError("In NetworkReceiveChecklistLoad, received checklistID string that can not be parsed as a GUID");
            }
        }

        /// <summary>
        /// A negative index means "show the overview". An index beyond the step count is ignored
        /// rather than clamped, and so is a change that arrives while no checklist is loaded.
        /// </summary>
        public void NetworkReceiveChecklistStepChange(int stepIndex)
        {
            if (_currentChecklist == null)
            {
                UnityEngine.Debug.LogError("Received Step Change while no checklist is loaded, ignoring");
                return;
            }

            if (stepIndex >= _currentChecklist.Steps.Count)
            {
                UnityEngine.Debug.LogError("Recieved Step Change index which is greater than number of steps, ignoring now, but will change when step is added");
                return;
            }

            // DisplayChecklistStepDetails also calls the step-change send, but that send does
            // nothing unless this user is the presenter, so a client does not echo it back.
            if (stepIndex >= 0)
            {
                DisplayChecklistStepDetails(_currentChecklist.Steps[stepIndex]);
            }
            else
            {
                DisplayChecklistOverview(_currentChecklist, false);
            }
        }

        /// <summary>
        /// Applies one mirrored edit. For per-step edits, the step index is range-checked before
        /// any access. An edit that arrives while no checklist is loaded is ignored.
        /// </summary>
        public void NetworkReceiveChecklistStepModify(int stepIndex, int modificationType, string modificationContent)
        {
            if (_currentChecklist == null)
            {
                UnityEngine.Debug.LogError("In NetworkReceiveChecklistStepModify, received modification while no checklist is loaded, ignoring");
                return;
            }

            // The content is parsed as an integer for every message, but only the StepStatus case
            // uses the result.
            int modificationContentStatus = -1;
            bool parsedModContent = int.TryParse(modificationContent, out modificationContentStatus);
            switch ((ChecklistModificationType)modificationType)
            {
                case ChecklistModificationType.ChecklistNameChanged:
                    UnityEngine.Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Name Changed to " + modificationContent);
                    _currentChecklist.SetName(modificationContent);
                    _checklistOverviewPanel.RefreshTextDisplays();
                    break;
                case ChecklistModificationType.ChecklistSummaryChanged:
                    UnityEngine.Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Summary Changed to " + modificationContent);
                    _currentChecklist.SetSummary(modificationContent);
                    _checklistOverviewPanel.RefreshTextDisplays();
                    break;
                case ChecklistModificationType.ChecklistDescriptionChanged:
                    UnityEngine.Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Description Changed to " + modificationContent);
                    _currentChecklist.SetDescription(modificationContent);
                    _checklistOverviewPanel.RefreshTextDisplays();
                    break;
                case ChecklistModificationType.ChecklistStepAdded:
                    UnityEngine.Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Step Added at index " + stepIndex);
                    // The new step starts as a default step. Its summary, description and other
                    // fields arrive as later modifications for the same index.
                    AddNewStepAtIndex(GetDefaultAdhocStep(), stepIndex);
                    break;
                case ChecklistModificationType.ChecklistStepRemoved:
                    UnityEngine.Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Step Removed at index " + stepIndex);
                    RemoveStepAtIndex(stepIndex);
                    break;
                case ChecklistModificationType.StepStatus:
                    if (!IsExistingStepIndex(stepIndex)) break;
                    if (parsedModContent)
                    {
                        // A number that is not a defined StepStatus value is rejected rather than
                        // cast, so an unknown status from the host is never stored.
                        if (Enum.IsDefined(typeof(StepStatus), modificationContentStatus))
                        {
                            _currentChecklist.Steps[stepIndex].SetStepStatus((StepStatus)modificationContentStatus);
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("In NetworkReceiveChecklistStepModify, received step status int that is not a valid StepStatus enum");
                        }
                    }
                    break;
                case ChecklistModificationType.StepSummary:
                    if (!IsExistingStepIndex(stepIndex)) break;
                    _currentChecklist.Steps[stepIndex].SetSummary(modificationContent);
                    break;
                case ChecklistModificationType.StepDescription:
                    if (!IsExistingStepIndex(stepIndex)) break;
                    _currentChecklist.Steps[stepIndex].SetDescription(modificationContent);
                    break;
                case ChecklistModificationType.StepTextComment:
                    if (!IsExistingStepIndex(stepIndex)) break;
                    _currentChecklist.Steps[stepIndex].SetComment(modificationContent);
                    break;
                case ChecklistModificationType.StepLinkedSessionComment:
                    if (!IsExistingStepIndex(stepIndex)) break;
                    // Content that does not parse as a GUID is ignored and the link is left
                    // unchanged. A valid one is stored in its standard formatted form.
                    Guid usableGUID = Guid.Empty;
                    if (Guid.TryParse(modificationContent, out usableGUID))
                    {
                        _currentChecklist.Steps[stepIndex].SetAttachedSessionCommentGUID(usableGUID.ToString());
                    }
                    break;
                case ChecklistModificationType.StepPinTransform:
                    if (!IsExistingStepIndex(stepIndex)) break;
                    _currentChecklist.Steps[stepIndex].SetPinTransformFromCSVString(modificationContent);
                    break;
                case ChecklistModificationType.StepLinkedPartsChanged:
                    if (!IsExistingStepIndex(stepIndex)) break;
                    _currentChecklist.Steps[stepIndex].SetLinkedPartsByInstanceIDCSVString(modificationContent);
                    break;
                default:
                    UnityEngine.Debug.LogError("In NetworkReceiveChecklistStepModify, received unknown ChecklistModificationType with int value " + modificationType);
                    break;
            }
        }

        /// <summary>
        /// The step the host was showing when this user joined. The default of -1 means the
        /// overview.
        /// </summary>
        private int _lateUserJoinChecklistStep = -1;
        /// <summary>
        /// Additions and removals are kept as an ordered list because replaying them in a different
        /// order would shift the step indices.
        /// </summary>
        private List<KeyValuePair<ChecklistModificationType, int>> _lateUserJoinChecklistStepAddCommands = new List<KeyValuePair<ChecklistModificationType, int>>();
        /// <summary>
        /// Maps a step index to a modification type and its latest content. Checklist-level edits
        /// are stored under step index -1.
        /// </summary>
        private Dictionary<int, Dictionary<int, string>> _lateUserJoinChecklistModifications = new Dictionary<int, Dictionary<int, string>>();

        /// <summary>
        /// Only the latest value is kept, so a later step change replaces an earlier one.
        /// </summary>
        public void StoreLateUserJoinChecklistStep(int stepIndex)
        {
            _lateUserJoinChecklistStep = stepIndex;
        }

        /// <summary>
        /// Queues a mirrored edit that arrives before the late joiner has a checklist. Additions
        /// and removals are appended in order. Other edits overwrite any earlier value of the same
        /// type for the same step. For example, two summary edits to step 2 leave only the second.
        /// </summary>
        public void StoreLateUserJoinChecklistModification(int stepIndex, int modificationType, string modificationContent)
        {
            ChecklistModificationType modType = (ChecklistModificationType)modificationType;

            if (_lateUserJoinChecklistStepAddCommands == null)
            {
                _lateUserJoinChecklistStepAddCommands = new List<KeyValuePair<ChecklistModificationType, int>>();
            }

            if (_lateUserJoinChecklistModifications == null)
            {
                _lateUserJoinChecklistModifications = new Dictionary<int, Dictionary<int, string>>();
            }

            if (modType == ChecklistModificationType.ChecklistStepAdded ||
                modType == ChecklistModificationType.ChecklistStepRemoved)
            {
                _lateUserJoinChecklistStepAddCommands.Add(new KeyValuePair<ChecklistModificationType, int>(modType, stepIndex));
            }
            else
            {
                if (!_lateUserJoinChecklistModifications.ContainsKey(stepIndex))
                {
                    _lateUserJoinChecklistModifications.Add(stepIndex, new Dictionary<int, string>());
                }

                if (_lateUserJoinChecklistModifications[stepIndex].ContainsKey(modificationType))
                {
                    _lateUserJoinChecklistModifications[stepIndex][modificationType] = modificationContent;
                }
                else
                {
                    _lateUserJoinChecklistModifications[stepIndex].Add(modificationType, modificationContent);
                }
            }

            _hasUnappliedLateJoinActions = true;
        }

        /// <summary>
        /// If no checklist has loaded yet, the queue is left in place and is replayed later, either
        /// by OnChecklistLoadCompleted or when ad-hoc mode is entered.
        /// </summary>
        public void NotifyLateUserJoinComplete()
        {
            if (_currentChecklist != null && _hasUnappliedLateJoinActions)
            {
                ApplyLateUserJoinActions();
            }
        }
    }
}

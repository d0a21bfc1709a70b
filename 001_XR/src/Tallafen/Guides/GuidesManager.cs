/*
 * Runs a guide session from loading to exit. LoadGuide gets the guide file through the file cache
 * and reads it with a background loader. On success it builds the data, trackers and UI, then
 * awaits the model and media loads. StartGuide waits for the production layout, locks its
 * components, and then sets difficulty, step monitoring, UI and mode in that order. SaveGuide
 * serialises and uploads the guide on a BackgroundWorker, exposing SaveInProgress and
 * LastSaveResult. ReturnToTitle unloads and reloads the same guide, while ExitGuides ends the
 * session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using XR.External;
using Tallafen.Guides.UI;
using XR.General;
using XR.ProductionLayout;
using XR.UndoRedo;
using Tallafen.Guides.Tether;
using XR.MetaData;
using Solrelia.Minimap;
using UnityEngine;
using Tallafen.Guides.XML;
using Tallafen.Guides.AutoPlayback;

namespace Tallafen.Guides
{
    // Central control point for the Guides system.
    public class GuidesManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; a second instance destroys its own GameObject instead of replacing this
        /// one.
        /// </summary>
        public static GuidesManager Instance { get; private set; }

        /// <summary>
        /// Marked DontDestroyOnLoad in Awake and destroyed by ExitGuides.
        /// </summary>
        [Header("Don't Destroy On Load")]
        [SerializeField] private List<GameObject> _objectsToKeep;

        public ProgressTracker ProgressTracker { get; private set; }

        public GuideDataManager DataManager { get; private set; }

        public string LastSaveResult => _lastSaveResult;

        public string AppVersion { get; private set; }

        public bool IsAuthorMode => CurrentMode == Mode.Author;

        public bool IsOperatorMode => CurrentMode == Mode.Operator;

        public bool IsOperatorTestMode => CurrentMode == Mode.AuthorTest;

        public bool SaveInProgress => _saveInProgress;

        /// <summary>
        /// Set true by StartGuide once the production layout has stopped loading; nothing here sets
        /// it back to false.
        /// </summary>
        public bool LayoutLoadComplete { get; private set; } = false;

        public bool ShowHiddenObjects { get; private set; } = false;

        // Logic/model events
        public System.Action OnGuideReadSuccessful;
        public System.Action OnModeChange;
        public System.Action OnReturnToTitle;
        public System.Action OnGuideSaved;
        public System.Action OnDeniedPermissions;

        /// <summary>
        /// The guide given to LoadGuide. Its Ids feed the save, and ReturnToTitle reloads it; a
        /// failed read clears it.
        /// </summary>
        private Guide _loadedGuide;
        public Mode CurrentMode { get; private set; }
        private LoadGuideFile _guidesLoader;
        private GuideFileLoader _loader;
        private ComponentManager _componentManager;
        private InteractionMenuLayoutManager _layoutMenuManager;
        private string _guideFileLocation;
        private string _lastSaveResult;
        private bool _saveInProgress = false;
        private bool _publish = false;
        /// <summary>
        /// Copied from saveAsNew before the worker starts, because BackgroundSave reads it on the
        /// worker thread.
        /// </summary>
        private bool _saveNewGuide = false;
        /// <summary>
        /// Hidden-object visibility saved on entering author test mode and restored on returning to
        /// author mode.
        /// </summary>
        private bool _showHiddenObjectsRememberer = false;
        private bool _isAutoPlayback = false;
        private bool _guideHasBeenSaved = false;

        public enum Mode
        {
            Operator,
            Author,
            AuthorTest
        }

        /// <summary>
        /// Async void: the guide starts after the layout finishes loading, and callers cannot await
        /// the rest of the sequence.
        /// </summary>
        public async void StartGuide(Mode selectedMode, GuideDifficulty selectedDifficulty)
        {
            // Polls every 5 ms so that locking the layout models and starting the steps see a
            // fully loaded layout.
            while (ProductionLayoutManager.Instance.IsLoading)
            {
                await Task.Delay(5);
            }
            LayoutLoadComplete = true;
            SetGuideLayoutModels();

            // If in auto playback mode, set difficulty to 1
            DifficultyManager.Instance.SetDifficulty(selectedMode == Mode.Operator && AutoPlaybackManager.Instance.IsAutoPlaybackMode ? GuideDifficulty.Level1 : selectedDifficulty);

            // starts to monitor progress for navigating between steps
            StepTracker.Instance.StartMonitoring(MediaPanel.Instance);

            // starts the basic workings of the guide
            await GuidesUI.Instance.StartGuide(selectedMode);

            // Sets the mode and loads the current step.
            SetCurrentMode(selectedMode, true);

            MediaPanel.Instance.Initialise();
            
            if(selectedMode == Mode.Author)
            {
                AuthorMenuManager.Instance.SetAuthorMenuActive(true);
                AuthorMenuInfoPanel.Instance.SetNoObjectHighlightedPanelActive();
            }
        }
        
        // This function is called when the application is closed - every Guides system MUST be released in this function so that the next living system is not aware they weren't destroyed.
        public void ExitGuides()
        {
            GuidesManipulationHandler.EndManipulation();
            TooltipHandler.HideTooltip();
            BaseComponentManagerBase.Instance.Clear();
            GuideSnapCommentManager.Instance.Hide();
            CameraSystem.Instance.ExitGuides();
            foreach (GameObject obj in _objectsToKeep)
            {
                Destroy(obj);
            }
            GuidesUI.Instance.OnExitGuides();
            if(AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(false);
            }
            ApplicationManager.Instance.SetCurrentBaseCADFile(null);
            ApplicationManager.Instance.ShowModelSelection();
            if (_guideHasBeenSaved)
            {
                InteractionMenuManager.Instance.SelectModelViewModel.RefreshModelData();
            }
        }

        /// <summary>
        /// Order matters here: the current step is unloaded, mode-specific settings and the mode
        /// are applied, and then the step is loaded again under the new mode.
        /// </summary>
        public void SetCurrentMode(Mode mode, bool fromGuideStart = false)
        {
            GuideSnapCommentManager.Instance.Hide();
            // At guide start no step has been loaded yet, so there is nothing to unload.
            if (!fromGuideStart)
            {
                StepTracker.Instance.OnUnloadStep();
            }
            if (mode == Mode.AuthorTest)
            {
                _showHiddenObjectsRememberer = GuidesSettings.Instance.HiddenObjectsVisible;
            }
            else if (mode == Mode.Author)
            {
                GuidesSettings.Instance.ShowHiddenObjects(_showHiddenObjectsRememberer, false);
            }

            // Set before OnModeChange fires, so handlers read the new mode through IsAuthorMode
            // and the other mode properties.
            CurrentMode = mode;
            OnModeChange?.Invoke();

            // Operator and author test modes hide hidden objects and clear undo history; only
            // author mode keeps undo active.
            if (CurrentMode != Mode.Author)
            {
                GuidesSettings.Instance.ShowHiddenObjects(false, false);
                UndoManager.Instance.Clear();
            }
            else
            {
                UndoManager.Instance.Activate();
            }
            AuthorMenuManager.Instance.SetAuthorMenuActive(mode == Mode.Author);

            StepTracker.Instance.OnLoadStep();
        }

        /// <summary>
        /// Unloads models, media, shapes and tools and leaves auto playback, then reloads the same
        /// guide through ReturnToTitleDelay.
        /// </summary>
        public void ReturnToTitle()
        {
            OnReturnToTitle();
            GuideSnapCommentManager.Instance.Hide();
            GuidesUI.Instance.ShowGuideStartPanel();
            GuideModelsManager.Instance.UnloadAllModels();
            GuideMediaManager.Instance.UnloadAllMedia();
            ShapesManager.Instance.UnloadAllShapes();
            Toolbox.Instance.UnloadTools();
            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(false);
            }
            StartCoroutine(ReturnToTitleDelay());
        }

        /// <summary>
        /// Waiting for the end of the frame lets the destroyed models go before the trackers reset
        /// and the guide loads again.
        /// </summary>
        private IEnumerator ReturnToTitleDelay()
        {
            yield return new WaitForEndOfFrame();
            StepTracker.Instance.Reset();
            ProgressTracker = null;
            LoadGuide(_loadedGuide);
        }

        /// <summary>
        /// RequestGuide returns the local file path, which the loader coroutine then reads.
        /// </summary>
        public void LoadGuide(Guide guide)
        {
            _guideFileLocation = Managers.Get<FileCacheManager>().RequestGuide(guide, null);
            _loadedGuide = guide;
            StartCoroutine(LoadGuideManager(_guideFileLocation));
        }

        /// <summary>
        /// Step objects and the tether position are written into the data before the background
        /// save serialises it. OnGuideSaved is passed as its value at this moment.
        /// </summary>
        public void SaveGuide(bool saveAsNew)
        {
            _saveInProgress = true;
            DataManager.SaveAllObjectsOnCurrentStep();
            TetherSphere.Instance.SaveStepTetherPosition();
            _componentManager.Clear();
            StartCoroutine(MonitorBackgroundSave(saveAsNew, OnGuideSaved));
        }

        public void PublishFlagToggled(bool publish)
        {
            _publish = publish;
        }

        public void SetDataManager(GuideDataManager dataManager)
        {
            DataManager = dataManager;
        }

        /// <summary>
        /// Loads the file on a background loader, checking once per frame until it is complete. A
        /// null GuideXML is logged and ends the session through ExitGuides.
        /// </summary>
        private IEnumerator LoadGuideManager(string file)
        {
            _guidesLoader = new LoadGuideFile();
            _loader = new GuideFileLoader(_guidesLoader, file);
            _loader.LoadInBackground();
            yield return new WaitUntil(() => _loader.IsComplete);

            GuideXML loadedGuide = _guidesLoader.GuideXML;
            if (loadedGuide != null)
            {
                SuccessfulGuideRead(loadedGuide);
            }
            else
            {
                _loadedGuide = null;
                Debug.LogErrorFormat("Error loading Guide: {0}", _loader.Error);
                ExitGuides();
            }
        }

        /// <summary>
        /// Starts the save on a BackgroundWorker and checks it once per frame; onComplete runs once
        /// the worker is no longer busy.
        /// </summary>
        private IEnumerator MonitorBackgroundSave(bool saveAsNew, Action onComplete)
        {
            _saveNewGuide = saveAsNew;

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += BackgroundSave;
            worker.RunWorkerCompleted += SaveCompleted;
            worker.RunWorkerAsync(BaseComponentManagerBase.Instance.GetUpdatedLayoutComponents());
            yield return new WaitWhile(() => worker.IsBusy);
            onComplete?.Invoke();
        }

        /// <summary>
        /// Runs on the worker thread: it builds the guide XML, zips it and exports it, storing the
        /// returned string as the result.
        /// </summary>
        private void BackgroundSave(object sender, DoWorkEventArgs e)
        {
            var guideData = new GuideData.GuideDataSaver(DataManager, AppVersion);
            GuideXML xml = guideData.GuideXML;

            var guideId = _loadedGuide.Id.ToString();
            // A save as new sends the folder Id and a name with "_" and a day-month-year-time
            // stamp appended. A plain save sends an empty folder Id and the unchanged name.
            var folderId = _saveNewGuide ? _loadedGuide.FolderId.ToString() : "";
            var guideName = _saveNewGuide ? xml.Name + "_" + DateTime.Now.ToString("ddMMMyy-HHmmss") : xml.Name;
            var layoutId = _loadedGuide.ProductionLayoutId.ToString();

            var bytes = new SaveGuide().SaveToZipBytes(xml);
            // The upload is attempted only when the zipped data is more than ten bytes; otherwise
            // the result is an error string.
            if (bytes != null && bytes.Length > 10)
            {
                // Blocks the worker thread until the export task finishes, so the worker stays
                // busy for the whole upload.
                e.Result = Task.Run(() => WebClientManager.Instance.ExportGuideAsync(guideId, bytes, guideName, !_saveNewGuide, folderId, layoutId )).Result;
            }
            else
            {
                e.Result = "Error: Failed to save guide data.";
            }
        }

        /// <summary>
        /// Turns the worker outcome into a string: an exception becomes "Error: " plus its message,
        /// and an empty result becomes a default error. Results starting with "Error" are logged.
        /// </summary>
        private void SaveCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string result = e.Error != null ? "Error: " + e.Error.Message : e.Result.ToString();
            if (string.IsNullOrEmpty(result))
            {
                result = "Error: failed to save guide.";
            }
            if (result.StartsWith("Error"))
            {
                Debug.LogError( result );
            }
            // Set whatever the result, so ExitGuides refreshes the model selection data after any
            // save attempt.
            _guideHasBeenSaved = true;
            _lastSaveResult = result;
            _saveInProgress = false;
        }

        /// <summary>
        /// Async void chain: models are fully loaded before media, and OnGuideReadSuccessful fires
        /// only after both.
        /// </summary>
        private async void SuccessfulGuideRead(GuideXML data)
        {
            // The new object is not kept here; the following lines read DataManager, which in this
            // class only SetDataManager assigns.
            new GuideDataManager(data);
            ProgressTracker = new ProgressTracker();
            StepTracker.Instance.Initialise(DataManager);
            _componentManager = BaseComponentManagerBase.Instance;

            // Manipulation is disabled in Guides mode.
            foreach (GrabBehaviour grabBehaviour in GrabManager.Instance.GrabBehaviours)
            {
                Destroy(grabBehaviour);
            }
            
            GuidesUI.Instance.Initialise();
            await GuideModelsManager.Instance.LoadGuideModels();
            await GuideMediaManager.Instance.LoadGuideMedia();

            OnGuideReadSuccessful.Invoke();
        }

        private void LoadOfflineGuide(string file)
        {
        }
        
        /// <summary>
        /// Only direct children of the component manager's first child are visited; each one with a
        /// ComponentInstance is locked and flagged as a layout model.
        /// </summary>
        private void SetGuideLayoutModels()
        {
            foreach (Transform childInstance in BaseComponentManagerBase.Instance.transform.GetChild(0))
            {
                if (childInstance.GetComponent<ComponentInstance>())
                {
                    childInstance.GetComponent<ComponentInstance>().SetGuidesLock(true);
                    childInstance.GetComponent<ComponentInstance>().SetGuidesLayoutModel(true);
                }
            }
        }

        #region Unity
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            foreach(GameObject obj in _objectsToKeep)
            {
                DontDestroyOnLoad(obj);
            }

            // The created objects are not kept here; later code reaches these trackers only
            // through their Instance properties.
            new StepTracker();
            new DifficultyManager();

            // A permission denial ends the session; the handler is removed again in OnDestroy.
            OnDeniedPermissions += ExitGuides;

            AppVersion = Application.version;
        }

        private void Start()
        {
            VRStart.Instance.SetHideShow(false);
            MinimapManager.Instance.SetMinimapAvailability(false);
        }

        /// <summary>
        /// Unsubscribes ExitGuides and makes the metadata panel available again.
        /// </summary>
        private void OnDestroy()
        {
            OnDeniedPermissions -= ExitGuides;
            MetaDataPanelViewModel.Instance.SetPanelIsAvailable(true);
        }
        #endregion
    }
}

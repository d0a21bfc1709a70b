using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ionic.Zip;
using Tallafen.Guides.UI;
using Solrelia.OpenXR;
using Tallafen.Guides;
using MeshLineRenderer;
using Solrelia.Alignment;
using Solrelia.Minimap;
using Solrelia.PathAnalysis;
using Solrelia.PointClouds;
using Solrelia.SwapComponent;
using DalriRa;
using SELVOTIA;
using TS_Ungroup;
using UnityEngine;
using XR.Animation;
using XR.Assembly;
using XR.CADLoad;
using XR.Comments;
using XR.General;
using XR.Measurement;
using XR.MultiUserClient;
using XR.ProductStructure;
using XR.QuadTree;
using XR.RoomTransition;
using XR.SwapMaterial;
using XR.Utility;
using XR.UndoRedo;
using XR.Visibility;
using XR.Waypoints;
using XR.CharactersPosed;
using System.Threading.Tasks;
using XR.ProductionLayout.ComponentManipulationAnalysis;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Manages production layout data, including retrieval, save and loading of layouts. 
    /// </summary>
    public class ProductionLayoutManager : MonoBehaviour
    {
        // datasmith component load changed to use queue, not sure if this is the best methodology given it is async 
        // but is the place that already holds game objects that need loading
        private readonly Queue<LoadData> _loadQueue = new Queue<LoadData>();
        private readonly List<Task> _loadTasks = new List<Task>();
        private int _loadInstanceId = -1;

        [SerializeField] private GameObject _missingComponentPrefab;

        // Model configuration information
        public static string XML_FILENAME_FACTORY_LAYOUT = "layout.xml";
        public static string XML_FILENAME_DESIGN_REVIEW = "review.xml";

        private XR.External.CADFile _baseModelCADFile;
        private Transform _camera;

        private bool _isProcessingLoad;

        public static ProductionLayoutManager Instance { get; private set; }

        public bool HasLayoutLoaded { get; private set; }

        public bool IsAuthoring { get; private set; }
        public bool IsPanoramic { get; private set; }

        public bool IsLoading => _isProcessingLoad;

        public float LayoutScale { get; private set; }

        public Transform RootModel { get; private set; } 

        private LoadProductionLayoutFile _layoutsLoader;
        private XR.External.ExperienceFileLoaded _loader;
        private InteractionMenuLayoutManager _layoutMenuManager;

        private bool _canSplitComponents;

        private bool _saveAsNewLayout;

        // Layout to Ungroup Load Information
        private int _ungroupExpIndex = -1;
        private XR.External.ExperienceFileLoaded _ungroupExpFileLoader;
        private LoadUngroupFile _loadUngroupFile;
        private Transform _currentUngroupModel;
        private XR.External.CADFile _currentUngroupCADFile;

        // Load/save functions
        private XR.External.SaveExperienceManager _saveExperienceManager;
        private Action _onSaveComplete;
        private bool _showSaveCompletedUI = true;
        private bool _saveAsNewDuringLoad;

        public bool CanSplitComponents => _canSplitComponents;

        public Action LayoutUnloadAction;

        /// <summary>
        /// Information about the Last Experience Saved to Network, used for updating LayoutActionListener 
        /// when a non-networked layout is saved.
        /// </summary>
        public XRServer.LayoutSaveInfo LastLayoutSaveInfo;

        public LayoutSourceType LayoutSource => _layoutsLoader.ProductionLayout.GetLayoutSourceType;

        /// <summary>
        /// A delegate to call once a component is loaded
        /// </summary>
        public Action<int> ComponentLoaded;

        /// <summary>
        /// Called via the PCManager when a point cloud component is removed from the scene
        /// </summary>
        public void CancelLoad(int instanceId)
        {
            // If the id belongs to the load currently running on the load manager, that load is
            // cancelled directly. The queue is left untouched because the running entry has
            // already been dequeued.
            if (_loadInstanceId == instanceId)
            {
                BaseLoadManager.Instance.CancelLoad();
                return;
            }

            // The surviving entries are copied into a fixed array first because a Queue cannot
            // remove an item from the middle.
            int queueCount = _loadQueue.Count;
            var newList = new LoadData[queueCount];
            int iterator = 0;

            // Find the load process and cancel it
            foreach (var data in _loadQueue)
            {
                if (data.instanceId != instanceId)
                {
                    newList[iterator++] = data;
                }
            }

            // We found the load task and skipped it, requeue back into the queue
            if (iterator < queueCount)
            {
                _loadQueue.Clear();

                int survivorCount = iterator;
                iterator = 0;
                // This re-enqueues every surviving entry. FIFO order is kept.
                while (iterator < survivorCount)
                {
                    _loadQueue.Enqueue(newList[iterator++]);
                }
            }
        }

        /// <summary>
        /// Loads the specified model file
        /// </summary>
        /// <param name="file">The model to load</param>
        /// <param name="instanceId">The instance id</param>
        /// <param name="isComponent">Is a component of the layout</param>
        /// <param name="isOwner">Is owned by the client</param>
        /// <param name="onCompleted">Method called when the load has completed</param>
        /// <param name="additiveExperiences">List of ids of extra experiences to load alongside the regular geometry</param>
        /// <param name="guideRefs">Set if the CAD Model is in a guide and holds guide information</param>
        public void LoadModel(XR.External.CADFile file, int instanceId, bool isComponent, bool isOwner, Action<Transform> onCompleted, List<Guid> additiveExperiences, int[] guideRefs = null)
        {
            // Reset on every call. Only a model whose file has an ungroup experience sets it, and
            // it is read when that model finishes loading.
            _ungroupExpIndex = -1;
            if (XR.External.PreferenceManager.Instance.EnableUngroupStructure)
            {
                _ungroupExpIndex = file.GetUngroupIndexForCADFile();
                // If an Ungroup Experience is found, prepare the Ungroup Manager for the item being loaded
                if (_ungroupExpIndex > -1)
                {
                    UngroupManager.Instance.SetIsProcessingState(true);
                }
            }

            // Gestures stay disabled until the queue has fully drained.
            Solrelia.OpenXR.GestureManager.Instance.SetActive(false);
            _loadQueue.Enqueue(new LoadData()
            { 
                file = file,
                instanceId = instanceId, 
                isComponent = isComponent,
                isOwner = isOwner,
                onCompleted = onCompleted,
                isUngroupLoad = false,
                additiveExperiences = additiveExperiences,
                guideRefs = guideRefs
            });

            if (!_isProcessingLoad)
            {
                // This is dispatched to the main thread because LoadModel may be called from a
                // background continuation, and StartCoroutine must run on Unity's main thread.
                MainThreadDispatcher.Instance.Call(()=>{
                    StartCoroutine(LoadComponent());
                });
                
            }
        }

        /// <summary>
        /// Load a single model from an unpacked folder. Generated from TSUngroup Manager 
        /// </summary>
        /// <param name="binFileFolder">The folder containing the Detail Layout files</param>
        /// <param name="binFileName">The name of the file (.bin)</param>
        /// <param name="instanceId">The instance id used when calling LoadModel</param>
        /// <param name="onLoadCompleteAction">OnLoadCompleteAction for the model. Loads child assembly into reference transform</param>

        public void LoadUngroupSubModel(string binFileFolder, string binFileName, int instanceId, Action<Transform> onLoadCompleteAction)
        {
            // Cleared so the sub model's completion does not start another ungroup load.
            _ungroupExpIndex = -1; //We do not want to cascade these loads.

            var file = new XR.External.CADFile();
            file.Name = binFileName;
            file.Folder = binFileFolder;

            // Only the presenter owns ungroup sub models in a shared session.
            bool isOwner = true; // Hardcoded as TSGeometry Load only availible as this stage
            if (MultiUserManager.Instance != null)
            {
                if (!MultiUserManager.Instance.IsPresenter)
                {
                    isOwner = false;
                }
            }

            _loadQueue.Enqueue(new LoadData()
            {
                file = file,
                instanceId = instanceId,
                onCompleted = onLoadCompleteAction,
                isUngroupLoad = true, //additive experiences are loaded via different function for this type
                isOwner = isOwner
            });

            if (!_isProcessingLoad)
            {
                StartCoroutine(LoadComponent());
            }
        }

        /// <summary>
        /// Load a single model from an unpacked folder for a missing component. 
        /// </summary>
        /// <param name="file">The model file of the missing component</param>
        /// <param name="instanceId">The instance id used when calling LoadModel</param>
        /// <param name="isComponent">True if the model is a Component. False if it is an Assembly</param>
        /// <param name="isOwner">Is owned by the client</param>
        /// <param name="onCompleted">Method called when the load has completed</param>
        public void LoadMissingModel(XR.External.CADFile file, int instanceId, bool isComponent, bool isOwner, Action<Transform> onCompleted)
        {
            Vector3 startPosition;

            GameObject meshHolder;
            if (isComponent)
            {
                if (_missingComponentPrefab != null)
                {
                    meshHolder = Instantiate(_missingComponentPrefab);
                }
                else
                {
                    meshHolder = new GameObject();
                }
            }
            else
            {
                 meshHolder = new GameObject();
            }
            if (!isComponent)
            {
                meshHolder.transform.position = Vector3.zero;
                meshHolder.transform.rotation = file.AxisRotation;
                meshHolder.name = file.Name;
                BaseComponentManagerBase.Instance.AddFixedAssembly(file, instanceId, meshHolder, true);

                if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
                {
                    Transform cadModel = meshHolder.transform;
                    if (cadModel.childCount > 0)
                    {
                        var sceneryHolder = BaseComponentInstance.EnsureComponentInstance(cadModel.GetChild(0).gameObject, cadModel);
                        sceneryHolder.AssignInstanceId();
                        sceneryHolder.UpdateTransform();
                    }
                }
            }
            else
            {
                if (isOwner)
                {
                    // Missing components start 10 units below the camera, out of sight, until they
                    // are placed.
                    startPosition = new Vector3(_camera.position.x, -10, _camera.position.z);
                }
                else
                {
                    startPosition = new Vector3(_camera.position.x, -10, _camera.position.z);
                }

                BaseComponentManagerBase.Instance.Add(meshHolder, file, new LayoutComponent()
                {
                    Name = file.Name,
                    Type = ComponentType.Movable,
                    Status = ComponentStatus.New,
                    Position = startPosition.ToFullString(),
                    Orientation = file.AxisRotation.eulerAngles.ToMatrix(),
                    Station = string.Empty,
                    GUID = file.Id
                },instanceId, isOwner);
            }

            onCompleted?.Invoke(meshHolder.transform);
        }

        /// <summary>
        /// Load a Solrelia posed model from the specified value containing a model 
        /// </summary>
        /// <param name="file">The model to load</param>
        /// <param name="instanceId">The instance id</param>
        /// <param name="isOwner">Is owned by the client</param>
        /// <param name="onCompleted">Method called when the load has completed</param>
        public void LoadPosedModel(XR.External.CADFile file, int instanceId, bool isOwner, Action<Transform> onCompleted)
        {
            GameObject model = Instantiate(file.PosedModelObject);

            var cameraPos = new Vector3(_camera.position.x, _camera.position.y, _camera.position.z); // Don't spawn where the user currently is
            //Get the GazeDirection to see where the main camera is looking at

            //Used to spawn the models in almost the exact same place as before the Ray Cast was used.
            var gazeDirection = GazeManager.Instance.PointerRay.GazeDirection;
            // The model is placed 2 units along the gaze direction so it does not spawn inside the
            // user.
            cameraPos += gazeDirection * 2f;// *= (the old GazeOffset = 5)


            //New Position based off Local Gaze Direction from Camera
            BaseComponentManagerBase.Instance.Add(model, file, new LayoutComponentPoseable()
            {
                Name = file.Name,
                Type = ComponentType.Movable,
                Status = ComponentStatus.New,
                Position = cameraPos.ToFullString(),
                Orientation = file.AxisRotation.eulerAngles.ToMatrix(),
                Station = string.Empty,
                GUID = file.Id,
                PoseableType = PoseableType.Solrelia,
                Pose = string.Empty
            }, instanceId, isOwner);
            PosedModelLoadComplete(model, 0, onCompleted);

        }
        /// <summary>
        /// Load a Solrelia posed model from a layout component (i.e. when loading from layout)
        /// </summary>
        /// <param name="file">The model to load</param>
        /// <param name="poseable">the posed model structure from the layout</param>
        /// <param name="instanceId">The instance id</param>
        /// <param name="isOwner">Is owned by the client</param>
        /// <param name="onCompleted">Method called when the load has completed</param>
        public void LoadPosedModel(XR.External.CADFile file, LayoutComponentPoseable poseable, int instanceId, bool isOwner, Action<Transform> onCompleted)
        {
            var model = Instantiate(file.PosedModelObject);
            BaseComponentManagerBase.Instance.Add(model, file, poseable, instanceId, isOwner);
            int pose = 0;
            // An unparsable pose falls back to pose 0.
            int.TryParse(poseable.Pose, out pose);

            PosedModelLoadComplete(model, pose, onCompleted);
            
        }

        public void LoadPointCloud(XR.External.CADFile file, int instanceId, uint readOneInEvery)
        {
            
            PointCloudManager.Instance.PointCloudReadManager.SetFile(file, readOneInEvery);
            var pointCloud = PointCloudManager.Instance.PointCloudReadManager.StartRead(true);
            var comp = new LayoutComponentPointCloud()
            {
                Name = file.Name,
                Type = ComponentType.Locked,
                Status = ComponentStatus.New,
                Position = new Vector3(_camera.position.x, _camera.position.y, _camera.position.z).ToFullString(),
                Orientation = file.AxisRotation.eulerAngles.ToMatrix(),
                Station = string.Empty,
                GUID = file.Id,
                ReadOneInEveryX = readOneInEvery,
            };
            // Point clouds are Locked and never owned by this client.
            BaseComponentManagerBase.Instance.Add(pointCloud, file, comp, instanceId, false);
        }

        public void LoadPointCloud(XR.External.CADFile pointCloud, int instanceId, LayoutComponentPointCloud layoutComponent)
        {
            PointCloudManager.Instance.PointCloudReadManager.SetFile(pointCloud, layoutComponent.ReadOneInEveryX);
            var holder = PointCloudManager.Instance.PointCloudReadManager.StartRead(true);
            BaseComponentManagerBase.Instance.Add(holder, pointCloud, layoutComponent, instanceId, false);
        }

        public void LoadCintooProject(XR.External.CADFile file)
        {
            StartCoroutine(MonitorOpenCintooProject(file));
        }

        public void SaveCurrentExperience(bool isLayoutExit, Action onComplete, bool showUI = true)
        {
            _onSaveComplete = onComplete;
            // The CAD file refresh is chained after the caller's action, so the callback runs
            // first.
            _onSaveComplete += UpdateCurrentCADFile;
            _showSaveCompletedUI = showUI;

            PrepareForLayoutSave(isLayoutExit);
            _saveExperienceManager.SaveCurrentExperience(_onSaveComplete, false, string.Empty, SaveCompletedAsync, showUI);
        }

        public void SaveAsNewExperience(bool isLayoutExit, Action onComplete, bool showUI = true, bool forceSave = false, Action onCancel = null)
        {
            // Save as new layout with custom name

            _onSaveComplete = onComplete;
            _onSaveComplete += UpdateCurrentCADFile;
            _showSaveCompletedUI = showUI;
            InteractionMenuLayoutManager.Instance.LayoutSaveCustomNamePanel.Show(isLayoutExit, SaveAsNewCustomNameSupplied, forceSave, onCancel);
        }

        public void UnloadProductionLayout(Action onComplete)
        {
            LayoutUnloadAction?.Invoke();
            onComplete?.Invoke();
        }

        public void SetIsAuthoring(bool isOn)
        {
            IsAuthoring = isOn;
        }

        /// <summary>
        /// Completes the setup of a newly instantiated posed model
        /// </summary>
        /// <param name="posedModel">The instantiated posed model</param>
        /// <param name="initialPose">The pose to start in</param>
        /// <param name="onCompleted">Method called when the load has completed</param>
        private void PosedModelLoadComplete(GameObject posedModel, int initialPose, Action<Transform> onCompleted)
        {
            // The model mesh is expected to be the first child of the instantiated prefab.
            GameObject model = posedModel.transform.GetChild(0).gameObject;
            model.AddComponent<AlignableObject>().GenerateAlignmentSurfaces(model);

            PoseController poseController = posedModel.GetComponentInChildren<PoseController>();
            if (poseController != null)
            {
                poseController.Initialise(initialPose);
            }
            else
            {
                Debug.LogError("Couldn't find PoseController on newly instantiated Unity Poseable with name " + posedModel.name);
            }

            if (ApplicationManager.Instance.IsTransitionMode)
            {
                Bounds bounds = posedModel.GetComponentInChildren<Assembly.MeshNodeViewModel>().RendererBounds;
                BaseTransitionManager.Instance.Initialise(bounds, posedModel.gameObject, false);
                posedModel.GetComponentInChildren<QuadTreeStabilizer>().transform.localPosition = new Vector3(0, 0, 0);
            }

            onCompleted?.Invoke(posedModel.transform);
            MinimapManager.Instance.UpdateMapRender();
        }

        // Unity methods

        private void Awake()
        {
            Instance = this;
            // The InteractionManu listens for the initial layout load, we set the layout component list to be hidden at first to not cause conflicts and to wait for initial layout load
            BaseProductStructurePanel.Instance.ShowModelListing(false);
            // Always listen to the MultiUserClient for host/presenter changes
            if (BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
            }
            
        }

        /// <summary>
        /// Monobehaviour Destroy method
        /// </summary>
        private void OnDestroy()
        {
            if (BaseMeasurementBehaviour.Instance != null)
            {
                BaseMeasurementBehaviour.Instance.ForceClearAllRulers();
            }
            // This must run before the components it references are destroyed below.
            if (_layoutMenuManager.ErrorVM != null)
            {
                _layoutMenuManager.ErrorVM.SetCloseAction(null);
            }

            if (XR.Assembly.AssemblyDictionary.Instance != null)
            {
                XR.Assembly.AssemblyDictionary.Instance.Clear();
            }

            if (_layoutMenuManager != null)
            {
                Destroy(_layoutMenuManager.gameObject);
            }

            if(BaseComponentManagerBase.Instance != null && BaseComponentManagerBase.Instance.gameObject != null)
            {
                Destroy(BaseComponentManagerBase.Instance.gameObject);
            }

            if (BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            }

            // The instance is cleared only if it still points here, so that a newer manager is not
            // unregistered.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Start()
        {
            GestureManager.Instance.SetActive(false);
            if (ApplicationManager.Instance.IsTransitionMode && AssemblyManager.Instance.RootNode != null)
            {
                // For transition mode, thinking CAD loaded from saved experience (IE: not directly after conversion...not sure this will happen)
                BaseTransitionManager.Instance.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root, true);
                Transform engineParent = AssemblyManager.Instance.Root.transform.Find("QuadTreeHolder"); 
            }

            _camera = Camera.main.transform;

            // If a component is missing from a layout, ask the Manager if it has it stored
            ApplicationManager.Instance.OnGetExternalComponent = FindLayoutComponent;

            _layoutMenuManager = InteractionMenuLayoutManager.Instance;
            _saveExperienceManager = XR.External.BaseSaveExperienceManager.Instance;
            IsAuthoring = XR.External.ExperienceData.Experience == null;
            
            // Splitting is allowed only while authoring, and only when the preference does not
            // block it.
            _canSplitComponents = IsAuthoring && !XR.External.PreferenceManager.Instance.PreventComponentSplit;

            if (IsAuthoring)
            {
                _layoutsLoader = null;
                _loader = null;
            }
            else
            {
                // Store information on Load experience (becomes the newest experience saved). 
                //Can be saved as new for single user (we need to store experience information)
                if (MultiUserManager.Instance == null || (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter))
                {
                    // Save Info for network and when layout is saved as new
                    StoreLayoutSavedInfo(XR.External.ExperienceData.Experience.Name, XR.External.ExperienceData.Experience.Id, DateTime.UtcNow, false, true);
                }
                bool isNetworked = MultiUserManager.Instance != null;
                // Update the Minimap Button
                MinimapManager.Instance.SetMinimapAvailability(true);
                // Show Cintoo Ui
                _layoutMenuManager.ComponentVM.SetCintooAddComponentToggleVisibilityState(true);

                // Load the component cadfiles from the layout
                _layoutsLoader = new LoadProductionLayoutFile();
                _loader = new XR.External.ExperienceFileLoaded(_layoutsLoader);
                _loader.LoadInBackground(isNetworked);

                // Set the experience name and the experience id to the one loaded from the datastore
                _saveExperienceManager.SetLoadedExperienceProperties(_layoutsLoader);

                _layoutMenuManager.ProgressVM.ShowProgress("Processing Layout Experience...");

            }
            BaseComponentManagerBase.Instance.Clear();

            StartCoroutine(MonitorLoaded());

            // Parent the component root
            BaseComponentManagerBase.Instance.transform.SetParent(XROriginManager.Transform, false);
            BaseComponentManagerBase.Instance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        private Assembly.MeshNodeViewModel FindLayoutComponent(string id)
        {
            Assembly.MeshNodeViewModel result = null;

            int componentId = -1;

            // Don't use dotted path, since these can be out of date, even though the layout lines are accurate
            int colonIndex = string.IsNullOrEmpty(id) ? -1 : id.IndexOf(':');
            // Ids take the form "<instanceId>:<name>". If there is no colon or the prefix is not a
            // number, the base scenery node is used instead.
            if (colonIndex < 0 || !int.TryParse(id.Substring(0, colonIndex), out componentId))
            {
                // If we can't find the component, then default to the scenery node for the parent object for now
                // This is in fact how we came up with the list of which components weren't loaded
                var scenery = BaseComponentManagerBase.Instance.GetSceneryForInstance(0);
                if (scenery != null)
                {
                    result = scenery.GetComponentInChildren<XR.Assembly.MeshNodeViewModel>();
                }
            }
            else if (componentId >= 0)
            {
                result = BaseComponentManagerBase.Instance.GetMeshNodeForInstance(componentId);

                // A mismatch is only logged. The node found by id is still returned.
                if (result != null && result.InstanceName != id)
                {
                    Debug.LogWarningFormat("Node names don't match {0} != {1}", result.InstanceName, id);
                }
            }

            return result;
        }

        /// <summary>
        /// Drains the load queue by starting one background task per entry, then waits for all of
        /// them. canClearTasks is false when called from PlaceComponents, which waits on and clears
        /// _loadTasks itself.
        /// </summary>
        private IEnumerator LoadComponent(bool canClearTasks = true)
        {
            try
            {
                try
                {
                    // Callers check this flag so that only one drain coroutine runs at a time. New
                    // entries enqueued while the loop runs are picked up by the same while loop.
                    _isProcessingLoad = true;

                    while (_loadQueue.Count > 0)
                    {
                        //Get the first component in the loadQueue (and removes the component from the queue)
                        var data = _loadQueue.Dequeue();
                        _loadInstanceId = data.instanceId;

                        
                        //Start the new task on another thread
                        Task task;
                        //If its a new Ungroup Model/Component being loaded
                        if (data.isUngroupLoad)
                        {
                            // The load runs on a thread-pool thread. The result is marshalled back
                            // through MainThreadDispatcher because ProcessLoadResult touches Unity
                            // objects and starts coroutines, and those calls must run on the main
                            // thread.
                            task = Task.Run(() => BaseLoadManager.Instance.ManageUngroupAsync(data.file.Folder, data.file.Name).ContinueWith(t =>
                               {
                                   MainThreadDispatcher.Instance.Call(()=> 
                                   {
                                    ProcessLoadResult(t, data);   
                                   });
                                }));
                          
                        }
                        else
                        {
                            task = Task.Run(() => BaseLoadManager.Instance.ManageAsync(data.file, true).ContinueWith(t =>
                            {
                                MainThreadDispatcher.Instance.Call(()=> 
                                {
                                    ProcessLoadResult(t, data);
                                });
                            }));
                        };                                        

                        // Add the current task to the _loadTasks list
                        _loadTasks.Add(task);
                    }
                }
                finally
                {
                    // The flag clears as soon as every entry has been handed to a task, not when
                    // the tasks finish. A LoadModel call made after this point therefore starts a
                    // second drain coroutine.
                    _isProcessingLoad = false;
                }

                if (LayoutBehaviour.Instance.IsTableTop && ApplicationManager.Instance.IsTransitionMode)
                {
                    yield return null; // Because ProcessSuccessfulLoad is a coroutine and it may take a while for the last thread to return and finish loading
                    BaseTransitionManager.Instance.DisableQuadTrees();
                }

                // Wait until all tasks are completed or processing has been stopped
                if (_loadTasks.Count > 0)
                {
                    var allTasks = Task.WhenAll(_loadTasks);
                    // This stops waiting either when every task is done or when another drain has
                    // started. In the second case the newer coroutine owns _loadTasks, so the list
                    // is not cleared here.
                    yield return new WaitUntil(()=> allTasks.IsCompleted || _isProcessingLoad);

                    if(!_isProcessingLoad && canClearTasks)
                    {
                        _loadTasks.Clear();
                    }
                }
            }
            finally
            {
                // If was processing stopped, then all tasks have been cleared, else clear the list as coroutine has finished.
                if (!_isProcessingLoad)
                {
                    if (_saveAsNewDuringLoad)
                    {
                        // If saving during a load of a layout, the components were previously loaded from layout load
                        // by setting to new status we ensure these components are saved
                        BaseComponentManagerBase.Instance.SetSaveAsNewComponentStatus();
                    }
                    // Load is complete, enable gesture manager events
                    GestureManager.Instance.SetActive(true);
                    // Update the Minimap after Load
                    MinimapManager.Instance.UpdateMapRenderAfterTime(1.0f);

                    // Make sure the Anchor are correct for highlighting issues that may have been out of range during composition
                    if (BaseCommentsManager.Instance != null)
                    {
                        BaseCommentsManager.Instance.LateUserJoinSetHighlight();
                    }
                }
            }
        }

        /// <summary>
        /// Handles a layout component load outcome from a Task.
        /// </summary>
        /// <param name="loadTask">The load task if it succeeded or failed</param>
        /// <param name="data">The component load data</param>
        private void ProcessLoadResult(Task<LoadManagerResult> loadTask, LoadData data)
        {
            // Reset before anything else so that a CancelLoad arriving after this point searches
            // the queue instead of cancelling the load manager's now-finished load.
            _loadInstanceId = -1;
            // IsCompletedSuccessfully is checked first. For a faulted task, reading Result would
            // rethrow the task's exception.
            if (loadTask.IsCompletedSuccessfully && !loadTask.Result.IsError)
            {
                Debug.Log($"[Layout] Successfully loaded: {data.file.Name}");
                StartCoroutine(ProcessSuccessfulLoad(loadTask.Result, data));
            }
            else
            {
                try
                {
                    Debug.Log($"[Layout] Failed to load file: {data.file.Name}");
                    if (data.isOwner)
                    {
                        ILayoutActionListener layoutActionListener = ApplicationManager.Instance.LayoutActionListener;
                        layoutActionListener?.ComponentRemove(data.instanceId, data.isComponent);
                    }

                    // On a faulted task, reading Result here throws. The finally block still runs,
                    // so the caller always gets its completion call.
                    if (loadTask.Result.IsError)
                    {
                        Debug.Log($"[Layout] load failed reason: {loadTask.Result.Error}");
                        if(GuidesManager.Instance != null)
                        {
                            GuidesUI.StepPanel.ShowErrorPanel("Error:", loadTask.Result.Error);
                        }
                    }
                    else
                    {
                        Debug.LogError($"[Layout] Failed to load file");
                    }

                }
                finally
                {
                    // A null transform tells the caller that the load failed. Every queued load
                    // therefore reports back exactly once, whether it succeeded or not.
                    data.onCompleted?.Invoke(null);
                }
            }
        }

        /// <summary>
        /// Coroutine that processes a succesful load and loads a layout component from a load through a success request.
        /// </summary>
        /// <param name="loadResult">The component directory loaded</param>
        /// <param name="data">The component load data</param>
        private IEnumerator ProcessSuccessfulLoad(LoadManagerResult loadResult, LoadData data)
        {
            #region Load Data Processing
            Action<Transform> resetHolderPosition = null;
            Transform engineParent = null;

            var meshRoot = loadResult.CentredRoot;
            var normalisedBounds = meshRoot.GetComponent<Assembly.MeshNodeViewModel>().RendererBounds;

            //Set material layer data and reference
            BaseLoadManager.Instance.SetModelLayers(loadResult.ModelContainer);

            if (ApplicationManager.Instance.IsTransitionMode)
            {
                // Transition mode, quad tree , plane stuffs, removes collider etc..
                BaseTransitionManager.Instance.Initialise(normalisedBounds, meshRoot.gameObject, false);
                engineParent = meshRoot.GetComponentInChildren<QuadTreeStabilizer>().transform;

                // Shifts the holder's local position to account for the model's scale (used on the QuadTreeStabilizer)
                resetHolderPosition = holder =>
                {
                    if (holder == null)
                        return;

                    // Reposition the material holder accounting for the models scale
                    Vector3 oldPosition = holder.transform.localPosition;
                    holder.transform.localPosition = oldPosition / holder.transform.localScale.x;
                };

                // Waits one frame so the transition setup has built the quad tree objects before
                // the model is registered.
                yield return new WaitForEndOfFrame();
            }

            //Set the file unit scale
            data.file.UnitScale = loadResult.UnitScale;

            //Set the loaded diameter of the model
            ApplicationManager.Instance.ModelLoaded(loadResult.Diameter);

            ComponentLoadManager.CreateInstanceNames(data.instanceId.ToString(), loadResult.CentredRoot);
            ComponentLoadManager.CompleteAssemblyCreation(loadResult.Assembly, loadResult.ModelContainer.gameObject, data.instanceId, data.file);

            //Check if the model to load is a scenery file. (Scenery Component Holds scenery data)
            bool isSceneryFile = BaseLibraryManager.Instance.IsSceneryFile(data.file);
            // A sliced component inherits its scenery status from its base model, not from the
            // slice file itself.
            if(data.file.BaseModelCADFile != null) //Sliced Components, check if the BaseModelCADFile for the component is Scenery.
            {
                isSceneryFile = BaseLibraryManager.Instance.IsSceneryFile(data.file.BaseModelCADFile);
            }
            // A scenery file that arrives as a layout component is treated as an ordinary movable
            // component. Only a non-component load becomes fixed scenery.
            if(isSceneryFile && data.isComponent) //If the CAD File is a scenery component, but isn't scenery of the layout (is component of layout), set isSceneryFile to false.
            {
                isSceneryFile = false;
            }

            //If the layout component was saved with a new layout, change its status to new for layout resave comparisons
            if (data.savedLayoutComponent != null)
            {
                if (_saveAsNewDuringLoad)
                {
                    data.savedLayoutComponent.Status = ComponentStatus.New;
                }
            }

            if (isSceneryFile)
            {
                // Fixed assemblies are always placed at the origin
                loadResult.CentredRoot.localPosition = Vector3.zero;
                loadResult.CentredRoot.localRotation = Quaternion.identity;

                loadResult.ModelContainer.position = Vector3.zero;
                loadResult.ModelContainer.rotation = data.file.AxisRotation;
                loadResult.ModelContainer.name = data.file.Name;

                if (GuidesManager.Instance == null)
                {
                    BaseComponentManagerBase.Instance.AddFixedAssembly(data.file, data.instanceId, loadResult.ModelContainer.gameObject, true, data.savedLayoutComponent);
                }
                else
                { 
                    //If we're in a Guide and CAD position is turned off, add it as a non fixed scenery piece
                    if (MediaPanel.Instance != null && MediaPanel.Instance.CADPositionToggle.isOn)
                    {
                        BaseComponentManagerBase.Instance.AddFixedAssembly(data.file, data.instanceId, loadResult.ModelContainer.gameObject, true, data.savedLayoutComponent, data.guideRefs, loadResult.Assembly);
                    }
                    else
                    {
                        BaseComponentManagerBase.Instance.AddFixedAssembly(data.file, data.instanceId, loadResult.ModelContainer.gameObject, true, null, data.guideRefs, loadResult.Assembly);
                    }
                    GuideModelsManager.Instance.AssemblyLoaded(loadResult.Assembly, loadResult.ModelContainer.gameObject, data.file, data.guideRefs, MediaPanel.Instance.CADPositionToggle.isOn);
                }

                // Load Detail Experiences for Assemblies Included in Layout
                if (data.savedLayoutComponent is { DisassembledSceneryParts: { Count: > 0 } })
                {
                    SceneryAssembly scenery = BaseComponentManagerBase.Instance.GetSceneryForInstance(data.instanceId);

                    //Do one at a time or some components may not be loaded before their placement data is looked for (potential race condition)
                    for (int i = 0; i < data.savedLayoutComponent.DisassembledSceneryParts.Count; i++)
                    {
                        var s = data.savedLayoutComponent.DisassembledSceneryParts[i];
                        string name = s.Name;
                        int instance = s.InstanceID;
                        string localPosition = s.Position;
                        string localOrientation = s.Orientation;

                        yield return StartCoroutine(LayoutBehaviour.Instance.MonitorSceneryComponentAdd(data.instanceId, instance, name));

                        Vector3 pos = localPosition.ToVector3();
                        Vector3 rot = localOrientation.ToEuler();

                        ComponentInstance componentInstance = BaseComponentManagerBase.Instance.GetComponentForInstance(instance);
                        if (scenery != null && componentInstance != null)
                        {
                            // Saved positions are stored in the scenery's CAD units. They are
                            // scaled only when the part has been reparented away from the scenery
                            // root. For example, (1000, 0, 0) with a UnitScale of 0.001 becomes
                            // (1, 0, 0).
                            if (componentInstance.transform.parent != scenery.transform)
                            {
                                pos *= scenery.CadFile.UnitScale;
                            }
                        }


                        LayoutBehaviour.Instance.ComponentTransform(instance, pos, rot, false);
                    }
                }

                //In Scenery, inform everybody of the two models that have been added in manually by me for a network load, but necessary for undo/redo
                if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
                {
                    Transform cadModel = loadResult.ModelContainer;
                    if (cadModel.childCount > 0)
                    {
                        // CAD Model Holder
                        var sceneryHolder = BaseComponentInstance.EnsureComponentInstance(cadModel.GetChild(0).gameObject, cadModel);
                        sceneryHolder.AssignInstanceId(data.instanceId);
                        sceneryHolder.UpdateTransform();

                        var layoutActionListener = ApplicationManager.Instance.LayoutActionListener;
                        if (layoutActionListener != null)
                        {
                            // Bounds are necessary to inform everybody of how big any hardcoded models are
                            layoutActionListener.MissingComponentBounds(sceneryHolder.InstanceId, normalisedBounds.extents / meshRoot.transform.lossyScale.x);
                        }
                    }
                }
            }
            else
            {
                // Fixed assemblies do not store camera info (spawn directly on centre)
                Vector3 startPosition;

                // The owner's copy spawns in front of the camera at a distance that grows with
                // model size. For example, a Diameter of 3 with a WorldScale of 1 gives 0.5 + 3 /
                // 1.5 = 2.5 along the camera's forward direction flattened onto the horizontal
                // plane. Other users' copies start 10 units below the camera, presumably until a
                // transform arrives.
                if (data.isOwner)
                {
                    float cameraOffset = (0.5f + loadResult.Diameter / 1.5f) * BaseComponentManagerBase.Instance.WorldScale;
                    startPosition = _camera.position + new Vector3(_camera.forward.x, 0, _camera.forward.z).normalized * cameraOffset;

                }
                else
                {
                    startPosition = new Vector3(_camera.position.x, -10, _camera.position.z);
                }
                
                //Component of the layout that was sliced
                if (data.file.BaseModelCADFile != null)
                {
                    // A saved layout component takes priority over the default. The default is
                    // built only for fresh additions.
                    BaseComponentManagerBase.Instance.Add(loadResult.ModelContainer.gameObject, data.file, data.savedLayoutComponent ?? new LayoutComponentSliceFile()
                    {
                        Name = data.file.Name,
                        InstanceID = data.instanceId,
                        Type = ComponentType.Movable,
                        Status = ComponentStatus.New,
                        Position = startPosition.ToFullString(),
                        Orientation = data.file.AxisRotation.eulerAngles.ToMatrix(),
                        Station = string.Empty,
                        GUID = data.file.Id,
                        AdditiveExperiences = data.additiveExperiences,
                        BaseModelGUID = data.file.BaseModelCADFile.Id,
                    }, data.instanceId,data.isOwner);
                }
                else //Regular model component
                {
                    BaseComponentManagerBase.Instance.Add(loadResult.ModelContainer.gameObject, data.file,
                        data.savedLayoutComponent ?? new LayoutComponent()
                        {
                                    Name = data.file.Name,
                                    InstanceID = data.instanceId,
                                    Type = ComponentType.Movable,
                                    Status = ComponentStatus.New,
                                    Position = startPosition.ToFullString(),
                                    Orientation = data.file.AxisRotation.eulerAngles.ToMatrix(),
                                    Station = string.Empty,
                                    GUID = data.file.Id,
                                    AdditiveExperiences = data.additiveExperiences,
                        }, data.instanceId, data.isOwner);
                   
                }
                

                bool loadedAnimationExp = false;
				if (data.additiveExperiences != null && data.file.Experiences != null)
				{
                    List<XR.External.Experience> animExperiences = new List<XR.External.Experience>();
                    List<XR.External.Experience> pmiExperiences = new List<XR.External.Experience>();
                    // Matches each requested additive experience id against the file's
                    // experiences. Ids with no matching experience, or whose type is neither
                    // Animation nor PMI, are ignored.
                    for (int i = 0; i < data.additiveExperiences.Count; i++)
					{
                        foreach (var experience in data.file.Experiences)
						{                            
                            if (experience.Id == data.additiveExperiences[i])
							{
                                
                                if (experience.ExperienceType == External.EExperienceType.Animation)
                                {
                                    animExperiences.Add(experience);
                                }
                                else if (experience.ExperienceType == External.EExperienceType.PMI)
                                {
                                    pmiExperiences.Add(experience);
                                }
							}                            
						}
					}
                    //ManageNewAnimationExperience must be handled in a batch because on the first call the manager is assumed to be reset fully
                    if(animExperiences.Count > 0)
                    {
                        loadedAnimationExp = true;
                        BaseAnimationManager.Instance.ManageNewAnimationExperience(data.instanceId, loadResult.ModelContainer.GetChild(0),
                            data.file, animExperiences);
                    }
                    if(pmiExperiences.Count > 0)
                    {
                        BasePMIManager.Instance.ManageNewPMIExperience(data.instanceId, loadResult.ModelContainer.GetChild(0),
                            data.file, pmiExperiences);
                    }
				}

                if (GuidesManager.Instance != null)
                {
                    if (data.guideRefs != null)
                    {
                        if (loadedAnimationExp)
                        {
                            GuideModelsManager.Instance.AnimatedModelLoaded(loadResult.ModelContainer.gameObject, data.file, data.guideRefs);
                        }
                        else
                        {
                            GuideModelsManager.Instance.ComponentLoaded(loadResult.ModelContainer.gameObject, data.file, data.guideRefs, MediaPanel.Instance.CADPositionToggle.isOn);
                        }
                    }
                    else
                    {
                        GuideModelsManager.Instance.IncreaseModelCount();
                    }
                }

                // Raised only for non-scenery loads.
                ComponentLoaded?.Invoke(data.instanceId);
            }

            // Ungroup loading for scenery runs only after the container is registered.
            // _ungroupExpIndex is set by the most recent LoadModel call or by MonitorLoaded.
            if (isSceneryFile)
            {
                // Ungroup Experiences for scenery handled here as a component can be added at the header level of the
                // scenery tree not just within the base model (as we manage the bins in a seperate folder)
                // The non-base model items call the LoadModel through the TS_ProgressTask.result Handler per child node.
                if (_ungroupExpIndex > -1)
                {
                    // Load Ungroup Experience
                    LoadUngroupExperience(loadResult.ModelContainer, data.file);
                }                
            }

            BaseHideShowManager.Instance.AddToInstances(loadResult.ModelContainer.GetChild(0));
            BaseSwapMaterialManager.Instance.AddModelReferences(loadResult.ModelContainer.GetChild(0), data.file.Id);
            // This runs after registration so that the quad tree holder is repositioned in its
            // final parent. It does nothing outside transition mode, where engineParent stays
            // null.
            resetHolderPosition?.Invoke(engineParent);
            // Done!
            data.onCompleted?.Invoke(loadResult.ModelContainer);

            #endregion
        }

        /// <summary>
        /// Waits for the layout experience to load, then sets up the base scenery and places the layout components
        /// </summary>
        private IEnumerator MonitorLoaded()
        {
            bool hasLoaded = false;
            if (!IsAuthoring)
            {
                // Progress is polled every frame because the experience loader runs in the
                // background.
                while (!_loader.IsComplete)
                {
                    _layoutMenuManager.ProgressVM.SetProgress(_loader.Progress, true);
                    yield return null;
                }

                // A cancelled load sets no error and leaves hasLoaded false. In that case only the
                // finally block runs.
                if (!_loader.WasCancelled)
                {
                    if (_loader.IsError)
                    {
                        _layoutMenuManager.ErrorVM.SetCloseAction(() => ApplicationManager.Instance.ShowModelSelection());
                        _layoutMenuManager.ErrorVM.ShowError("Layout", _loader.Error);
                        yield break;
                    }
                    hasLoaded = true;
                }
            }
            else
            {
                hasLoaded = true;
            }

            try
            {
                if (hasLoaded)
                {
                    if (!IsAuthoring)
                    {
                        _baseModelCADFile = AssemblyManager.Instance.CadFile;
                        LastLayoutSaveInfo.ExperienceName = XR.External.ExperienceData.Experience.Name;

                        Transform rootTransform = AssemblyManager.Instance.RootTransform;
                        GameObject modelContainer = new GameObject(AssemblyManager.Instance.Name);
                        modelContainer.transform.localScale = Vector3.one;
                        modelContainer.transform.localRotation = AssemblyManager.Instance.AxisRotation;

                        // The root is moved to the local origin so the scenery offset below is
                        // computed from the mesh's own centre, not from a stored position.
                        if (rootTransform.localPosition != Vector3.zero)
                        {
                            Debug.Log("Original Model Position: " + rootTransform.localPosition.ToFullString());
                            rootTransform.localPosition = Vector3.zero;
                        }
                        rootTransform.SetParent(modelContainer.transform, false);
                        rootTransform.localRotation = Quaternion.identity;

                        float scale = rootTransform.transform.lossyScale.x;
                        LayoutScale = scale;

                        // Offset the scenery so that it sits centred on the floor
                        var rootNode = rootTransform.GetComponent<Assembly.MeshNodeViewModel>();
                        // This moves the scenery so its centre is over the origin and its lowest
                        // point is on the floor. For example, a centre y of 2 and an extents y of
                        // 1.5 give an offset y of 0.5, which is then negated when applied.
                        Vector3 sceneryOffset = modelContainer.transform.rotation * (rootNode.CentreR * scale);
                        Vector3 extents = modelContainer.transform.rotation * (rootNode.RendererBounds.extents * scale);
                        sceneryOffset.y -= Mathf.Abs(extents.y);
                        BaseComponentManagerBase.Instance.SetSceneryOffset(-sceneryOffset);
                        BaseComponentManagerBase.Instance.AddFixedAssembly(AssemblyManager.Instance.CadFile, 0, modelContainer, false);

                        // When the height offset is honoured, the parent's height is folded into
                        // the scenery offset and the parent itself is dropped to y = 0.
                        if (XR.External.ExperienceData.HonourHeightOffset)
                        {
                            sceneryOffset.y += modelContainer.transform.parent.position.y;
                            modelContainer.transform.parent.position = new Vector3(modelContainer.transform.parent.position.x, 0, modelContainer.transform.parent.position.z);
                            BaseComponentManagerBase.Instance.SetSceneryOffset(-sceneryOffset);
                        }

                        NavigationManager.Instance.ModifyMeshes(rootTransform, rootTransform);

                        if (XR.External.PreferenceManager.Instance.EnableUngroupStructure)
                        {
                            _ungroupExpIndex = AssemblyManager.Instance.CadFile.GetUngroupIndexForCADFile();
                            if (_ungroupExpIndex > -1)
                            {
                                LoadUngroupExperience(modelContainer.transform, AssemblyManager.Instance.CadFile);
                            }
                        }

                        if (MinimapManager.Instance != null)
                        {
                            MinimapManager.Instance.SetLayoutsSceneryRootSize(rootNode, BaseComponentManagerBase.Instance.SceneryOffset);
                        }

                        RootModel = rootTransform;

                        // Place the disassembled parts of the base scenery
                        if (_layoutsLoader.ProductionLayout.BaseDisassembledParts != null && _layoutsLoader.ProductionLayout.BaseDisassembledParts.Count > 0)
                        {
                            // Base scenery parts belong to instance 0. Each one is awaited before
                            // placement, and its placement is also recorded as its starting state
                            // for a later reset.
                            for (int i = 0; i < _layoutsLoader.ProductionLayout.BaseDisassembledParts.Count; i++)
                            {
                                var part = _layoutsLoader.ProductionLayout.BaseDisassembledParts[i];
                                string name = part.Name;
                                int instance = part.InstanceID;
                                string localPosition = part.Position;
                                string localOrientation = part.Orientation;

                                yield return StartCoroutine(LayoutBehaviour.Instance.MonitorSceneryComponentAdd(0, instance, name));

                                Vector3 pos = localPosition.ToVector3();
                                Vector3 rot = localOrientation.ToEuler();

                                SceneryAssembly scenery = BaseComponentManagerBase.Instance.GetSceneryForInstance(0);
                                ComponentInstance componentInstance = BaseComponentManagerBase.Instance.GetComponentForInstance(instance);
                                if (scenery != null && componentInstance != null && componentInstance.transform.parent != scenery.transform)
                                {
                                    pos *= scenery.CadFile.UnitScale;
                                }

                                LayoutBehaviour.Instance.ComponentTransform(instance, pos, rot, true);
                                BaseComponentManagerBase.Instance.GetComponentForInstance(instance).UpdateStartingPositionAndRotation(pos, rot);
                            }
                        }

                        if (_layoutsLoader.PathAnalysisDefinitions != null)
                        {
                            PathAnalysisManager.Instance.SetInitialPathAnalysisDefinitions(_layoutsLoader.PathAnalysisDefinitions);
                        }

                        if (_layoutsLoader.ToolMeshLines != null)
                        {
                            DrawMeshLineManager.Instance.LoadToolLinesFromLayout(_layoutsLoader.ToolMeshLines);
                        }

                        // Component CAD files are resolved through the library, so placement has
                        // to wait until the library data is set.
                        yield return new WaitUntil(() => BaseLibraryManager.Instance.LibraryDataSet);

                        yield return StartCoroutine(PlaceComponents(_layoutsLoader.ProductionLayout.Components));

                        if (_layoutsLoader.ProductionLayout.CintooComponent != null)
                        {
                            GestureManager.Instance.SetActive(true);
                            string cintooProjectId = _layoutsLoader.ProductionLayout.CintooComponent.CintooProjectID;
                            var cintooFile = new XR.External.CADFile() { CintooId = cintooProjectId };
                            yield return StartCoroutine(MonitorOpenCintooProject(cintooFile));
                        }
                    }
                    else
                    {
                        Transform cadModel = AssemblyManager.Instance.Root.transform;
                        // In authoring mode the scenery is the freshly loaded CAD model. Its
                        // current world position becomes the offset, and it is reparented with its
                        // world pose kept.
                        BaseComponentManagerBase.Instance.SetSceneryOffset(cadModel.position);

                        GameObject modelContainer = new GameObject(AssemblyManager.Instance.Name);
                        modelContainer.transform.localScale = Vector3.one;
                        modelContainer.transform.rotation = cadModel.parent.rotation;
                        BaseComponentManagerBase.Instance.AddFixedAssembly(AssemblyManager.Instance.CadFile, 0, modelContainer, false);
                        cadModel.SetParent(modelContainer.transform, true);

                        if (ApplicationManager.Instance.IsTransitionMode)
                        {
                            // The frame waits on each side of the transition setup let the new
                            // hierarchy settle before and after the quad trees are built.
                            yield return new WaitForEndOfFrame();
                            BaseTransitionManager.Instance.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root, true);
                            yield return new WaitForEndOfFrame();
                        }

                        if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
                        {
                            var sceneryHolder = BaseComponentInstance.EnsureComponentInstance(cadModel.gameObject, modelContainer.transform);
                            sceneryHolder.AssignInstanceId();
                            sceneryHolder.UpdateTransform();
                        }
                    }

                    ApplicationManager.Instance.SetEverythingLoaded(true);
                }
            }
            finally
            {
                // This runs on success, error-free cancellation, and exceptions alike, so the
                // loading UI and gestures are always restored. It does not run on the early yield
                // break for a loader error.
                HasLayoutLoaded = true;
                if (_saveAsNewDuringLoad)
                {
                    BaseComponentManagerBase.Instance.SetSaveAsNewComponentStatus();
                }
                GestureManager.Instance.SetActive(true);
                _loader = null;
                _layoutMenuManager.ProgressVM.SetProgress(1f, true);

                WaypointsManagerBase.Instance.ProcessWaypoints();
                SwapComponentManager.Instance.ProcessSwapConfigurations();
                MinimapManager.Instance.UpdateMapRenderAfterFrames(3);

                if (BaseCommentsManager.Instance != null)
                {
                    BaseCommentsManager.Instance.LateUserJoinSetHighlight();
                }
            }
        }

        /// <summary>
        /// Loads and places the components stored in the layout, recording their initial states
        /// </summary>
        /// <param name="components">The components of the layout</param>
        private IEnumerator PlaceComponents(LayoutComponent[] components)
        {
            // These copies are snapshots with Status Unchanged, stored as the initial states that
            // ResetToInitialComponentStates restores. They are copied before the loop below
            // mutates the originals' GUID and Status.
            List<LayoutComponent> componentsCopy = new List<LayoutComponent>();

            if (components != null && components.Length != 0)
            {
                // Copy the initial states of the components
                for (int i = 0; i < components.Length; i++)
                {
                    var poseable = components[i] as LayoutComponentPoseable;
                    var pointCloud = components[i] as LayoutComponentPointCloud;
                    bool isSliceFile = components[i] is LayoutComponentSliceFile;
                    LayoutComponent copy;

                    if (poseable != null)
                    {
                        copy = new LayoutComponentPoseable()
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class = components[i].Class,
                            GlobalPosition = components[i].GlobalPosition,
                            GUID = components[i].GUID,
                            Name = components[i].Name,
                            Position = components[i].Position,
                            Orientation = components[i].Orientation,
                            Station = components[i].Station,
                            Status = ComponentStatus.Unchanged,
                            Type = components[i].Type,
                            UniqueOccurrenceID = components[i].UniqueOccurrenceID,
                            PoseableType = poseable.PoseableType,
                            Pose = poseable.Pose,
                            InstanceID = components[i].InstanceID,
                        };
                    }
                    else if (pointCloud != null)
                    {
                        copy = new LayoutComponentPointCloud()
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class = components[i].Class,
                            GlobalPosition = components[i].GlobalPosition,
                            GUID = components[i].GUID,
                            Name = components[i].Name,
                            Position = components[i].Position,
                            Orientation = components[i].Orientation,
                            Station = components[i].Station,
                            Status = ComponentStatus.Unchanged,
                            Type = components[i].Type,
                            UniqueOccurrenceID = components[i].UniqueOccurrenceID,
                            ReadOneInEveryX = pointCloud.ReadOneInEveryX,
                            InstanceID = components[i].InstanceID,
                        };
                    }
                    else if (isSliceFile)
                    {
                        copy = new LayoutComponentSliceFile()
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class = components[i].Class,
                            GlobalPosition = components[i].GlobalPosition,
                            GUID = components[i].GUID,
                            Name = components[i].Name,
                            Position = components[i].Position,
                            Orientation = components[i].Orientation,
                            Station = components[i].Station,
                            Status = ComponentStatus.Unchanged,
                            Type = components[i].Type,
                            UniqueOccurrenceID = components[i].UniqueOccurrenceID,
                            InstanceID = components[i].InstanceID,
                            BaseModelGUID = ((LayoutComponentSliceFile)components[i]).BaseModelGUID,
                        };
                    }
                    else
                    {
                        copy = new LayoutComponent()
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class = components[i].Class,
                            GlobalPosition = components[i].GlobalPosition,
                            GUID = components[i].GUID,
                            Name = components[i].Name,
                            Position = components[i].Position,
                            Orientation = components[i].Orientation,
                            Station = components[i].Station,
                            Status = ComponentStatus.Unchanged,
                            Type = components[i].Type,
                            UniqueOccurrenceID = components[i].UniqueOccurrenceID,
                            InstanceID = components[i].InstanceID,
                            DisassembledSceneryParts = components[i].DisassembledSceneryParts
                        };
                    }

                    componentsCopy.Add(copy);
                }

                var library = BaseLibraryManager.Instance;
                XR.External.CADFile file = null;

                for (int i = 0; i < components.Length; i++)
                {
                    // An InstanceID of 0 means none was saved. The fallback is the 1-based index,
                    // for example the third entry gets id 3, which keeps id 0 reserved for the
                    // base scenery.
                    int instanceId = components[i].InstanceID != 0 ? components[i].InstanceID : i + 1;

                    LayoutComponentPoseable componentAsPoseable = components[i] as LayoutComponentPoseable;
                    LayoutComponentPointCloud componentAsPointCloud = components[i] as LayoutComponentPointCloud;
                    bool isSliceFile = components[i] is LayoutComponentSliceFile;

                    if (componentAsPoseable != null)
                    {
                        VerboseDebug.Log("Poseable Component found in layout when loading components");
                    }

                    if (componentAsPoseable != null && componentAsPoseable.PoseableType == PoseableType.Solrelia)
                    {
                        file = PoseableModelManager.Instance.GetPoseableModelByName(componentAsPoseable.Name);
                    }
                    else if (isSliceFile)
                    {
                        // The base model is fetched, and its output whose Id equals the component
                        // GUID becomes the file. If no output matches, file stays null and the
                        // component is not loaded.
                        file = null;
                        Guid baseModelGuid = ((LayoutComponentSliceFile)components[i]).BaseModelGUID;
                        Task<XR.External.CADFile> task = Task.Run(() => BaseLibraryManager.Instance.GetCADFileFromGUIDAsync(baseModelGuid));
                        yield return new WaitUntil(() => task.IsCompleted);

                        // Find the slice output of the base model
                        XR.External.CADFile baseModel = task.IsCompletedSuccessfully ? task.Result : null;
                        if (baseModel != null && baseModel.Outputs != null && baseModel.Outputs.Length != 0)
                        {
                            for (int n = 0; n < baseModel.Outputs.Length; n++)
                            {
                                if (baseModel.Outputs[n].Id == components[i].GUID)
                                {
                                    if (baseModel.Outputs[n].AssociatedCADFile == null)
                                    {
                                        // The associated CAD file is created on first use and then
                                        // cached on the output, so later lookups reuse the same
                                        // instance.
                                        baseModel.Outputs[n].AssociatedCADFile = new XR.External.CADFile(baseModel.Outputs[n].Id, baseModel.Outputs[n].Name, baseModel.ModifiedDate, baseModel.FileSize, baseModel.RendererRecommendations, baseModel);
                                    }
                                    file = baseModel.Outputs[n].AssociatedCADFile;
                                }
                            }
                        }
                    }
                    else
                    {
                        file = null;
                        Task<XR.External.CADFile> task = Task.Run(() => library.GetCADFileFromGUIDAsync(components[i].GUID));
                        yield return new WaitUntil(() => task.IsCompleted);
                        if (task.IsCompletedSuccessfully)
                        {
                            file = task.Result;
                        }
                    }

                    Action<Transform> onCompleted = (Transform trans) =>
                    {
                        UndoManager.Instance.SetTransform(instanceId, trans);
                    };

                    // Posed models are excluded here even when a file was found. They are handled
                    // by LoadPosedModel below.
                    if (file != null && componentAsPoseable == null)
                    {
                        // The library may resolve the GUID to a different file id. The saved
                        // component is updated so the next save refers to the file that was
                        // actually loaded.
                        if (components[i].GUID != file.Id)
                        {
                            components[i].GUID = file.Id;
                        }
                        components[i].Status = ComponentStatus.Unchanged;

                        _loadQueue.Enqueue(new LoadData()
                        {
                            file = file,
                            instanceId = instanceId,
                            isComponent = components[i].Type != ComponentType.Scenery,
                            isOwner = false,
                            onCompleted = onCompleted,
                            isUngroupLoad = false,
                            additiveExperiences = components[i].AdditiveExperiences,
                            savedLayoutComponent = components[i]
                        });

                        // LoadComponent(false) leaves _loadTasks alone so that the wait below
                        // still sees every task.
                        if (!_isProcessingLoad)
                        {
                            StartCoroutine(LoadComponent(false));
                        }

                        BaseComponentManagerBase.Instance.AddInitialComponentState(instanceId, componentsCopy[i]);
                    }
                    else
                    {
                        if (componentAsPoseable != null)
                        {
                            LoadPosedModel(file, componentAsPoseable, instanceId, false, onCompleted);
                            BaseComponentManagerBase.Instance.AddInitialComponentState(instanceId, componentsCopy[i]);
                        }
                        else if (componentAsPointCloud != null)
                        {
                            file = PointCloudManager.Instance.GetPointCloudFile(componentAsPointCloud.GUID);
                            LoadPointCloud(file, instanceId, componentAsPointCloud);
                            BaseComponentManagerBase.Instance.AddInitialComponentState(instanceId, componentsCopy[i]);
                        }
                        // One frame is yielded per directly created model to spread instantiation
                        // across frames. Queued loads skip this because they run on tasks.
                        yield return null;
                    }
                }

                // Wait until all component loads are completed
                if (_loadTasks.Count > 0)
                {
                    var allTasks = Task.WhenAll(_loadTasks);
                    yield return new WaitUntil(() => allTasks.IsCompleted);
                    _loadTasks.Clear();
                }
            }

            // The undo-all action is set even for a layout with no components, so a reset always
            // has a handler.
            UndoManager.Instance.UndoAllAction = async (Vector3 position) =>
            {
                await ResetToInitialComponentStates(position);
            };
        }

        /// <summary>
        /// Acquires a Cintoo license and opens the Cintoo project of the given file
        /// </summary>
        /// <param name="file">The file holding the Cintoo project id</param>
        private IEnumerator MonitorOpenCintooProject(XR.External.CADFile file)
        {
            var cintooProgressPanel = _layoutMenuManager.CintooProgressVM;
            cintooProgressPanel.SetMessage("Acquiring Cintoo License");
            cintooProgressPanel.SetProgress(0f, true);

            yield return StartCoroutine(CintooManager.Instance.GetCintooLicense());

            if (!BaseLicensingManager.Instance.IsCintooLicense)
            {
                cintooProgressPanel.SetProgress(1f, true);
                _layoutMenuManager.ErrorVM.ShowError("Cintoo License Check", BaseLicensingManager.Instance.Error);
                BaseLicensingManager.Instance.ClearError();
                yield break;
            }

            cintooProgressPanel.SetMessage("Connecting to Cintoo Project");
            cintooProgressPanel.SetProgress(0f, true);

            // This is captured before opening the project. If projects were not yet fetched, the
            // progress panel is reset once fetching completes.
            bool projectsFetched = CintooManager.Instance.CintooProjectsFetched;
            CintooInteractionManager.Instance.OpenCintooProject(file.CintooId);

            while (!CintooManager.Instance.CintooProjectsFetched && !CintooInteractionManager.Instance.LoadError)
            {
                yield return null;
            }

            if (CintooInteractionManager.Instance.LoadError)
            {
                cintooProgressPanel.SetProgress(1f, true);
                yield return CintooInteractionManager.Instance.CloseCintooProject();
                yield break;
            }

            if (!projectsFetched)
            {
                cintooProgressPanel.SetMessage("Connecting to Cintoo Project");
                cintooProgressPanel.SetProgress(0f, true);
            }

            while (!CintooInteractionManager.Instance.ProjectOpened && !CintooInteractionManager.Instance.LoadError)
            {
                yield return null;
            }

            if (CintooInteractionManager.Instance.LoadError)
            {
                _layoutMenuManager.ErrorVM.ShowError("Cintoo", "Cintoo Load Error");
                yield return CintooInteractionManager.Instance.CloseCintooProject();
            }
            else
            {
                // A float.MaxValue diameter is passed because a scan project has no finite model
                // size to report.
                ApplicationManager.Instance.ModelLoaded(float.MaxValue);
            }

            cintooProgressPanel.SetProgress(1f, true);
        }

        /// <summary>
        /// Methods to load and update the detail layout to the header model item being loaded
        /// </summary>
        /// <param name="currentModel"></param>
        /// <param name="ungroupCADFile">The ungroup Detail experience to load</param>
        private void LoadUngroupExperience(Transform currentModel, XR.External.CADFile ungroupCADFile)
        {
            // No need to save this, as the Experience is already stored?
            XR.External.ExperienceData.ModelId = ungroupCADFile.Id;
            // ExperienceData is overwritten with the ungroup experience. The loader created below
            // reads its input from there.
            XR.External.ExperienceData.Experience = new External.Experience(ungroupCADFile.Experiences[_ungroupExpIndex]);

            _currentUngroupModel = currentModel;
            _currentUngroupCADFile = ungroupCADFile;
            _loadUngroupFile = new LoadUngroupFile();
            _ungroupExpFileLoader = new XR.External.ExperienceFileLoaded(_loadUngroupFile);
            _ungroupExpFileLoader.LoadInBackground(false);

            _layoutMenuManager.ProgressVM.ShowProgress("Processing Load Detail Experience...");
            StartCoroutine(MonitorUngroupLoad());
        }

        private IEnumerator MonitorUngroupLoad()
        {
            bool hasLoaded = false;
            // Only one ungroup load is tracked at a time, because the loader, model and CAD file
            // are all held in single fields.
            while (!_ungroupExpFileLoader.IsComplete)
            {
                _layoutMenuManager.ProgressVM.SetMessage("Processing Load Detail Experience...");
                _layoutMenuManager.ProgressVM.SetProgress(_ungroupExpFileLoader.Progress, true);
                yield return null;
            }

            if (!_ungroupExpFileLoader.WasCancelled)
            {
                if (_ungroupExpFileLoader.IsError)
                {
                    _layoutMenuManager.ErrorVM.SetCloseAction(() => { });
                    _layoutMenuManager.ErrorVM.ShowError("Layout Ungroup", _ungroupExpFileLoader.Error);
                }
                else
                {
                    hasLoaded = true;
                }
            }            

            try
            {
                if (hasLoaded)
                {
                    //Attach Ungroup script to model that generated the load
                    _currentUngroupModel.gameObject.AddComponent<UngroupBehaviour>().Initialise(_loadUngroupFile.UngroupDefinition,
                        _currentUngroupCADFile, _ungroupExpIndex);
                }
            }
            finally
            {
                // Ungroup (Detail Layout) Is Now Complete
                GestureManager.Instance.SetActive(true);
                _ungroupExpFileLoader = null;

                _layoutMenuManager.ProgressVM.SetProgress(1f, true);
            }
        }

        /// <summary>
        /// This method is used for tracking the ids passed from the server from the co-presenters of an active network session
        /// This method is also used to track which layout was loaded and when it was saved as if they were saved on the datastore themselves
        /// By tracking this information it can then be broadcast using UpdateLayoutSaveInfo in the LayoutActionListener to MMU users to inform them of the last layout saved
        /// </summary>
        /// <param name="layoutName">The currently loaded layout name</param>
        /// <param name="layoutID">The ID of the current Layout</param>
        /// <param name="timeSaved">Time that the current layout was saved</param>
        /// <param name="hasBeenSaved">Has the Model been saved on the datastore, or is it trying to represent the last time it was saved on the datastore</param>
        /// <param name="isHost">True if the host is running the layout</param>
        public void StoreLayoutSavedInfo(string layoutName, Guid layoutID, DateTime timeSaved, bool hasBeenSaved, bool isHost)
        {

            // A different name for an already known layout means this session is now a save-as.
            // All components are marked New, and the flag is set so that components still loading
            // are marked New as well.
            if (LastLayoutSaveInfo != null && !string.IsNullOrEmpty(LastLayoutSaveInfo.ExperienceName))
            {
                //Just check if the experience has been loaded by the server with a different save name from the last one cached
                if (LastLayoutSaveInfo.ExperienceName != layoutName)
                {
                    // Save all loaded components from layout as new, as layout name has been changed unless
                    // as they exist under static surveyors unless as model will be saved as new on next save
                    BaseComponentManagerBase.Instance.SetSaveAsNewComponentStatus();

                    _saveAsNewDuringLoad = true;
                }
            }

            // Create a new LayoutSaveInfo 
            LastLayoutSaveInfo = new XRServer.LayoutSaveInfo(layoutName, layoutID, timeSaved, hasBeenSaved);
            Debug.Log("Storing Last Saved Layout Info, " + LastLayoutSaveInfo.GetInfoString());

            // Update the server and network clients with the new layout
            if (isHost)
            {
                // The host sends the info to the server. Other users instead adopt the name and id
                // locally so that their next save targets the same layout.
                NetworkSendUpdatedLayoutSaveInfo(LastLayoutSaveInfo);
            }
            else
            {
                //Store within ExperienceData otherwise
                XR.External.ExperienceData.Experience.Name = layoutName;
                XR.External.ExperienceData.Experience.Id = layoutID;
            }
        }

        /// <summary>
        /// Update the Server of the latest saved information. This will also pass on this information to all clients
        /// </summary>
        /// <param name="layoutSaveInfo">The SaveInfo structure defining the Layout the server has sent when connecting</param>
        private void NetworkSendUpdatedLayoutSaveInfo(XRServer.LayoutSaveInfo layoutSaveInfo)
        {
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ILayoutActionListener layoutActionListener = ApplicationManager.Instance.LayoutActionListener;
                if (layoutActionListener != null)
                {
                    VerboseDebug.Log("[Layout] In NetworkSendUpdatedLayoutSavedInfo, with " + layoutSaveInfo.GetInfoString());

                    // This is sent as text such as "2024-01-05 13:07:42", a 24-hour format with no
                    // time zone.
                    string modifiedTime = layoutSaveInfo.LastModificationTime.ToString("yyyy-MM-dd HH:mm:ss");

                    layoutActionListener.UpdateLayoutSaveInfo(layoutSaveInfo.ExperienceName, layoutSaveInfo.ExperienceID.ToString(), modifiedTime, layoutSaveInfo.HasBeenSaved);
                }
            }
        }

        /// <summary>
        /// Revert the current component states to the states they were in when first entering the layout
        /// </summary>
        async private Task ResetToInitialComponentStates(Vector3 titlePosition)
        {
            // unlocks measurements
            BaseMeasurementBehaviour.Instance.RemoveAllMeasurements();
            //resets any swapmaterials
            BaseSwapMaterialManager.Instance.ResetAllMaterials(false);
            // Reset any outline to exploded colours
            ActiveOutlineEffects.RemoveAll();
            BaseProductStructurePanel.Instance.ResetOutlineColours();
            //unhides anything that has been hidden
            BaseHideShowManager.Instance.ShowAll(false);
            
            //erases any lines that have been drawn
            DrawMeshLineManager.Instance.EraseLines(false);

            ILayoutActionListener layoutActionListener = ApplicationManager.Instance.LayoutActionListener;

            Dictionary<int, LayoutComponent> initialComponentsState = BaseComponentManagerBase.Instance.GetInitialComponentStates();
            Dictionary<int, LayoutComponent> recalculatedIntitialComponentStates = new Dictionary<int, LayoutComponent>(initialComponentsState.Count, initialComponentsState.Comparer);

            Dictionary<int, string> currentComponentData = BaseComponentManagerBase.Instance.CalculatedComponentPositions;

            // Empty saved positions are filled from the current calculated positions. This writes
            // back into the stored initial state, so the fill persists for later resets.
            foreach (KeyValuePair<int, LayoutComponent> pair in initialComponentsState)
            {
                LayoutComponentPoseable layoutComponentAsPoseable = pair.Value as LayoutComponentPoseable;

                //If the value of the position of the component in the initial state is null, attempt to reset it to the position in the last correct state (i.e. when loaded)
                pair.Value.Position = string.IsNullOrEmpty(pair.Value.Position) ? currentComponentData[pair.Key] : pair.Value.Position;

                //If this component is a component of the layout
                if (layoutComponentAsPoseable != null)
                {
                    recalculatedIntitialComponentStates.Add(pair.Key, new LayoutComponentPoseable()
                    {
                        AdditiveExperiences = pair.Value.AdditiveExperiences,
                        Class = pair.Value.Class,
                        GlobalPosition = pair.Value.GlobalPosition,
                        GUID = pair.Value.GUID,
                        Name = pair.Value.Name,
                        Position = pair.Value.Position,
                        Orientation = pair.Value.Orientation,
                        Station = pair.Value.Station,
                        Status = pair.Value.Status,
                        Type = pair.Value.Type,
                        UniqueOccurrenceID = pair.Value.UniqueOccurrenceID,
                        PoseableType = layoutComponentAsPoseable.PoseableType,
                        Pose = layoutComponentAsPoseable.Pose,
                        InstanceID = pair.Value.InstanceID,
                    });
                }
                else if(pair.Value is LayoutComponentSliceFile) //If this component is a slice file of the layout
                {
                    recalculatedIntitialComponentStates.Add(pair.Key, new LayoutComponentSliceFile()
                    {
                        AdditiveExperiences = pair.Value.AdditiveExperiences,
                        Class = pair.Value.Class,
                        GlobalPosition = pair.Value.GlobalPosition,
                        GUID = pair.Value.GUID,
                        Name = pair.Value.Name,
                        Position = pair.Value.Position,
                        Orientation = pair.Value.Orientation,
                        Station = pair.Value.Station,
                        Status = pair.Value.Status,
                        Type = pair.Value.Type,
                        UniqueOccurrenceID = pair.Value.UniqueOccurrenceID,                        
                        InstanceID = pair.Value.InstanceID,
                        BaseModelGUID = ((LayoutComponentSliceFile)pair.Value).BaseModelGUID,
                    });
                }
                else // if this component is part of the layout (scenery, cad component) 
                {
                    recalculatedIntitialComponentStates.Add(pair.Key, new LayoutComponent()
                    {
                        AdditiveExperiences = pair.Value.AdditiveExperiences,
                        Class = pair.Value.Class,
                        GlobalPosition = pair.Value.GlobalPosition,
                        GUID = pair.Value.GUID,
                        Name = pair.Value.Name,
                        Position = pair.Value.Position,
                        Orientation = pair.Value.Orientation,
                        Station = pair.Value.Station,
                        Status = pair.Value.Status,
                        Type = pair.Value.Type,
                        UniqueOccurrenceID = pair.Value.UniqueOccurrenceID,
                        InstanceID = pair.Value.InstanceID,
                        DisassembledSceneryParts = pair.Value.DisassembledSceneryParts
                    });
                }
            }
            LayoutComponent[] currentLayoutComponents = BaseComponentManagerBase.Instance.GetUpdatedLayoutComponents();
            Dictionary<int, LayoutComponent> currentLayoutComponentsDict = new Dictionary<int, LayoutComponent>();
            Dictionary<int, LayoutComponent> layoutComponentsToRemove = new Dictionary<int, LayoutComponent>();
            Dictionary<int, LayoutComponent> layoutComponentsToAdd = new Dictionary<int, LayoutComponent>();
            Dictionary<int, LayoutComponent> layoutComponentsToMove = new Dictionary<int, LayoutComponent>();

            //Separate the various components within the current initialComponentState list into arrays containing them to remove, to add and to adjust
            for (int i = 0; i < currentLayoutComponents.Length; i++)
            {
                // Current components are keyed by the instance id of their game object, which is
                // the same key the initial states use.
                int instanceId = BaseComponentManagerBase.Instance.GetInstanceForGameObject(BaseComponentManagerBase.Instance.GetGameObjectForLayoutComponent(currentLayoutComponents[i]));
                
                currentLayoutComponentsDict.Add(instanceId, currentLayoutComponents[i]);                                
            }

            //Iterate through the dict of the current layout components
            foreach (KeyValuePair<int, LayoutComponent> pair in currentLayoutComponentsDict)
            {
                if (pair.Value.Type == ComponentType.Locked)
                {
                    LayoutBehaviour.Instance.ComponentUnlocked(pair.Key);
                    if (layoutActionListener != null)
                    {
                        layoutActionListener.ComponentUnlock(pair.Key);
                    }
                }

                //Detect differences in the current layout components and the initial layout components
                if (recalculatedIntitialComponentStates.ContainsKey(pair.Key))
                {
                    // Only components whose status is New or Moved are moved back, and they return
                    // to their stored initial transform.
                    if (pair.Value.Status == ComponentStatus.New || pair.Value.Status == ComponentStatus.Moved)
                    {
                        layoutComponentsToMove.Add(pair.Key, initialComponentsState[pair.Key]);
                    }
                }
                else
                {
                    layoutComponentsToRemove.Add(pair.Key, pair.Value);
                }
            }

            foreach (KeyValuePair<int, LayoutComponent> pair in recalculatedIntitialComponentStates)
            {
                if (!currentLayoutComponentsDict.ContainsKey(pair.Key))
                {
                    layoutComponentsToAdd.Add(pair.Key, pair.Value);                    
                }
            }

            // ungrouped scenery should never be added or removed, they are always attached to inital layout components states
            // therefore the scenery unload is their temporary tether to the base model for the layout, but doesn't actually gets removed

            // Resetting grouped component, ungroup
            foreach (KeyValuePair<int, List<GroupedComponent>> pair in GroupingManager.Instance.GetAllGroupedCollections())
            {
                for(int i = 0; i < pair.Value.Count; i++)
                {
                    if (layoutActionListener != null)
                    {
                        layoutActionListener.GroupComponent(pair.Value[i].GetComponent<ComponentInstance>().InstanceId, -1, new Vector3(0, 0, 0));
                    }
                    Destroy(pair.Value[i]);
                }
            }

            List<ComponentInstance> components = BaseComponentManagerBase.Instance.GetComponentInstances();
            List<ComponentInstance> layoutSceneryComponentsToMove = new List<ComponentInstance>();

            foreach (ComponentInstance component in components)
            {
                if (component.GetComponentInParent<SceneryAssembly>())
                {
                    layoutSceneryComponentsToMove.Add(component);
                }  
            }

            // Any new components added to the disassembled scenery (not part of the current layout yet) get stored as a new layout for unload
            List<DisassembledSceneryStruct> disassembledSceneryStructs = new List<DisassembledSceneryStruct>();
            if (_layoutsLoader.ProductionLayout.BaseDisassembledParts != null)
            {
                disassembledSceneryStructs.AddRange(_layoutsLoader.ProductionLayout.BaseDisassembledParts);
            }

            foreach (var pair in recalculatedIntitialComponentStates)
            {
                if (currentLayoutComponentsDict.ContainsKey(pair.Key) && pair.Value.DisassembledSceneryParts != null)
                {
                    disassembledSceneryStructs.AddRange(pair.Value.DisassembledSceneryParts);
                }
            }

            // Scenery children not already listed get their original pose recorded, in scenery
            // units. Only those under a scenery that has an initial state, or under the base
            // scenery (id 0), are recorded.
            for(int i = 0; i < layoutSceneryComponentsToMove.Count; i++)
            {
                // if a component already exists in disassembled scenery something is wrong
                bool AddComponentAlreadyExists = false;
                for (int j = 0; j < disassembledSceneryStructs.Count; j++)
                {
                    if (layoutSceneryComponentsToMove[i].InstanceId == disassembledSceneryStructs[j].InstanceID)
                    {
                        AddComponentAlreadyExists = true;
                        break;
                    }
                }

                var scenery = layoutSceneryComponentsToMove[i].GetComponentInParent<SceneryAssembly>();
                if (!AddComponentAlreadyExists)
                {
                    if (recalculatedIntitialComponentStates.ContainsKey(scenery.InstanceId) || scenery.InstanceId == 0)
                    {
                        // The rational of adding scenery components to the  disassembled list here is that they have just been loaded by LoadModel
                        // But its too slow to update the data needed immediately after. Instead store locally
                        disassembledSceneryStructs.Add(
                            new DisassembledSceneryStruct()
                            {
                                InstanceID = layoutSceneryComponentsToMove[i].InstanceId,
                                Orientation = layoutSceneryComponentsToMove[i].OriginalRotation.eulerAngles.ToMatrix(),
                                Position = (layoutSceneryComponentsToMove[i].OriginalPosition / scenery.CadFile.UnitScale).ToString()
                            });
                    }
                }
            }

            ComponentsToRemove(layoutComponentsToRemove, layoutActionListener);
            await ComponentsToAdd(layoutComponentsToAdd, layoutActionListener);
            ComponentsToMove(layoutComponentsToMove, layoutActionListener);
            DisassembledSceneryComponentsToMove(disassembledSceneryStructs, layoutActionListener);

            MinimapManager.Instance?.UpdateMapRender();
        }

        private void ComponentsToRemove(Dictionary<int, LayoutComponent> layoutComponentsToRemove, ILayoutActionListener layoutActionListener)
        {
            foreach (var component in layoutComponentsToRemove)
            {
                LayoutBehaviour.Instance.ComponentRemove(component.Key, component.Value.Type != ComponentType.Scenery);
                if (layoutActionListener != null)
                {
                    layoutActionListener.ComponentRemove(component.Key, component.Value.Type != ComponentType.Scenery);
                }
            }
        }
        
        async private Task ComponentsToAdd(Dictionary<int, LayoutComponent> layoutComponentsToAdd, ILayoutActionListener layoutActionListener)
        {
            var library = BaseLibraryManager.Instance;
            foreach (var component in layoutComponentsToAdd)
            {
                XR.External.CADFile file;
                LayoutComponentPoseable componentAsPoseable = component.Value as LayoutComponentPoseable;
                if (componentAsPoseable != null && componentAsPoseable.PoseableType == PoseableType.Solrelia)
                {
                    file = PoseableModelManager.Instance.GetPoseableModelByName(componentAsPoseable.Name);
                }
                else
                {
                    file = await library.GetCADFileFromGUIDAsync(component.Value.GUID);
                }

                var transformComplete = new Action<Transform>((Transform trans) =>
                {
                    UndoManager.Instance.SetTransform(component.Key, trans);
                    // When the reloaded component arrives, it is marked Unchanged so that a reset
                    // does not count as an edit.
                    BaseComponentManagerBase.Instance.GetLayoutDataById(component.Key).Status = ComponentStatus.Unchanged;
                });

                if (componentAsPoseable != null)
                {
                    LoadPosedModel(file, componentAsPoseable, component.Key, false, transformComplete);
                    if (layoutActionListener != null)
                    {
                        layoutActionListener.PosedComponentAdd(component.Key, component.Value.Name);
                        layoutActionListener.ComponentTransform(component.Key, component.Value.Position.ToVector3(), component.Value.Orientation.ToEuler());
                    }
                }
                else
                {
                    _loadQueue.Enqueue(new LoadData()
                    {
                        file = file,
                        instanceId = component.Key,
                        isComponent = component.Value.Type != ComponentType.Scenery,
                        isOwner = false,
                        onCompleted = transformComplete,
                        isUngroupLoad = false,
                        additiveExperiences = component.Value.AdditiveExperiences,
                        savedLayoutComponent = component.Value
                    });

                    if (!_isProcessingLoad)
                    {
                        StartCoroutine(LoadComponent(true));
                    }

                    if (layoutActionListener != null)
                    {
                        if (file.BaseModelCADFile != null)
                        {
                            layoutActionListener.SliceComponentAdd(component.Key, file.Id, file.BaseModelCADFile.Id, component.Value.Type != ComponentType.Scenery);
                        }
                        else
                        {
                            layoutActionListener.ComponentAdd(component.Key, file.Id, component.Value.Type != ComponentType.Scenery, component.Value.AdditiveExperiences);
                        }

                        // Static components are sent no transform, because their placement comes
                        // from the scenery.
                        if (component.Value.Type != ComponentType.Scenery)
                        {
                            layoutActionListener.ComponentTransform(component.Key, component.Value.Position.ToVector3(), component.Value.Orientation.ToEuler());
                        }
                        //Assume that the scale is 1.0 (scale functionality is currently broken server side)
                    }
                }

            }
        }

        private void ComponentsToMove(Dictionary<int, LayoutComponent> layoutComponentsToMove, ILayoutActionListener layoutActionListener)
        {
            foreach (var component in layoutComponentsToMove)
            {
                LayoutBehaviour.Instance.ComponentTransform(component.Key, component.Value.Position.ToVector3(), component.Value.Orientation.ToEuler(), true);
                if (layoutActionListener != null)
                {
                    layoutActionListener.ComponentTransform(component.Key, component.Value.Position.ToVector3(), component.Value.Orientation.ToEuler());
                }
            }
        }

        private void SceneryComponentsToMove(List<ComponentInstance> layoutSceneryComponentsToMove, ILayoutActionListener layoutActionListener)
        {
            foreach(ComponentInstance component in layoutSceneryComponentsToMove)
            {
                component.ResetOriginalPositionRotation();
                component.UpdateTransform();
            }
        }

        private void DisassembledSceneryComponentsToMove(List<DisassembledSceneryStruct> layoutDisassembledSceneryComponentsToMove, ILayoutActionListener layoutActionListener)
        {
            foreach (var component in layoutDisassembledSceneryComponentsToMove)
            {
                LayoutBehaviour.Instance.ComponentTransform(component.InstanceID, component.Position.ToVector3(), component.Orientation.ToEuler(), true);
                if (layoutActionListener != null)
                {
                    layoutActionListener.ComponentTransform(component.InstanceID, component.Position.ToVector3(), component.Orientation.ToEuler());
                }
            }
        }

        private void ExitComponentManipulationAnalysis()
        {
            ComponentManipulationAnalysisManager componentManipulationAnalysisManager = ComponentManipulationAnalysisManager.Instance;

            if (componentManipulationAnalysisManager != null)
                componentManipulationAnalysisManager.ExitCMAMode();
        }

        /// <summary>
        /// Event method that listens for when a user becomes either the presenter or a client of a MMU session, as
        /// certain methods need to be unlistened and certain actions cleared up when this happens
        /// </summary>
        private void OnPresenterStateChanged(bool isHost)
        {
            BaseUnlockPromptQuestionManager.Instance.CancelUnlock();
        }

        private async Task SaveCompletedAsync(XR.External.SaveExperienceResponse saveResponse)
        {
            string error = "";

            // A response with no files counts as a failure. The fallback message starts with
            // "Error" so that the check below catches it.
            if (saveResponse.files is null)
            {
                if (!string.IsNullOrEmpty(saveResponse.error))
                {
                    error = saveResponse.error;
                }
                else
                {
                    error = "Error: failed to save Layout";
                }
            }

            if (saveResponse.files is null || error.StartsWith("Error"))
            {
                _layoutMenuManager.ErrorVM.SetCloseAction(null);
                _layoutMenuManager.ErrorVM.ShowError("Save Layout", error);
            }
            else
            {
                string modelName = saveResponse.experienceName;
                // The first returned file's id becomes the layout id for all later saves.
                Guid modelGuid = new Guid(saveResponse.files[0].id);

                StoreLayoutSavedInfo(modelName, modelGuid, System.DateTime.UtcNow, true, true);
                
                await PathAnalysisManager.Instance.NotifyLayoutSaveCompletedAsync();
                
                // Update model id and name for when saving as new
                XR.External.ExperienceData.Experience.Name = modelName;
                XR.External.ExperienceData.Experience.Id = modelGuid;
                
                // The session save is forced so that other users' sessions record the newly
                // created layout.
                if (ApplicationManager.Instance.IsInCollaboration)
                {
                    // Ensure we force a session save (so other single user sessions know it was created) as the above it not always triggered
                    MultiUserManager.Instance.ForceSaveSession();
                }

                if (_showSaveCompletedUI)
                {
                    _layoutMenuManager.MessageVM.ShowMessage("Save Layout",
                    "Saved as " + modelName);
                }
            }
        }

        private void SaveAsNewCustomNameSupplied(string saveAsCustomName, bool isLayoutExit)
        {
            // An empty name cancels the save. The prepare step and the save are both skipped.
            if (!string.IsNullOrEmpty(saveAsCustomName))
            {
                PrepareForLayoutSave(isLayoutExit);
                _saveExperienceManager.SaveAsNewExperience(_onSaveComplete, true, saveAsCustomName, SaveCompletedAsync, _showSaveCompletedUI);
            }
        }

        private void UpdateCurrentCADFile()
        {
            if (_baseModelCADFile != null)
            {
                var cacheManager = General.Managers.Get<External.FileCacheManager>();
                cacheManager.RequestCADModel(_baseModelCADFile.Id, DateTime.Now);

                // Update UIElement with new information
                InteractionMenuManager.Instance.SelectModelViewModel.UpdateIndividualCADFile(_baseModelCADFile.Id);
            }
            else
            {
                Debug.LogError("No Base Model CAD File information saved");
            }
        }

        /// <summary>
        /// Manipulation analysis and active grabs are ended first, so the saved transforms are not
        /// taken in the middle of a manipulation.
        /// </summary>
        private void PrepareForLayoutSave(bool isLayoutExit)
        {
            ExitComponentManipulationAnalysis();
            var instance = GrabManager.Instance;
            if (instance != null)
            {
                instance.TerminateAllGrabs(isLayoutExit);
            }
        }

        /// <summary>
        /// The information needed to load a single layout model
        /// </summary>
        private struct LoadData
        {
            public XR.External.CADFile file;
            public int instanceId;
            public bool isComponent;
            public bool isOwner;
            public Action<Transform> onCompleted;
            public bool isUngroupLoad;
            public List<Guid> additiveExperiences;
            public LayoutComponent savedLayoutComponent;
            public int[] guideRefs;
        }
    }
}

/*
 * Loads a guide's components, assemblies, animated models and point clouds under one holder
 * transform, and tracks the objects that result. LoadGuideModels walks DataManager.Models and
 * starts one load at a time, polling the shared _modelLoaded flag every 100 ms. The load methods
 * clear that flag. ComponentLoaded, AssemblyLoaded, AnimatedModelLoaded, OnPointCloudLoadConfirmed
 * and OnLoadError set it again, which lets the next load begin. _modelCount only grows, and its
 * current value goes with every request to ProductionLayoutManager. Loaded objects stay in
 * _loadedObjects until ObjectDeleted or UnloadAllModels removes them.
 */
using Tallafen.Guides.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Solrelia.PointClouds;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.ProductionLayout;

namespace Tallafen.Guides
{
    public class GuideModelsManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake only while it is still null, so the first instance to wake keeps it.
        /// </summary>
        public static GuideModelsManager Instance { get; private set; }

        /// <summary>
        /// Public list that other code fills; AnimationModelDeleted removes a deleted model from it
        /// and UnloadAllModels empties it.
        /// </summary>
        public List<GuidesObject> VisibleAnimationModels = new List<GuidesObject>();
        public bool StartingModelsLoaded => _startingModelsLoaded;
        public bool ModelLoaded => _modelLoaded;
        public int ModelCount => _modelCount;

        public ReadOnlyCollection<GuidesObject> LoadedObjects => _loadedObjects.AsReadOnly();

        private GuideDataManager DataManager => _guidesManager.DataManager;

        [SerializeField] private GuidesManager _guidesManager;
        [SerializeField] private Transform _modelHolder;
        private ProductionLayoutManager _productionLayoutManager;
        private List<GuidesObject> _loadedObjects = new List<GuidesObject>();
        /// <summary>
        /// Starts at 1000 and only ever grows, because IncreaseModelCount is its sole writer and
        /// UnloadAllModels does not reset it.
        /// </summary>
        private int _modelCount = 1000;

        /// <summary>
        /// Menu position saved by HideInteractionMenu(true) and put back by
        /// HideInteractionMenu(false).
        /// </summary>
        private Vector3 _oldMenuPos;

        /// <summary>
        /// Shared handshake between the load methods, which clear it, and the completion callbacks
        /// and OnLoadError, which set it; every wait loop here polls it.
        /// </summary>
        private bool _modelLoaded = false;
        private bool _startingModelsLoaded = false;

        /// <summary>
        /// Runs the load of a whole guide: sprites first, then each model's instances one after
        /// another, then point clouds. _startingModelsLoaded becomes true only after all of them
        /// have been started.
        /// </summary>
        public async Task LoadGuideModels()
        {
            // The progress panel lives on the start panel, so loading waits here until that panel
            // is enabled.
            while (!GuidesUI.GuideStartPanel.enabled)
            {
                await Task.Delay(100);
            }

            GuidesUI.GuideStartPanel.ShowLoadingProgressPanel("Loading guide...");
            // Sprites are set for every model that has a CADFile before anything loads. Models
            // without one are skipped here and report their error when loading is attempted.
            for (int i = 0; i < DataManager.Models.Count; i++)
            {
                if(DataManager.Models[i].CADFile != null)
                {
                    DataManager.SetSprite(DataManager.Models[i], DataManager.Models[i].CADFile.ImageSprite);
                }
            }
            // For each model, components load first, then assemblies, then animated models, and
            // each instance waits for the previous one to finish.
            for (int i = 0; i < DataManager.Models.Count; i++)
            {
                if(DataManager.Models[i].Components != null && DataManager.Models[i].Components.Count > 0)
                {
                    for (int j = 0; j < DataManager.Models[i].Components.Count; j++)
                    {
                        // Cleared before each request so the wait below cannot pass on a true
                        // value left by the previous load.
                        _modelLoaded = false;
                        GuideStartPanel.Instance.UpdateProgressPanel(string.Format("Loading component: '{0}'",DataManager.Models[i].Name));
                        // Counter trace for one component starting at 1000: this call makes it
                        // 1001, LoadModel raises it to 1002 and sends 1002, and ComponentLoaded
                        // raises it to 1003, so the next instance starts from 1003.
                        IncreaseModelCount();
                        LoadModel(i, j, true);
                        // Ends only when a loaded callback or OnLoadError sets the flag; until
                        // then it keeps polling every 100 ms.
                        while (!_modelLoaded)
                        {
                            await Task.Delay(100);
                        }
                    }
                }
                if(DataManager.Models[i].Assemblies != null && DataManager.Models[i].Assemblies.Count > 0)
                {
                    for (int j = 0; j < DataManager.Models[i].Assemblies.Count; j++)
                    {
                        _modelLoaded = false;
                        GuideStartPanel.Instance.UpdateProgressPanel(string.Format("Loading assembly: '{0}'",DataManager.Models[i].Name));
                        IncreaseModelCount();
                        LoadModel(i, j, false);
                        while (!_modelLoaded)
                        {
                            await Task.Delay(100);
                        }
                    }
                }
                if(DataManager.Models[i].AnimatedModels != null && DataManager.Models[i].AnimatedModels.Count > 0)
                {
                    for (int j = 0; j < DataManager.Models[i].AnimatedModels.Count; j++)
                    {
                        _modelLoaded = false;
                        GuideStartPanel.Instance.UpdateProgressPanel(string.Format("Loading animated model: '{0}'",DataManager.Models[i].Name));
                        IncreaseModelCount();
                        LoadAnimatedModel(i, j);
                        while (!_modelLoaded)
                        {
                            await Task.Delay(100);
                        }
                    }
                }
            }
            // Each point cloud read is started with no wait for it to finish.
            for (int i = 0; i < DataManager.PointClouds.Count; i++)
            {
                LoadPointCloudFromData(i);
            }
            GuideStartPanel.Instance.HideProgressPanel();
            _startingModelsLoaded = true;
        }

        /// <summary>
        /// Shows the error for a model whose CAD file was not found on the server.
        /// </summary>
        private bool ShowErrorIfCADFileMissing(int modelsArrayIndex)
        {
            // Returns false when the CAD file exists. Otherwise it shows the error panel with
            // OnLoadError as its callback, which later sets _modelLoaded and releases the waits.
            if(DataManager.Models[modelsArrayIndex].CADFile != null)
            {
                return false;
            }
            GuideStartPanel.Instance.ShowErrorPanel("Error:",
                                                    $"Failed to find model '{DataManager.Models[modelsArrayIndex].Name}' " +
                                                    $"\nwith Id {DataManager.Models[modelsArrayIndex].Id} " +
                                                    $"\non the server. The model will not be loaded.",
                                                    OnLoadError);
            return true;
        }

        /// <summary>
        /// Async void, so callers cannot await it; they wait on _modelLoaded instead. This method
        /// also waits, so it can hide the media progress panel once the load completes.
        /// </summary>
        public async void LoadModel(int modelsArrayIndex, int instanceArrayIndex, bool asComponent)
        {
            if(ShowErrorIfCADFileMissing(modelsArrayIndex))
            {
                return;
            }
            GuidesUI.MediaPanel.ShowProgressPanel(DataManager.Models[modelsArrayIndex].CADFile.Name);
            _modelLoaded = false;
            IncreaseModelCount();

            // Slot 0 holds the model index and slot 1 the instance index. ComponentLoaded,
            // AssemblyLoaded and AnimatedModelLoaded read the same layout, where -1 in slot 1
            // means a new instance rather than one from saved data.
            int[] identifiers = new int[2];
            identifiers[0] = modelsArrayIndex;
            identifiers[1] = instanceArrayIndex;

            _productionLayoutManager.LoadModel(DataManager.Models[modelsArrayIndex].CADFile, _modelCount, asComponent, true, null, null, identifiers);
            while (!_modelLoaded)
            {
                await Task.Delay(100);
            }
            MediaPanel.Instance.HideProgressPanel();
        }

        /// <summary>
        /// Configures the shared point cloud reader for one saved cloud and starts it. It clears
        /// _modelLoaded, but nothing in this method waits on it.
        /// </summary>
        public void LoadPointCloudFromData(int index)
        {
            GuideStartPanel.Instance.UpdateProgressPanel($"Loading Point Cloud: '{DataManager.PointClouds[index].Name}'");
            _modelLoaded = false;
            // The file is expected in the local file cache under the point cloud's name.
            string pointCloudPath = System.IO.Path.Combine(Managers.Get<FileCacheManager>().CachePath, DataManager.PointClouds[index].Name);
            PointCloudManager.Instance.PointCloudReadManager.PTSPath = pointCloudPath;
            PointCloudManager.Instance.PointCloudReadManager.PTSFileContainer = PointCloudManager.Instance.GetPointCloudFile(DataManager.PointClouds[index].Id);
            // Passes the stored ReadOneLineInEvery value through to the reader unchanged.
            PointCloudManager.Instance.PointCloudReadManager.SetReadOneLineInEveryX(DataManager.PointClouds[index].ReadOneLineInEvery);
            // Passing false here and true in LoadNewPointCloud separates a cloud read from saved
            // guide data from one newly added.
            PointCloudManager.Instance.PointCloudReadManager.StartRead(false);
        }

        /// <summary>
        /// The point cloud files that can be added to the guide, as the point cloud manager lists
        /// them, and whether its reader is free to read one.
        /// </summary>
        public CADFile GetPointCloudFile(int index) => PointCloudManager.Instance.PointCloudFiles[index];
        public bool PointCloudReaderIdle => PointCloudManager.Instance.PointCloudReadManager.LoadingState == LoadingState.Inactive;

        /// <summary>
        /// Starts reading a point cloud newly added to the guide from the cache.
        /// </summary>
        public void LoadNewPointCloud(int index)
        {
            var pointCloud = GetPointCloudFile(index);
            PointCloudManager.Instance.PointCloudReadManager.PTSPath = System.IO.Path.Combine(Managers.Get<FileCacheManager>().CachePath, pointCloud.Name);
            PointCloudManager.Instance.PointCloudReadManager.PTSFileContainer = pointCloud;
            PointCloudManager.Instance.PointCloudReadManager.StartRead(true);
        }

        /// <summary>
        /// Waits until the reader returns to Inactive, then attaches a PointCloudObject to the
        /// anchor. Only after that does it set _modelLoaded, which releases any wait on the flag.
        /// </summary>
        public async void OnPointCloudLoadConfirmed(bool isNew, GameObject anchor,  CADFile pointCloud, uint readOneLineInEveryX)
        {
            _modelLoaded = false;
            IncreaseModelCount();

            while(PointCloudManager.Instance.PointCloudReadManager.LoadingState != LoadingState.Inactive)
            {
                await Task.Delay(100);
            }
            PointCloudObject pointCloudObject = anchor.AddComponent<PointCloudObject>();
            pointCloudObject.Initialise(isNew, pointCloud.Name, pointCloud.Id, readOneLineInEveryX);
            _modelLoaded = true;
        }

        /// <summary>
        /// Loads a model as an animated model. It follows the same pattern as LoadModel but always
        /// requests a component and excludes the CAD file's animation experiences.
        /// </summary>
        public async void LoadAnimatedModel(int modelsArrayIndex, int animatedModelsIndex)
        {
            if(ShowErrorIfCADFileMissing(modelsArrayIndex))
            {
                return;
            }
            MediaPanel.Instance.ShowProgressPanel(DataManager.GetModelCAD(modelsArrayIndex).Name);
            _modelLoaded = false;
            IncreaseModelCount();

            int[] identifiers = new int[2];
            identifiers[0] = modelsArrayIndex;
            identifiers[1] = animatedModelsIndex;

            // Collects the Id of every experience whose type is Animation; when Experiences is
            // null, the list stays empty.
            List<Guid> experiencesToIgnore = new List<Guid>();
            if(DataManager.Models[modelsArrayIndex].CADFile.Experiences != null)
            {
                for (int i = 0; i < DataManager.Models[modelsArrayIndex].CADFile.Experiences.Length; i++)
                {
                    if(DataManager.Models[modelsArrayIndex].CADFile.Experiences[i].ExperienceType == EExperienceType.Animation)
                    {
			 experiencesToIgnore.Add(DataManager.Models[modelsArrayIndex].CADFile.Experiences[i].Id);
		    }
                }
            }

            _productionLayoutManager.LoadModel(DataManager.Models[modelsArrayIndex].CADFile, _modelCount, true, true, null, experiencesToIgnore, identifiers);
            while (!_modelLoaded)
            {
                await Task.Delay(100);
            }
            MediaPanel.Instance.HideProgressPanel();
        }

        /// <summary>
        /// Wraps a loaded component in a GuidesComponent under the model holder and initialises it.
        /// It then registers the component with the labels panel and _loadedObjects before setting
        /// _modelLoaded.
        /// </summary>
        public async void ComponentLoaded(GameObject model, CADFile CAD, int[] identifiers, bool cadPosition)
        {
            GuidesComponent guidesComponent = model.AddComponent<GuidesComponent>();
            guidesComponent.transform.SetParent(_modelHolder);
            guidesComponent.transform.localPosition = Vector3.zero;
            guidesComponent.transform.SetParent(guidesComponent.transform);
            guidesComponent.transform.localPosition = Vector3.zero;

            // A value of -1 creates a new guide object from the CAD name; any other value restores
            // the saved instance at that index.
            if (identifiers[1] == -1)
            {
                await guidesComponent.InitialiseAsNew(CAD.Name, identifiers[0], cadPosition);
            }
            else
            {
                await guidesComponent.InitialiseFromData(identifiers[0], identifiers[1]);
            }

            HideInteractionMenu(false);
            IncreaseModelCount();
            LabelsPanel.Instance.CreateModelButton(guidesComponent);
            _loadedObjects.Add(guidesComponent);
            _modelLoaded = true;
        }

        /// <summary>
        /// With cadPosition true, the loaded top object becomes the GuideAssembly itself and keeps
        /// its world placement. Otherwise it is wrapped in a new container named after the CAD file
        /// and placed at the container's origin.
        /// </summary>
        public async Task AssemblyLoaded(CADAssembly assembly, GameObject top, CADFile CAD, int[] identifiers, bool cadPosition)
        {
            GuideAssembly guideAssembly;
            if (cadPosition)
            {
                // SetParent keeps the world position by default, so the assembly stays where the
                // CAD data put it.
                top.transform.SetParent(_modelHolder);
                top.AddComponent<GuideAssembly>();
                guideAssembly = top.GetComponent<GuideAssembly>();
            }
            else
            {
                GameObject container = new GameObject(CAD.Name, typeof(GuideAssembly));
                container.transform.SetParent(_modelHolder);
                // Assigning parent also keeps the world position, so the next line is what moves
                // the object onto the container's origin.
                top.transform.parent = container.transform;
                top.transform.localPosition = Vector3.zero;
                guideAssembly = container.GetComponent<GuideAssembly>();
            }
            if (identifiers[1] == -1)
            {
                await guideAssembly.InitialiseAsNew(assembly, identifiers[0], cadPosition);
            }
            else
            {
                await guideAssembly.InitialiseFromData(assembly, identifiers[0], identifiers[1]);
            }
            HideInteractionMenu(false);
            IncreaseModelCount();

            _loadedObjects.Add(guideAssembly);
            _modelLoaded = true;
        }

        /// <summary>
        /// Always wraps the loaded object in a new container carrying AnimatedModel. A new instance
        /// is initialised with false, whereas components and assemblies pass cadPosition.
        /// </summary>
        public async Task AnimatedModelLoaded(GameObject top, CADFile CAD, int[] identifiers)
        {
            GameObject container = new GameObject(CAD.Name, typeof(AnimatedModel));
            container.transform.SetParent(_modelHolder);
            top.transform.parent = container.transform;
            top.transform.localPosition = Vector3.zero;
            AnimatedModel model = container.GetComponent<AnimatedModel>();
            if (identifiers[1] == -1)
            {
                await model.InitialiseAsNew(CAD.Name, identifiers[0], false);
            }
            else
            {
                await model.InitialiseFromData(identifiers[0], identifiers[1]);
            }
            HideInteractionMenu(false);
            IncreaseModelCount();
            LabelsPanel.Instance.CreateModelButton(model);
            _loadedObjects.Add(model);
            _modelLoaded = true;
        }

        /// <summary>
        /// Pauses all animations and removes this model's animation. It drops the model's
        /// experience manager from the animation panel only if that panel shows a preview row for
        /// it.
        /// </summary>
        public void AnimationModelDeleted(AnimatedModel modelDeleted)
        {
            GuidesUI.AnimInterfacePanel.OnPauseAllButtonPressed();
            modelDeleted.AnimExperienceManager.AnimationVM.RemoveAnimation();
            if (GuidesUI.AnimInterfacePanel.GetPreviewRowForAnimExp(modelDeleted.AnimExperienceManager) != null)
            {
                GuidesUI.AnimInterfacePanel.RemoveAnimationExperienceManager(modelDeleted.AnimExperienceManager);
            }
            // The current step is rewritten only when the deleted model was in the visible list.
            if (VisibleAnimationModels.Contains(modelDeleted))
            {
                VisibleAnimationModels.Remove(modelDeleted);
                GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
            }
        }

        public void IncreaseModelCount()
        {
            _modelCount++;
        }

        public void AddToLoadedObjects(GuidesObject obj)
        {
            _loadedObjects.Add(obj);
        }

        public void ObjectDeleted(GuidesObject obj)
        {
            if (_loadedObjects.Contains(obj))
            {
                _loadedObjects.Remove(obj);
            }
        }

        /// <summary>
        /// Unity defers Destroy to the end of the frame, so iterating the holder's children while
        /// destroying them does not change the loop.
        /// </summary>
        public void UnloadAllModels()
        {
            foreach (Transform model in _modelHolder)
            {
                GameObject.Destroy(model.gameObject);
            }
            _loadedObjects.Clear();
            VisibleAnimationModels.Clear();
            _startingModelsLoaded = false;
        }

        /// <summary>
        /// The 2×2 size is only a starting size; LoadImage resizes the texture to the decoded
        /// image. The sprite covers the full image with its pivot at the bottom-left corner.
        /// </summary>
        public Sprite ImageSprite(byte[] image)
        {
            Texture2D tmp;
            tmp = new Texture2D(2, 2);
            tmp.LoadImage(image);
            return Sprite.Create(tmp, new Rect(0, 0, tmp.width, tmp.height), Vector2.zero);
        }

        /// <summary>
        /// Releases the wait loops after a missing CAD file has been reported, so loading moves on
        /// to the next instance.
        /// </summary>
        private void OnLoadError()
        {
            _modelLoaded = true;
        }

        /// <summary>
        /// True saves the menu's position and moves it to y = -50. False restores the last saved
        /// position and deactivates the menu.
        /// </summary>
        private void HideInteractionMenu(bool hide)
        {
            if (hide)
            {
                _oldMenuPos = InteractionMenuManager.Instance.gameObject.transform.position;
                InteractionMenuManager.Instance.gameObject.transform.position = new Vector3(0, -50, 0);
            }
            else
            {
                InteractionMenuManager.Instance.gameObject.transform.position = _oldMenuPos;
                InteractionMenuManager.Instance.SetInteractionMenuActiveState(false);
            }
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
        }

        /// <summary>
        /// Cached here and used by LoadModel and LoadAnimatedModel, so model loads must not start
        /// before this Start has run.
        /// </summary>
        private void Start()
        {
            _productionLayoutManager = ProductionLayoutManager.Instance;
        }
    }
}

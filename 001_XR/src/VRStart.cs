/*
 * Drives the single-user VR viewer and moves it between a model selection state and several
 * experience views. Awake registers this object's callbacks with ApplicationManager, and Start
 * subscribes to the model selection menu. Selecting a model runs LoadModel, which clears what the
 * previous model left behind, picks a ViewType from the chosen or embedded experience and starts
 * the MonitorModelLoad coroutine. That coroutine checks licences, awaits BaseLoadManager, parents
 * the loaded assembly and, for most views, loads an experience scene additively through
 * StartExperience. ShowModelSelection undoes this, and _view is the state that the menu callbacks
 * and coroutines read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Tallafen.Guides;
using SELVOTIA;
using Solrelia.Minimap;
using Solrelia.OpenXR;
using Solrelia.Panels;
using XR.Animation;
using XR.Assembly;
using XR.CADLoad;
using XR.CADModel;
using XR.External;
using XR.General;
using XR.Measurement;
using XR.ProductionLayout;
using XR.ProductStructure;
using XR.QRCodes;
using XR.RoomTransition;
using XR.SwapMaterial;
using XR.Utility;
using XR.MetaData;
using XR.UndoRedo;
using XR.Visibility;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;

/// <summary>
/// To be added to an object in the VR Start scene. The main controller of the experience.
/// </summary>
public class VRStart : MonoBehaviour
{
    /// <summary>
    /// The singleton instance of this class.
    /// </summary>
    public static VRStart Instance { get; private set; }
    /// <summary>
    /// Which screen or experience the viewer is in. Menu callbacks registered in Awake branch on
    /// it, and MonitorModelLoad chooses the licence feature and the experience scene from it.
    /// </summary>
    private enum ViewType
    {
        GetModels,
        SelectModel,
        LoadModel,
        ErrorView,
        Visualization,
        Snapshots,
        Layout,
        PanoramicImages
    }

    [SerializeField] [Tooltip("The View Model for the Meta-data panel.")]
    private MetaDataManager dataPanelManager;
    /// <summary>
    /// Taken from ApplicationManager in Start, so it is null before Start runs. MonitorStart may
    /// later replace its close action with ExitViewer.
    /// </summary>
    private IErrorDisplay _errorDisplay;
    /// <summary>
    /// Parent of the loaded assembly root. Its local rotation is reset to identity before each
    /// reparent and then set to the assembly's axis rotation.
    /// </summary>
    [SerializeField] private Transform modelContainer;
    [SerializeField][Tooltip("The CAD Model View Model.")] private CADModelViewModel modelVM;
    [SerializeField][Tooltip("The View Model for the controller overlay")] private ControllerOverlayViewModel overlayVM;
    [SerializeField] private TransitionManager transitionManager;


    [SerializeField] private WorldSceneViewModel worldSceneVM;
    [SerializeField] private HideShowManager _hideShowManager;
    [Header("Controller Tooltip Messages")]
    [SerializeField] ControllerTooltipMessage _hideShowTooltipMessage;
    [SerializeField] ControllerTooltipMessage _showAllTooltipMessage;

    /// <summary>
    /// Root objects of the additively loaded experience scene, captured in StartExperience.
    /// ShowModelSelection destroys them explicitly because each one gets a KeepLoadedBehaviour with
    /// removeOnReload turned off.
    /// </summary>
    private GameObject[] _experienceRoot;
    /// <summary>
    /// Pointer ray cached in Start. HideComponent and Isolate read its focus state.
    /// </summary>
    private GazeRayHandler _pointerRayHandler;
    /// <summary>
    /// Guards SetHideShow and OnDestroy so the gesture handlers are added at most once and removed
    /// only if they were added.
    /// </summary>
    private bool _hasHideShowEvents = false;

    /// <summary>
    /// Set by LoadModel when a Guide experience is chosen. It skips the licence check in
    /// MonitorModelLoad and is cleared once the guide scene has loaded.
    /// </summary>
    private bool _isLoadingGuide;
    /// <summary>
    /// Name of the experience scene currently loaded additively, or null. LoadModel and
    /// ShowModelSelection unload it when it is set.
    /// </summary>
    private string _loadedExperienceScene;
    private string _guideFile;

    /// <summary>
    /// Starts at SelectModel because Start calls ShowModelSelection before any model is chosen.
    /// </summary>
    private ViewType _view = ViewType.SelectModel;
    private IModelSelection _selectModelVM;
    /// <summary>
    /// Model kept for the panoramic path. StartExperience builds the package path from its Name.
    /// </summary>
    private CADFile _file;
    private SwapMaterialManager _swapMaterialManager;

    /// <summary>
    /// The world scene view model.
    /// </summary>
    public WorldSceneViewModel WorldSceneVM => worldSceneVM;

    public bool IsLoadingGuide => _isLoadingGuide;

    #region Events
    /// <summary>
    /// Turns the left-controller hide/show controls on or off. The _hasHideShowEvents flag makes
    /// repeated calls with the same value do nothing, so handlers are never subscribed twice.
    /// MonitorModelLoad enables it for every loaded view except Layout.
    /// </summary>
    public void SetHideShow(bool isAvailable)
    {
    	if (isAvailable)
        {
            if (!_hasHideShowEvents)
            {
                _hasHideShowEvents = true;

                // Touch-up hides the gazed component, touch-down shows the last hidden one and
                // grip shows them all.
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed += HideComponent;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed += ApplicationManager.Instance.ComponentShow;
                GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed += ApplicationManager.Instance.ComponentShowAll;

                // After a single show, the lower overlay state is cleared only when nothing hidden
                // is left to show.
                ApplicationManager.Instance.OnShowComponent = () =>
                {
                    _hideShowManager.Show();
                    if (!_hideShowManager.CanShow)
                    {
                        overlayVM.SetLowerState(false);
                    }
                };
                ApplicationManager.Instance.OnShowAllComponents = () =>
                {
                    _hideShowManager.ShowAll();
                    overlayVM.SetLowerState(false);
                };

                // Both overlay states start off: upper turns on while gazing at a component, and
                // lower turns on once something is hidden.
                overlayVM.SetUpperState(false);
                overlayVM.SetLowerState(false);
                overlayVM.gameObject.SetActive(true);
                ControllerOverlayManager.OtherController.SetOverlayDataSet("HideShow", true);
                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left,
                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput, _hideShowTooltipMessage, false);
                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left,
                    ControllerTooltipsManager.ControllerTooltipType.Grip, _showAllTooltipMessage, false);
            }
        }
        else
        {
            // Undoes the subscriptions and overlay changes made above, and then restores the left
            // controller tooltips.
            if (_hasHideShowEvents)
            {
                _hasHideShowEvents = false;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed -= HideComponent;
                GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed -= ApplicationManager.Instance.ComponentShow;
                GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed -= ApplicationManager.Instance.ComponentShowAll;

                ApplicationManager.Instance.OnShowComponent = null;
                ApplicationManager.Instance.OnShowAllComponents = null;

                overlayVM.gameObject.SetActive(false);
                ControllerOverlayManager.OtherController.SetOverlayDataSet("HideShow", false);
                ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left,
                    ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);
                // In two-handed component grab mode the grip tooltip goes back to the layout's
                // grab message rather than the default, because the grip is still in use there.
                if (ApplicationManager.Instance.CurrentlyInTwoHandedGrabMode && LayoutBehaviour.Instance.CurrentInteractionMode == LayoutBehaviour.InteractionMode.ComponentGrab)
                {
                    ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Left,
                        ControllerTooltipsManager.ControllerTooltipType.Grip, LayoutBehaviour.Instance.GrabModeGripTooltipMessage, false);
                }
                else
                {
                    ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left,
                        ControllerTooltipsManager.ControllerTooltipType.Grip);
                }
            }
        }
    }

    /// <summary>
    /// Hides or shows a given object directly, without needing gaze. The call passes the same fixed
    /// extra arguments in both branches.
    /// </summary>
    public void HideShowComponentByGameObject(GameObject component, bool hide)
    {
        if (hide)
        {
            _hideShowManager.Hide(component, true, false);
        }
        else
        {
            _hideShowManager.Show(component, true, false);
        }
    }

    /// <summary>
    /// Clears the current model, fades to black over 0.2 seconds and loads the home scene after the
    /// same delay, so the switch happens once the screen is dark.
    /// </summary>
    private void ExitViewer()
    {
        ApplicationManager.Instance.SetCurrentBaseCADFile(null);
        CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.2f);
        Invoke(nameof(LoadHomeScene), 0.2f);
    }

    /// <summary>
    /// Runs on the touch-up gesture. It acts only when the pointer is on a hologram whose focused
    /// object is named with the MESH_ prefix, and then it hides that mesh's parent.
    /// </summary>
    private void HideComponent()
    {
        if (!_pointerRayHandler.IsOnHologram) return;
        if (!_pointerRayHandler.FocusedObject.name.StartsWith("MESH_")) return;
        // If nothing was hidden before, this hide makes showing possible, so the lower overlay
        // state is turned on first.
        if (_hideShowManager.CanShow == false)
        {
            overlayVM.SetLowerState(true);
        }

        _hideShowManager.Hide(_pointerRayHandler.FocusedObject.transform.parent.gameObject);
        // The hidden object will not raise its own gaze exit, so the upper overlay and tooltip are
        // cleared here.
        ModelGazeExit(GazeManager.Instance.PointerRay);
    }

    private void InitialPositioning()
    {
        modelVM.gameObject.SetActive(true);
    }

    private void Isolate()
    {
        if (!_pointerRayHandler.IsOnHologram) return;
        if (_pointerRayHandler.FocusedObject.transform == null) return;
    }

    /// <summary>
    /// Unloads the hierarchy that this component belongs to through its KeepLoadedBehaviour, and
    /// then asks ApplicationManager to go home.
    /// </summary>
    private void LoadHomeScene()
    {
        GetComponentInParent<KeepLoadedBehaviour>().Unload();
        ApplicationManager.Instance.Home();
    }

    /// <summary>
    /// Handler for the menu's ModelSelected event. It clears rulers, any load in progress, the
    /// previous experience scene and all per-model managers. It then chooses _view and
    /// ExperienceData from the experience argument, or from the file's own experience list when the
    /// argument is null, and starts MonitorModelLoad. _view defaults to Visualization when no
    /// experience rule changes it.
    /// </summary>
    private void LoadModel(CADFile file, Experience experience, bool enableGrab = true, Action<Transform> onCompleteAction = null)
    {
        BaseMeasurementBehaviour.Instance.ForceClearAllRulers();
        ApplicationManager.Instance.SetCurrentBaseCADFile(file);

        // Any load that is still running is cancelled so it cannot finish into the model container
        // that is cleared below.
        if (BaseLoadManager.Instance.IsComplete == false)
        {
            BaseLoadManager.Instance.CancelLoad();
        }
        // Marks the view as loading while state is cleared. The view is set to Visualization once
        // clearing succeeds, and to ErrorView if an exception is caught.
        _view = ViewType.LoadModel;
        try
        {
            // Starts the unload of the previous experience scene without waiting for it and
            // forgets its name straight away.
            if (string.IsNullOrEmpty(_loadedExperienceScene) == false)
            {
                SceneManager.UnloadSceneAsync(_loadedExperienceScene);
                _loadedExperienceScene = null;
            }

            dataPanelManager.Close();
            modelVM.Clear();
            AssemblyDictionary.Instance.Clear();
            AssemblyManager.Instance.Clear();
            BaseLoadManager.Instance.Clear();
            UndoManager.Instance.Clear();
            _hideShowManager.Reset();
            // Clears the lower overlay state only while the hide/show overlay is active, because
            // _hideShowManager was just reset and nothing remains hidden.
            if (overlayVM.ActiveOverlay == "HideShow")
            {
                overlayVM.SetLowerState(false);
            }
            modelVM.ResetTransform();
            BaseAnimationManager.Instance.ClearAnimationPanels();
            BasePMIManager.Instance.ClearPMIPanels();

            modelContainer.RemoveContents();
            _view = ViewType.Visualization;
            _isLoadingGuide = false;

            if (experience != null)
            {
                ExperienceData.ModelId = file.Id;
                ExperienceData.Experience = new Experience(experience);
                ExperienceData.HonourHeightOffset = InteractionMenuManager.Instance.SelectModelViewModel.UseLayoutHeightOffset;
                // A Guide is loaded on top of a layout, so ExperienceData is swapped for the first
                // Layout experience in the file, with File set to its Name. For example, with
                // experiences [Snapshots, Layout A, Layout B], Layout A is used and the switch
                // below picks ViewType.Layout.
                if (ExperienceData.Experience.ExperienceType == EExperienceType.Guide)
                {
                    _guideFile = ExperienceData.Experience.File;
                    _isLoadingGuide = true;
                    for (int i = 0; i < file.Experiences.Length; i++)
                    {
                        if (file.Experiences[i].ExperienceType == EExperienceType.Layout)
                        {
                            ExperienceData.Experience = new Experience(file.Experiences[i]);
                            ExperienceData.Experience.File = ExperienceData.Experience.Name;
                            break;
                        }
                    }
                }

                // A type not listed here, such as a Guide whose file has no Layout entry, only
                // logs a warning and leaves _view at Visualization.
                switch (ExperienceData.Experience.ExperienceType)
                {
                    case EExperienceType.Snapshots:
                        _view = ViewType.Snapshots;
                        break;
                    case EExperienceType.Layout:
                        _view = ViewType.Layout;
                        break;
                    case EExperienceType.PanoramicImages:
                        _view = ViewType.PanoramicImages;
                        break;
                    default:
                        Debug.LogWarning($"Unrecognised experience: {ExperienceData.Experience.ExperienceType}");
                        break;
                }
            }
            else
            {
                ExperienceData.ModelId = file.Id;
                ExperienceData.Experience = null;

                // With no experience chosen, the file's list is scanned in order. The last
                // ShrinkWrap or PanoramicImages entry decides ExperienceData.Experience, and any
                // PanoramicImages entry switches the view to panoramic. For [PanoramicImages,
                // ShrinkWrap], the view is panoramic and the experience is the ShrinkWrap one.
                if (file.Experiences != null)
                {
                    foreach (var e in file.Experiences)
                    {
                        if (e.ExperienceType == EExperienceType.ShrinkWrap)
                        {
                            ExperienceData.Experience = new Experience(e);
                        }

                        if (e.ExperienceType == EExperienceType.PanoramicImages)
                        {
                            _view = ViewType.PanoramicImages;
                            ExperienceData.Experience = new Experience(e);
                        }
                    }
                }
            }

            // The rest of the load continues in this coroutine across frames.
            StartCoroutine(MonitorModelLoad(file));
        }
        catch (Exception e)
        {
            // The progress bar is driven to 1 so it no longer shows loading behind the error.
            ApplicationManager.Instance.ProgressIndicator.SetProgress(1f);
            _errorDisplay.ShowError(file.Name, "Failed to download file:\n" + e.Message);
            _view = ViewType.ErrorView;
        }
    }

    /// <summary>
    /// Registered in Awake as the model gaze-enter action. It raises the upper overlay state for
    /// hide/show and shows a close tooltip on the ray that triggered the event.
    /// </summary>
    private void ModelGazeEnter(IGazeEnterExitHandler gazeHandler, IGazeRay gazeRayHandler)
    {
        if (overlayVM.ActiveOverlay == "HideShow")
        {
            overlayVM.SetUpperState(true);
        }
        switch (gazeHandler)
        {
            // Mesh nodes get a tooltip built from the node itself, and any other handler gets a
            // tooltip with its GetName text.
            case MeshNodeViewModel node:
                GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).ShowTooltipForMNVM(GazeRayTooltipHandler.GazeRayTooltipType.Close, node);
                break;
            default:
                GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, gazeHandler.GetName());
                break;
        }
    }

    /// <summary>
    /// Counterpart to ModelGazeEnter. HideComponent and ModelSelect also call it after hiding,
    /// because the hidden object will not raise its own exit.
    /// </summary>
    private void ModelGazeExit(IGazeRay gazeRayHandler)
    {
        if (overlayVM.ActiveOverlay == "HideShow")
        {
            overlayVM.SetUpperState(false);
        }
        GazeManager.Instance.GetCorrectGazeRayTooltipHandler(gazeRayHandler).HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);

    }

    /// <summary>
    /// Registered in Awake as the selection action. The first mode flag that is set wins, in this
    /// order: select-to-hide, swap material, show info. When no flag is set, selection does
    /// nothing.
    /// </summary>
    private void ModelSelect(Transform item)
    {
        if (ApplicationManager.Instance.IsSelectToHide)
        {
            // Select-to-hide only acts while the hide/show overlay is the active one.
            if (overlayVM.ActiveOverlay == "HideShow")
            {
                if (_hideShowManager.CanShow == false)
                {
                    overlayVM.SetLowerState(true);
                }

                _hideShowManager.Hide(item.gameObject);
                ModelGazeExit(GazeManager.Instance.PointerRay);
            }
        }
        else if (ApplicationManager.Instance.IsSwapMaterialMode)
        {
            _swapMaterialManager.SelectComponent(item);
        }
        else if (ApplicationManager.Instance.IsShowInfoMode)
        {
            // Chooses the model id for the metadata lookup. In a layout, the nearest
            // SceneryAssembly's file id comes first, then the nearest ComponentInstance's model
            // id. Otherwise the id is the assembly id when it is not empty, or else the current
            // base CAD file id. The selected object's name is passed as the instance.
            var selected = item.name;
            if (LayoutBehaviour.Instance != null)
            {
                SceneryAssembly sceneryAssembly = item.GetComponentInParent<SceneryAssembly>();
                if (sceneryAssembly != null)
                {
                    ShowMetaData(true, sceneryAssembly.CadFile.Id, selected);
                    return;
                }

                ComponentInstance component = item.GetComponentInParent<ComponentInstance>();
                if (component != null)
                {
                    ShowMetaData(true, component.ModelId, selected);
                    return;
                }
            
                switch (AssemblyManager.Instance.Id != Guid.Empty)
                {
                    case true:
                        ShowMetaData(true, AssemblyManager.Instance.Id, selected);
                        break;
                    default:
                        ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, selected);
                        break;
                }
            }
            else
            {
                switch (AssemblyManager.Instance.Id != Guid.Empty)
                {
                    case true:
                        ShowMetaData(true, AssemblyManager.Instance.Id, selected);
                        break;
                    default:
                        ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, selected);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Continues the load started by LoadModel. It checks the licence for the chosen view, loads
    /// the model through BaseLoadManager, or the panoramic package instead, and then sets up the
    /// view. On any failure it shows an error, sets ErrorView and re-enables the selection menu.
    /// </summary>
    private IEnumerator MonitorModelLoad(CADFile file)
    {
        // Only Layout, Snapshots and Visualization need a feature licence. Snapshots maps to
        // ProductBuild, Layout to ProductionLayout and Visualization to Visualization.
        if (_view == ViewType.Layout || _view == ViewType.Snapshots || _view == ViewType.Visualization)
        {
            EFeatureType featureType;
            switch (_view)
            {
                case ViewType.Snapshots:
                    featureType = EFeatureType.ProductBuild;
                    break;
                case ViewType.Layout:
                    featureType = EFeatureType.ProductionLayout;
                    break;
                case ViewType.Visualization:
                    featureType = EFeatureType.Visualization;
                    break;
                default:
                    featureType = EFeatureType.ProductBuild;
                    break;
            }

            bool licenseCheckOverride = false;
            // A guide loads on top of a layout, and the licence check is skipped for it.
            if (_isLoadingGuide)
            {
                licenseCheckOverride = true;
            }

            if (licenseCheckOverride == false)
            {
                InteractionMenuManager.Instance.ProgressIndicatorInterface.ShowProgress("Checking for License...", null, false);
                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(0, false);

                // Waits for the licence coroutine and then reads its result from
                // BaseLicensingManager.
                yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicense(featureType));
                if (BaseLicensingManager.Instance.IsValid == false)
                {
                    _errorDisplay.ShowError("Experience License Check", BaseLicensingManager.Instance.Error);
                    BaseLicensingManager.Instance.ClearError();
                    _view = ViewType.ErrorView;
                    _selectModelVM.EnableMenu();
                    InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1, true);
                    yield break;
                }
            }
        }

        // Panoramic content does not go through BaseLoadManager. The experience scene downloads
        // the package itself, using the file stored in _file.
        if (_view == ViewType.PanoramicImages)
        {
            _file = file;
            MinimapManager.Instance.SetMinimapAvailability(true);
            yield return StartCoroutine(StartExperience("ExperiencePanorama", false, true));
        }
        else
        {
            // Gestures are off while the model loads and are turned back on whether or not the
            // load succeeded.
            GestureManager.Instance.SetActive(false);
            bool hasLoaded = false;
            Task<LoadManagerResult> loadTask = BaseLoadManager.Instance.ManageAsync(file, false);

            // Polls the task once per frame, so the coroutine does not block the main thread.
            yield return new WaitUntil(() => loadTask.IsCompleted);

            ApplicationManager.Instance.ProgressIndicator.SetProgress(1);

            GestureManager.Instance.SetActive(true);
            if (loadTask.IsCompletedSuccessfully == false || loadTask.Result.IsError)
            {
                // A task that completed with an error result reports that result's Error, and a
                // faulted task reports its innermost exception message.
                var loadError = loadTask.IsCompletedSuccessfully ? loadTask.Result.Error : loadTask.Exception?.GetBaseException().Message;
                _errorDisplay.ShowError("Model Load", loadError);
                _view = ViewType.ErrorView;
                _selectModelVM.EnableMenu();
            }
            else
            {
                hasLoaded = true;
            }


            if (hasLoaded)
            {
                // Only a model without a base model reports back to the selection menu as loaded.
                if (file.BaseModelCADFile == null)
                {
                    _selectModelVM.SelectedModelLoaded(file);
                }

                // Layout keeps a fixed model origin and has no hide/show controls, and every other
                // view gets hide/show.
                ApplicationManager.Instance.SetFixedModelOrigin(_view == ViewType.Layout);
                SetHideShow(_view != ViewType.Layout);
                ApplicationManager.Instance.ModelLoaded(file.Diameter);
                BaseLoadManager.Instance.SetModelLayers(AssemblyManager.Instance.Root.transform);
                Debug.Log("Starting experience: " + _view);

                switch (_view)
                {
                    case ViewType.Visualization:
                        modelVM.ShowModel();

                        // The rotation is cleared before the root is parented with
                        // worldPositionStays false, so the root keeps its local pose. The
                        // assembly's axis rotation is applied to the container afterwards.
                        modelContainer.localRotation = Quaternion.identity;
                        AssemblyManager.Instance.Root.transform.SetParent(modelContainer, false);

                        modelContainer.localRotation = AssemblyManager.Instance.AxisRotation;

                        _swapMaterialManager.ResetMaterialPanel();

                        // Undo-all restores the initial model state through ResetToInitialState.
                        UndoManager.Instance.UndoAllAction = ResetToInitialState;
                        UndoManager.Instance.Activate();

                        var components = new Dictionary<string,MeshNodeViewModel>();
                        AssemblyManager.Instance.GetAllComponents(components);
                        _hideShowManager.SetInitialInstances(components);
                        ApplicationManager.Instance.SetAnimationAvailable(false);
                        ApplicationManager.Instance.SetShrinkwrapAvailable(false);
                        ApplicationManager.Instance.SetProductStructureViewAvailable(true);
                        MinimapManager.Instance.SetMinimapAvailability(false);

                        _swapMaterialManager.AddModelReferences(AssemblyManager.Instance.RootNode.transform, file.Id);
                        
                        // Transition mode sets its limits from the root node's renderer bounds and
                        // waits until the frame ends before continuing.
                        if(transitionManager != null && ApplicationManager.Instance.IsTransitionMode)
                        {
                            BaseTransitionInterfaceManager.Instance.ResetInnerOuterLimits();
                            transitionManager.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root, false);
                            yield return new WaitForEndOfFrame();
                        }

                        // Animation, material configuration and PMI experiences are gathered only
                        // when no ShrinkWrap or panoramic experience was picked in LoadModel. The
                        // -1 passed to the animation and PMI managers is given as is.
                        if (ExperienceData.Experience == null && file.Experiences != null && file.Experiences.Length > 0)
                        {
                            bool hasAnimation = false;
                            List<Experience> animationExperiences = new List<Experience>();
                            List<Experience> materialConfigurationExperiences = new List<Experience>();
                            bool hasPMI = false;
                            List<Experience> pmiExperiences = new List<Experience>();
                            foreach (var experience in file.Experiences)
                            {
                                switch (experience.ExperienceType)
                                {
                                    case EExperienceType.Animation:
                                        hasAnimation = true;
                                        animationExperiences.Add(experience);
                                        break;
                                    case EExperienceType.MaterialConfiguration:
                                        materialConfigurationExperiences.Add(experience);
                                        break;
                                    case EExperienceType.PMI:
                                        hasPMI = true;
                                        pmiExperiences.Add(experience);
                                        break;
                                }
                            }

                            if (materialConfigurationExperiences.Count > 0)
                                _swapMaterialManager.ManageMaterialConfigurationExperiences(file.Id, materialConfigurationExperiences);
                            
                            if (hasAnimation)
                            {
                                BaseAnimationManager.Instance.ManageNewAnimationExperience(
                                    -1, AssemblyManager.Instance.Root.transform, file, animationExperiences);
                            }
                            else
                            {
                                ApplicationManager.Instance.SetAnimationAvailable(false);
                            }

                            if (hasPMI)
                            {
                                BasePMIManager.Instance.ManageNewPMIExperience(
                                    -1, AssemblyManager.Instance.Root.transform, file, pmiExperiences);
                            }
                            else
                            {
                                ApplicationManager.Instance.SetPMIAvailable(false);
                            }
                        }

                        // Both spellings of the experience name start the shrinkwrap scene as a
                        // visualisation, which keeps the model where it was placed above.
                        if(ExperienceData.Experience != null && (ExperienceData.Experience.Name == "Shrinkwrap" || ExperienceData.Experience.Name == "ShrinkWrap"))
                        {
                            
                            yield return StartCoroutine(StartExperience("ExperienceShrinkwrap", true, false));
                            
                            ApplicationManager.Instance.SetShrinkwrapAvailable(true);
                        }
                        else
                        {
                            ApplicationManager.Instance.SetShrinkwrapAvailable(false);
                        }
                        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SingleUserVisualisation);
                        break;
                    case ViewType.Snapshots:
                        yield return StartCoroutine(StartExperience("ExperienceSnapshots"));
                        break;
                    // Layout loads its experience scene first. For a guide, it then waits until
                    // the layout has loaded, replaces any existing guide scene with a fresh
                    // additive one and waits for GuidesManager to exist before loading the file's
                    // guide.
                    case ViewType.Layout:
                        yield return StartCoroutine(StartExperience("ExperienceLayout"));

                        if (_isLoadingGuide)
                        {
                            yield return new WaitUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded);
                            var previousGuideScene = SceneManager.GetSceneByName("ExperienceGuides");
                            if (previousGuideScene.IsValid() && previousGuideScene.isLoaded)
                            {
                                yield return SceneManager.UnloadSceneAsync(previousGuideScene);
                            }
                            yield return SceneManager.LoadSceneAsync("ExperienceGuides", LoadSceneMode.Additive);
                            yield return new WaitUntil(() => GuidesManager.Instance != null);
                            GuidesManager.Instance.LoadGuide(file.Guide);
                            _isLoadingGuide = false;
                        }

                        // Hide/show and material swapping are set up after the layout scene loads,
                        // so the components it adds are included.
                        var sceneryComponents = new Dictionary<string,MeshNodeViewModel>();
                        AssemblyManager.Instance.GetAllComponents(sceneryComponents);
                        _hideShowManager.SetInitialInstances(sceneryComponents);

                        _swapMaterialManager.ResetMaterialPanel();
                        _swapMaterialManager.AddModelReferences(AssemblyManager.Instance.RootNode.transform, file.Id);

                        if (file.Experiences != null && file.Experiences.Length > 0)
                        {
                            List<Experience> materialConfigurationExperiences = new List<Experience>();
                            foreach (var experience in file.Experiences)
                            {
                                switch (experience.ExperienceType)
                                {
                                    case EExperienceType.MaterialConfiguration:
                                        materialConfigurationExperiences.Add(experience);
                                        break;
                                }
                            }
                            if (materialConfigurationExperiences.Count > 0)
                                _swapMaterialManager.ManageMaterialConfigurationExperiences(file.Id, materialConfigurationExperiences);
                        }
                        break;
                    case ViewType.PanoramicImages:
                        MinimapManager.Instance.SetMinimapAvailability(true);
                        yield return StartCoroutine(StartExperience("ExperiencePanorama", false, true));
                        break;
                    // Views with no experience setup here end in an error and reopen the selection
                    // menu.
                    default:
                        _errorDisplay.ShowError("Model Load", "The selected experience is not supported");
                        _view = ViewType.ErrorView;
                        _selectModelVM.EnableMenu();
                        break;
                }
            
                // Runs after every successful load, including the error case just above.
                MinimapManager.Instance.UpdateMapRender();
                QRCodeManager.Instance?.SetQRCodeVisibilityState(true);
            }
        }
    }
    /// <summary>
    /// Fades in from black over 2 seconds, waits a frame and then waits for the world scene to
    /// finish loading. If that load failed, closing the error leaves the viewer instead of
    /// returning to model selection.
    /// </summary>
    private IEnumerator MonitorStart()
    {
        Color color = new Color(0f, 0f, 0f, 0f);
        CameraFadeManager.Instance.FadeToColorOverTime(color, 2);

        yield return null;

        yield return new WaitWhile(() => worldSceneVM.IsLoadingScene);

        if (worldSceneVM.IsError)
        {
            _errorDisplay.SetCloseAction(ExitViewer);
            _errorDisplay.ShowError("World Scene", "A valid scene could not be loaded.");
        }
    }

    private void ResetScale()
    {
        modelVM.ResetScale();
    }

    private void SetViewDirection(ViewDirection direction)
    {
        modelVM.SetView(direction);
    }

    /// <summary>
    /// Opens the metadata panel for an instance and gives it a delegate that requests the item data
    /// from the file cache when the panel needs it. When isShowing is false, the panel closes.
    /// </summary>
    private void ShowMetaData(bool isShowing, Guid id, string instance)
    {
        if (isShowing)
        {
            dataPanelManager.ShowData(instance, async () => await Managers.Get<FileCacheManager>().RequestItemDataAsync(id, instance));
            return;
        }
        dataPanelManager.Close();
    }

    // exit button in model
    private void ShowModelSelection()
    {
        // Resets to the selection menu. It clears panels, navigation meshes, the experience and
        // guide scenes, the loaded model and per-model managers, then shows the menu and sets
        // _view to SelectModel. Start calls it first, and the model view's exit button calls it as
        // well.
        BaseAnimationManager.Instance.ClearAnimationPanels();
        BasePMIManager.Instance.ClearPMIPanels();
        QRCodeManager.Instance?.SetQRCodeVisibilityState(false);

        if (NavigationManager.Instance != null && AssemblyManager.Instance.Root != null)
        {
            NavigationManager.Instance.RemoveMeshes(AssemblyManager.Instance.Root.transform);
        }

        if (string.IsNullOrEmpty(_loadedExperienceScene) == false)
        {
            // The panorama experience changes the world scene, so the last loaded world scene is
            // applied again before the panorama scene is unloaded.
            if (_loadedExperienceScene.Equals("ExperiencePanorama"))
            {
                // Gets the current worldScene.
                WorldSceneDefinition worldScene = WorldSceneManager.Instance.GetLastLoadedWorldScene();
                // Updates the world scene returning it to its original state.
                VRStart.Instance.WorldSceneVM.SetCurrentWorldScene(worldScene);
            }
            
            var loadedExperienceScene = SceneManager.GetSceneByName(_loadedExperienceScene);
            // The scene is unloaded only when Unity still reports it as valid and loaded, so a
            // scene that is already gone is skipped.
            if (loadedExperienceScene.IsValid() && loadedExperienceScene.isLoaded)
            {
                SceneManager.UnloadSceneAsync(_loadedExperienceScene);
            }

            // The experience roots are destroyed explicitly because StartExperience marked them to
            // be kept loaded.
            if (_experienceRoot != null)
            {
                for (int i = 0; i < _experienceRoot.Length; i++)
                {
                    if (_experienceRoot[i] != null)
                    {
                        Destroy(_experienceRoot[i]);
                    }
                }
            }
            _loadedExperienceScene = null;
        }
        // A guide scene is loaded separately from the experience scene, so it is looked up by name
        // and unloaded on its own.
        var guideScene = SceneManager.GetSceneByName("ExperienceGuides");
        if (guideScene.IsValid() && guideScene.isLoaded)
        {
            SceneManager.UnloadSceneAsync(guideScene);
        }
        modelContainer.RemoveContents();
        modelVM.ResetTransform();
        AssemblyManager.Instance.Clear();
        AssemblyDictionary.Instance.Clear();
        UndoManager.Instance.Clear();
        dataPanelManager.Close();
        if(UndoHistoryPanelBehaviour.Instance != null)
        {
            UndoHistoryPanelBehaviour.Instance.Close();
        }
        modelVM.Clear();
        ApplicationManager.Instance.SetCurrentBaseCADFile(null);

        _selectModelVM.Show();

        _view = ViewType.SelectModel;
    }

    /// <summary>
    /// Loads an experience scene additively after placing the model. Snapshots and Layout reparent
    /// and centre the assembly here, while visualisation and panoramic experiences leave the
    /// container as it is. Panoramic experiences also set up the package download from the cache.
    /// </summary>
    private IEnumerator StartExperience(string experienceScene, bool isVisualisation = false, bool isPanoramic = false)
    {
        modelContainer.localRotation = Quaternion.identity;

        if (isPanoramic)
        {
            ApplicationManager.Instance.IsInPanoramic = true;
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.PanoramicImages);
        }

        // Centring uses the node's centre multiplied by the x scale, which is taken as the uniform
        // scale. For a centre of (1,0,2) and a scale of 0.5, the local position becomes
        // (-0.5,0,-1). With a fixed origin the model stays at zero.
        if (isVisualisation == false && isPanoramic == false)
        {
            modelVM.ShowModel();
            Transform child = AssemblyManager.Instance.GetChildren;
            MeshNodeViewModel node = child.GetComponent<MeshNodeViewModel>();
            node.SetParent(modelContainer, true);

            if (ApplicationManager.Instance.IsFixedOrigin == false)
            {
                child.localPosition = -node.CentreR * child.localScale.x;
            }
            else
            {
                child.localPosition = Vector3.zero;
            }

            modelContainer.localRotation = AssemblyManager.Instance.AxisRotation;
            InteractionMenuManager.Instance.SetInteractionMenuMode(_view == ViewType.Layout ? InteractionMenuMode.SingleUserLayouts : InteractionMenuMode.SingleUserExperience);
        }

        ApplicationManager.Instance.ModelRoot = modelContainer;

        // Polls once per frame until the load finishes, and records the scene name only after
        // that.
        AsyncOperation op = SceneManager.LoadSceneAsync(experienceScene, LoadSceneMode.Additive);
        while (!op.isDone)
        {
            yield return null;
        }

        _loadedExperienceScene = experienceScene;
        // Waits one more frame before reading the root objects of the new scene.
        yield return null;

        _experienceRoot = SceneManager.GetSceneByName(experienceScene).GetRootGameObjects();
        foreach (GameObject root in _experienceRoot)
        {
            // Each root stays loaded across reloads until ShowModelSelection destroys it.
            root.AddComponent<KeepLoadedBehaviour>().removeOnReload = false;
        }

        if (isPanoramic)
        {
            FileCacheManager fileCacheManager = Managers.Get<FileCacheManager>();
            // The package path is the cache directory combined with the file's name, so _file must
            // already be set, as MonitorModelLoad does for panoramic views.
            var packagePath = Path.Combine(fileCacheManager.CachePath, _file.Name);
            var packageManager = PanoramicDownloadManager.Instance;
            packageManager.PackagePath = packagePath;
            packageManager.PanoramaPackageFileContainer = _file;
            packageManager.ForceStart();
        }

        PanelsManager.Instance.UpdateInterface();
    }

    /// <summary>
    /// Registered as the settings-changed action. It recreates the web client each time, with the
    /// custom URL or the built-in default when that URL is empty.
    /// </summary>
    private void UpdateOperationMode()
    {
        string url = ApplicationManager.Instance.CustomUrl;
        if (string.IsNullOrEmpty(url))
        {
            url = "https://server.example";
        }

        WebClientManager.Create(url);
    }

    private void ResetOrientation()
    {
        modelVM.ResetOrientation();
    }

    /// <summary>
    /// Used as the undo-all action. It returns the model to the given position and removes
    /// measurements, material swaps, outlines and hidden parts. Every step runs synchronously, so
    /// it returns an already completed task.
    /// </summary>
    private Task ResetToInitialState(Vector3 position)
    {
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SingleUserVisualisation);

        modelVM.ResetModel();
        modelVM.transform.localPosition = position;

        BaseMeasurementBehaviour.Instance.RemoveAllMeasurements();

        BaseSwapMaterialManager.Instance.ResetAllMaterials();

        ActiveOutlineEffects.RemoveAll();
        BaseProductStructurePanel.Instance.ResetOutlineColours();
        BaseHideShowManager.Instance.ShowAll(false);
        return Task.CompletedTask;
    }
    #endregion

    /// <summary>
    /// Only the first instance becomes the singleton, and a later one does not replace it. The
    /// order of the nine actions passed to SetActions must match ApplicationManager's parameters,
    /// which OnDestroy resets with nine nulls.
    /// </summary>
    private void Awake()
    {
        if (Instance == null) Instance = this;
        QRCodeManager.Instance?.SetQRCodeSupportedState(true);

        // Set up events in ApplicationManager
        ApplicationManager appMgr = ApplicationManager.Instance;
        _swapMaterialManager = BaseSwapMaterialManager.Instance;

        appMgr.OperationMode = OperationMode.SingleUser;
        appMgr.SetActions(UpdateOperationMode, ShowModelSelection, ResetScale, ModelSelect, ModelGazeEnter, ModelGazeExit, SetViewDirection, ShowMetaData, ResetOrientation);
        appMgr.OnSettingsChanged = UpdateOperationMode;
        // Menu hide and show only affect the Visualization and Snapshots views. Visualization
        // passes true and Snapshots passes false.
        appMgr.OnHideMenu = () =>
        {
            if (_view == ViewType.Visualization)
            {
                modelVM.HideMenu();
            }
        };
        appMgr.OnShowMenu = () =>
        {
            if (_view == ViewType.Visualization)
            {
                modelVM.ShowMenu(true);
            }
            else if (_view == ViewType.Snapshots)
            {
                modelVM.ShowMenu(false);
            }
        };
        // Isolate is only forwarded while in the Visualization view.
        appMgr.OnIsolate = () =>
        {
            if (_view == ViewType.Visualization)
            {
                Isolate();
            }
        };

        // Ensures WebClientManager.Instance is set to use the correct url
        if (WebClientManager.Instance == null)
        {
            // The web client is created only when none exists yet. Later settings changes recreate
            // it through UpdateOperationMode.
            string url = appMgr.CustomUrl;
            if (string.IsNullOrEmpty(url))
            {
                url = "https://server.example";
            }

            WebClientManager.Create(url);
        }
    }

    /// <summary>
    /// Clears all action/event delegates and resets the application manager fully.
    /// </summary>
    private void OnDestroy()
    {
        // Clear actions/events in ApplicationManager
        ApplicationManager appMgr = ApplicationManager.Instance;
        appMgr.SetActions(null, null, null, null, null, null, null, null, null);
        appMgr.OnSettingsChanged = null;
        appMgr.OnHideMenu = null;
        appMgr.OnShowMenu = null;
        appMgr.OnIsolate = null;

        // Removes the menu subscriptions made in Start, so a destroyed viewer no longer receives
        // model selections.
        _selectModelVM.ModelSelected -= LoadModel;
        _selectModelVM.ExitScene -= ExitViewer;
        appMgr.MediaCaptureManager.ClearCurrentMediaCaptureManagers();

        // Ensures that the support for qr codes is updated to disable it when the model has been unloaded.
        QRCodeManager.Instance?.SetQRCodeSupportedState(false);

        // The same teardown as SetHideShow(false) for gestures, callbacks and tooltips, without
        // touching the overlay.
        if (_hasHideShowEvents)
        {
            _hasHideShowEvents = false;
            
            GestureManager.Instance.SecondaryControllerGestureHandler.TouchUpPressed -= HideComponent;
            GestureManager.Instance.SecondaryControllerGestureHandler.TouchDownPressed -= appMgr.ComponentShow;
            GestureManager.Instance.SecondaryControllerGestureHandler.GripPressed -= appMgr.ComponentShowAll;

            appMgr.OnShowComponent = null;
            appMgr.OnShowAllComponents = null;
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left,
                ControllerTooltipsManager.ControllerTooltipType.DirectionalInput);
            ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Left,
                ControllerTooltipsManager.ControllerTooltipType.Grip);
        }

        // Hands the application back to configuration mode with no interaction menu and an empty
        // load manager.
        appMgr.OperationMode = OperationMode.Configuration;
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.NoInteraction);
        BaseLoadManager.Instance.Clear();

        Instance = null;
    }

    /// <summary>
    /// References from the managers are taken here rather than in Awake. The error close action
    /// returns the view to SelectModel until MonitorStart replaces it after a failed world scene
    /// load. ShowModelSelection then sets up the menu before navigation starts and the world scene
    /// is monitored.
    /// </summary>
    private void Start()
    {
        _pointerRayHandler = GazeManager.Instance.PointerRay;
        _selectModelVM = ApplicationManager.Instance.ModelSelectionMenu;
        _errorDisplay = ApplicationManager.Instance.ErrorDisplay;
        _selectModelVM.ModelSelected += LoadModel;
        _selectModelVM.ExitScene += ExitViewer;
        modelVM.SetActions(ShowModelSelection);
        _errorDisplay.SetCloseAction(() => { _view = ViewType.SelectModel; });
        
        BaseAnimationManager.Instance.SetActiveState(true);

        ShowModelSelection();
        NavigationBehaviour.Instance.StartNavigation();
        StartCoroutine(MonitorStart());
    }
}

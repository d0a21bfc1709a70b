/*
 * Manages what surrounds the user: either a world scene loaded additively from an asset bundle, or
 * a pair of scene colours and a skybox taken from SceneColoursManager. Initialise caches the
 * singleton managers, hooks their change events and restores the last choice. LoadWorldScene and
 * the colour and skybox setters switch between the two forms, and each clears the state of the
 * other. A world scene load runs as a coroutine that fades out, unloads the previous scene, loads
 * the new one, refits navigation, teleport and layers, then fades back in. Choices are saved to
 * PlayerPrefs or the world scene manager and pushed to the selection panel and the public
 * callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SceneAssets;
using Solrelia.Minimap;
using Solrelia.OpenXR;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.External;
using XR.Utility;

public class WorldSceneViewModel : MonoBehaviour
{
    /// <summary>
    /// Layer that SetWorldSceneLayers gives to the roots of each world scene once it finishes
    /// loading.
    /// </summary>
    private const string SCENE_SURROUNDS_LAYER_NAME = "SceneGeometry";
    private const string IGNORE_DIRECTIONAL_LIGHT_LAYER_NAME = "IgnoreDirectionalLight";
    /// <summary>
    /// PlayerPrefs keys holding the list indices of the chosen colours and skybox. A value of -1
    /// means nothing is saved, and it is written whenever a world scene loads.
    /// </summary>
    private const string PPREFKEY_SCENE_COLOURS = "SceneColour";
    private const string PPREFKEY_SCENE_SKYBOX = "SceneSkybox";

    [SerializeField]
    private WorldSceneMode _mode;

    /// <summary>
    /// Layers that SetLayerRecursively leaves alone when scene objects are moved onto the surrounds
    /// layer.
    /// </summary>
    [SerializeField] private LayerMask _worldSceneLayersToLeaveUnchanged; //Must be set in Editor

    // Cached Members
    private WorldSceneDefinition _currentLoadedWorldScene;
    private SceneColoursDefinition _currentSceneColours;
    private SceneSkyboxDefinition _currentSceneSkybox;
    private WorldSceneManager _worldSceneManager;
    private SceneColoursManager _sceneColoursManager;
    private SceneSelectionPanel _sceneSelectionPanel;
    private GazeManager _gazeManager;
    private Camera _mainCamera;
    /// <summary>
    /// Bundle backing the additive scene. It is unloaded with true, which also unloads the assets
    /// loaded from it.
    /// </summary>
    private AssetBundle _loadedBundle;
    private Transform _player;
    private bool _hasInitialised = false;
    private bool _useWorldScenesInCollaboration = false;
    /// <summary>
    /// Keeps a second UnloadCurrentWorldScene from overlapping one already running.
    /// </summary>
    private bool _unloadingAdditiveScene = false;
    /// <summary>
    /// Name of the additive scene now loaded; empty or null means none. Every scene lookup below
    /// goes through this name.
    /// </summary>
    private string _loadedSceneName;
    /// <summary>
    /// Covers every layer except IgnoreDirectionalLight. Built in Initialise and given to the main
    /// dynamic light of each world scene.
    /// </summary>
    private LayerMask _worldSceneLightCullingMask;

    //Properties
    public bool IsLoadingScene { get; private set; }
    public bool IsError { get; private set; }
    public WorldSceneMode Mode { get { return _mode; } }
    public WorldSceneDefinition ActiveWorldScene { get { return _currentLoadedWorldScene; } }

    //Callbacks
    public Action WorldSceneLoadCompletedCallback;
    public Action<SceneColoursDefinition> SceneColourSelectedCallback;
    public Action<SceneSkyboxDefinition> SceneSkyboxSelectedCallback;



    /// <summary>
    /// Number of surroundings options offered. Example: 4 colours and 3 world scenes give 7 in
    /// single-user mode, and 4 in collaboration unless the preference allows world scenes there.
    /// </summary>
    public int SceneSurroundsCount
    {
        get
        {
            switch (_mode)
            {
                case WorldSceneMode.SingleUser:
                    return _sceneColoursManager.ColoursCount + _worldSceneManager.Count;
                case WorldSceneMode.Collaboration:
                    return _sceneColoursManager.ColoursCount + (_useWorldScenesInCollaboration ? _worldSceneManager.Count : 0);
                default:
                    return 0;
            }
        }
    }
    public WorldSceneDefinition CurrentLoadedWorldSceneDefinition { get { return _currentLoadedWorldScene; } }
    public SceneColoursDefinition CurrentSceneColours { get { return _currentSceneColours; } }
    public SceneSkyboxDefinition CurrentSceneSkybox { get { return _currentSceneSkybox; } }

    /// <summary>
    /// Returns -1 when no world scene is current or the current one is no longer listed.
    /// LoadNextWorldScene relies on -1 + 1 giving index 0.
    /// </summary>
    public int CurrentWorldSceneIndex
    {
        get
        {
            if (_currentLoadedWorldScene != null && _worldSceneManager.WorldScenes.Contains(_currentLoadedWorldScene))
            {
                return _worldSceneManager.WorldScenes.IndexOf(_currentLoadedWorldScene);
            }
            else
            {
                return -1;
            }
        }
    }

    /// <summary>
    /// Uses the same -1 convention. LoadNextSceneryCombination steps from these indices, so -1
    /// makes its next step pick element 0.
    /// </summary>
    public int CurrentSceneColoursIndex
    {
        get
        {
            if (_currentSceneColours != null && _sceneColoursManager.Colours.Contains(_currentSceneColours))
            {
                return _sceneColoursManager.Colours.IndexOf(_currentSceneColours);
            }
            else
            {
                return -1;
            }
        }
    }

    public int CurrentSceneSkyboxIndex
    {
        get
        {
            if (_currentSceneSkybox != null && _sceneColoursManager.Skyboxes.Contains(_currentSceneSkybox))
            {
                return _sceneColoursManager.Skyboxes.IndexOf(_currentSceneSkybox);
            }
            else
            {
                return -1;
            }
        }
    }

    /// <summary>
    /// Guards LoadFirstScene's use of Colours[0] and Skyboxes[0].
    /// </summary>
    private bool HasSceneColoursAndSkyboxes
    {
        get { return _sceneColoursManager.SkyboxesCount > 0 && _sceneColoursManager.ColoursCount > 0; }
    }

    /// <summary>
    /// Only the first call does any work, so repeated calls are harmless. LoadWorldScene and the
    /// mixed reality handler also call it, so it can run before Start.
    /// </summary>
    public void Initialise()
    {
        if (!_hasInitialised)
        {
            // Setup cached references
            _worldSceneManager = WorldSceneManager.Instance;
            _sceneColoursManager = SceneColoursManager.Instance;
            _sceneSelectionPanel = SceneSelectionPanel.Instance;
            _gazeManager = GazeManager.Instance;
            _mainCamera = _gazeManager.PlayerCamera;
            _player = ApplicationManager.Instance.PlayerTransform;
            this._worldSceneLightCullingMask = (LayerMask)~LayerMask.GetMask(new string[] { "IgnoreDirectionalLight" });
            _useWorldScenesInCollaboration = XR.External.PreferenceManager.Instance.AllowWorldScenesInCollaboration;

            // Hook Signals
            _worldSceneManager.AvailableWorldScenesChanged += OnAvailableWorldScenesChanged;
            // Called once directly so the panel shows the current list, because the event only
            // reports later changes.
            OnAvailableWorldScenesChanged();
            _sceneColoursManager.AvailableSceneColoursChanged += OnAvailableSceneColoursChanged;
            _sceneColoursManager.NewSceneColourAdded += OnNewSceneColourAdded;
            _sceneColoursManager.SceneColourEdited += OnSceneColourEdited;
            _sceneColoursManager.SceneColourDeleted += OnSceneColourDeleted;
            _hasInitialised = true;

            // Setup Sidebar
            _sceneSelectionPanel.DisplayCollaborationColoursAndSkyboxes(_sceneColoursManager.Colours, _sceneColoursManager.Skyboxes, this);


            // While mixed reality is in use, the saved surroundings are not restored here.
            if (!Solrelia.MixedReality.MixedRealityManager.Instance.IsUsingMixedReality)
            { 
                LoadFirstScene();
            }
        }
    }
    private void OnAvailableWorldScenesChanged()
    {
        _sceneSelectionPanel.DisplayWorldScenes(_worldSceneManager.WorldScenes, this);
    }

    private void OnAvailableSceneColoursChanged()
    {
        _sceneSelectionPanel.DisplaySceneColours(_sceneColoursManager.Colours, this);
    }

    private void OnNewSceneColourAdded(SceneColoursDefinition newColourDef)
    {
        SetCurrentSceneColours(newColourDef, false);
    }

    private void OnSceneColourEdited(SceneColoursDefinition editedColourDef)
    {
        // Reapplying fires SceneColourSelectedCallback so listeners pick up the edited values.
        // Edits to colours that are not current are ignored.
        if (_currentSceneColours == editedColourDef)
        {
            SetCurrentSceneColours(editedColourDef, false);
        }
    }

    private void OnSceneColourDeleted(SceneColoursDefinition deletedColourDef)
    {
        // When the current colours are deleted, falls back to the first remaining colours.
        if (_currentSceneColours == deletedColourDef)
        {
            SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
        }
    }

    /// <summary>
    /// Restores the last surroundings in this order of preference: the saved world scene, then the
    /// saved colour and skybox indices, then the next world scene. Example: a saved colour index of
    /// 5 with only 3 colours is out of range, so Colours[0] is used instead.
    /// </summary>
    public void LoadFirstScene()
    {
        WorldSceneDefinition lastLoadedWorldScene = _worldSceneManager.GetLastLoadedWorldScene();
        int lastLoadedSceneryColours = PlayerPrefs.GetInt(PPREFKEY_SCENE_COLOURS, -1);
        int lastLoadedSceneSkybox = PlayerPrefs.GetInt(PPREFKEY_SCENE_SKYBOX, -1);

        if (lastLoadedWorldScene != null)
        {
            LoadWorldScene(lastLoadedWorldScene);
        }
        else if (HasSceneColoursAndSkyboxes)
        {
            SceneColoursDefinition loadedSceneryColours = _sceneColoursManager.Colours[0];
            if (lastLoadedSceneryColours > -1 && lastLoadedSceneryColours < _sceneColoursManager.ColoursCount)
            {
                loadedSceneryColours = _sceneColoursManager.Colours[lastLoadedSceneryColours];
            }

            SceneSkyboxDefinition loadedSceneSkybox = _sceneColoursManager.Skyboxes[0];
            if (lastLoadedSceneSkybox > -1 && lastLoadedSceneSkybox < _sceneColoursManager.SkyboxesCount)
            {
                loadedSceneSkybox = _sceneColoursManager.Skyboxes[lastLoadedSceneSkybox];
            }
            // With no skybox set yet, SetCurrentSceneColours first applies Skyboxes[0]. The next
            // line then replaces it with the restored skybox.
            SetCurrentSceneColours(loadedSceneryColours, false);
            SetCurrentSceneSkybox(loadedSceneSkybox);
        }
        else
        {
            // With no current world scene the index is -1, so this loads index 0.
            LoadNextWorldScene();
        }
    }

    /// <summary>
    /// Deactivates the scene's roots before the async unload so they stop showing while it
    /// completes. A call made while another unload runs returns at once without running its
    /// callback. The callback also runs only when a scene name was recorded.
    /// </summary>
    public IEnumerator UnloadCurrentWorldScene(Action onUnloadCompleteAction = null)
    {
        if (!_unloadingAdditiveScene)
        {
            _unloadingAdditiveScene = true;
            if (!string.IsNullOrEmpty(_loadedSceneName))
            {
                SetWorldSceneObjectsActiveState(false);
                AsyncOperation unloadOp = SceneManager.UnloadSceneAsync(_loadedSceneName);
                yield return StartCoroutine(MonitorUnload(unloadOp, onUnloadCompleteAction));
            }

            if (_loadedBundle != null)
            {
                _loadedBundle.Unload(true);
            }

            _currentLoadedWorldScene = null;
            _loadedSceneName = string.Empty;
            _unloadingAdditiveScene = false;
        }
    }

    /// <summary>
    /// Re-tetrahedralizing after the unload rebuilds the light probe set from the scenes that
    /// remain. The callback runs only after that has been started.
    /// </summary>
    private IEnumerator MonitorUnload(AsyncOperation unloadOp, Action onUnloadCompleteAction)
    {
        //1.) Wait until unload has finished
        while (!unloadOp.isDone)
        {
            yield return null;
        }

        //2.) Wait until we're sure everything is fully unloaded. I'm doing really wierd things that means sometimes exceptions can be thrown at this point
        //    where i know that things actually are fullly unloaded so this is just a quick hack to fix it instead of trying to hunt down a race condition
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        //3.) Update Lightprobes
        LightProbes.TetrahedralizeAsync();

        //4.) Trigger Callback
        if (onUnloadCompleteAction != null)
        {
            onUnloadCompleteAction();
        }
    }

    /// <summary>
    /// Passes each root of the loaded scene to SetLayerRecursively, skipping roots whose lowercased
    /// name contains "teleport" and exempting _worldSceneLayersToLeaveUnchanged. An unknown layer
    /// name makes NameToLayer return -1, and the method stops before anything changes.
    /// </summary>
    public void SetWorldSceneLayers(string layer)
    {
        int layerToSet = LayerMask.NameToLayer(layer);
        if (layerToSet < 0)
        {
            Debug.LogError("Failed to resolve layer index for layer with name = " + layer);
            return;
        }

        Scene activeScene = SceneManager.GetSceneByName(_loadedSceneName);
        if (activeScene.IsValid())
        {
            GameObject[] rootGameObjects = activeScene.GetRootGameObjects();

            //Setup Lightmap Properly
            Light dynamicLight = FindMainDynamicLight(rootGameObjects);
            if (dynamicLight != null)
            {
                Debug.LogWarningFormat("Found dynamic light with name {0}, setting culling mask to everything except IgnoreDynamicLight", dynamicLight.name);
                // The dynamic light then skips objects on the IgnoreDirectionalLight layer.
                dynamicLight.cullingMask = this._worldSceneLightCullingMask;
            }

            //Change layer of scene root objects
            foreach (GameObject currRootObject in rootGameObjects)
            {
                //Exclude 'TeleportBehaviour' gameobjects from layer change due to collision issues
                if (!currRootObject.name.ToLower().Contains("teleport"))
                {
                    UnityHelpers.SetLayerRecursively(currRootObject, layerToSet, _worldSceneLayersToLeaveUnchanged);
                }
            }
        }
        else
        {
            Debug.LogError("Couldn't get scene from scene with name: " + _loadedSceneName);
        }
    }

    public void SetWorldSceneObjectsActiveState(bool active)
    {
        if (string.IsNullOrEmpty(_loadedSceneName))
        {
            return;
        }

        Scene activeScene = SceneManager.GetSceneByName(_loadedSceneName);
        foreach (GameObject currRootObject in activeScene.GetRootGameObjects())
        {
            currRootObject.SetActive(active);
        }
    }

    /// <summary>
    /// Returns the first light whose bake output is Realtime or Mixed, searching roots in order and
    /// then each hierarchy in order; returns null when there is none. Lights on inactive objects
    /// are not searched.
    /// </summary>
    public Light FindMainDynamicLight(GameObject[] sceneRootObjects)
    {
        foreach (GameObject currRootObject in sceneRootObjects)
        {
            var allLights = currRootObject.GetComponentsInChildren<Light>().Where(currLight => currLight.bakingOutput.lightmapBakeType == LightmapBakeType.Realtime || currLight.bakingOutput.lightmapBakeType == LightmapBakeType.Mixed).ToList();
            foreach (Light currLight in allLights)
            {
                var bakingOutput = currLight.bakingOutput;
                LightmapBakeType bakeType = bakingOutput.lightmapBakeType;
                if (bakeType == LightmapBakeType.Mixed || bakeType == LightmapBakeType.Realtime)
                {
                    return currLight;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false, with both outputs null, when no loaded scene has the recorded name. Otherwise
    /// it returns true, even if no lights were found.
    /// </summary>
    public bool FindAllLightsInScene(out List<Light> allLights, out Light mainDynamicLight)
    {
        bool foundLights = false;

        allLights = null;
        mainDynamicLight = null;
        Scene activeScene = SceneManager.GetSceneByName(_loadedSceneName);
        if (activeScene.IsValid())
        {
            GameObject[] rootGameObjects = activeScene.GetRootGameObjects();
            FindAllLights(rootGameObjects, out allLights, out mainDynamicLight);
            foundLights = true;
        }

        return foundLights;
    }

    /// <summary>
    /// Gathers every light under the roots into one list. As mainDynamicLight it picks the first
    /// Realtime or Mixed light, the same light FindMainDynamicLight would return.
    /// </summary>
    private void FindAllLights(GameObject[] sceneRootObjects, out List<Light> allLights, out Light mainDynamicLight)
    {
        allLights = new List<Light>();
        mainDynamicLight = null;

        Light[] childLights = null;
        foreach (GameObject currRootObject in sceneRootObjects)
        {
            childLights = currRootObject.GetComponentsInChildren<Light>();

            foreach (Light light in childLights)
            {
                if (mainDynamicLight == null)
                {
                    var bakingOutput = light.bakingOutput;
                    LightmapBakeType bakeType = bakingOutput.lightmapBakeType;
                    if (bakeType == LightmapBakeType.Mixed || bakeType == LightmapBakeType.Realtime)
                    {
                        mainDynamicLight = light;
                    }
                }
            }

            if (childLights != null)
            {
                allLights.AddRange(childLights);
            }
        }

    }

    public void SetCurrentWorldScene(WorldSceneDefinition worldScene)
    {
        LoadWorldScene(worldScene);
    }

    /// <summary>
    /// Clearing the colours, the skybox and both saved indices makes LoadFirstScene prefer the
    /// saved world scene next time.
    /// </summary>
    private void OnWorldSceneLoadComplete(WorldSceneDefinition worldScene)
    {
        _currentLoadedWorldScene = worldScene;
        _currentSceneColours = null;
        _currentSceneSkybox = null;
        _worldSceneManager.SaveLastLoadedWorldScene(worldScene);
        PlayerPrefs.SetInt(PPREFKEY_SCENE_COLOURS, -1);
        PlayerPrefs.SetInt(PPREFKEY_SCENE_SKYBOX, -1);
        if (WorldSceneLoadCompletedCallback != null)
        {
            WorldSceneLoadCompletedCallback();
        }
        _sceneSelectionPanel.UpdateAllButtons(this);
    }

    /// <summary>
    /// Clears the world scene reference, so CurrentWorldSceneIndex becomes -1, but leaves the
    /// additive scene loaded. When keepLastLoadedWorldScene is false it also forgets the saved
    /// world scene, so LoadFirstScene restores these colours instead.
    /// </summary>
    public void SetCurrentSceneColours(SceneColoursDefinition colours, bool keepLastLoadedWorldScene)
    {
        // Assigned before the skybox check below so that SetCurrentSceneSkybox sees colours
        // already set and does not call back into this method.
        _currentSceneColours = colours;
        _currentLoadedWorldScene = null;
        if (!keepLastLoadedWorldScene)
        {
            _worldSceneManager.ClearLastLoadedWorldScene();
        }
        if (SceneColourSelectedCallback != null)
        {
            SceneColourSelectedCallback(colours);
        }
        // IndexOf returns -1 for colours not in the list, which LoadFirstScene treats as nothing
        // saved.
        PlayerPrefs.SetInt(PPREFKEY_SCENE_COLOURS, _sceneColoursManager.Colours.IndexOf(colours));
        _sceneSelectionPanel.UpdateAllButtons(this);
        // Set default skybox when none is set
        if (_currentSceneSkybox == null)
        {
            SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[0]);
        }
    }

    /// <summary>
    /// The skybox is stored before the colours check so the nested SetCurrentSceneColours call
    /// finds a skybox and goes no further.
    /// </summary>
    public void SetCurrentSceneSkybox(SceneSkyboxDefinition skybox)
    {
        _currentSceneSkybox = skybox;
        if (SceneSkyboxSelectedCallback != null)
        {
            SceneSkyboxSelectedCallback(skybox);
        }
        PlayerPrefs.SetInt(PPREFKEY_SCENE_SKYBOX, _sceneColoursManager.Skyboxes.IndexOf(skybox));
        _sceneSelectionPanel.UpdateAllButtons(this);
        // Set default colours when none are set
        if (_currentSceneColours == null)
        {
            SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
        }
    }

    /// <summary>
    /// Turning mixed reality off before initialisation runs Initialise. Otherwise the loaded world
    /// scene is hidden while mixed reality is on and shown again when it turns off.
    /// </summary>
    public void OnMixedRealityModeChanged(bool isOn)
    {
        if (!isOn && !_hasInitialised)
        {
            Initialise();
        }
        else
        {
            SetWorldSceneObjectsActiveState(!isOn);
        }
    }

    /// <summary>
    /// Does nothing while another load runs, when the scene is already current, or when the manager
    /// no longer lists it.
    /// </summary>
    public void LoadWorldScene(WorldSceneDefinition worldScene)
    {
        Initialise();

        if (!IsLoadingScene
            && worldScene != CurrentLoadedWorldSceneDefinition
            && _worldSceneManager.WorldScenes.Contains(worldScene))
        {
            StartCoroutine(BackgroundLoadWorldScene(worldScene));
        }
    }

    private void OnCycleSceneButtonPressed()
    {
        if (!IsLoadingScene)
        {
            LoadNextSceneryCombination();
        }
    }

    /// <summary>
    /// Steps to the next world scene, wrapping round. With 3 scenes and index 2, (2 + 1) % 3 gives
    /// 0; with none current, -1 gives 0. With one scene that is already current, nothing happens.
    /// </summary>
    private void LoadNextWorldScene()
    {
        if (_worldSceneManager.Count < 1)
        {
            Debug.LogError("No World Scenes but LoadNextWorldSceneCalled");
        }
        else if (CurrentWorldSceneIndex == -1 || _worldSceneManager.Count > 1)
        {
            int index = (CurrentWorldSceneIndex + 1) % _worldSceneManager.Count;
            LoadWorldScene(_worldSceneManager.WorldScenes[index]);
        }
    }

    /// <summary>
    /// Cycle order: while a world scene is loaded and is not the last, step through world scenes;
    /// then skyboxes, then colours, then back to world scenes. Example with 2 of each, starting at
    /// W0: W0, W1, C0+S0, C0+S1, C1+S0, C1+S1, W0.
    /// </summary>
    private void LoadNextSceneryCombination()
    {
        // Loop through textures until wrapping around world scenes
        if (_worldSceneManager.Count > 0 && _currentLoadedWorldScene != null
            && CurrentWorldSceneIndex < _worldSceneManager.Count - 1)
        {
            LoadNextWorldScene();
        }

        // Loop through skyboxes, then colours until wrapping around world scenes
        else
        {
            // Coming from a world scene, the skybox index is -1, so this picks Skyboxes[0]. That
            // call in turn sets Colours[0], because the colours were cleared.
            if (CurrentSceneSkyboxIndex < _sceneColoursManager.Skyboxes.Count - 1)
            {
                SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[CurrentSceneSkyboxIndex + 1]);
                if (_currentSceneColours == null)
                {
                    SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
                }
            }
            else
            {
                SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[0]);
                if (CurrentSceneColoursIndex < _sceneColoursManager.ColoursCount - 1)
                {
                    SetCurrentSceneColours(_sceneColoursManager.Colours[CurrentSceneColoursIndex + 1], false);
                }
                else
                {
                    // Colours have wrapped at this point. With world scenes available,
                    // LoadNextWorldScene sees index -1 and loads the first one; without any, the
                    // cycle restarts at the first colours and skybox.
                    if (_worldSceneManager.Count > 0)
                    {
                        LoadNextWorldScene();
                    }
                    else
                    {
                        SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
                        SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[0]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs one world scene load, and IsLoadingScene blocks other loads until it ends. A missing
    /// bundle, a non-scene bundle or a bundle with no scene paths counts as broken. A broken scene
    /// is reported, which then tries the first listed scene.
    /// </summary>
    private IEnumerator BackgroundLoadWorldScene(WorldSceneDefinition worldScene)
    {
        IsLoadingScene = true;
        bool worldSceneIsBroken = false;

        AssetBundle sceneBundle = AssetBundle.LoadFromFile(worldScene.SceneFilePath);
        if (sceneBundle == null)
        {
            Debug.LogError("Failed to load bundle: " + worldScene.Name);
            worldSceneIsBroken = true;
        }
        else if (!sceneBundle.isStreamedSceneAssetBundle)
        {
            Debug.LogError("Ignoring non-scene file: " + worldScene.Name);
            sceneBundle.Unload(true);
            worldSceneIsBroken = true;
        }
        else
        {
            string[] scenePaths = sceneBundle.GetAllScenePaths();
            if (scenePaths != null && scenePaths.Length > 0)
            {
                CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.2f);

                if (scenePaths.Length > 1)
                {
                    Debug.LogWarningFormat("Using first scene out of {0} scenes in {1}.", scenePaths.Length, worldScene.Name);
                }

                // Only the first scene path is used, and the scene is loaded by file name without
                // folder or extension. For example, a path ending in Beach.unity loads Beach.
                string sceneName = Path.GetFileNameWithoutExtension(scenePaths[0]);

                //Unload Current Scene
                yield return StartCoroutine(UnloadCurrentWorldScene(null));

                //Load New Scene
                AsyncOperation loadOp = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
                loadOp.allowSceneActivation = true;
                while (!loadOp.isDone)
                {
                    yield return null;
                }

                //Update Lightprobes
                LightProbes.TetrahedralizeAsync();

                //Find in Scene Objects
                AbstractBounds bounds = GameObject.FindObjectOfType<AbstractBounds>();

                //Update Navigation Bounds
                if (Mode == WorldSceneMode.SingleUser)
                {
                    //Update Nav bounds to match scene
                    if (bounds != null)
                    {
                        NavigationBehaviour.Instance.SetNavigationBounds(bounds.GetBounds());
                    }

                    //Clear and populate teleport controller 
                    TeleportController.Instance.Clear();
                    AbstractTeleport teleport = GameObject.FindObjectOfType<AbstractTeleport>();
                    if (teleport != null)
                    {
                        teleport.SetTeleportController(TeleportController.Instance);
                    }

                    //Move Player so the camera sits over the scene origin
                    Vector3 playerRigOffset = new Vector3(_player.position.x - Camera.main.transform.position.x, 0, _player.position.z - Camera.main.transform.position.z);
                    _player.position = playerRigOffset;

                    //Update ZoomNMP Menu
                    OverlayMenuManager.Instance.UpdateMenuPosition();
                }

                // The bounds collider is turned off in both modes.
                if (bounds != null && bounds.GetComponent<Collider>() != null)
                {
                    bounds.GetComponent<Collider>().enabled = false;
                }

                if (_loadedBundle != null)
                {
                    _loadedBundle.Unload(true);
                }

                _loadedBundle = sceneBundle;

                _loadedSceneName = sceneName;

                // Making the new scene active means its render settings, including
                // RenderSettings.skybox, are the ones read after the next frame.
                SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));


                yield return null; // wait a frame

                // Scenes without a skybox are drawn over a solid clear colour instead.
                if (RenderSettings.skybox != null)
                {
                    _mainCamera.clearFlags = CameraClearFlags.Skybox;
                }
                else
                {
                    _mainCamera.clearFlags = CameraClearFlags.SolidColor;
                }

                SetTeleportPlaneTiling();

                // Cleared before OnWorldSceneLoadComplete and its callback run, so LoadWorldScene
                // will accept a new request from them.
                IsLoadingScene = false;

                Color transparentBlack = new Color(0, 0, 0, 0);
                CameraFadeManager.Instance.FadeToColorOverTime(transparentBlack, 2.0f);
                SetWorldSceneLayers(SCENE_SURROUNDS_LAYER_NAME);
                OnWorldSceneLoadComplete(worldScene);

                MinimapManager.Instance.UpdateMapRenderAfterFrames(5); //Delayed to make sure we get the minimap on the newly loaded scene.
            }
            else
            {
                Debug.LogError("No scenes were found in: " + worldScene.Name);
                sceneBundle.Unload(true);
                worldSceneIsBroken = true;
            }
        }

        if (worldSceneIsBroken)
        {
            ReportWorldSceneBroken(worldScene);
        }

        // With no world scenes left, loading ends in the error state.
        if (_worldSceneManager.Count == 0)
        {
            IsLoadingScene = false;
            IsError = true;
        }
    }

    /// <summary>
    /// IsLoadingScene is cleared first because LoadWorldScene refuses to start while it is set.
    /// After the report, the first listed scene is loaded; if it is broken too, it is reported the
    /// same way.
    /// </summary>
    private void ReportWorldSceneBroken(WorldSceneDefinition brokenWorldScene)
    {
        IsLoadingScene = false;

        Debug.LogError("Broken World Scene found, loading first available World Scene");
        _worldSceneManager.ReportWorldSceneBroken(brokenWorldScene);
        if (_worldSceneManager.Count > 0)
        {
            LoadWorldScene(_worldSceneManager.WorldScenes[0]);
        }
        else
        {
            Debug.LogError("No World Scenes remaining");
        }
    }

    /// <summary>
    /// Uses the first root that has a TeleportBehaviour. Each teleport area's texture tiling is set
    /// to its local x and y scale times the grid factor, so scale (4, 2) with factor 0.5 gives
    /// tiling (2, 1). Each area needs a Renderer.
    /// </summary>
    private void SetTeleportPlaneTiling()
    {
        Scene activeScene = SceneManager.GetSceneByName(_loadedSceneName);
        GameObject[] rootObjects = activeScene.GetRootGameObjects();
        TeleportBehaviour teleportBehaviour = null;

        foreach (GameObject currRootObject in rootObjects)
        {
           TeleportBehaviour tb = currRootObject.GetComponent<TeleportBehaviour>();
            if (tb != null)
            {
                teleportBehaviour = tb;
                break;
            }
        }

        if (teleportBehaviour != null)
        {
            foreach (GameObject currTeleportArea in teleportBehaviour.TeleportAreas)
            {
                currTeleportArea.GetComponent<Renderer>().material.mainTextureScale = (new Vector2(currTeleportArea.transform.localScale.x,
                                                                                                   currTeleportArea.transform.localScale.y)) * GridSceneryBehaviour.Instance.TeleportAreaTexScaleFactor;
            }
        }
    }

    private void Start()
    {
        Initialise();
    }

    /// <summary>
    /// Unhooks the events hooked in Initialise, saves the custom scene colours and unloads the
    /// bundle with its assets.
    /// </summary>
    private void OnDestroy()
    {
        if (_worldSceneManager != null)
        {
            _worldSceneManager.AvailableWorldScenesChanged -= OnAvailableWorldScenesChanged;
        }

        if (_sceneColoursManager != null)
        {
            _sceneColoursManager.AvailableSceneColoursChanged -= OnAvailableSceneColoursChanged;
            _sceneColoursManager.NewSceneColourAdded -= OnNewSceneColourAdded;
            _sceneColoursManager.SceneColourEdited -= OnSceneColourEdited;
            _sceneColoursManager.SceneColourDeleted -= OnSceneColourDeleted;
            _sceneColoursManager.SaveCustomSceneColoursToCache();
        }

        if (_loadedBundle != null)
        {
            _loadedBundle.Unload(true);
        }
    }
}

/*
 * Sizes a grid room to fit loaded models and switches between that room and separately loaded
 * world scenes. SetRoomSize picks a tier from _sizeSettings by model diameter. It then resizes the
 * box collider, navigation bounds, teleport area, floor and walls, and animates the walls outward
 * once they have been placed. Colour and skybox selections from the world scene view model unload
 * the current world scene, make the main scene active and rebuild the room; a completed world
 * scene load hides the walls and floor instead. Initialise must run before anything else and is
 * guarded by _hasInitialised, so Awake and OnMixedRealityModeChanged can both call it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Solrelia.OpenXR;
using Solrelia.GraphicsSettings;
using Solrelia.Minimap;
using XR.External;

public class GridSceneryBehaviour : MonoBehaviour
{
/// <summary>
/// Assigned in Initialise, not at declaration, so it stays null until Awake or
/// OnMixedRealityModeChanged has run.
/// </summary>
public static GridSceneryBehaviour Instance;

const float GRID_TEX_SCALE_FACTOR = 0.125f;

// This is a workaround for the texture scale 0.125 value being converted to 0.0125 by progressive bake at 1 probe per metre.
const float TELEPORT_AREA_TEX_SCALE_FACTOR = 0.125f;

public float TeleportAreaTexScaleFactor => TELEPORT_AREA_TEX_SCALE_FACTOR;

[SerializeField]
WorldSceneViewModel _worldSceneVM;

[SerializeField]
Light _mainSceneLight;

[SerializeField]
GameObject _floorCollider;

[SerializeField]
GameObject _floorTeleportPlane;

[Header("Room Size Behaviour")]
[SerializeField]
[Tooltip("In the order: North (+Z), South (-Z), East (+X), West (-X)")]
Transform[] walls;
[SerializeField]
int height = 4;
[SerializeField]
Transform teleportArea;
[SerializeField]
List<GridSizeOptions> _sizeSettings = new List<GridSizeOptions>();

[Header("Room Appearance")] 
[SerializeField]
GameObject _floorGrid;
[SerializeField]
GameObject _floorBase;

[Header("Original Room Materials")]
[SerializeField]
Material _floorBaseMaterial;
[SerializeField]
Material _floorBaseTransparentMaterial;
[SerializeField]
Material _floorGridMaterial;
[SerializeField]
Material _teleportAreaMaterial;
[SerializeField]
Material _wallBaseMaterial;
[SerializeField]
Material _wallGridMaterial;

[SerializeField]
ReflectionProbe _realtimeReflectionProbe;
[SerializeField]
int _floorScaleThresholdWidth;

[Header("Cintoo Layers")]
[SerializeField]
SingleUnityLayer _cintooScanLayer;
[SerializeField]
SingleUnityLayer _cintooModelLayer;

NavigationBehaviour _navigationBehaviour;
GraphicsSettingsManager _graphicsSettingsChangeManager;

bool _hasInitialised;
/// <summary>
/// -1 means the walls have not been placed yet; afterwards it only ever grows.
/// </summary>
int _currentSize = -1;

Material _wallBaseMatInstance;
Material _wallGridMatInstance;
Material _floorBaseMatInstance;
Material _floorBaseTransparentMatInstance;
Material _floorGridMatInstance;
Material _teleportAreaMatInstance;

BoxCollider _collider;
Bounds _navigableBounds;
Coroutine _expand;

Scene _mainScene;

/// <summary>
/// Tracks which floor base material is on the renderer, so SetGridColours swaps materials only when
/// transparency changes.
/// </summary>
bool _transparentBaseMaterial;
bool _cintooLightingState;

void Initialise()
{
    if (_hasInitialised)
    {
        return;
    }

    Instance = this;
    _navigationBehaviour = NavigationBehaviour.Instance;
    _navigationBehaviour.ResetNavigationMode();
    _graphicsSettingsChangeManager = GraphicsSettingsManager.Instance;
    _mainScene = gameObject.scene;
    GetMaterialInstances();
    _collider = GetComponent<BoxCollider>();
    _navigableBounds = new Bounds();

    if (walls.Length != 4)
    {
        Debug.LogError($"Invalid configuration for Room Size!");
    }
    else
    {
        // A diameter of 0 exceeds no tier unless a tier's diameter is negative, so this selects
        // tier 0 and, with _currentSize at -1, places the walls directly. The assignment below
        // replaces any earlier OnModelLoaded handler.
        SetRoomSize(0);
        ApplicationManager.Instance.OnModelLoaded = SetRoomSize;
    }

    ApplicationManager.Instance.GridSceneryBehaviour = this;
    _worldSceneVM.WorldSceneLoadCompletedCallback = OnWorldSceneLoadCompleted;
    _worldSceneVM.SceneColourSelectedCallback = OnSceneColourSelected;
    _worldSceneVM.SceneSkyboxSelectedCallback = OnSceneSkyboxSelected;

    var customWidth = (int)PreferenceManager.Instance.CustomMaxBoundsValue;
    // The appended tier uses a diameter of 0.66 × width and a height equal to width; for example,
    // 200 gives (200, 132, 200). It is added after the SetRoomSize(0) call, so only later resizes
    // can select it.
    if (customWidth > _sizeSettings[_sizeSettings.Count() - 1].Width)
    {
        var newBounds = new GridSizeOptions(customWidth, customWidth * 0.66f, customWidth);
        _sizeSettings.Add(newBounds);
    }

    if (PreferenceManager.Instance.MaximiseCollaborationBounds)
    {
        // float.MaxValue exceeds every tier's diameter, so this selects the last tier, including a
        // custom one just added.
        SetRoomSize(float.MaxValue);
    }

    _hasInitialised = true;
}

/// <summary>
/// Used by SituationalCalibrationBehaviour to force setting navigation bounds when entering the calibration state.
/// </summary>
public void SetNavigationBoundsFromCurrentRoomSize()
{
    _navigationBehaviour.SetNavigationBounds(_navigableBounds);
}

/// <summary>
/// Takes the highest tier whose ModelDiameter is below modelDiameter, or tier 0 if none is. With
/// diameters 5, 20 and 50, a diameter of 30 skips index 2 and selects index 1. A tier at or below
/// _currentSize changes nothing, so the room never shrinks.
/// </summary>
void SetRoomSize(float modelDiameter)
{
    var size = 0;

    for (int i = _sizeSettings.Count - 1; i >= 0; i--)
    {
        if (modelDiameter > _sizeSettings[i].ModelDiameter)
        {
            size = i;
            break;
        }
    }

    if (size > _currentSize)
    {
        var width = _sizeSettings[size].Width;
        var tallHeight = _sizeSettings[size].Height;

        var halfWidth = width / 2;
        var halfHeight = height / 2f;

        // The truncated width minus one keeps the collider and bounds just inside the walls; for
        // example, a width of 20.5 gives 19.
        var intWidth = (int)width - 1;

        // Despite its name, this vector is used as the box size; the centre below lifts the box by
        // half the tier height so that it rests on the floor.
        var center = new Vector3(intWidth, tallHeight, intWidth);
        var collider_center = new Vector3(0, tallHeight / 2, 0);

        _collider.size = center;
        _collider.center = collider_center;

        _navigableBounds.size = center;
        _navigableBounds.center = collider_center;

        SetNavigationBoundsFromCurrentRoomSize();

        teleportArea.localScale = new Vector3(intWidth, intWidth, 1f);
        var _teleportArea_Main_Tex_ScaleOffset =
            new Vector2(teleportArea.localScale.x, teleportArea.localScale.y) * TeleportAreaTexScaleFactor;
        _teleportAreaMatInstance.mainTextureScale = _teleportArea_Main_Tex_ScaleOffset;
        // Half the fractional part of the texture scale, negated, centres the tiling. For example,
        // intWidth 19 gives a scale of 2.375, a fraction of 0.375 and an offset of -0.1875.
        var offset = _teleportArea_Main_Tex_ScaleOffset.x % 1 / 2;
        var offsetVector = new Vector2(-offset, -offset);
        _teleportAreaMatInstance.mainTextureOffset = offsetVector;
        teleportArea.GetComponent<Renderer>().material = _teleportAreaMatInstance; 

        // These values are read before the threshold block below rescales the floor, so the
        // current floor grid scale and floor base scale feed the wall grid tiling.
        var floorGridOffsetX = width * _floorGridMatInstance.mainTextureScale.x;
        var floorGridOffsetY = height * _floorGridMatInstance.mainTextureScale.x;
        _wallGridMatInstance.mainTextureScale = new Vector2(floorGridOffsetX, floorGridOffsetY) / _floorBase.transform.localScale.x;

        // Floor grid and floor base scale to width / 100, while the floor collider takes the full
        // width. For example, width 400 gives a scale of 4 and a grid texture scale of 0.5.
        if (width > _floorScaleThresholdWidth)
        {
            var scale = Vector3.one * width;
            var normalisedScale = scale / 100f;
            _floorGrid.transform.localScale = normalisedScale;
            _floorBase.transform.localScale = normalisedScale;
            _floorCollider.transform.localScale = scale;
            _floorGridMatInstance.mainTextureScale = new Vector2(_floorGrid.transform.localScale.x, _floorGrid.transform.localScale.y) * GRID_TEX_SCALE_FACTOR;
        }

        var newScale = new Vector3(width, height, 1);

        for (var i = 0; i < walls.Length; i++)
        {
            walls[i].localScale = newScale;
        }

        // A running expansion is stopped first, so that two coroutines do not move the walls at
        // once.
        if (_currentSize >= 0)
        {
            if (_expand != null)
            {
                StopCoroutine(_expand);
            }
            // Only animate after the walls have been instantiated.
            _expand = CoroutineManager.Start(ExpandWalls(width));
        }
        else
        // Initial wall placement
        {
            // North and south sit at ±half width on Z, east and west at ±half width on X, each
            // centred at half the wall height.
            walls[0].localPosition = new Vector3(0, halfHeight, halfWidth);
            walls[1].localPosition = new Vector3(0, halfHeight, -halfWidth);
            walls[2].localPosition = new Vector3(halfWidth, halfHeight, 0);
            walls[3].localPosition = new Vector3(-halfWidth, halfHeight, 0);
        }

        _currentSize = size;
    }
}

/// <summary>
/// Starts from twice wall 0's Z position, which is the current width. Progress advances by
/// deltaTime / 2, so the move takes about two seconds. SmoothStep clamps progress to 1, so the last
/// frame lands exactly on the target half width.
/// </summary>
IEnumerator ExpandWalls(float to)
{
    var progress = 0f;
    var from = walls[0].localPosition.z * 2;
    var halfHeight = height / 2f;

    do
    {
        // Yielding first means the walls move from the next frame on, never within the call that
        // started the animation.
        yield return null;
        progress += Time.deltaTime / 2;
        var total = Mathf.SmoothStep(from, to, progress) / 2;
        walls[0].localPosition = new Vector3(0, halfHeight, total);
        walls[1].localPosition = new Vector3(0, halfHeight, -total);
        walls[2].localPosition = new Vector3(total, halfHeight, 0);
        walls[3].localPosition = new Vector3(-total, halfHeight, 0);
    } while (progress < 1);

    _expand = null;

    // The reflection probe is refreshed only once the walls have stopped, and only while it is
    // enabled and active.
    if (_realtimeReflectionProbe.enabled && _realtimeReflectionProbe.gameObject.activeInHierarchy)
    {
        _realtimeReflectionProbe.RenderProbe();
    }
}

/// <summary>
/// Create instances of the materials so as to not apply changes directly to the materials.
/// Each wall must have an instance of the grid material.
/// The floor needs a base material and a grid material. All floor materials need to be transparent.
/// </summary>
void GetMaterialInstances()
{
    _wallGridMatInstance = new Material(_wallGridMaterial);
    _wallBaseMatInstance = new Material(_wallBaseMaterial);
    _floorGridMatInstance = new Material(_floorGridMaterial);
    _floorBaseMatInstance = new Material(_floorBaseMaterial);
    _floorBaseTransparentMatInstance = new Material(_floorBaseTransparentMaterial);
    _teleportAreaMatInstance = new Material(_teleportAreaMaterial);

    _wallGridMatInstance.name = "Wall Grid Material Instance";
    _wallBaseMatInstance.name = "Wall Base Material Instance";
    _floorGridMatInstance.name = "Floor Grid Material Instance";
    _floorBaseMatInstance.name = "Floor Base Material Instance";
    _floorBaseTransparentMatInstance.name = "Floor Base Transparent Material Instance";
    _teleportAreaMatInstance.name = "Teleport Area Material Instance";

    AssignMaterialInstances();
}

/// <summary>
/// Applies the instanced materials to the floors and walls.
/// </summary>
void AssignMaterialInstances()
{
    _floorGrid.GetComponent<Renderer>().material = _floorGridMatInstance;
    _floorBase.GetComponent<Renderer>().material = _floorBaseMatInstance;
    teleportArea.GetComponent<Renderer>().material = _teleportAreaMatInstance;

    // All four walls share one grid instance and one base instance, so a single colour change
    // updates every wall.
    foreach (var wall in walls)
    {
        wall.GetComponent<Renderer>().material = _wallGridMatInstance;
        wall.GetChild(0).GetComponent<Renderer>().material = _wallBaseMatInstance;
    }
}

/// <summary>
/// Grid colour applies to both walls and floor. Only the floor base switches material by alpha; the
/// wall base keeps its one material whatever the alpha.
/// </summary>
void SetGridColours(SceneColoursDefinition colours) 
{
    _wallGridMatInstance.color = colours.GridColor;
    _wallBaseMatInstance.color = colours.BaseColor;
    _floorGridMatInstance.color = colours.GridColor;

    // Alpha less than 1 means all colours should be drawn with transparent material
    if (colours.BaseColor.a < 1)
    {
        if (!_transparentBaseMaterial)
        {
            _floorBase.GetComponent<Renderer>().material = _floorBaseTransparentMatInstance;
            _transparentBaseMaterial = true;
        }
        _floorBaseTransparentMatInstance.color = colours.BaseColor;
    }
    else // Use the non-transparent version of the material traditionally used
    {
        if (_transparentBaseMaterial)
        {
            _floorBase.GetComponent<Renderer>().material = _floorBaseMatInstance;
            _transparentBaseMaterial = false;
        }
        _floorBaseMatInstance.color = colours.BaseColor;
    }
}

void SetSkybox(SceneSkyboxDefinition skybox)
{
    RenderSettings.skybox = skybox.SkyboxMaterial;

    // Ensure that renderered scenes with skybox apply the skybox. 
    GazeManager.Instance.PlayerCamera.clearFlags = CameraClearFlags.Skybox; 
}

/// <summary>
/// A world scene has replaced the room, so the room is hidden and the probe is re-rendered at the
/// end of the frame, after the changes take effect.
/// </summary>
void OnWorldSceneLoadCompleted()
{
    EnsureCorrectSceneElements();
    SetWallFloorActiveStates(false);
    StartCoroutine(RenderProbeAfterDelay());
}

/// <summary>
/// Adds a small delay for the materials adjustment to activate and be ready in time.
/// </summary>
IEnumerator RenderProbeAfterDelay()
{
    yield return new WaitForEndOfFrame();
    _realtimeReflectionProbe.RenderProbe();
}

/// <summary>
/// Sets the active state of the grid scene walls and floor.
/// </summary>
/// <param name="active">State to be set</param>
void SetWallFloorActiveStates(bool active)
{
    foreach (var wall in walls)
    {
        wall.gameObject.SetActive(active);
    }
    _floorBase.SetActive(active);
    _floorGrid.SetActive(active);
}

void EnsureCorrectSceneElements()
{
    // The main light is on only while the main scene is active and _cintooLightingState is off.
    // The floor collider and teleport plane stay on in collaboration mode even when another scene
    // is active. The room's box collider follows the active scene alone.
    var isActiveScene = SceneManager.GetActiveScene() == _mainScene;
    _mainSceneLight.enabled = isActiveScene && !_cintooLightingState;
    _floorCollider.SetActive(_worldSceneVM.Mode == WorldSceneMode.Collaboration || isActiveScene);
    _floorTeleportPlane.SetActive(_worldSceneVM.Mode == WorldSceneMode.Collaboration || isActiveScene);
    _collider.enabled = isActiveScene;
    
    // Re-running the light toggle here also reaches lights in the newly active scene.
    if (!isActiveScene && _cintooLightingState)
    {
        UpdateCintooLightingState();
    }

    UpdateLightsUnderstanding();
}

void OnSceneColourSelected(SceneColoursDefinition colours)
{
    // The unload coroutine is started but not awaited, so the colour and room setup below run
    // straight away.
    CoroutineManager.Start(_worldSceneVM.UnloadCurrentWorldScene());
    SetMainSceneAsActive();
    SetGridColours(colours);
    PrepareScene();
}

void OnSceneSkyboxSelected(SceneSkyboxDefinition skybox)
{
    CoroutineManager.Start(_worldSceneVM.UnloadCurrentWorldScene());
    SetMainSceneAsActive();
    SetSkybox(skybox);
    PrepareScene();
}

void SetMainSceneAsActive()
{
    SceneManager.SetActiveScene(_mainScene);
}

/// <summary>
/// The walls and floor are shown before the scene elements are updated and the probe is rendered,
/// so the probe and minimap capture the visible room.
/// </summary>
void PrepareScene()
{
    TeleportController.Instance.Clear();
    SetNavigationBoundsFromCurrentRoomSize();
    SetWallFloorActiveStates(true);
    EnsureCorrectSceneElements();
    _realtimeReflectionProbe.RenderProbe();
    MinimapManager.Instance.UpdateMapRender();
}

/// <summary>
/// Repeating the current state does nothing, which avoids another search of all scenes for lights.
/// </summary>
public void SetCintooLightingState(bool isOn)
{
    if (isOn != _cintooLightingState)
    {
        _cintooLightingState = isOn;
        UpdateCintooLightingState();
    }
}

void UpdateCintooLightingState()
{
    // Every light found is set to the opposite of _cintooLightingState; this includes the main
    // scene light.
    var allSceneLights = FindObjectsByType(typeof(Light), FindObjectsSortMode.None) as Light[];
    foreach (var light in allSceneLights)
    {
        light.enabled = !_cintooLightingState;
    }
}

/// <summary>
/// With the main scene active, only its main light is reported; otherwise the lights come from the
/// world scene view model. The list goes to the graphics settings manager.
/// </summary>
void UpdateLightsUnderstanding()
{
    List<Light> lightSources = null;
    if (SceneManager.GetActiveScene() == _mainScene)
    {
        lightSources = new List<Light> { _mainSceneLight };
    }
    else
    {
        _worldSceneVM.FindAllLightsInScene(out lightSources, out _);
    }

    _graphicsSettingsChangeManager.UpdateLightsCollection(lightSources);
}

public void HideGridScene() 
{
    StartCoroutine(_worldSceneVM.UnloadCurrentWorldScene());
    SetWallFloorActiveStates(false);
    SceneManager.SetActiveScene(_mainScene);
    EnsureCorrectSceneElements();
    // EnsureCorrectSceneElements has just enabled the floor collider because the main scene is
    // active; this call turns it back off.
    SetFloorColliderActive(false);
    _realtimeReflectionProbe.RenderProbe();
    MinimapManager.Instance.UpdateMapRender();
}

public void SetFloorColliderActive(bool active)
{
    _floorCollider.SetActive(active);
}

/// <summary>
/// Initialise returns at once once it has run, so this works whichever of this method and Awake
/// runs first. Mixed reality mode jumps straight to the largest tier.
/// </summary>
public void OnMixedRealityModeChanged(bool isOn)
{
    Initialise();
    if (isOn)
    {
        SetRoomSize(float.MaxValue);
    }
}

void Awake()
{
    Initialise();
}

/// <summary>
/// Clearing the delegate stops model loads from calling SetRoomSize on this object. The lights
/// collection is reset only if Initialise reached the manager.
/// </summary>
void OnDestroy()
{
    // Clean up global lighting state
    ApplicationManager.Instance.OnModelLoaded = null;

    if (_graphicsSettingsChangeManager != null)
    {
        _graphicsSettingsChangeManager.UpdateLightsCollection(null);
    }
}
}

/// <summary>
/// One room size tier: a model must have a diameter strictly greater than ModelDiameter to use this
/// Width and Height.
/// </summary>
[Serializable]
public class GridSizeOptions
{
public float Width;
public float ModelDiameter;
public float Height;

public GridSizeOptions(float width, float diameter, float height)
{
    Width = width;
    ModelDiameter = diameter;
    Height = height;
}
}

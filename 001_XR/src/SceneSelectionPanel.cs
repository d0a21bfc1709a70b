/*
 * Builds the surroundings menu from lists handed in by the caller. Each Display call destroys its
 * group's old buttons, makes one button per item from the prefab, and binds each button's press to
 * the view model. It then re-marks the current choice through UpdateAllButtons. Instance stays
 * null until Initialise is called.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.External;

/// <summary>
/// The overlay menu's panel for choosing the surroundings of the model: one button per world
/// scene, colour scheme and sky, each passing its choice to the world scene view model that
/// listed it; the current choice is marked.
/// </summary>
public class SceneSelectionPanel : MonoBehaviour
{
    public static SceneSelectionPanel Instance { get; private set; }

    [SerializeField]
    private SceneSelectionButton _buttonPrefab = null;

    [SerializeField]
    private Transform _worldScenesContainer = null;

    [SerializeField]
    private Transform _sceneColoursContainer = null;

    [SerializeField]
    private Transform _skyboxesContainer = null;

    /// <summary>
    /// Shown while no world scene is offered, so the panel does not show an empty section.
    /// </summary>
    [SerializeField]
    private GameObject _worldScenesSection = null;

    private readonly List<SceneSelectionButton> _worldSceneButtons = new List<SceneSelectionButton>();
    private readonly List<SceneSelectionButton> _sceneColoursButtons = new List<SceneSelectionButton>();
    private readonly List<SceneSelectionButton> _skyboxButtons = new List<SceneSelectionButton>();

    public void Initialise()
    {
        Instance = this;
    }

    public void DisplayWorldScenes(List<WorldSceneDefinition> worldScenes, WorldSceneViewModel worldSceneVM)
    {
        ClearButtons(_worldSceneButtons);
        foreach (var worldScene in worldScenes)
        {
            var button = CreateButton(_worldScenesContainer, _worldSceneButtons);
            // foreach gives each iteration its own variable, so each closure passes its own scene
            // rather than the last one.
            button.SetWorldScene(worldScene, () => worldSceneVM.SetCurrentWorldScene(worldScene));
        }

        if (_worldScenesSection != null)
        {
            // The section is hidden when the list is empty; for example, zero scenes passes false.
            _worldScenesSection.SetActive(worldScenes.Count > 0);
        }

        // Without this call, the new buttons all stay unmarked, because Link clears each button's
        // mark.
        UpdateAllButtons(worldSceneVM);
    }

    public void DisplaySceneColours(List<SceneColoursDefinition> sceneColours, WorldSceneViewModel worldSceneVM)
    {
        ClearButtons(_sceneColoursButtons);
        foreach (var colours in sceneColours)
        {
            var button = CreateButton(_sceneColoursContainer, _sceneColoursButtons);
            button.SetSceneColours(colours, () => worldSceneVM.SetCurrentSceneColours(colours, false));
        }

        UpdateAllButtons(worldSceneVM);
    }

    public void DisplayCollaborationColoursAndSkyboxes(List<SceneColoursDefinition> sceneColours, List<SceneSkyboxDefinition> skyboxes, WorldSceneViewModel worldSceneVM)
    {
        // This call already marks the colour buttons. The skybox buttons are built after it, so
        // the second UpdateAllButtons below is needed to mark them.
        DisplaySceneColours(sceneColours, worldSceneVM);

        ClearButtons(_skyboxButtons);
        foreach (var skybox in skyboxes)
        {
            var button = CreateButton(_skyboxesContainer, _skyboxButtons);
            button.SetSkybox(skybox, () => worldSceneVM.SetCurrentSceneSkybox(skybox));
        }

        UpdateAllButtons(worldSceneVM);
    }

    /// <summary>
    /// Marks the buttons of the view model's current world scene, colours and sky.
    /// </summary>
    public void UpdateAllButtons(WorldSceneViewModel worldSceneVM)
    {
        foreach (var button in _worldSceneButtons)
        {
            // LinkedItem is compared as an object, so only the very same definition instance is
            // marked, not an equal copy. The null check keeps every button unmarked while nothing
            // is current.
            button.SetSelected(worldSceneVM.CurrentLoadedWorldSceneDefinition != null && button.LinkedItem == worldSceneVM.CurrentLoadedWorldSceneDefinition);
        }

        foreach (var button in _sceneColoursButtons)
        {
            button.SetSelected(worldSceneVM.CurrentSceneColours != null && button.LinkedItem == worldSceneVM.CurrentSceneColours);
        }

        foreach (var button in _skyboxButtons)
        {
            button.SetSelected(worldSceneVM.CurrentSceneSkybox != null && button.LinkedItem == worldSceneVM.CurrentSceneSkybox);
        }
    }

    private SceneSelectionButton CreateButton(Transform container, List<SceneSelectionButton> buttons)
    {
        var button = Instantiate(_buttonPrefab, container);
        // Instantiate copies the prefab's active state, so this lets the prefab be kept inactive
        // as a template.
        button.gameObject.SetActive(true);
        buttons.Add(button);
        return button;
    }

    private static void ClearButtons(List<SceneSelectionButton> buttons)
    {
        foreach (var button in buttons)
        {
            // Unity objects already destroyed elsewhere compare equal to null and are skipped.
            if (button != null)
            {
                Destroy(button.gameObject);
            }
        }

        // Destroy takes effect at the end of the frame, so the old buttons stay visible until
        // then, though they are already gone from the list.
        buttons.Clear();
    }

    private void OnDestroy()
    {
        // A newer panel that has since set Instance is left in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

/*
 * Initialises the core UI managers and panels set on this component, then registers the metadata
 * panel with ApplicationManager and minimises it. When _progressToStartUp is set, it waits for the
 * interaction menu's OnReady callback, keeps _objectsToKeep alive, and loads the start-up scene.
 */
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Solrelia.Panels;
using SELVOTIA;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.Animation;
using XR.MetaData;
using XR.ProductStructure;
using XR.SwapMaterial;

/// <summary>
/// Provides the setup for the core UI scene such as all panels, menus etc.
/// </summary>
public class CoreUISceneManager : MonoBehaviour
{
    [SerializeField]
    InteractionMenuManager _interactionMenuManager;
    [SerializeField]
    TooltipManager _tooltipManager;
    [SerializeField]
    OverlayMenuManager _overlayMenuManager;
    [SerializeField]
    PanelsManagerInterface _panelsManagerInterface;
    [SerializeField]
    AnimationManager _animationManager;
    [SerializeField]
    MetaDataPanelViewModel _metaDataPanel;
    [SerializeField]
    SwapMaterialsViewModel _swapMaterialPanel;
    [SerializeField]
    ProductStructurePanel _productStructurePanel;
    [SerializeField]
    MinimapPanel _minimapPanel;
    [SerializeField]
    PMIManager _pmiManager;

    [SerializeField]
    string _startUpSceneName = "StartUp";
    [SerializeField]
    List<GameObject> _objectsToKeep = new List<GameObject>();
    [SerializeField]
    bool _progressToStartUp;

    private void Awake()
    {
        // Unity runs every Awake in the scene before any Start, so these two are ready before
        // other components start; the overlay menu is initialised again in Start.
        _overlayMenuManager.Initialise();
        _panelsManagerInterface.Initialise();
    }

    private void Start()
    {
        _tooltipManager.Initialise();
        _overlayMenuManager.Initialise();
        _animationManager.Initialise();
        _swapMaterialPanel.Initialise();
        _metaDataPanel.Initialise();
        _productStructurePanel.Initialise();
        _minimapPanel.Initialise();
        _pmiManager.Initialise();
        ApplicationManager.Instance.SetMetaDataPanel(_metaDataPanel);
        ApplicationManager.Instance.MetaDataDisplay.MinimisePanel();

        if (_progressToStartUp)
        {
            // Plain assignment replaces any handler already set on OnReady rather than adding to
            // it.
            _interactionMenuManager.OnReady = () =>
            {
                ProgressToStartUp();
            };
        }
    }

    void ProgressToStartUp()
    {
        foreach (var o in _objectsToKeep)
        {
            DontDestroyOnLoad(o);
        }

        // Loading in single mode unloads the current scene, so only objects kept above survive.
        SceneManager.LoadScene(_startUpSceneName);
    }
}

/*
 * Holds the shared state of a UI panel (shown, available, temporarily blocked) and keeps it in
 * step with PanelsManager and InteractionMenuManager. Every visibility change ends in
 * SetPanelIsShowing, which toggles the GameObject and then asks PanelsManager to summon the panel
 * and redraw the interface. InitialisePanel runs once: it links the panel to PanelsManager,
 * applies the current menu override state and subscribes to later changes. DestroyPanel undoes the
 * subscription and the link, and OnDestroy calls it.
 */
using System;
using Solrelia.OpenXR;
using Solrelia.Panels;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

/// <summary>
/// Base class contain all the base behaviour for panels with common elements
/// </summary>
public class BasePanelBehaviour : MonoBehaviour
{
    [Header("Base Panel Behaviour Fields")]
    [SerializeField] private PanelTitleBar _panelTitleBar;
    [SerializeField] private string _displayName = string.Empty;
    [SerializeField] private Sprite _displayIcon;
    [SerializeField] private CameraFacingBillboard _cameraFacingBillboard;

    /// <summary>
    /// A panel starts available and showing until one of the setters changes it.
    /// </summary>
    private bool _isAvailable = true;
    private bool _isTempBlocked;
    private bool _isShowing = true;
    private bool _hasPanelInitialised;
    private bool _isLocked;
    private PanelInterfaceListRow _linkedInterfaceListRow;
    private RectTransform _fullPanelRectTransform;
    /// <summary>
    /// Subclasses set this, and it is exposed read-only through CloseButtonActive.
    /// </summary>
    protected bool _closeButtonActive;
    
    public string DisplayName
    {
        get => _displayName;
        set => _displayName = value;
    }

    public Sprite DisplayIcon => _displayIcon;

    public CameraFacingBillboard CameraFacingBillboard => _cameraFacingBillboard;

    public PanelInterfaceListRow LinkedInterfaceListRow
    {
        get => _linkedInterfaceListRow;
        set => _linkedInterfaceListRow = value;
    }

    public PanelTitleBar PanelTitleBar => _panelTitleBar;

    public bool CloseButtonActive => _closeButtonActive;
    
    public bool IsAvailable => _isAvailable;

    public bool IsTempBlocked => _isTempBlocked;

    public bool IsLocked => _isLocked;

    public bool IsShowing => _isShowing;

    public Action SummonPanelAction
    {
        get => _summonPanelAction;
        set => _summonPanelAction = value;
    }

    /// <summary>
    /// Stored and exposed through SummonPanelAction, but this class never invokes it.
    /// </summary>
    protected Action _summonPanelAction;

    protected LayoutElement _layoutElement;


    #region Public Operations

    /// <summary>
    /// Initialises the panel by connecting it to the the panel manager
    /// </summary>
    public virtual void InitialisePanel()
    {
        // Without this guard, a second call would link the panel again and add a second event
        // handler.
        if (_hasPanelInitialised)
        {
            return;
        }

        _fullPanelRectTransform = GetComponent<RectTransform>();
        
        _layoutElement = GetComponent<LayoutElement>();

        // A LayoutElement is added if missing, so subclasses can rely on _layoutElement after
        // initialisation.
        if (_layoutElement == null)
        {
            _layoutElement = gameObject.AddComponent<LayoutElement>();
        }
        
        if (_fullPanelRectTransform == null)
        {
            // Only logs the error; initialisation carries on with _fullPanelRectTransform left
            // null.
            Debug.LogError($"For Panel Behaviour {name}, no rect transform was found");
        }

        PanelsManager.Instance.LinkPanel(this);
        
        // The current state is applied before subscribing, so a panel created during an analysis
        // override starts blocked and hidden.
        OnInteractionMenuOverrideStateChanged(InteractionMenuManager.Instance.MenuOverrideState);
        InteractionMenuManager.Instance.MenuOverrideStateChanged += OnInteractionMenuOverrideStateChanged;

        if (_panelTitleBar != null)
        {
            _panelTitleBar.LinkPanelBehaviour(this);
        }

        _hasPanelInitialised = true;
    }

    /// <summary>
    /// Hides the panel and marks it unavailable; SetPanelIsAvailable(false) calls
    /// SetPanelIsShowing(false) a second time.
    /// </summary>
    public virtual void ClosePanel()
    {
        //set not active
        SetPanelIsShowing(false);
        //set availability to false
        SetPanelIsAvailable(false);
    }

    /// <summary>
    /// Hides the panel in the interface if it's active in favour of showing the control within the interface
    /// </summary>
    public virtual void MinimisePanel()
    {
        SetPanelIsShowing(false);
    }

    /// <summary>
    /// Shows the panel in the interface if it's not already
    /// </summary>
    public virtual void ShowPanel()
    {
        SetPanelIsShowing(true);
    }
    
    /// <summary>
    /// Sets the panels active state
    /// </summary>
    /// <param name="enabled"></param>
    public virtual void SetPanelIsShowing(bool enabled)
    {
        gameObject.SetActive(enabled);
        _isShowing = enabled;
        // SummonPanel is called when hiding as well as when showing.
        PanelsManager.Instance.SummonPanel(this);
        PanelsManager.Instance.UpdateInterface();
    }

    public virtual void SetPanelIsAvailable(bool available)
    {
        _isAvailable = available;
        // Becoming available again does not re-show the panel; a separate ShowPanel call is
        // needed.
        if (!_isAvailable)
        {
            SetPanelIsShowing(false);
        }
        
        PanelsManager.Instance.UpdateInterface();
    }

    public virtual void SetPanelTemporaryBlockStatus(bool blocked)
    {
        _isTempBlocked = blocked;
        // Unblocking only clears the flag; a panel hidden by a block stays hidden until it is
        // shown again.
        if (_isTempBlocked)
        {
            SetPanelIsShowing(false);
        }

        PanelsManager.Instance.UpdateInterface();
    }

    public virtual void DestroyPanel()
    {
        // The manager checks let teardown continue when the singletons are already gone.
        if (InteractionMenuManager.Instance != null)
        {
            InteractionMenuManager.Instance.MenuOverrideStateChanged -= OnInteractionMenuOverrideStateChanged;
        }
        
        //make sure we remove the panel from the panel manager
        if (PanelsManager.Instance != null)
        {
            PanelsManager.Instance.UnlinkPanel(this);
        }

        // Unity's overloaded null check skips Destroy when the object is already destroyed.
        if (this != null && gameObject != null)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Routing through DestroyPanel means the handler is unsubscribed and the panel unlinked even
    /// when the GameObject is destroyed directly.
    /// </summary>
    protected virtual void OnDestroy()
    {
        DestroyPanel();
    }

    #endregion

    protected virtual void OnInteractionMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
    {
        // Override states not listed here leave the block status unchanged.
        switch (newMenuOverrideState)
        {
            case InteractionMenuOverrideState.None:
                SetPanelTemporaryBlockStatus(false);
                break;
            case InteractionMenuOverrideState.PhysicalGraphAnalysis:
            case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                SetPanelTemporaryBlockStatus(true);
                break;
        }
    }
}

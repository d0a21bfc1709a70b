using System.Collections.Generic;
using System.Linq;
using Solrelia.OpenXR;
using Solrelia.Minimap;
using UnityEngine;
using XR.ProductionLayout;
using XR.UndoRedo;

/// <summary>
/// Script containing additional options for managing the grabbing functionality for components.
/// </summary>
public class GrabManager : MonoBehaviour
{
    // Grab Types
    public enum GrabMode
    {
        LaserSingle,        // Grab the object with a single controller using the laser ray.
        LaserDouble,        // Grab the selected object with two hands using the laser ray.
        ProximitySingle,    // Grab the object with a single controller using the grab volume.
        ProximityDouble     // Grab the object with two hands using the grab volume.
    }

    /// <summary>
    /// Hidden at initialisation and shown only while a placement is being previewed.
    /// </summary>
    [SerializeField] private GameObject _floorIndicator;

    private bool _hasInitialised;
    private GameObject _grabbedComponentHolder;
    private GrabBehaviour[] _grabBehaviours;
    /// <summary>
    /// Records which Transform each component instance was last paired with, for visuals.
    /// </summary>
    private Dictionary<ComponentInstance, Transform> _previousComponentInstancePairing = new Dictionary<ComponentInstance, Transform>();

    /// <summary>
    /// Global instance of the GrabManager.
    /// </summary>
    public static GrabManager Instance { get; private set; }

    /// <summary>
    /// The displayed indicator for where the model would be placed.
    /// </summary>
    public GameObject FloorIndicator { get { return _floorIndicator; } }

    /// <summary>
    /// The parent object of the grabbed asset.
    /// </summary>
    /// <value>
    /// Set from <see cref="GrabBehaviour"/>.
    /// </value>
    public GameObject GrabbedComponentHolder { get { return _grabbedComponentHolder; } set { _grabbedComponentHolder = value; } }

    /// <summary> The GrabBehaviours of each active hand. </summary>
    public GrabBehaviour[] GrabBehaviours => _grabBehaviours;

    /// <summary> The current pairing of component instance to Model Appearance Uptake area, for visuals. </summary>
    public Dictionary<ComponentInstance, Transform> PreviousComponentInstancePairing => _previousComponentInstancePairing;

    /// <summary> True if any GrabBehaviours have activated their grab mode. </summary>
    public bool GrabModeEnabled
    {
        // Reads _grabBehaviours, so Initialise must have run first or this throws on null.
        get
        {
            foreach (GrabBehaviour grabBehaviour in _grabBehaviours)
            {
                if (grabBehaviour.GrabModeEnabled)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary> Ensure references to this class are correct. </summary>
    public void EnsureInstance()
    {
        // Last writer wins; calling this on another GrabManager takes over the static Instance.
        Instance = this;
    }

    /// <summary>
    /// Gets the references and sets up the required variables.
    /// </summary>
    public void Initialise()
    {
        // Awake calls this, and so can other scripts; the guard keeps the unload handler from
        // being subscribed twice.
        if (!_hasInitialised)
        {
            EnsureInstance();

            LinkGrabBehaviours();

            _floorIndicator.SetActive(false);

            // The layout manager may not exist yet, in which case grabs are not ended on unload.
            if (ProductionLayoutManager.Instance != null)
            {
                ProductionLayoutManager.Instance.LayoutUnloadAction += OnLayoutUnload;
            }

            _hasInitialised = true;
        }
    }

    /// <summary>
    /// Sets the GrabBehaviour to start checking for attachment to object and begin moving it with the attached hand.
    /// </summary>
    public void EnableGrab(bool grabOverride = false)
    {
        // Hands that are not active are skipped, so their grab state is left unchanged.
        foreach (GrabBehaviour gb in _grabBehaviours)
        {
            if (gb.IsActive)
            {
                gb.EnabledGrab(grabOverride);
            }
        }
    }

    /// <summary>
    /// Disables the grab behaviours so that hands no longer interact with any component instance upon gesture.
    /// </summary>
    public void DisableGrab()
    {
        foreach (GrabBehaviour gb in _grabBehaviours)
        {
            if (gb.IsActive)
            {
                gb.DisableGrab();
            }
        }
    }

    /// <summary>
    /// Call to terminate any grabs being performed when the layout is being unloaded.
    /// <para/> Motivated by needing to update the minimap's focus on a grabbed instance.
    /// </summary>
    private void OnLayoutUnload()
    {
        TerminateAllGrabs(true);
    }

    /// <summary>
    /// Terminate the grab behaviour for the input hand.
    /// </summary>
    public void TerminateGrabForHand(ControllerHandedness controller, bool isLayoutExit)
    {
        // Ends grabs on the live controller handler directly, not through the cached array, so it
        // works even before linking.
        SolreliaControllerManager.Instance.ControllerHandler(controller).GrabBehaviour.ForceTerminateGrabs(isLayoutExit);
    }

    /// <summary>
    /// Terminate any grabs which could be in progress for all r and l hands.
    /// </summary>
    public void TerminateAllGrabs(bool isLayoutExit)
    {
        TerminateGrabForHand(ControllerHandedness.Right, isLayoutExit);
        TerminateGrabForHand(ControllerHandedness.Left, isLayoutExit);
    }

    private void LinkGrabBehaviours()
    {
        GrabBehaviour grabBehaviourR = SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Right).GrabBehaviour;
        GrabBehaviour grabBehaviourL = SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Left).GrabBehaviour;

        // Order is right then left; only the order of the any-hand checks depends on it.
        _grabBehaviours = new GrabBehaviour[] { grabBehaviourR, grabBehaviourL };
    }

    private void Awake()
    {
        Initialise();
    }

    private void OnDestroy()
    {
        // Unsubscribes so the singleton layout manager keeps no reference to a destroyed object.
        if (ProductionLayoutManager.Instance != null)
        {
            ProductionLayoutManager.Instance.LayoutUnloadAction -= OnLayoutUnload;
        }
    }
}

/*
 * Lets a component be held with two controllers at once by parenting it to a shared anchor
 * carrying an OrientBetweenTwoPointsBehaviour set to two tracked points. StartTwoHandedGrabbing
 * creates a projection object for each hand, attached to that hand's ray or proximity handler so
 * it moves with the controller. It then snaps the anchor to the component's pose and feeds both
 * projections to the rotator. StopTwoHandedGrabbing removes those objects and, when exactly one
 * grab remains, hands the component back to that grab's holder. Instance is set by the first Awake
 * or grab start.
 */
using System.Linq;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.Animations;
using XR.General;
using XR.ProductionLayout;

public class TwoHandedGrabManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Initialise, which runs from Awake or from the first StartTwoHandedGrabbing.
    /// </summary>
    public static TwoHandedGrabManager Instance { get; private set; }

    public bool CurrentlyTwoHandedGrabbing => _currentlyTwoHandedGrabbing;

    private bool _hasInitialised;
    private bool _currentlyTwoHandedGrabbing;
    private ComponentInstance _currentComponentInstance;

    private ConstraintSource _primaryControllerConstraintSource;
    private ConstraintSource _secondaryControllerConstraintSource;
    private GameObject _primaryProjection;
    private GameObject _secondaryProjection;
    private OrientBetweenTwoPointsBehaviour _projectionRotator;

    private Transform _twoHandedGrabAnchor;

    // Gaze manager: current hits mapped to the two components in use - currently two handed grabbing
    public void StartTwoHandedGrabbing(GazeRayHandler primaryRayHandler, GazeRayHandler secondaryRayhandler,
        GrabBehaviour primaryGrabBehaviour, ComponentInstance componentInstance, bool rotationEnabled)
    {
        Initialise();
        _primaryProjection = new GameObject("PrimaryProjection");
        _secondaryProjection = new GameObject("SecondaryProjection");

        // Specific Hit Handling
        {
            // A laser-held primary point sits along the ray at the grab distance, parented to the
            // ray handler so it follows the controller; a proximity grab uses the touch hit
            // position instead.
            if (primaryRayHandler.CurrentFocusedSourceType == GazeManager.FocusedObjectSource.LaserSourced)
            {
                _primaryProjection.transform.position = primaryRayHandler.RayOriginPosition +
                                                        (primaryRayHandler.RayOriginForward *
                                                         primaryGrabBehaviour.GrabDistanceFromLaserSource);
                _primaryProjection.transform.parent = primaryRayHandler.transform;
            }
            else
            {
                _primaryProjection.transform.position = primaryRayHandler.ProximityHandler.HitPosition;
                _primaryProjection.transform.parent = primaryRayHandler.ProximityHandler.transform;
            }

            if (secondaryRayhandler.CurrentFocusedSourceType == GazeManager.FocusedObjectSource.LaserSourced)
            {
                // A laser-held secondary point uses the ray's actual hit point.
                _secondaryProjection.transform.position = secondaryRayhandler.Hit.point;
                _secondaryProjection.transform.parent = secondaryRayhandler.transform;
            }
            else
            {
                _secondaryProjection.transform.position = secondaryRayhandler.ProximityHandler.HitPosition;
                _secondaryProjection.transform.parent = secondaryRayhandler.ProximityHandler.transform;
            }
        }

        _twoHandedGrabAnchor = LayoutBehaviour.Instance.TwoHandedGrabAnchor;
        // The anchor takes the component's pose first, so the reparenting below with world
        // position kept leaves the component where it was.
        _twoHandedGrabAnchor.position = componentInstance.transform.position;
        _twoHandedGrabAnchor.rotation = componentInstance.transform.rotation;

        _currentComponentInstance = componentInstance;

        _primaryControllerConstraintSource.sourceTransform = _primaryProjection.transform;
        _secondaryControllerConstraintSource.sourceTransform = _secondaryProjection.transform;
        
        _projectionRotator = _twoHandedGrabAnchor.gameObject.AddComponent<OrientBetweenTwoPointsBehaviour>();
        _projectionRotator.SetPoints(_primaryProjection.transform,  _secondaryProjection.transform, rotationEnabled);
        
        
        // Parent it to the anchor
        componentInstance.transform.SetParent(LayoutBehaviour.Instance.TwoHandedGrabAnchor, true);

        _currentlyTwoHandedGrabbing = true;
    }

    public void StopTwoHandedGrabbing()
    {
        // Runs the cleanup while _currentlyTwoHandedGrabbing is still true, which OnDestroy
        // requires; the flag is cleared only afterwards.
        OnDestroy();
        
        // With one grab left the component goes back to that grab's holder, keeping its world
        // pose; otherwise it stays under the anchor.
        if (_currentComponentInstance.ActiveGrabBehaviours.Count == 1)
        {
            _currentComponentInstance.transform.SetParent(
                _currentComponentInstance.ActiveGrabBehaviours.First().GrabbedComponentHolderTransform, true);
        }

        _currentlyTwoHandedGrabbing = false;
    }

    private void Initialise()
    {
        if (!_hasInitialised)
        {
            Instance = this;

            // Full weight for both constraint sources, set once before any grab.
            _primaryControllerConstraintSource.weight = 1;
            _secondaryControllerConstraintSource.weight = 1;

            _hasInitialised = true;
        }
    }

    private void Awake()
    {
        Initialise();
    }

    private void OnDestroy()
    {
        // The objects exist only during a grab, so nothing is destroyed otherwise; the rotator is
        // cleared before its component is destroyed.
        if (_currentlyTwoHandedGrabbing)
        {
            _projectionRotator.Clear();
            Destroy(_projectionRotator);
            
            Destroy(_primaryProjection);
            Destroy(_secondaryProjection);
        }
    }
}

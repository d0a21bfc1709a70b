/*
 * Finds the collider nearest a grab controller each frame with a series of overlap-sphere checks
 * and exposes the result through the hit properties. Update starts a search at the full radius.
 * FindClosestCollider then recursively tries smaller radii when a sphere holds several colliders
 * and larger ones when it holds none, stepping through the private radius enum in declaration
 * order and tracking, per frame, the radii already tried. SetProximityCheckState turns checking
 * and its visual sphere on or off, while SetProximityGrabVisibilityState only changes whether that
 * sphere may be shown.
 */
using System.Collections.Generic;
using UnityEngine;
using XR;

public class GrabControllerProximityHandler : MonoBehaviour
{
    public Vector3 Origin { get; private set; }

    public bool IsHit { get; private set; }

    public Transform HitTransform { get; private set; }

    public Vector3 HitPosition { get; private set; }

    public float Distance { get; private set; }

    [SerializeField]
    private LayerMask _collisionLayerMask;

    [Header("Proximity Visuals")]
    [SerializeField]
    private GameObject _proximityVisuals;

    [SerializeField]
    private Transform _proximityVisualsTransform;

    [SerializeField]
    private SummonMenuButtonViewModel _summonMenuButton;

    private float _smallestValidCheckedDistance = 0.0f;
    
    /// <summary>
    /// Full search radius in world units; every check radius is this value scaled by a percentage,
    /// and the visual sphere is sized from it.
    /// </summary>
    private float _proximityCollisionSize = 0.1f;

    private bool _performProximityCollision;
    private bool _blockProximityVisuals = false;
    private bool _proximityVisualState;

    /// <summary>
    /// Radii already tried during the current search; it is cleared each frame so the recursion
    /// cannot revisit a size and loop.
    /// </summary>
    private List<CollisionRadiusCheckPercentage> _checkedRadii = new List<CollisionRadiusCheckPercentage>();

    private void Update()
    {
        // While checking is off, the hit properties keep whatever the last checked frame left in
        // them.
        if (_performProximityCollision)
        {
            Origin = transform.position;
            Collider closestCollider = null;

            _checkedRadii.Clear();
            _smallestValidCheckedDistance = 0;

            closestCollider = FindClosestCollider(CollisionRadiusCheckPercentage.Percent100);
            
            if (closestCollider != null)
            {
                // Filters our UI toggle buttons from being a possible hit location
                if (closestCollider is BoxCollider || closestCollider is SphereCollider || closestCollider is CapsuleCollider || closestCollider is MeshCollider)
                {
                    // Any other collider type falls through and is reported as no hit. HitPosition
                    // is the point on the collider closest to the controller, so Distance is zero
                    // when the controller is inside it.
                    IsHit = true;
                    HitTransform = closestCollider.transform;
                    HitPosition = closestCollider.ClosestPoint(Origin);
                    // Distance is from the origin to the hit position.
                    Distance = Vector3.Distance(Origin, HitPosition);
                    return;
                }
            }

            // Reached when nothing is found or the nearest collider is of an excluded type.
            IsHit = false;
            HitTransform = null;
            HitPosition = Vector3.zero;
            Distance = 0;
        }
    }

    /// <summary>
    /// Also sets the visual flag, so switching checking on also shows the sphere.
    /// </summary>
    public void SetProximityCheckState(bool isOn)
    {
        _performProximityCollision = isOn;
        _proximityVisualState = isOn;
        SetVisualState();
    }

    /// <summary>
    /// Only narrows visibility: the sphere stays hidden while checking is off.
    /// </summary>
    public void SetProximityGrabVisibilityState(bool isOn)
    {
        _proximityVisualState = isOn;
        SetVisualState();
    }

    private Collider GetClosestCollider(Collider[] hitColliders)
    {
        Collider valid = null;
        Vector3 closestPoint = Vector3.zero;

        float resultSharedClosestDistance = float.PositiveInfinity;

        foreach (var c in hitColliders)
        {
            closestPoint = c.ClosestPoint(Origin);

            float closestPointDistance = Vector3.Distance(Origin, closestPoint);
            if (closestPointDistance < resultSharedClosestDistance)
            {
                resultSharedClosestDistance = closestPointDistance;
                valid = c;
            }
        }

        HitPosition = closestPoint;
        Distance = resultSharedClosestDistance;
        return valid;
    }

    /// <summary>
    /// Perform a sphere collider check to see if a collider is available 
    /// We use a smaller and larger collider to try and pick up colliders with a larger collision area
    /// </summary>
    private Collider FindClosestCollider(CollisionRadiusCheckPercentage collisionRadiusPercent)
    {
        // A repeated radius or None ends that branch of the recursion with null, which lets the
        // caller fall back to its own hits.
        if (_checkedRadii.Contains(collisionRadiusPercent) || collisionRadiusPercent == CollisionRadiusCheckPercentage.None)
        {
            return null;
        }

        Collider result = null;
        float checkRadius = GetCollisionRadiusFromPercent(collisionRadiusPercent);
        Collider[] hitColliders = GetHitColliders(checkRadius);

        _checkedRadii.Add(collisionRadiusPercent);

        // Example: three hits at 100% try 50% next; one hit there wins, none there tries 60%, and
        // several there try 40%.
        if(hitColliders.Length != 0)
        {
            _smallestValidCheckedDistance = checkRadius;
            if(hitColliders.Length == 1)
            {
                result = hitColliders[0];
            }
            else
            {
                // Null here means no smaller or in-between radius isolated a single collider, so
                // the choice falls back to distance among this radius's hits.
                result = FindClosestCollider(GetNextPercentage(collisionRadiusPercent,true));
                if(result == null)
                {
                    result = GetClosestColliderToOrigin(hitColliders);
                }
            }
        }
        else
        {
            // From 100% the next larger size is None, so an empty full-radius sphere ends the
            // search with no hit.
            result = FindClosestCollider(GetNextPercentage(collisionRadiusPercent, false));
        }

        return result;
    }

    /// <summary>
    /// Measures to each collider's transform position rather than its surface, and keeps the first
    /// of several equally distant colliders.
    /// </summary>
    private Collider GetClosestColliderToOrigin(Collider[] hitColliders)
    {
        Collider result = null;
        float closestDistance = float.PositiveInfinity;

        for (int i = 0; i < hitColliders.Length; i++)
        {
            float distance = Vector3.Distance(hitColliders[i].transform.position, Origin);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                result = hitColliders[i];
            }
        }

        return result;
    }

    /// <summary>
    /// One enum step up gives the next smaller radius and one step down the next larger, e.g.
    /// Percent50 gives Percent40 going lower and Percent60 going higher; 10% going lower and 100%
    /// going higher give None.
    /// </summary>
    private CollisionRadiusCheckPercentage GetNextPercentage(CollisionRadiusCheckPercentage currentPercentage, bool getLowerPercentage)
    {
        if(currentPercentage == CollisionRadiusCheckPercentage.Percent100)
        {
            if(getLowerPercentage)
            {
                return CollisionRadiusCheckPercentage.Percent50;
            }
            else
            {
                return CollisionRadiusCheckPercentage.None;
            }
        }

        if(currentPercentage == CollisionRadiusCheckPercentage.Percent10 && getLowerPercentage)
        {
            return CollisionRadiusCheckPercentage.None;
        }
        else
        {
            int calc = getLowerPercentage ? 1 : -1;

            return (CollisionRadiusCheckPercentage)((((int)currentPercentage + calc) % 10));
        }
    }

    /// <summary>
    /// Example: Percent50 gives 0.1 × 0.5 = 0.05; a value matching no case keeps the full 0.1.
    /// </summary>
    private float GetCollisionRadiusFromPercent(CollisionRadiusCheckPercentage collisionRadiusCheckPercentage)
    {
        float result = _proximityCollisionSize;
        float percentage = 1.0f;
        switch (collisionRadiusCheckPercentage)
        {
            case CollisionRadiusCheckPercentage.Percent100:
                percentage = 1.0f;
                break;
            case CollisionRadiusCheckPercentage.Percent90:
                percentage = 0.9f;
                break;
            case CollisionRadiusCheckPercentage.Percent80:
                percentage = 0.8f;
                break;
            case CollisionRadiusCheckPercentage.Percent70:
                percentage = 0.7f;
                break;
            case CollisionRadiusCheckPercentage.Percent60:
                percentage = 0.6f;
                break;
            case CollisionRadiusCheckPercentage.Percent50:
                percentage = 0.5f;
                break;
            case CollisionRadiusCheckPercentage.Percent40:
                percentage = 0.4f;
                break;
            case CollisionRadiusCheckPercentage.Percent30:
                percentage = 0.3f;
                break;
            case CollisionRadiusCheckPercentage.Percent20:
                percentage = 0.2f;
                break;
            case CollisionRadiusCheckPercentage.Percent10:
                percentage = 0.1f;
                break;
        }

        result *= percentage;
        return result;
    }

    private Collider[] GetHitColliders(float collisionRadiusSize)
    {
        return Physics.OverlapSphere(Origin, collisionRadiusSize, _collisionLayerMask);
    }

    /// <summary>
    /// The sphere appears only when both flags are on; its scale is set to the full diameter, 0.2
    /// on each axis.
    /// </summary>
    private void SetVisualState()
    {
        bool actualState = _performProximityCollision && _proximityVisualState;
        _proximityVisuals.SetActive(actualState);
        _proximityVisualsTransform.localScale = new Vector3(_proximityCollisionSize * 2, _proximityCollisionSize * 2, _proximityCollisionSize * 2);
    }

    /// <summary>
    /// GetNextPercentage steps through these members in declaration order, from largest to
    /// smallest, so reordering them changes the search.
    /// </summary>
    private enum CollisionRadiusCheckPercentage
    {
        Percent100,
        Percent90,
        Percent80,
        Percent70,
        Percent60,
        Percent50,
        Percent40,
        Percent30,
        Percent20,
        Percent10,
        None
    }
}

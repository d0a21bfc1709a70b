using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrelia.OpenXR
{
    /// <summary>
    /// This class acts as a central hub for interactions through a VR XR Ray Interactor
    /// </summary>
    public class DaltaRiaRayInteractor : MonoBehaviour 
    {
        #region Editor Exposed Variables
        [SerializeField]
        private EventSystemSwitcher _eventSystemSwitcher;
        [SerializeField]
        private SmoothPointerHandler _smoothPointerHandler;
        [SerializeField]
        private XR.General.WorldCursor _worldCursor;
        [Header("XR Ray Interactor")]
        [SerializeField]
        private UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor _xrRayInteractor;
        [Header("Physics Raycast")]
        [SerializeField]
        private LayerMask _raycastLayerMask;
        #endregion

        #region Variables
        /// <summary>
        /// The maximum distance of a ray, defaults to 100
        /// </summary>
        private float _maxRayDistance = 100f;
        #endregion

        #region Public Accessors
        /// <summary>
        /// The attached XR Ray Interactor <see cref="UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor"/>
        /// </summary>
        public UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor XRRayInteractor => _xrRayInteractor;

        /// <summary>
        /// The <see cref="SmoothPointerHandler"/> applied to provide smoothly animated interactions
        /// </summary>
        public SmoothPointerHandler SmoothPointerHandler => _smoothPointerHandler;

        /// <summary>
        /// The world cursor, holding the end point of any XR Physics Pointers active <see cref="XR.General.WorldCursor"/>
        /// </summary>
        public XR.General.WorldCursor WorldCursor => _worldCursor;
        #endregion

        #region Public Functions
        /// <summary>
        /// Sets a custom max ray distance to 'maxRayDistance', use to easily layout active ray interactor depth changes
        /// </summary>
        /// <param name="maxRayDistance">The custom maximum depth for the ray, must be at least > 0</param>
        public void SetMaxRayDistance(float maxRayDistance)
        {
            // No range check is made here; a value of zero or less leaves the straight physics
            // cast unable to hit anything.
            _maxRayDistance = maxRayDistance;
        }

        /// <summary>
        /// Returns the current raycast, will return false if no successful cast, otherwise true, and populates the
        /// <paramref name="raycastResult"/> and <paramref name="raycastHitInfo"/>
        /// </summary>
        /// <param name="raycastResult">The resulting <see cref="RaycastResult"/></param>
        /// <param name="raycastHitInfo">The resulting <see cref="RaycastHit"/></param>
        /// <param name="uiHitClosest">True if closest was UI hit</param>
        /// <returns>True if successful raycast</returns>
        public bool GetCurrentRaycast(out RaycastResult? raycastResult, out RaycastHit raycastHitInfo, out bool uiHitClosest)
        {
            // Infinity is the "no hit" distance, so a missing cast never wins the closest-hit
            // comparison against a found one.
            const float InitialDistanceValue = Mathf.Infinity;
            raycastHitInfo = default(RaycastHit);
            
            float uiRaycastDistance = InitialDistanceValue;
            float physicsRaycastDistance = InitialDistanceValue;
            
            // attempt to retrieve a current UI raycast
            bool foundUIRaycast = _xrRayInteractor.TryGetCurrentUIRaycastResult(out var uiRaycastResult);
            if (foundUIRaycast)
            {
                uiRaycastDistance = uiRaycastResult.distance;
            }
            
            // attempt to retrieve a current Physics raycast
            bool foundPhysicsRaycast = Physics.Raycast(_xrRayInteractor.rayOriginTransform.position, 
                _xrRayInteractor.rayOriginTransform.forward, out var physicsRaycastHit, _maxRayDistance, 
                _raycastLayerMask.value);
            if (foundPhysicsRaycast)
            {
                physicsRaycastDistance = physicsRaycastHit.distance;
            }

            // The UI result is taken up front, even when no UI cast was found, and is set
            // again below once the hit is decided (with the CurvedUI hit point for a UI hit).
            raycastResult = uiRaycastResult;
            bool uiHit = false;
            
            // In CurvedUI mode the UI canvas is hit through colliders, so the physics hit alone
            // decides UI versus scene and the distance comparison is skipped.
            if (_eventSystemSwitcher.CurrentUIInputModuleType == EventSystemSwitcher.UIInputModuleType.CurvedUI 
                && foundPhysicsRaycast)
            {
                uiHit = false;
                Transform raycastTransform = physicsRaycastHit.transform;
                // A physics hit can have no transform, and then uiHit stays false and the scene
                // branch reports the hit.
                if (raycastTransform != null)
                {
                    // determine if the hit collider is on a curved UI
                    if (raycastTransform.GetComponentInParent<CurvedUI.CurvedUISettings>())
                    {
                        uiHit = true;
                    }

                    // use the physics hit point as the UI hit position
                    uiRaycastResult.worldPosition = physicsRaycastHit.point;
                }
            }
            else if (foundUIRaycast && foundPhysicsRaycast)
            {
                // A raycast was found in both instances, close UI raycast should take priority
                if (uiRaycastDistance < physicsRaycastDistance)
                {
                    uiHit = true;
                }
            }
            else if (foundUIRaycast)
            {
                // UI raycast found
                uiHit = true;
            }

            // raycast against UI was hit
            if (uiHit)
            {
                raycastHitInfo = default(RaycastHit);
                raycastHitInfo.point = uiRaycastResult.worldPosition;
                raycastResult = uiRaycastResult;
            }
            // raycast against a collider/GameObject was hit
            else if (foundPhysicsRaycast)
            {
                raycastHitInfo = physicsRaycastHit;
                // If raycastResult was null it starts from a default result, so fields not set
                // below keep their default values.
                var currentRaycastResult = raycastResult ?? default(RaycastResult);
                currentRaycastResult.distance = physicsRaycastHit.distance;
                currentRaycastResult.worldPosition = physicsRaycastHit.point;
                currentRaycastResult.worldNormal = physicsRaycastHit.normal;
                if (physicsRaycastHit.transform != null)
                {
                    // gameObject is only set when a transform exists; otherwise it keeps the UI
                    // result's value or the default.
                    currentRaycastResult.gameObject = physicsRaycastHit.transform.gameObject;
                }

                raycastResult = currentRaycastResult;
            }

            uiHitClosest = uiHit;
            
            // True if either cast hit, even when the chosen hit has only partial data.
            return foundUIRaycast || foundPhysicsRaycast;
        }

        /// <summary>
        /// Returns the current raycast fo a continuous 'curved' physics line (ParabolicRendererBehaviour), will return 
        /// false if no successful cast, otherwise true, and populates the <paramref name="raycastResult"/> and 
        /// <paramref name="raycastHitInfo"/>
        /// </summary>
        /// <param name="linePoints">A collection of points that go towards making the parabolic line</param>
        /// <param name="numPoints">The number of points within the <paramref name="linePoints"/> that should be used
        /// </param>
        /// <param name="raycastResult">The resulting <see cref="RaycastResult"/></param>
        /// <param name="raycastHitInfo">The resulting <see cref="RaycastHit"/></param>
        /// <param name="uiHitClosest">True if closest was UI hit</param>
        /// <returns>True if successful raycast</returns>
        public bool GetCurrentCurvedRaycast(Vector3[] linePoints, int numPoints, out RaycastResult? raycastResult, 
            out RaycastHit raycastHitInfo, out bool uiHitClosest)
        {
            // Same hit rules as GetCurrentRaycast, except the physics cast walks a polyline of
            // points instead of one straight ray.
            const float InitialDistanceValue = Mathf.Infinity;
            raycastResult = null;
            raycastHitInfo = default(RaycastHit);
            uiHitClosest = false;
            
            float uiRaycastDistance = InitialDistanceValue;
            float physicsRaycastDistance = InitialDistanceValue;
            
            // attempt to retrieve a current UI raycast - same as 'GetCurrentRaycast'
            bool foundUIRaycast = _xrRayInteractor.TryGetCurrentUIRaycastResult(out var uiRaycastResult);
            if (foundUIRaycast)
            {
                uiRaycastDistance = uiRaycastResult.distance;
            }
            
            // attempt to retrieve a current Physics raycast
            bool foundPhysicsRaycast = false;
            RaycastHit physicsRaycastHit = default(RaycastHit);
            
            // With numPoints of 0 or 1 no segment is cast, so only a UI hit can be found;
            // numPoints must not exceed linePoints.Length.
            if (numPoints > 0) 
            {
                Vector3 lastPos = linePoints[0]; //start
                Vector3 p = Vector3.zero;
                Vector3 dir = Vector3.zero;
                float dist = 0f;
                float travelled = 0f;
                // Each segment is cast from the previous point to the next one, and the first
                // segment that hits stops the walk.
                for (int i = 1; i < numPoints; i++)
                {
                    p = linePoints[i]; //end
                    dir = p - lastPos;
                    dist = Vector3.Distance(lastPos, p);
                    foundPhysicsRaycast = Physics.Raycast(lastPos, dir, out physicsRaycastHit, dist, _raycastLayerMask.value);
                    if (foundPhysicsRaycast)
                    {
                        // This distance is measured along the whole curve up to the hit, so it
                        // is compared with the UI distance on the same scale.
                        physicsRaycastDistance = travelled + physicsRaycastHit.distance;
                        break;
                    }
                    lastPos = p;
                    travelled += dist;
                }
            }
            
            raycastResult = uiRaycastResult;
            bool uiHit = false;
            
            // sort hit order - same as 'GetCurrentRaycast'
            if (_eventSystemSwitcher.CurrentUIInputModuleType == EventSystemSwitcher.UIInputModuleType.CurvedUI 
                && foundPhysicsRaycast)
            {
                uiHit = false;
                Transform raycastTransform = physicsRaycastHit.transform;
                if (raycastTransform != null)
                {
                    // determine if the hit collider is on a curved UI
                    if (raycastTransform.GetComponentInParent<CurvedUI.CurvedUISettings>())
                    {
                        uiHit = true;
                    }
                    
                    // use the physics hit point as the UI hit position
                    uiRaycastResult.worldPosition = physicsRaycastHit.point;
                }
            }
            else if (foundUIRaycast && foundPhysicsRaycast)
            {
                // A raycast was found in both instances, close UI raycast should take priority
                if (uiRaycastDistance < physicsRaycastDistance)
                {
                    uiHit = true;
                }
            }
            else if (foundUIRaycast)
            {
                // UI raycast found
                uiHit = true;
            }

            // raycast against UI was hit
            if (uiHit)
            {
                raycastHitInfo = default(RaycastHit);
                raycastHitInfo.point = uiRaycastResult.worldPosition;
                raycastResult = uiRaycastResult;
            }
            // raycast against a collider/GameObject was hit
            else if (foundPhysicsRaycast)
            {
                raycastHitInfo = physicsRaycastHit;
                var currentRaycastResult = raycastResult ?? default(RaycastResult);
                currentRaycastResult.distance = physicsRaycastHit.distance;
                currentRaycastResult.worldPosition = physicsRaycastHit.point;
                currentRaycastResult.worldNormal = physicsRaycastHit.normal;
                if (physicsRaycastHit.transform != null)
                {
                    currentRaycastResult.gameObject = physicsRaycastHit.transform.gameObject;
                }

                raycastResult = currentRaycastResult;
            }

            uiHitClosest = uiHit;
            
            return foundUIRaycast || foundPhysicsRaycast;
        }
        #endregion

        #region Internal Functions

        private void Start()
        {
            // The interactor's own mask is synced to the same layers as the physics cast so both
            // see the same colliders.
            _xrRayInteractor.raycastMask = _raycastLayerMask;
        }
        #endregion
    }
}

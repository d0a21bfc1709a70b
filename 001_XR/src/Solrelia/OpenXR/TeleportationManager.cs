using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Locomotion;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace Solrelia.OpenXR
{
    /// <summary>
    /// Drives the teleport session: shows the curved teleport ray, validates the floor hit each
    /// frame, tracks a target head height and facing, then fades out, moves the rig and fades back
    /// in.
    /// </summary>
    public class TeleportationManager : MonoBehaviour
    {
        [SerializeField]
        private Transform _hmdTransform;

        [SerializeField]
        private Transform _playerRootTransform;

        [SerializeField]
        private NavigationBehaviour _navigationBehaviour;

        [SerializeField]
        private CameraFadeManager _cameraFadeManager;

        [SerializeField]
        private TeleportationProvider _teleportProvider;

        [SerializeField]
        private float _teleportDirectionTouchpadDeadzone = 0.5f;

        [SerializeField]
        private DaltaRiaRayInteractor _daltaRiaRayInteractor;
        [SerializeField]
        private XRRayInteractor _xrRayInteractor;

        [SerializeField]
        private GameObject _pointerRay;
        [SerializeField]
        private GameObject _teleportRay;
        [SerializeField]
        private GameObject _teleportMarker;

        [Header("Directional Teleport")]
        [SerializeField]
        private GameObject _teleportDirectionPointer;

        [SerializeField]
        private Gradient _validColorGradient = new Gradient
        {
            colorKeys = new GradientColorKey[] {
                new GradientColorKey(Color.white, 0.0f),
                new GradientColorKey(Color.white, 1.0f)
            },
            alphaKeys = new GradientAlphaKey[] {
                new GradientAlphaKey(1.0f, 0.0f),
                new GradientAlphaKey(1.0f, 1.0f)
            }
        };
        [SerializeField]
        private Gradient _invalidColorGradient = new Gradient
        {
            colorKeys = new GradientColorKey[] {
                new GradientColorKey(Color.red, 0.0f),
                new GradientColorKey(Color.red, 1.0f)
            },
            alphaKeys = new GradientAlphaKey[] {
                new GradientAlphaKey(1.0f, 0.0f),
                new GradientAlphaKey(1.0f, 1.0f)
            }
        };

        [Header("Height Indicator")]
        [SerializeField]
        private Transform _headEndPositionIndicator;
        [SerializeField]
        private LineRenderer _headEndPositionLineRenderer;

        [Header("Teleport Ray")]
        [SerializeField]
        private LineRenderer _teleportLineRenderer;
        
        // The head height and head end position, and
        // the minimum and maximum y thresholds.
        private float _headIndicatorSize;
        private Vector3 _teleportEndLocation = Vector3.zero;
        private bool _showingHeadIndicatorPosition;
        private float _currentHeight = 1.7f;
        private float _currentTargetHeight = 1.7f;
        private float _minY;
        private float _maxY;
        // Internal bools, which check if the
        // teleport has begun or not, and
        // whether or not the teleport
        // is valid or not.
        private bool _teleportBegun;
        private bool _validTeleport;

        // Default fade out and in times for the player.
        private float _defaultFadeOutTime = 0.1f;
        private float _defaultFadeInTime = 0.1f;

        // Public resetting function. Used for basically
        // putting the headEndPositionIndicator back to
        // the user's head position; for when they release
        // the height indicator movement without using the
        // teleport functionality.
        public void ResetTeleport()
        {
            // Re-seeds both heights from the headset's local height so that the indicator shows no
            // height change until the user adjusts it again.
            _currentHeight = _hmdTransform.localPosition.y;
            _currentTargetHeight = _currentHeight;

            UpdateHeadIndicator();
        }

        public bool TeleportIsAllowed { get { return _teleportIsAllowed; } set { _teleportIsAllowed = value; } } 
        private bool _teleportIsAllowed = true;


        // Public function which turns off the pointer rays, 
        // and turns on the teleport rays; ready for starting the teleport process.
        public void BeginTeleport()
        {
            _pointerRay.SetActive(false);
            _teleportRay.SetActive(true);

            UpdateHeadIndicator();

            // Each session starts as invalid so that the first valid hit in Update flips the
            // gradient, since the gradient is only written when the validity changes.
            _teleportLineRenderer.colorGradient = _invalidColorGradient;
            _validTeleport = false;

            _teleportBegun = true;
        }

        bool _isPerformingTeleport = false;
        // Public function which actually performs
        // the teleport, assuming that the teleport
        // location remains valid.
        public void PerformTeleport()
        {
            // A second call while a teleport is in flight is ignored; the flag is only cleared by
            // the provider's locomotion ended callback.
            if(_teleportBegun == false || _isPerformingTeleport == true || _teleportIsAllowed == false) return;

            // Ensures that the teleport location remains valid.
            if (_validTeleport)
            {
                _isPerformingTeleport = true;

                TeleportRequest teleportRequest = new TeleportRequest();

                // If the user doesn't change height through the teleport,
                // we want to maintain the end location of the teleportation
                // location to be the teleport location. This means we don't
                // lose player height from being off remaining off the ground.
                if (_currentTargetHeight == _currentHeight)
                {
                    teleportRequest.destinationPosition = _teleportEndLocation;
                }

                // Otherwise, we will offset the floor location
                // using the height difference from the user's root location
                // to where their head is at the assigned targetted height.
                else
                {
                    // The rig root sits one local headset height below the indicator, so an
                    // indicator at world y 3.2 with a headset local y of 1.7 puts the root at y
                    // 1.5.
                    teleportRequest.destinationPosition = _headEndPositionIndicator.position - 
                        new Vector3(0.0f, _hmdTransform.localPosition.y, 0.0f);
                }

                // If cheking where you rotation, then
                // cache that value and send it through
                // to the teleport function.
                if (_teleportDirectionPointer.activeSelf)
                {
                    teleportRequest.destinationRotation = _teleportDirectionPointer.transform.rotation;
                    teleportRequest.matchOrientation = MatchOrientation.TargetUpAndForward;
                }

                // Teleport the user back down to the new target teleport location.
                TeleportUser(teleportRequest, _defaultFadeOutTime, _defaultFadeInTime);
            }
        }

        // Perform's a directional teleport, which can be used by the app side project.
        public void PerformTeleport(PlayerPositioningType positioningType, Vector3 position,
            Quaternion? rotation = null, float? fadeOutTime = null, float? fadeInTime = null, 
            bool matchOrientation = false)
        {
            // Unlike the ray driven overload, this one does not need a begun session or a valid
            // target.
            if (_isPerformingTeleport || _teleportIsAllowed == false) return;

            _isPerformingTeleport = true;

            TeleportRequest teleportRequest = new TeleportRequest();
            teleportRequest.destinationPosition = CalculatePlayerRootTeleportPosition(positioningType, position);

            // If a rotation has been passed in, then
            // we also want to account for this within
            // the destination request
            if (rotation != null)
            {
                teleportRequest.destinationRotation = (Quaternion)rotation;

                if(matchOrientation == true)
                {
                    teleportRequest.matchOrientation = MatchOrientation.TargetUpAndForward;
                }
            }

            TeleportUser(
                teleportRequest,
                fadeOutTime != null ? (float)fadeOutTime : _defaultFadeOutTime,
                fadeInTime != null ? (float)fadeInTime / 2.0f : _defaultFadeInTime);
        }

        // Public function which turns off the teleport 
        // rays, and turns on the pointer rays; finishing
        // off the teleport process session.
        public void EndTeleport()
        {
            _teleportRay.SetActive(false);
            _pointerRay.SetActive(true);
            _teleportMarker.SetActive(false);
            _teleportBegun = false;

            _teleportLineRenderer.enabled = false;

            _headEndPositionIndicator.gameObject.SetActive(false);
            _showingHeadIndicatorPosition = false;
        }

        // Updating of the UI, targetting and teleport locations.
        public void UpdateTeleportParameters(Vector2 directionalInput, bool gripHeld = false)
        {
            if (_teleportBegun == false) return;

            if (gripHeld)
            {
                UpdateHeight(directionalInput);
            }
            else
            {
                UpdateDirection(directionalInput);
            }
        }

        /// <summary>
        /// Converts a head or feet position into a rig root position; any other positioning type
        /// passes the position through unchanged.
        /// </summary>
        Vector3 CalculatePlayerRootTeleportPosition(PlayerPositioningType positioningType, Vector3 worldPos)
        {
            switch(positioningType)
            {
                case PlayerPositioningType.HeadPosition:
                    // Subtracting the headset's local height puts the root below the given head
                    // point, for example head y 2.0 with local y 1.6 gives root y 0.4.
                    worldPos.y -= _hmdTransform.localPosition.y;
                    break;
                case PlayerPositioningType.FeetPosition:
                    break;
            }

            return worldPos;
        }

        // Moves the player to the new teleport location.
        private void TeleportUser(TeleportRequest teleportRequest, float fadeOutTime, float fadeInTime)
        {
            // The teleportation has been set to subscribe to the on screen black event so that the user is teleported
            // once the screen has faded to black.
            _cameraFadeManager.FadeToColorOverTime(Color.black, fadeOutTime, () => 
            {
                _onTeleportCompleteAction = () =>
                {
                    _cameraFadeManager.FadeToColorOverTime(Color.clear, fadeInTime);
                };

                _teleportProvider.QueueTeleportRequest(teleportRequest);
            });
        }

        Action _onTeleportCompleteAction = null;
        /// <summary>
        /// Fires for every locomotion end on this provider, so the stored fade in is cleared after
        /// one use to keep it from running twice.
        /// </summary>
        void OnTeleportLocomotionComplete(LocomotionProvider locomotionSystem)
        {
            _onTeleportCompleteAction?.Invoke();
            _onTeleportCompleteAction = null;

            // Invokes about a possible event to update other systems
            // about the end of a successfull teleportation event.
            _navigationBehaviour.OnTeleportPerformed?.Invoke();
            // Cleared last so a new teleport cannot start until the fade in has been requested and
            // listeners have been told.
            _isPerformingTeleport = false;
        }

        // Updates the direction pointers indicating where the 
        // user will face when the teleport action is complete.
        private void UpdateDirection(Vector3 directionalInput)
        {
            // Checks if the directionalInput is beyond
            // the set deadzone for pointing the orientation
            // of the user after they teleport.
            if (directionalInput.magnitude > _teleportDirectionTouchpadDeadzone)
            {
                if (_teleportDirectionPointer.activeSelf == false)
                {
                    _teleportDirectionPointer.SetActive(true);
                }

                // Take the head position from the player.
                Vector2 headPositionFlatten = new Vector2(_hmdTransform.position.x, _hmdTransform.position.z);

                // Take the end teleport location from an estimated place on the ground to work with 2D vectors.
                Vector2 locationVector = new Vector2(_teleportEndLocation.x, _teleportEndLocation.z) - headPositionFlatten;
                Vector2 currentYRotationVector = locationVector.normalized;

                Vector2 directionalInputVector = directionalInput.normalized;
                // Find the angle between the two XZ vectors.
                float angle = Vector2.Angle(new Vector2(0.0f, 1.0f), directionalInputVector);

                // If the z direction sign is negative, then set 
                // it to below vertical to maintain correct directions.
                if (Vector2.Dot(new Vector2(1.0f, 0.0f), directionalInputVector) < 0.0f)
                {
                    angle *= -1;
                }

                // Taking the estimated floor location, assign the pointer rotation accordingly.
                _teleportDirectionPointer.transform.forward = new Vector3
                    (currentYRotationVector.x, 0.0f, currentYRotationVector.y);

                // Rotate it to account for the touchpad device orientation, as compared to North as the start of the map.
                _teleportDirectionPointer.transform.Rotate(Vector3.up, angle);
            }
            else
            {
                if (_teleportDirectionPointer.activeSelf)
                {
                    _teleportDirectionPointer.SetActive(false);
                }
            }
        }

        // Updates the current target height for when the
        // user releases the teleport to move to the target height.
        private void UpdateHeight(Vector3 directionalInput)
        {
            // The stick's y value is in metres per second here; a full push for one second raises
            // the target by one metre.
            float magnitudeTime = directionalInput.y * Time.deltaTime;
                _currentTargetHeight += magnitudeTime;
        }

        // Updates the head height indicator to inform the
        // user at what height they will be in when the teleport is complete.
        private void UpdateHeadIndicator()
        {
            // If the user changes their target height, then
            // activate the head end position indicator. We 
            // want to represent their head height on screen.
            if (_showingHeadIndicatorPosition == false &&
                Mathf.Abs(_currentTargetHeight - _currentHeight) >= 0.02f)
            {
                if (!_headEndPositionIndicator.gameObject.activeInHierarchy)
                {
                    _headEndPositionIndicator.gameObject.SetActive(true);
                }

                _showingHeadIndicatorPosition = true;
            }

            // Add on the teleport location to the current assigned height,
            // so as to account for the absolute height of the floor location,
            // and not just be for the assumed floor level that is assumed visually.
            _currentTargetHeight = LimitHeight(_currentTargetHeight + _teleportMarker.transform.position.y);
            _currentTargetHeight -= _teleportMarker.transform.position.y;

            // Update the position of the head end position indicator to account
            // for the y part of the translation for moving the user up or down.
            _headEndPositionIndicator.localPosition = new Vector3(0.0f, _currentTargetHeight, 0.0f);

            // The line drawn from the end ray
            // position of the teleport. Starts on the
            // teleport marker, and ends on the head end position indicator.
            _headEndPositionLineRenderer.SetPosition(0, _teleportMarker.transform.position);

            // We want to ensure that the line drawn to
            // the head end position doesn't extend too
            // far through the main body of the head end position indicator.
            Vector3 lineEndPosition;
            // When the head sits within half its indicator scale of the marker the line collapses
            // to a point, so it never draws through the indicator body.
            if (Mathf.Abs(_currentTargetHeight) <= _headIndicatorSize)
            {
                lineEndPosition = _teleportMarker.transform.position;
            }
            // If the user moves down, then we want
            // to assign the end location using the 
            // top half of the head indicator sprite.
            else if (_currentTargetHeight < 0)
            {
                lineEndPosition = _headEndPositionIndicator.position +
                    new Vector3(0.0f, _headIndicatorSize, 0.0f);
            }
            // Otherwise use the bottom half of the head
            // indicator sprite as the end point for the line renderer.
            else
            {
                lineEndPosition = _headEndPositionIndicator.position -
                    new Vector3(0.0f, _headIndicatorSize, 0.0f);
            }

            // Set the line up such that it goes between the teleport
            // marker, and the head end position indicator's top or bottom section.
            _headEndPositionLineRenderer.SetPosition(1, lineEndPosition);
        }

        // Checks if the teleport location is valid or not.
        private bool CheckValidTeleportLocation(RaycastHit hit)
        {
            // If there's nothing found,
            // then there's no teleport possibility.
            if (hit.transform == null)
            {
                return false;
            }

            // If hit object is tagged as the floor,
            // then check it's angle with the upwards
            // direction to make sure that the hit floor
            // isn't a steep incline away from the upwards direction.
            if (hit.transform.CompareTag("Cintoo"))
            {
                // A dot product above 0.9 allows slopes up to about 25 degrees from flat.
                return Vector3.Dot(hit.normal, Vector3.up) > 0.9f;
            }

            // If the object contains a teleportation interactable,
            // then the hit location is assumed to be valid.
            return hit.transform.GetComponent<BaseTeleportationInteractable>() ? true : false;
        }

        // Takes in the estimated ground hit point,
        // and the points to draw a list of vector points
        // which assumes a straight line between the head
        // position, and ground position. This removes curved
        // areas of the teleport ray when the interactions
        // occurs on the ground instead of in mid air.
        private List<Vector3> TrimLinePoints(Vector3 hitPoint, Vector3[] linePoints, int numPoints)
        {
            List<Vector3> resultList = new List<Vector3>();

            // With no curve points the line becomes two copies of the hit point, keeping the
            // renderer at the two positions it needs.
            if (numPoints == 0)
            {
                resultList.Add(hitPoint);
                resultList.Add(hitPoint);
                return resultList;
            }

            Vector3 currentPoint = linePoints[0];
            resultList.Add(currentPoint);

            for (int i = 1; i < numPoints; ++i)
            {
                // The curve is cut at the first sample that lies further from the previous point
                // than the hit does, ending the line at the hit point. If no sample qualifies, the
                // full curve is kept without the hit point.
                if (Vector3.Distance(currentPoint, hitPoint) < Vector3.Distance(currentPoint, linePoints[i]))
                {
                    resultList.Add(hitPoint);
                    break;
                }
                else
                {
                    currentPoint = linePoints[i];
                    resultList.Add(currentPoint);
                }
            }

            return resultList;
        }

        // Resetting the height limits, and re-assigns
        // the teleport's head indicator target height.
        private void OnNavigationBoundsChanged(Bounds navigationBounds)
        {
            // Only the vertical extent is kept, because it bounds the target head height.
            _minY = navigationBounds.min.y;
            _maxY = navigationBounds.max.y;
        }

        // Limits head height indicator so that it is
        // never higher than the set maximum height
        // limit, or under the minimum height limit.
        private float LimitHeight(float targetHeight)
        {
            return Mathf.Clamp(targetHeight, _minY, _maxY);
        }

        private void Awake()
        {
            if (_navigationBehaviour != null)
            {
                _navigationBehaviour.NavigationBoundsChanged += OnNavigationBoundsChanged;
                // The bounds are applied once at start-up, since the event only reports later
                // changes.
                OnNavigationBoundsChanged(_navigationBehaviour.MovementBounds);
            }

            // Ensures the size of the head indicator is correct.
            _headIndicatorSize = _headEndPositionIndicator.localScale.y / 2.0f;

            if (_teleportProvider != null)
            {
                _teleportProvider.locomotionEnded += OnTeleportLocomotionComplete;
            }
        }

        private void Update()
        {
            // Caches variables to used updating the line renderer, and head indicator positions.
            if (_teleportBegun == false) return;

            Vector3 estimatedGroundHitPoint = Vector3.zero;
            RaycastHit hit = new RaycastHit();
            RaycastResult? uiRaycastResult = null;
            bool isOverUI = false;
            bool validTarget = false;

            // Gather an estimated ground hit point for the targeting.
            Vector3[] curvePoints = null;
            int numPoints;

            _xrRayInteractor.GetLinePoints(ref curvePoints, out numPoints);
            _daltaRiaRayInteractor.GetCurrentCurvedRaycast(curvePoints, numPoints, out uiRaycastResult, out hit, out isOverUI);
            // When nothing is hit the point is zero, but the marker only moves on a valid target.
            estimatedGroundHitPoint = hit.point;

            List<Vector3> trimmedLinePoints = TrimLinePoints(estimatedGroundHitPoint, curvePoints, numPoints);

            // If the teleport ray is over a UI location,
            // the location is always assumed to be invalid.
            if (isOverUI)
            {
                // A ray over UI is never a teleport target, even if the floor lies behind it.
                validTarget = false;
            }
            // If the ray isn't over a UI location,
            // then check if it's above a valid floor ray target.
            else
            {
                validTarget = CheckValidTeleportLocation(hit);
            }

            // Update the teleport target's position if it's valid.
            if (validTarget)
            {
                _teleportEndLocation = estimatedGroundHitPoint;
                _teleportMarker.transform.position = _teleportEndLocation;

                UpdateHeadIndicator();
            }

            // Pushes teleport targetting visuals based on
            // player ray hitting valid ground locations.
            _teleportMarker.SetActive(validTarget);
            _teleportLineRenderer.enabled = true;
            _teleportLineRenderer.positionCount = trimmedLinePoints.Count;
            _teleportLineRenderer.SetPositions(trimmedLinePoints.ToArray());

            // The gradient is only rewritten when validity changes, which is why BeginTeleport
            // sets both to invalid together.
            if (_validTeleport != validTarget)
            {
                _teleportLineRenderer.colorGradient = validTarget ? _validColorGradient : _invalidColorGradient;
                _validTeleport = validTarget;
            }
        }

        private void OnDestroy()
        {
            if (_navigationBehaviour != null)
            {
                _navigationBehaviour.NavigationBoundsChanged -= OnNavigationBoundsChanged;
            }

            if (_teleportProvider != null)
            {
                _teleportProvider.locomotionEnded -= OnTeleportLocomotionComplete;
            }
        }
    }
}

/*
 * Places a visual marker for one tracked QR code relative to the XR origin. EstablishTracking
 * stores the tracked transform and origin, sizes the buttons and labels the marker. It then
 * attaches an activity tracker to the tracked object and repositions the marker. Whenever that
 * tracker reports movement, or UpdateOffset is called, the marker is repositioned again.
 */
using CurvedUI;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using XR.Utility;

namespace XR.QRCodes
{
    public class QRCodeTrackable : MonoBehaviour
    {
        [SerializeField] private GameObject _visualContentContainer = null;
        [SerializeField] private Transform _buttonContainer = null;

        [SerializeField] private TMP_Text _nameLabel = null;

        private Transform _xrOrigin = null;
        private Transform _trackedTransform = null;
        private TransformActivityTracker _transformActivityTracker = null;

        public void EstablishTracking(Transform toTrack, Transform xrOrigin, Vector3 size, string codeName)
        {
            Debug.Log($"[QRCode] Tracking:[{codeName}] using {xrOrigin.FullPath()}");
            _xrOrigin = xrOrigin;
            _trackedTransform = toTrack;

            // The button container takes the code's physical size as its local scale, so the
            // controls match the printed code.
            _buttonContainer.localScale = size;
            _nameLabel.text = codeName;
            // The tracker is added to the tracked object, not to this one, so the handler
            // subscribed here must be removed in DestroyTrackable.
            _transformActivityTracker = _trackedTransform.gameObject.AddComponentIfMissing<TransformActivityTracker>();
            _transformActivityTracker.OnTransformActivityDetected += OnTrackedTransformActivity;
            RebaseTransformOntoReference(_trackedTransform, _xrOrigin);
        }

        public void SetVisibleState(bool isVisible)
        {
            _visualContentContainer.SetActive(isVisible);
        }

        public void UpdateOffset()
        {
            RebaseTransformOntoReference(_trackedTransform, _xrOrigin);
        }

        public void DestroyTrackable()
        {
            Debug.Log($"[QRCode] Tracking destroyed for:[{_nameLabel.text}]");
            // Unsubscribes before destroying, so the tracker on the tracked object stops calling
            // into this component once it is gone.
            _transformActivityTracker.OnTransformActivityDetected -= OnTrackedTransformActivity;
            Destroy(gameObject);
        }

        private void OnTrackedTransformActivity(Vector3 position, Quaternion rotation)
        {
            RebaseTransformOntoReference(_trackedTransform, _xrOrigin);
        }

        /// <summary>
        /// Treats the target's world position as a point local to the reference. For example, with
        /// the reference at (0,0,5), unrotated and unit-scaled, and the target at (1,0,0), the
        /// marker goes to (1,0,5). The target's rotation is composed after the reference's
        /// rotation.
        /// </summary>
        private void RebaseTransformOntoReference(Transform target, Transform reference)
        {
            transform.SetPositionAndRotation(reference.TransformPoint(target.position), reference.rotation * target.rotation);
        }
    }
}

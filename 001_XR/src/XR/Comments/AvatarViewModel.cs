/*
 * Places an avatar and a connecting line for one session comment. Show scales the comment's stored
 * view and model positions, parents this object under the attached part, the assembly root, or a
 * transform matching the assembly root, then draws the line between the two points and poses the
 * avatar. Hide moves it back under the comments parent and deactivates it. Every frame, Update
 * hides the avatar and line while the camera is within _offset of the centre point and shows them
 * again once it moves away. _id holds the assembly last parented to, so reparenting happens only
 * when that assembly changes.
 */
using TMPro;

using XR.ProductionLayout;
using XR.Utility;
using XR.Assembly;

using System;

using UnityEngine;

namespace XR.Comments
{
    [RequireComponent(typeof(LineRenderer))]
    public class AvatarViewModel : MonoBehaviour
    {
        [SerializeField]
        Transform _commentsParent = null;
        [SerializeField]
        Transform _modelRoot = null;

        [SerializeField]
        Transform _avatarModel = null;
        [SerializeField]
        TMP_Text _userName = null;

        [SerializeField]
        Transform _centrePoint = null;
        [SerializeField]
        float _offset = 0.4f;

        Transform _camera = null;
        LineRenderer _lineRenderer = null;

        bool _isHidden = false;
        bool _isDestroyed = false;

        bool _displayingForComment = false;

        /// <summary>
        /// Empty until the non-production-layout branch of Show parents to an assembly; Hide resets
        /// it so the next Show parents again.
        /// </summary>
        Guid _id = Guid.Empty;

        public string UserName => _userName.text;
        public Transform AvatarTransform => _avatarModel;

        public void Show(External.SessionComment comment)
        {
            _displayingForComment = true;

            // With a production layout the CAD file's unit scale applies; otherwise 0.001 is used,
            // so a stored coordinate of 1500 becomes 1.5.
            var unitScale = ProductionLayoutManager.Instance != null ? ApplicationManager.Instance.CurrentBaseCADFile.UnitScale : 0.001f;

            var positionInModel = comment.ModelPosition.ToVector3() * unitScale;
            var positionInView = comment.UserPosition.ToVector3() * unitScale;

            if (ProductionLayoutManager.Instance != null)
            {
                var componentNodeViewModel = ApplicationManager.Instance.GetExternalComponent(comment.ComponentInstanceId);
                // If no component is found for the id, the object keeps its current parent and the
                // scaled positions are used as they are.
                if (componentNodeViewModel != null)
                {
                    if (comment.PlacementType == "AttachedToPart")
                    {
                        var parent = componentNodeViewModel.transform;
                        // Reparenting only on change matters because SetParent resets the local
                        // pose and scale.
                        if (parent != transform.parent)
                        {
                            SetParent(parent);
                        }

                        // positionInModel is stored relative to the attached part already (the
                        // attachment point's local position), so only the view position is converted.
                        positionInView = parent.InverseTransformPoint(AssemblyManager.Instance.RootTransform.TransformPoint(positionInView));
                    }
                    else
                    {
                        var parent = AssemblyManager.Instance.RootTransform;
                        if (parent != transform.parent)
                        {
                            SetParent(parent);
                        }
                    }
                }
            }
            else
            {
                // An empty assembly id leaves newParent null, so no parenting happens in this
                // branch.
                var newAssemblyId = AssemblyManager.Instance.Id;
                var newParent = default(Transform);
                if (newAssemblyId != Guid.Empty)
                    newParent = AssemblyManager.Instance.Root.transform;

                if (_id != newAssemblyId && newParent != null)
                {
                    _id = newAssemblyId;

                    // Parent the mesh to a transform that has the same scale and world position with the model being reviewed/created
                    transform.SetParent(_modelRoot ? _modelRoot : newParent.parent, false);
                    // Copying the root's local pose and scale makes local coordinates here line up
                    // with the root's when both share a parent.
                    transform.SetLocalPositionAndRotation(newParent.localPosition, newParent.localRotation);
                    transform.localScale = newParent.localScale;

                    // Only the x axis of lossyScale is used. This undoes the parent's scale so the
                    // avatar keeps its own size, e.g. a lossy scale of 0.001 gives a local scale
                    // of 1000.
                    _avatarModel.localScale = Vector3.one / transform.lossyScale.x;
                }
            }

            _userName.text = comment.Author;

            if (_lineRenderer == null)
            {
                _lineRenderer = GetComponent<LineRenderer>();
            }

            // The line starts at the commenter's view position and ends at the commented point.
            _lineRenderer.SetPosition(0, positionInView);
            _lineRenderer.SetPosition(1, positionInModel);

            // The stored user rotation is read as Euler angles and applied in local space.
            _avatarModel.SetLocalPositionAndRotation(positionInView, Quaternion.Euler(comment.UserRotation.ToVector3()));

            gameObject.SetActive(true);
        }
        public void Hide()
        {
            // OnDestroy sets this flag, so Hide called during teardown returns without touching
            // the transform.
            if (_isDestroyed)
                return;

            _displayingForComment = false;
            transform.parent = _commentsParent;
            _id = Guid.Empty;

            if (gameObject != null)
                gameObject.SetActive(false);
        }

        public void SetVisualsEnabledState(bool enabled)
        {
            // Has no effect unless Show is in force, so a hidden avatar is never reactivated by
            // this.
            if (!_displayingForComment)
                return;

            gameObject.SetActive(enabled);
        }

        /// <summary>
        /// Places the object at the parent's origin with identity rotation and unit scale, then
        /// rescales the avatar as the assembly branch of Show does.
        /// </summary>
        void SetParent(Transform parent)
        {
            transform.SetParent(parent, false);
            transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;

            _avatarModel.localScale = Vector3.one / transform.lossyScale.x;
        }

        void Start()
        {
            // Update reads the cached camera, so it relies on Camera.main existing at Start.
            _camera = Camera.main.transform;
            if (_lineRenderer == null)
            {
                _lineRenderer = GetComponent<LineRenderer>();
            }
        }

        void Update()
        {
            // Both thresholds use the same _offset value, and _isHidden means the objects are
            // toggled only when the distance crosses it. With 0.4, a distance of 0.3 hides them,
            // and they stay hidden until the distance goes above 0.4.
            var distance = Vector3.Distance(_centrePoint.position, _camera.position);
            if (_isHidden)
            {
                if (distance > _offset)
                {
                    _lineRenderer.enabled = true;
                    _avatarModel.gameObject.SetActive(true);

                    _isHidden = false;
                }
            }
            else
            {
                if (distance <= _offset)
                {
                    // Only the line and the avatar child are turned off; this object stays active,
                    // so Update keeps running.
                    _lineRenderer.enabled = false;
                    _avatarModel.gameObject.SetActive(false);

                    _isHidden = true;
                }
            }
        }

        void OnDestroy()
        {
            _isDestroyed = true;
        }
    }
}

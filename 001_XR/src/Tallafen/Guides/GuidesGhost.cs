using System;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.Ghosts;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// A see-through copy of a guide object showing where it must go on the current step. A normal
    /// ghost is reached by placing the object on it; any other type is an automover, reached when
    /// its linked tool activator is used. Ghosts are saved with their parent's step data.
    /// </summary>
    [RequireComponent(typeof(GhostVisuals))]
    public class GuidesGhost : GuidesObject
    {
        public GhostParent Parent { get; private set; }
        public GhostType GhostType { get; private set; } = GhostType.Normal;
        public string SnapCommentText { get; private set; } = string.Empty;
        public ToolActivator LinkedActivator { get; private set; }
        public bool HasLinkedActivatorPending => LinkedActivator != null && !LinkedActivator.HasBeenActivated;
        /// <summary>
        /// The step the ghost was made for.
        /// </summary>
        public Guid StepId { get; private set; }

        private GhostVisuals _visuals;

        public void Initialise(GhostParent parent, bool useGlowPulse)
        {
            Parent = parent;
            StepId = _stepTracker != null ? _stepTracker.CurrentStep : Guid.Empty;
            ObjectType = GuideObjectType.Ghost;
            Name = name;
            Thumbnail = parent.Thumbnail;
            SetActiveTransform(transform);
            OriginalRotation = transform.rotation;

            _visuals = GetComponent<GhostVisuals>();
            _visuals.Initialise(parent.ActiveTransform, transform, useGlowPulse);

            SetActiveState(true);
        }

        /// <summary>
        /// Applies the ghost's stored type, pose and comment.
        /// </summary>
        public void SetFromData(GhostType type, Vector3 position, Vector3 rotation, string snapComment)
        {
            transform.position = position;
            transform.eulerAngles = rotation;
            SnapCommentText = snapComment ?? string.Empty;
            SetGhostType(type);
            if (_visuals != null && IsCurrentlyActive)
            {
                _visuals.EnableVisuals(Parent.ActiveTransform, transform);
            }
        }

        public void SetSnapCommentText(string text)
        {
            SnapCommentText = text ?? string.Empty;
            SaveParentData();
        }

        /// <summary>
        /// A type other than Normal makes the ghost an automover with a tool activator of the
        /// matching tool on it.
        /// </summary>
        public void SetGhostType(GhostType type)
        {
            GhostType = type;

            if (LinkedActivator != null)
            {
                Destroy(LinkedActivator.gameObject);
                LinkedActivator = null;
            }

            if (type != GhostType.Normal && Toolbox.Instance != null &&
                Enum.TryParse(type.ToString(), out ActivatorType activatorType))
            {
                var prefab = Toolbox.Instance.GetToolActivatorPrefab(activatorType);
                if (prefab != null)
                {
                    var activatorObject = Instantiate(prefab, transform);
                    activatorObject.transform.localPosition = Vector3.zero;
                    activatorObject.transform.localRotation = Quaternion.identity;
                    LinkedActivator = activatorObject.GetComponent<ToolActivator>();
                    LinkedActivator.InitialiseAsLinked(this, activatorType);
                }
            }
        }

        /// <summary>
        /// Changes the type from the author menu and keeps it in the step data.
        /// </summary>
        public void ChangeGhostType(GhostType type)
        {
            SetGhostType(type);
            SaveParentData();
        }

        /// <summary>
        /// An active ghost is still to be reached. It shows in author mode, in auto playback and
        /// at the difficulty levels that show ghosts.
        /// </summary>
        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;

            bool isAuthor = _guidesManager != null && _guidesManager.IsAuthorMode;
            bool visible = active && (isAuthor
                                      || (AutoPlaybackManager.Instance != null && AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                                      || (DifficultyManager.Instance != null && DifficultyManager.Instance.GhostsAreVisible));

            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                meshRenderer.enabled = visible;
            }

            if (_visuals != null)
            {
                _visuals.SetAllCollidersActiveState(isAuthor && active);
                if (visible && Parent != null)
                {
                    _visuals.EnableVisuals(Parent.ActiveTransform, transform);
                }
                else if (_visuals.VisualsEnabled)
                {
                    _visuals.DisableVisuals();
                }
            }

            if (LinkedActivator != null)
            {
                LinkedActivator.SetActiveState(active);
            }
        }

        /// <summary>
        /// A ghost is saved with its parent, so saving it saves the parent's step.
        /// </summary>
        public override void SaveData(Guid stepId)
        {
            SaveParentData();
        }

        public override void Delete()
        {
            if (Parent != null)
            {
                Parent.DeleteGhost(this);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// When the ghost's object is let go while this ghost is its target, the object checks
        /// whether it reached it.
        /// </summary>
        private void OnGhostParentGrabStateChanged(bool grabbed, GhostParent ghostParent)
        {
            if (!grabbed && ghostParent != null && ghostParent == Parent && Parent.TargetGhost == this)
            {
                Parent.TryReachTargetGhost();
            }
        }

        private void SaveParentData()
        {
            if (Parent != null && _stepTracker != null)
            {
                Parent.SaveData(_stepTracker.CurrentStep);
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (GuidesGrabBehaviour.Instance != null)
            {
                GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged += OnGhostParentGrabStateChanged;
            }
        }

        protected override void OnDestroy()
        {
            if (GuidesGrabBehaviour.Instance != null)
            {
                GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged -= OnGhostParentGrabStateChanged;
            }
            if (Parent != null)
            {
                Parent.RemoveGhost(this);
            }
            base.OnDestroy();
        }
    }
}

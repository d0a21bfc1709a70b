using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// A guide object that can be given ghosts: target poses on a step. The first ghost not yet
    /// reached is the target; releasing the object close to a normal target ghost snaps it there,
    /// and activating the tool activator of an automover ghost moves it there by itself.
    /// </summary>
    public abstract class GhostParent : GuidesObject
    {
        /// <summary>
        /// How close (metres, and degrees) a released object must be to its target to snap.
        /// </summary>
        private const float SNAP_DISTANCE = 0.1f;
        private const float SNAP_ANGLE = 30f;
        /// <summary>
        /// Speed of an automover, in metres and degrees per second.
        /// </summary>
        private const float AUTOMOVE_SPEED = 0.25f;
        private const float AUTOMOVE_ROTATE_SPEED = 90f;

        protected readonly List<GuidesGhost> _ghostsThisStep = new List<GuidesGhost>();

        public ReadOnlyCollection<GuidesGhost> GhostsThisStep => _ghostsThisStep.AsReadOnly();
        public GuidesGhost TargetGhost { get; private set; }
        public bool HasGhost => TargetGhost != null;
        public bool IsAutomoving { get; private set; }

        /// <summary>
        /// Creates a ghost of this object at its current pose on the current step. The first ghost
        /// becomes the target.
        /// </summary>
        public GuidesGhost CreateGhost(bool useGlowPulse = true)
        {
            var ghostObject = new GameObject((Name ?? name) + " Ghost");
            ghostObject.transform.SetParent(ActiveTransform.parent, false);
            ghostObject.transform.position = ActiveTransform.position;
            ghostObject.transform.rotation = ActiveTransform.rotation;
            ghostObject.transform.localScale = ActiveTransform.localScale;
            CopyMeshes(ActiveTransform, ghostObject.transform);

            var ghost = ghostObject.AddComponent<GuidesGhost>();
            ghost.Initialise(this, useGlowPulse);
            _ghostsThisStep.Add(ghost);

            if (TargetGhost == null)
            {
                SetTargetGhost(ghost);
            }

            if (_guidesManager.ProgressTracker != null)
            {
                _guidesManager.ProgressTracker.AddToGhostsThisStep(ghost);
            }

            return ghost;
        }

        /// <summary>
        /// Adds a ghost at the object's current pose to the step before the current one, so the
        /// object is to be moved to where it is now during that step.
        /// </summary>
        public void CreateGhostOnPreviousStep()
        {
            var previousStep = _stepTracker.PreviousStepId;
            if (previousStep == Guid.Empty)
            {
                Debug.LogWarning("There is no step before the current one to add a ghost to.");
                return;
            }
            DataManager.AddGhostOnStep(this, previousStep, GhostType.Normal, ActiveTransform.position, ActiveTransform.eulerAngles);
        }

        /// <summary>
        /// Removes a ghost from this step (author mode); the data follows when the step is saved.
        /// </summary>
        public void DeleteGhost(GuidesGhost ghost)
        {
            GuidesManipulationHandler.EndManipulationIfManipulatedObject(ghost);
            RemoveGhost(ghost);
            ghost.SetActiveState(false);
            Destroy(ghost.gameObject);
            SaveData(_stepTracker.CurrentStep);

            if (AuthorMenuInfoPanel.Instance != null && AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == this)
            {
                AuthorMenuInfoPanel.Instance.Refresh();
            }
        }

        /// <summary>
        /// Destroys every ghost of this object.
        /// </summary>
        public void ClearGhosts()
        {
            foreach (var ghost in _ghostsThisStep.ToArray())
            {
                if (ghost != null)
                {
                    Destroy(ghost.gameObject);
                }
            }
            _ghostsThisStep.Clear();
            TargetGhost = null;
        }

        public void SetTargetGhost(GuidesGhost ghost)
        {
            TargetGhost = ghost;
        }

        /// <summary>
        /// Called by a ghost that is going away.
        /// </summary>
        public void RemoveGhost(GuidesGhost ghost)
        {
            _ghostsThisStep.Remove(ghost);
            if (_guidesManager != null && _guidesManager.ProgressTracker != null)
            {
                _guidesManager.ProgressTracker.RemoveFromGhostsThisStep(ghost);
            }
            if (TargetGhost == ghost)
            {
                TargetGhost = NextGhostToReach();
            }
        }

        /// <summary>
        /// Moves the object by itself to the given ghost, then counts the ghost as reached. With
        /// linked automovers, the other automovers of the same assembly move with it.
        /// </summary>
        public void MoveToGhost(GuidesGhost ghost, bool moveLinkedAutomovers = true)
        {
            if (ghost == null || IsAutomoving)
            {
                return;
            }

            SetTargetGhost(ghost);
            StartCoroutine(AutomoveRoutine(ghost));

            if (moveLinkedAutomovers && _guidesManager.ProgressTracker != null)
            {
                var assembly = IsAssemblyNode ? AsAssemblyNode.ParentAssembly : IsGroup ? AsGroup.ParentAssembly : null;
                if (assembly != null && assembly.TopNode != null && assembly.TopNode.LinkAutomovers)
                {
                    foreach (var other in _guidesManager.ProgressTracker.GetOtherAutomoversInAssembly(assembly))
                    {
                        if (other != ghost && other.IsCurrentlyActive)
                        {
                            other.Parent.MoveToGhost(other, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the pose of the target ghost and counts it as reached.
        /// </summary>
        protected virtual void SnapToGhost()
        {
            var ghost = TargetGhost;
            if (ghost == null)
            {
                return;
            }

            ActiveTransform.position = ghost.ActiveTransform.position;
            ActiveTransform.rotation = ghost.ActiveTransform.rotation;
            ghost.SetActiveState(false);

            if (AudioFeedbackManager.Instance != null && Camera.main != null)
            {
                AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
            }

            if (!_guidesManager.IsAuthorMode && !string.IsNullOrEmpty(ghost.SnapCommentText) && GuideSnapCommentManager.Instance != null)
            {
                GuideSnapCommentManager.Instance.SnapEventPanel.ShowError(Name, ghost.SnapCommentText, true);
            }
        }

        /// <summary>
        /// Called when the object is let go (operator and test modes): close enough to a normal
        /// target ghost, it snaps onto it.
        /// </summary>
        public void TryReachTargetGhost()
        {
            if (_guidesManager.IsAuthorMode || !CanBeActivated)
            {
                return;
            }

            var ghost = TargetGhost;
            if (ghost == null || ghost.GhostType != GhostType.Normal || !ghost.IsCurrentlyActive)
            {
                return;
            }

            float distance = Vector3.Distance(ActiveTransform.position, ghost.ActiveTransform.position);
            float angle = Quaternion.Angle(ActiveTransform.rotation, ghost.ActiveTransform.rotation);
            if (distance <= SNAP_DISTANCE && angle <= SNAP_ANGLE)
            {
                GhostReached();
            }
        }

        private void GhostReached()
        {
            SnapToGhost();
            SetTargetGhost(NextGhostToReach());
            if (GuidesUI.StepPanel != null)
            {
                GuidesUI.StepPanel.WriteActionsRequiredPanel();
            }
        }

        private GuidesGhost NextGhostToReach()
        {
            foreach (var ghost in _ghostsThisStep)
            {
                if (ghost != null && ghost.IsCurrentlyActive)
                {
                    return ghost;
                }
            }
            return null;
        }

        private IEnumerator AutomoveRoutine(GuidesGhost ghost)
        {
            IsAutomoving = true;
            var target = ghost.ActiveTransform;
            while (target != null &&
                   (Vector3.Distance(ActiveTransform.position, target.position) > 0.001f ||
                    Quaternion.Angle(ActiveTransform.rotation, target.rotation) > 0.5f))
            {
                ActiveTransform.position = Vector3.MoveTowards(ActiveTransform.position, target.position, AUTOMOVE_SPEED * Time.deltaTime);
                ActiveTransform.rotation = Quaternion.RotateTowards(ActiveTransform.rotation, target.rotation, AUTOMOVE_ROTATE_SPEED * Time.deltaTime);
                yield return null;
            }
            IsAutomoving = false;

            if (ghost != null)
            {
                SetTargetGhost(ghost);
                GhostReached();
            }
        }

        /// <summary>
        /// Copies the CAD meshes under the source into the ghost, at the same poses relative to it.
        /// </summary>
        private static void CopyMeshes(Transform source, Transform ghostRoot)
        {
            int cadLayer = LayerMask.NameToLayer("CADModel");
            int ignoreTransitioningLayer = LayerMask.NameToLayer("IgnoreTransitioning");
            foreach (var meshRenderer in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                var layer = meshRenderer.gameObject.layer;
                if (layer != cadLayer && layer != ignoreTransitioningLayer)
                {
                    continue;
                }
                var meshFilter = meshRenderer.GetComponent<MeshFilter>();
                if (meshFilter == null || meshFilter.sharedMesh == null)
                {
                    continue;
                }

                var part = new GameObject(meshRenderer.name);
                part.layer = cadLayer;
                part.transform.SetParent(ghostRoot, false);
                part.transform.localPosition = source.InverseTransformPoint(meshRenderer.transform.position);
                part.transform.localRotation = Quaternion.Inverse(source.rotation) * meshRenderer.transform.rotation;
                var sourceScale = source.lossyScale;
                var partScale = meshRenderer.transform.lossyScale;
                part.transform.localScale = new Vector3(
                    sourceScale.x != 0 ? partScale.x / sourceScale.x : 1,
                    sourceScale.y != 0 ? partScale.y / sourceScale.y : 1,
                    sourceScale.z != 0 ? partScale.z / sourceScale.z : 1);

                part.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = meshRenderer.sharedMaterials;
                part.AddComponent<MeshCollider>().sharedMesh = meshFilter.sharedMesh;
            }
        }
    }
}

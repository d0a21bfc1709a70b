/*
 * Binds a standalone component model to the guide step system: loading a step applies active
 * state, world pose, selection requirement, ghosts and an optional label from DataManager, and
 * unloading a step saves the pose and destroys that step's ghosts. InitialiseFromData pairs the
 * component with stored data by model and component index. InitialiseAsNew creates data, removes
 * quad-tree components from the new object and places it either in front of the camera or from its
 * CAD pose. Only CADModel-layer renderers are handled, and their original materials are registered
 * with GuidesSettings so the hidden material can be swapped in and out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.Assembly;
using XR.QuadTree;
using XR.ProductionLayout;
using XR.General;
using Tallafen.Guides.Labels;
using TS_Outlines;
using Tallafen.Guides.UI;

namespace Tallafen.Guides
{
    public class GuidesComponent : GhostParent, IGuideSelectable
    {
        private QuadTree[] _quadTrees;
        private QuadTreeBoxContainer[] _quadTreeBoxes;

        private OutlineExt _outline;
        /// <summary>
        /// Adds an OutlineExt to the active transform's object on first access and reuses it
        /// afterwards, so ActiveTransform must already be set.
        /// </summary>
        public OutlineExt Outline
        {
            get
            {
                if (_outline == null)
                {
                    _outline = ActiveTransform.gameObject.AddComponent<OutlineExt>();
                }
                return _outline;
            }
        }
        public bool SelectionRequired { get; private set; } = false;
        /// <summary>
        /// Queried from DataManager on each access and not cached.
        /// </summary>
        public bool LoadedInCADPosition => DataManager.IsLoadedInCADPosition(this);
        public bool CanBeSelected { get; private set; } = false;

        /// <summary>
        /// MeshNode's hidden state is updated before IsCurrentlyActive changes, and the material
        /// pass runs last so it sees the new state.
        /// </summary>
        public override void SetActiveState(bool active)
        {
            var meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }

            if (!MeshNode)
                MeshNode = GetComponent<MeshNodeViewModel>();
            MeshNode.SetHiddenState(!active, false);

            IsCurrentlyActive = active;
            SetMaterialState();
        }

        /// <summary>
        /// No group check here; the pose is stored only in author mode.
        /// </summary>
        public override void SaveData(System.Guid stepId)
        {
            if (_guidesManager.IsAuthorMode)
                DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            return;
        }

        /// <summary>
        /// The stored world pose is applied as is, zero included. It is set after the active state
        /// and before the ghosts are created.
        /// </summary>
        public override void LoadAStep(System.Guid stepId)
        {
            SetActiveState(DataManager.GetActiveState(this, stepId));
            ActiveTransform.position = DataManager.GetPosition(this, stepId);
            ActiveTransform.eulerAngles = DataManager.GetRotation(this, stepId);
            SetSelectionRequirement(DataManager.GetSelectionRequiredValue(this, stepId));

            // deal with ghosts
            int numberOfGhosts = DataManager.GetNumberOfGhosts(this, stepId);

            for (int i = 0; i < numberOfGhosts; i++)
            {
                var ghost = CreateGhost();
                DataManager.SendGhostData(this, ghost, stepId, i);
            }

            // If the step has any ghosts, the component is made active even when the step stored
            // it as inactive.
            if (numberOfGhosts > 0 && !IsCurrentlyActive)
            {
                SetActiveState(true);
            }

            // Mirrors the assembly node: a required selection is registered and armed once, or
            // otherwise a label is shown once outside author and auto-playback modes.
            if (SelectionRequired)
            {
                _guidesManager.ProgressTracker.AddToSelectionRequirementsThisStep(this);
                CanBeSelected = true;
            }

            else if (!_guidesManager.IsAuthorMode && !AutoPlayback.AutoPlaybackManager.Instance.IsAutoPlaybackMode && DataManager.LabelShouldBeShowing(this, stepId)
                && !LabelManager.Instance.LabelAlreadyGenerated(MeshNode))
            {
                LabelManager.Instance.GenerateLabelOnSelection(true, MeshNode, Name);
            }

            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == this)
            {
                AuthorMenuInfoPanel.Instance.Refresh();
            }

            CanBeActivated = true;
            SetMaterialState();
        }

        /// <summary>
        /// Saves first so the step keeps the pose, then destroys the ghosts and clears the list.
        /// Entries that are already null are skipped.
        /// </summary>
        public override void UnloadAStep(System.Guid stepId)
        {
            SaveData(stepId);

            // deal with tracked ghosts if author has not done this
            foreach (var ghost in _ghostsThisStep.ToArray())
            {
                if (ghost != null)
                {
                    ghost.SetActiveState(false);
                    Destroy(ghost.gameObject);
                }
            }
            _ghostsThisStep.Clear();
            SetTargetGhost(null);
        }

        public void Select()
        {
            if (SelectionRequired && CanBeSelected)
            {
                CanBeSelected = false;
                // The label is attached to the MeshNodeViewModel found under the active transform,
                // not to the cached MeshNode.
                LabelManager.Instance.GenerateLabelOnSelection(true, ActiveTransform.GetComponentInChildren<MeshNodeViewModel>(), Name);
            }
        }

        public void SetSelectionRequirement(bool required, bool updateData = false)
        {
            SelectionRequired = required;
            if (updateData)
            {
                DataManager.SetSelectionRequired(this, _stepTracker.CurrentStep, required);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Pairing comes first so that the name
        /// and sprite can be read from the data.
        /// </summary>
        public Task InitialiseFromData(int modelsIndex, int componentsIndex)
        {
            ObjectType = GuideObjectType.Component;

            DataManager.PairWithData(this, modelsIndex, componentsIndex);
            Name = DataManager.GetName(this);
            Thumbnail = DataManager.GetSprite(this);

            SetActiveTransform(transform);
            OriginalRotation = ActiveTransform.rotation;

            GetMaxTreeLevel(ActiveTransform);

            CompInstance = ActiveTransform.GetComponent<ComponentInstance>();
            MeshNode = CompInstance.GetComponentInChildren<MeshNodeViewModel>();

            // Materials are registered before SetActiveState, because its material pass looks them
            // up through GuidesSettings.
            ReportMaterials();
            SetActiveState(false);

            _stepTracker.StartMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;

            // Inactive trees and boxes are cached too, so later enable and disable calls reach all
            // of them.
            _quadTrees = GetComponentsInChildren<QuadTree>(true);
            _quadTreeBoxes = GetComponentsInChildren<QuadTreeBoxContainer>(true);

            if (DataManager.GetConstraints(this) != null)
            {
                CompInstance.SetTransformConstraints(DataManager.GetConstraints(this));
                // Constraints are parented to this object's current transform parent, and
                // sectioning is disabled.
                CompInstance.Constraints.SetParent(transform.parent);
                CompInstance.Constraints.SetSectioningAllowed(false);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Data is created before anything else, because the sprite, CAD values and name below are
        /// read from or written to it.
        /// </summary>
        public Task InitialiseAsNew(string name, int modelsIndex, bool cadPosition)
        {
            DataManager.CreateNewComponentData(this, modelsIndex);

            ObjectType = GuideObjectType.Component;

            SetActiveTransform(transform);
            Thumbnail = DataManager.GetSprite(this);
            OriginalRotation = ActiveTransform.rotation;

            GetMaxTreeLevel(ActiveTransform);

            CompInstance = ActiveTransform.GetComponent<ComponentInstance>();
            MeshNode = CompInstance.GetComponentInChildren<MeshNodeViewModel>();

            ReportMaterials();

            // destroy quad trees and thumbnail quad tree items if they are on your new guide object
            if (GetComponentInChildren<QuadTreeManager>())
            {
                Destroy(GetComponentInChildren<QuadTreeManager>());
                foreach (var item in GetComponentsInChildren<QuadTreeItem>())
                {
                    Destroy(item);
                }
                foreach (var item in GetComponentsInChildren<QuadTreeBoxContainer>())
                {
                    Destroy(item);
                }
            }

            if (!cadPosition)
            {
                // Distance grows with the bounding-box diagonal. A diagonal of 3 with localScale.x
                // of 1 gives (0.5 + 3 / 1.5) × 1 = 2.5 units along the camera's forward direction.
                float objectSize = Vector3.Distance(CompInstance.BoundingBoxMeshBounds.min, CompInstance.BoundingBoxMeshBounds.max);
                float distanceFromPlayer = (0.5f + objectSize / (1.5f)) * ActiveTransform.localScale.x;
                ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward * distanceFromPlayer;
            }
            else
            {
                // The current pose is saved as the CAD values before the object is moved to the
                // position derived from the scenery offset.
                DataManager.SaveCADPositionValues(this, ActiveTransform.position, ActiveTransform.eulerAngles);
                ActiveTransform.position = BaseComponentManagerBase.Instance.SceneryOffset - ActiveTransform.TransformPoint(MeshNode.transform.localPosition);
            }

            SetName(name);

            _stepTracker.StartMonitoring(this);

            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;

            // A new component starts visible.
            SetActiveState(true);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The object is raised by 100 units for the wait until end of frame and lowered by the
        /// same amount after the renderers are toggled, so its position ends where it began.
        /// </summary>
        private IEnumerator HandleQuadTrees(bool active)
        {
            if (_quadTrees == null || _quadTreeBoxes == null)
            {
                _quadTrees = GetComponentsInChildren<QuadTree>(true);
                _quadTreeBoxes = GetComponentsInChildren<QuadTreeBoxContainer>(true);
            }

            ActiveTransform.position += Vector3.up * 100f;
            yield return new WaitForEndOfFrame();

            if (!active)
            {
                SetQuadTreesEnabledState(false);
            }

            var meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }

            ActiveTransform.position -= Vector3.up * 100f;

            if (active || (!active && GuidesSettings.Instance.HiddenObjectsVisible))
            {
                SetQuadTreesEnabledState(true);

                foreach (var tree in _quadTrees)
                {
                    tree.ReestablishRenderingMode();
                }
            }
        }

        /// <summary>
        /// Does nothing until both caches exist. Each QuadTree is expected to have a Collider,
        /// which is toggled along with the tree.
        /// </summary>
        private void SetQuadTreesEnabledState(bool enabled)
        {
            if (_quadTrees == null || _quadTreeBoxes == null)
            {
                return;
            }
            foreach (var tree in _quadTrees)
            {
                tree.GetComponent<Collider>().enabled = enabled;
                tree.enabled = enabled;
            }
            foreach (var tree in _quadTreeBoxes)
                tree.enabled = enabled;
        }

        /// <summary>
        /// Registers the material of each CADModel-layer renderer, so GetMaterialForRenderer can
        /// later restore it.
        /// </summary>
        private void ReportMaterials()
        {
            var meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    GuidesSettings.Instance.AddMaterialToDictionary(meshRenderer);
                }
            }
        }

        /// <summary>
        /// Uses the hidden material only when the component is inactive and hidden objects are
        /// visible; otherwise it restores the material registered by ReportMaterials.
        /// </summary>
        private void SetMaterialState(bool onShowHidden = false)
        {
            var renderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in renderers)
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.material = !IsCurrentlyActive && GuidesSettings.Instance.HiddenObjectsVisible ? BaseGlobalMaterialsManager.Instance.HiddenMat : GuidesSettings.Instance.GetMaterialForRenderer(meshRenderer);
                }
            }

            // On a show-hidden change while the component is inactive, the renderer enable state
            // is reapplied. The nested SetActiveState call passes the default false, so the calls
            // do not repeat.
            if (onShowHidden && !IsCurrentlyActive)
            {
                SetActiveState(false);
            }
        }

        protected override void OnDestroy()
        {
            // A null step tracker is tolerated, so a component destroyed before it was monitored
            // can still unsubscribe before the base cleanup runs.
            if (_stepTracker != null)
            {
                _stepTracker.StopMonitoring(this);
            }
            GuidesSettings.Instance.OnShowHiddenChanged -= SetMaterialState;
            base.OnDestroy();
        }
    }
}

/*
 * Groups several GuideAssemblyNode objects under one guide object whose state is saved and
 * restored per step. A group is built either from stored group data or from one node picked while
 * authoring. The first node added becomes CoreNode, and CoreNode's parent and CAD pose decide
 * where the group sits when it is assembled. LoadAStep reads the group's assembled, active, pose,
 * ghost and selection-requirement values for a step from the data manager and applies them.
 * UnloadAStep saves the pose and destroys that step's ghosts. A required selection is registered
 * with the progress tracker and, once the group is selected, produces a correct-selection label
 * through LabelManager.
 */
using Tallafen.Guides.UI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;
using XR.ProductStructure;
using XR.Utility;
using TS_Outlines;

namespace Tallafen.Guides.AssemblyGroups
{
    public class AssemblyNodeGroup : GhostParent, IGuideSelectable
    {
        /// <summary>
        /// Nodes are appended in the order they are added, and the first one added becomes
        /// CoreNode.
        /// </summary>
        private List<GuideAssemblyNode> _nodesInGroup = new List<GuideAssemblyNode>();

        public ReadOnlyCollection<GuideAssemblyNode> NodesInGroup => _nodesInGroup.AsReadOnly();

        public GuideAssembly ParentAssembly { get; private set; }

        public GuideAssemblyNode CoreNode { get; private set; }

        /// <summary>
        /// The group has no outline of its own, so this always returns null.
        /// </summary>
        public OutlineExt Outline => null;

        public bool SelectionRequired { get; private set; }

        public bool CanBeSelected { get; private set; }

        public bool IsAssembled { get; private set; }

        private GuideDataManager _dataManager => _guidesManager.DataManager;

        #region Public Methods

        /// <summary>
        /// IsCurrentlyActive is set first, and then every member node receives the same state.
        /// </summary>
        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            foreach (var node in NodesInGroup)
            {
                node.SetActiveState(active);
            }
        }

        /// <summary>
        /// After the base rename, each member node is handed this group again through SetGroup.
        /// </summary>
        public override void SetName(string name)
        {
            base.SetName(name);

            foreach (var node in NodesInGroup)
            {
                node.SetGroup(this);
            }
        }

        /// <summary>
        /// Deleting a group deletes the whole parent assembly, not only this group.
        /// </summary>
        public override void Delete()
        {
            ParentAssembly.Delete();
        }

        public override void SaveData(System.Guid stepId)
        {
            // The world pose is written only in author mode, so in other modes leaving a step
            // never changes the stored data.
            if (_guidesManager.IsAuthorMode)
            {
                _dataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        public override void LoadAStep(System.Guid stepId)
        {
            // The earlier state is kept so that thumbnails are regenerated only when the assembled
            // state actually flips during this load.
            bool previousState = IsAssembled;
            SetAssembledState(DataManager.GetAssembledState(this, stepId));

            if (IsAssembled)
            {
                // When assembled, the active state is read for the nearest GuideAssemblyNode on
                // this object or its parents, not for the group itself.
                SetActiveState(DataManager.GetActiveState(GetComponentInParent<GuideAssemblyNode>(), stepId));

                // The stored local pose of CoreNode is turned into world space through
                // CoreNode.Parent. For example, a parent turned 90° about Y with a stored local
                // rotation of (0,0,0) gives a world rotation of 90° about Y.
                Vector3 pos = CoreNode.Parent.TransformPoint(DataManager.GetAssembledLocalPosition(CoreNode));
                Quaternion rot = CoreNode.Parent.rotation * Quaternion.Euler(DataManager.GetAssembledLocalRotation(CoreNode));
                SetPositionAndRotation(pos, rot);
                ActiveTransform.parent = CoreNode.Parent;
            }
            else
            {
                // The group is reparented under the scenery before its stored world pose is
                // applied.
                ActiveTransform.parent = ParentAssembly.SceneryTransform;

                SetActiveState(DataManager.GetActiveState(this, stepId));

                // A stored position of Vector3.zero is taken to mean that no position was saved,
                // so the current pose is kept.
                if (DataManager.GetPosition(this, stepId) != Vector3.zero)
                {
                    SetPositionAndRotation(DataManager.GetPosition(this, stepId), Quaternion.Euler(DataManager.GetRotation(this, stepId)));
                }

                // Ghosts are rebuilt from step data, and each ghost is filled from its own index
                // i.
                int numGhosts = DataManager.GetNumberOfGhosts(this, stepId);
                for (int i = 0; i < numGhosts; i++)
                {
                    var ghost = CreateGhost(false);
                    DataManager.SendGhostData(this, ghost, stepId, i);
                }

                // A group that has ghosts this step is forced active so that those ghosts show.
                if (numGhosts > 0 && !IsCurrentlyActive)
                {
                    SetActiveState(true);
                }
            }

            if (previousState != IsAssembled)
            {
                foreach (var node in CoreNode.CADNode.Assembly.Nodes)
                {
                    node.MarkForThumbnailRegeneration();
                }
            }

            // A required selection registers the group with the progress tracker and re-arms
            // CanBeSelected so that Select can fire once. Otherwise, outside author mode and auto
            // playback, the label is created straight away if the step data asks for it and none
            // exists yet for CoreNode's mesh.
            SetSelectionRequirement(DataManager.GetSelectionRequiredValue(this, stepId));

            if (SelectionRequired)
            {
                _guidesManager.ProgressTracker.AddToSelectionRequirementsThisStep(this);
                CanBeSelected = true;
            }
            else
            {
                if (!_guidesManager.IsAuthorMode && !AutoPlayback.AutoPlaybackManager.Instance.IsAutoPlaybackMode && DataManager.LabelShouldBeShowing(this, stepId) && !Labels.LabelManager.Instance.LabelAlreadyGenerated(CoreNode.MeshNode))
                {
                    Labels.LabelManager.Instance.GenerateLabelOnSelection(true, CoreNode.MeshNode, Name);
                }
            }

            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == this)
            {
                AuthorMenuInfoPanel.Instance.Refresh(false);
            }

            CanBeActivated = true;
        }

        public override void UnloadAStep(System.Guid stepId)
        {
            SaveData(stepId);
            // The loop runs over a copy of GhostsThisStep, so any change to that collection while
            // ghosts are deactivated and destroyed does not affect it.
            foreach (var ghost in new List<GuidesGhost>(GhostsThisStep))
            {
                ghost.SetActiveState(false);
                Destroy(ghost.gameObject);
            }
            SetTargetGhost(null);
        }
        #endregion

        #region Creation & Deletion Methods

        /// <summary>
        /// The group entry is chosen by groupsIndex in the assembly's stored groups. Its node names
        /// are looked up in the CAD assembly, and the first one found becomes CoreNode. The
        /// bounding box, step monitoring and the awaited thumbnail come only after all nodes have
        /// joined.
        /// </summary>
        public async Task InitialiseFromData(GuideAssembly parentAssembly, int groupsIndex)
        {
            ObjectType = GuideObjectType.AssemblyNodeGroup;
            SetActiveTransform(transform);
            ParentAssembly = parentAssembly;
            Name = DataManager.GetNodeGroups(parentAssembly)[groupsIndex].GroupName;

            DataManager.PairWithData(this, 0, groupsIndex);

            CompInstance = BaseComponentInstance.EnsureComponentInstance(gameObject, transform);

            MeshNode = GetComponent<MeshNodeViewModel>();

            foreach (string guideObjectName in new List<string>(DataManager.GetNodeGroups(parentAssembly)[groupsIndex].Nodes))
            {
                GuideAssemblyNode pairedNode = ParentAssembly.CADAssembly.GetNode(guideObjectName).GuidesNodeComponent;
                if (CoreNode == null)
                {
                    CoreNode = pairedNode;
                }
                _nodesInGroup.Add(pairedNode);
                pairedNode.SetGroup(this);
            }

            CompInstance.SetBoundingBox(ActiveTransform.RendererBounds().center, ActiveTransform.RendererBounds().size);

            _stepTracker.StartMonitoring(this);

            Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);
        }

        public async Task InitialiseAndAddNode(GuideAssembly parentAssembly, string name, GuideAssemblyNode nodeToAdd)
        {
            ObjectType = GuideObjectType.AssemblyNodeGroup;
            SetActiveTransform(transform);
            ParentAssembly = parentAssembly;
            Name = name;

            // New group data is created before the node is added, because AddNodeToGroup records
            // the node against this group's data.
            DataManager.CreateNewGroupData(this);

            CompInstance = BaseComponentInstance.EnsureComponentInstance(gameObject, transform);

            MeshNode = GetComponent<MeshNodeViewModel>();

            // The group starts at the world pose of its first node.
            ActiveTransform.position = nodeToAdd.ActiveTransform.position;
            ActiveTransform.eulerAngles = nodeToAdd.ActiveTransform.eulerAngles;

            await AddNodeToGroup(nodeToAdd);

            SetActiveState(true);
            SetAssembledState(false);

            // Steps before the top node's first active step are hidden, and steps after it are
            // shown; the first active step itself is left unchanged. Every step before the current
            // one also receives the current position.
            foreach (var step in DataManager.Steps)
            {
                if (StepTracker.Instance.StepIsBefore(step, DataManager.GetFirstActiveStepOfAssemblyNode(ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent)))
                {
                    SetVisibilityStateOnStep(false, step);
                }

                if (StepTracker.Instance.StepIsAfter(step, DataManager.GetFirstActiveStepOfAssemblyNode(ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent)))
                {
                    SetVisibilityStateOnStep(true, step);
                }

                if (StepTracker.Instance.StepIsBefore(step, _stepTracker.CurrentStep))
                {
                    CopyCurrentPositionToGivenStep(step, false);
                }
            }

            _stepTracker.StartMonitoring(this);
            Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);

            AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(this, forceRefresh: true);
        }

        public async Task AddNodeToGroup(GuideAssemblyNode nodeToAdd)
        {
            // Only the first node added becomes CoreNode; later nodes never replace it.
            if (CoreNode == null)
            {
                CoreNode = nodeToAdd;
            }

            _nodesInGroup.Add(nodeToAdd);
            nodeToAdd.SetGroup(this);

            DataManager.AddNodeToGroup(nodeToAdd, this);

            // The bounding box is reset from Bounds after every addition so that it covers the new
            // member.
            CompInstance.SetBoundingBox(Bounds.center, Bounds.size);

            Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);

            // The outline on the added node's CAD node is removed, since the node is now handled
            // as part of the group.
            ActiveOutlineEffects.Remove(nodeToAdd.CADNode, manualRequest: false);

            AuthorMenuInfoPanel.Instance.Refresh(false);
        }

        public async Task RemoveNodeFromGroup(GuideAssemblyNode nodeToRemove)
        {
            // The data entry is removed before the in-memory list changes.
            DataManager.RemoveNodeFromGroup(nodeToRemove, this);

            _nodesInGroup.Remove(nodeToRemove);
            nodeToRemove.SetGroup(null);

            // Ghosts and the thumbnail are rebuilt only when more than one node remains; with one
            // or none left, neither is rebuilt.
            if (_nodesInGroup.Count > 1)
            {
                RecreateGhosts();
                Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);
            }

            ActiveOutlineEffects.Remove(nodeToRemove, manualRequest: false);

            AuthorMenuInfoPanel.Instance.Refresh(false);
        }

        #endregion

        #region Rearrange Object Methods

        public void SetAssembledState(bool assembled, bool updateData = false)
        {
            IsAssembled = assembled;

            // An assembled group hangs under CoreNode.Parent; otherwise it hangs under the
            // assembly's scenery.
            transform.parent = IsAssembled ? CoreNode.Parent : ParentAssembly.SceneryTransform;

            if (assembled)
            {
                // When assembled, the group snaps to CoreNode's CAD local pose.
                SetLocalPositionAndRotation(CoreNode.CADPosition, CoreNode.CADRotation);
            }

            if (updateData)
            {
                // The state is written to the current step only when updateData is true.
                DataManager.SetAssembledState(this, StepTracker.Instance.CurrentStep, assembled);
            }

            // Unlike LoadAStep, this marks the thumbnails every time, whether or not the state
            // changed.
            foreach (var node in CoreNode.CADNode.Assembly.Nodes)
            {
                node.MarkForThumbnailRegeneration();
            }
        }

        public void MoveToOriginalPosition()
        {
            // Members are detached before they move so that moving the group afterwards does not
            // carry them along. The group then takes CoreNode's new world pose, and the members
            // are reattached under it.
            foreach (var node in NodesInGroup)
            {
                node.SetParent(null);
                node.MoveToOriginalPosition();
            }

            SetPositionAndRotation(CoreNode.ActiveTransform.position, CoreNode.ActiveTransform.rotation);

            foreach (var node in NodesInGroup)
            {
                node.SetParent(ActiveTransform);
            }
        }

        public void SetSelectionRequirement(bool required, bool updateData = false)
        {
            SelectionRequired = required;

            // The requirement is persisted by saving the object's data for the current step
            // together with its current world pose.
            if (updateData)
            {
                DataManager.SaveGuideObjectDataOnStep(this, _stepTracker.CurrentStep, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        public void Select()
        {
            // A label appears only on the first Select after a step load with a requirement,
            // because CanBeSelected is cleared here.
            if (SelectionRequired && CanBeSelected)
            {
                CanBeSelected = false;
                Labels.LabelManager.Instance.GenerateLabelOnSelection(true, CoreNode.MeshNode, Name);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            ActiveTransform.position = position;
            ActiveTransform.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPos, Quaternion localRot)
        {
            ActiveTransform.localPosition = localPos;
            ActiveTransform.localRotation = localRot;
        }

        #endregion

        #region Private Methods

        private void RecreateGhosts()
        {
            // Unloading saves the pose and destroys the step's ghosts, any ghosts still listed are
            // deleted, and reloading the current step rebuilds them from data.
            UnloadAStep(_stepTracker.CurrentStep);
            foreach (var ghost in _ghostsThisStep.ToArray())
            {
                ghost.Delete();
            }

            LoadAStep(_stepTracker.CurrentStep);
        }

        #endregion

        /// <summary>
        /// Ghosts are cleared and step monitoring stops so that the tracker no longer calls into a
        /// destroyed group.
        /// </summary>
        private void OnDestroy()
        {
            ClearGhosts();
            _stepTracker.StopMonitoring(this);
        }
    }
}

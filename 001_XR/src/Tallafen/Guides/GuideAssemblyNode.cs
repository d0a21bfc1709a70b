/*
 * Binds one CADNode of a guide assembly to the guide step system and keeps its per-step state:
 * loading a step reads assembled state, visibility, pose, ghosts, selection requirement and
 * automover linking from DataManager and applies them, and unloading a step saves the pose and
 * destroys that step's ghosts. An assembled node is parented under its CAD parent's transform at
 * the stored CAD local pose. An unassembled node sits under the assembly's scenery transform at a
 * stored world pose. InitialiseFromData pairs the node with existing data, while InitialiseAsNew
 * creates data and seeds visibility and poses across steps; both register the node with the CAD
 * node, start step monitoring and subscribe to the show-hidden event, which OnDestroy undoes.
 * While a node belongs to a group, step loading, unloading and saving are skipped, and many state
 * changes mark every CAD ancestor for thumbnail regeneration.
 */
using System.Linq;
using System.Threading.Tasks;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.Ghosts;
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using TS_Outlines;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;
using XR.QuadTree;

namespace Tallafen.Guides
{
    public class GuideAssemblyNode : GhostParent, IGuideSelectable
    {
        public GuideAssembly ParentAssembly { get; private set; }
        public CADNode CADNode => _cadNode;

        /// <summary>
        /// Null for a root CAD node; assembled placement and MoveToOriginalPosition compute poses
        /// relative to this transform, so they expect a non-null value, whereas Reattach checks for
        /// null first.
        /// </summary>
        public Transform Parent => _cadNode.Parent == null ? null : _cadNode.Parent.Transform;

        public OutlineExt Outline => _cadNode.Outline;
        public bool SelectionRequired { get; private set; } = false;
        public bool CanBeSelected { get; private set; } = false;
        public bool IsAssembled { get; private set; } = false;
        private bool _linkAutomovers;
        private CADNode _cadNode;

        /// <summary>
        /// Valid only after ParentAssembly is set and the CAD node has been given this component
        /// through SetGuidesNodeComponent; both initialisers do that before their first IsTopNode
        /// check.
        /// </summary>
        public bool IsTopNode => ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent == this;
        /// <summary>
        /// Only meaningful on the top node: the getter reports false for any other node, and the
        /// setter ignores writes there, so child nodes never hold a true value.
        /// </summary>
        public bool LinkAutomovers
        {
            get
            {
                return IsTopNode ? _linkAutomovers : false;
            }
            set
            {
                if (IsTopNode) _linkAutomovers = value;
            }
        }

        public AssemblyNodeGroup Group { get; private set; }
        public bool IsInGroup => Group != null;

        private QuadTree[] _quadTrees;
        private QuadTreeBoxContainer[] _quadTreeBoxes;

        /// <summary>
        /// The assembled pose is local to the CAD parent's transform, and the rotation is stored as
        /// Euler angles and converted here.
        /// </summary>
        public Vector3 CADPosition => DataManager.GetAssembledLocalPosition(this);
        public Quaternion CADRotation => Quaternion.Euler(DataManager.GetAssembledLocalRotation(this));

        /// <summary>
        /// When HiddenObjectsVisible is on, renderers and colliders stay enabled even for an
        /// inactive node, so SetMaterialState can draw it with the hidden material instead of
        /// removing it. Each renderer on these layers is expected to carry a MeshCollider.
        /// </summary>
        public override void SetActiveState(bool active)
        {
            var meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }
            // MeshNode is fetched here if it is not yet cached, so this method also works when it
            // runs before an initialiser has set MeshNode.
            if (!MeshNode)
                MeshNode = GetComponent<MeshNodeViewModel>();

            // IsCurrentlyActive has to be set before SetMaterialState, because that method chooses
            // the material from it.
            IsCurrentlyActive = active;
            SetMaterialState();
            MeshNode.SetHiddenState(!IsCurrentlyActive, true);
        }

        /// <summary>
        /// Stores the world position and Euler angles for the step, and only in author mode.
        /// Grouped nodes store nothing here.
        /// </summary>
        public override void SaveData(System.Guid stepId)
        {
            if (IsInGroup)
                return;

            var nodePosition = ActiveTransform.position;
            var nodeRotation = ActiveTransform.eulerAngles;
            if (_guidesManager.IsAuthorMode)
                DataManager.SaveGuideObjectDataOnStep(this, stepId, nodePosition, nodeRotation);
            return;
        }

        /// <summary>
        /// Keeps the current world position and resets the rotation to the one captured when the
        /// node was initialised.
        /// </summary>
        public override void RestoreOrientation()
        {
            SetNodePosition(ActiveTransform.position, OriginalRotation);
        }

        /// <summary>
        /// The order matters: the assembled state decides the parent, the parent decides how the
        /// pose is read, and selection and label handling run only after the node is placed and its
        /// ghosts exist.
        /// </summary>
        public override void LoadAStep(System.Guid stepId)
        {
            if (IsInGroup)
                return;

            // The previous state is kept so that thumbnails are regenerated only when the
            // assembled state flips.
            bool isAssembledPreviously = IsAssembled;
            // This call already reparents the node and applies the CAD local pose; without
            // updateData it writes nothing back to the step data.
            SetAssembledState(DataManager.GetAssembledState(this, stepId));

            if (IsAssembled)
            {
                SetParent(Parent);
                // GetComponentInParent searches this GameObject before its ancestors.
                SetActiveState(DataManager.GetActiveState(GetComponentInParent<GuideAssemblyNode>(), stepId));
                // Converts the stored CAD local pose into a world pose through the CAD parent,
                // giving the same placement as setting the local pose directly.
                Vector3 pos = Parent.TransformPoint(DataManager.GetAssembledLocalPosition(this));
                Quaternion rotation = Parent.rotation * Quaternion.Euler(DataManager.GetAssembledLocalRotation(this));
                SetNodePosition(pos, rotation);
            }
            else
            {
                SetParent(ParentAssembly.SceneryTransform);
                SetActiveState(DataManager.GetActiveState(this, stepId));
                // A stored position of exactly Vector3.zero counts as no recorded pose, and the
                // current pose is kept. A node that was really saved at the world origin is
                // therefore not moved on load.
                if (DataManager.GetPosition(this, stepId) != Vector3.zero)
                {
                    Vector3 pos = DataManager.GetPosition(this, stepId);
                    Vector3 rotation = DataManager.GetRotation(this, stepId);
                    SetNodePosition(pos, rotation);
                }

                // One ghost is created for each stored index from 0 to count minus 1, and each is
                // filled from that index's data.
                int numberOfGhosts = DataManager.GetNumberOfGhosts(this, stepId);

                for (int i = 0; i < numberOfGhosts; i++)
                {
                    var ghost = CreateGhost();
                    DataManager.SendGhostData(this, ghost, stepId, i);
                }

                // If the step has any ghosts, the node is made active even when the step stored it
                // as inactive.
                if (numberOfGhosts > 0 && !IsCurrentlyActive)
                {
                    SetActiveState(true);
                }
            }

            // forces thumbnail regenerations for the parents if the assembling state has changed, so thumbnails better reflect exploded/assembled views
            // most notable in confirm part validation
            if (isAssembledPreviously != IsAssembled)
            {
                foreach (var ancestor in _cadNode.Ancestors)
                {
                    ancestor.MarkForThumbnailRegeneration();
                }
            }

            // This read does not use updateData, so loading a step never writes the selection
            // requirement back.
            SetSelectionRequirement(DataManager.GetSelectionRequiredValue(this, stepId));

            if (IsTopNode)
            {
                SetLinkAutomoversState(DataManager.GetLinkAutomoversState(this, stepId));
            }

            // A node that requires selection is registered with the progress tracker and armed for
            // exactly one Select. Otherwise, outside author and auto-playback modes, a label is
            // generated once when the data asks for one.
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

            // The info panel is refreshed only when it is showing this node, so it reflects the
            // state that was just loaded.
            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == this)
            {
                AuthorMenuInfoPanel.Instance.Refresh();
            }

            // The final material pass runs after every active-state change above, so the rendered
            // material matches the last IsCurrentlyActive.
            CanBeActivated = true;
            SetMaterialState();
        }

        /// <summary>
        /// Grouped nodes return at once, leaving their pose and ghosts to the group.
        /// </summary>
        public override void UnloadAStep(System.Guid stepId)
        {
            if (IsInGroup)
                return;

            // The pose is saved before the ghosts are destroyed, so the step keeps the node's own
            // position.
            SaveData(stepId);

            // deal with tracked ghosts if author has not done this
            foreach (var ghost in GhostsThisStep.ToArray())
            {
                ghost.SetActiveState(false);
                UnityEngine.GameObject.Destroy(ghost.gameObject);
            }
            SetTargetGhost(null);
        }

        /// <summary>
        /// PairWithData must come before GetName and GetConstraints, which read the paired data.
        /// The method may yield while it awaits the CAD thumbnail for a non-top node.
        /// </summary>
        public async Task InitialiseFromData(CADNode cadNode, GuideAssembly parentAssembly)
        {
            ObjectType = GuideObjectType.AssemblyNode;
            SetActiveTransform(transform);
            OriginalRotation = ActiveTransform.rotation;
            ParentAssembly = parentAssembly;
            // The component instance is anchored to the parent of the top node's transform,
            // whereas InitialiseAsNew uses the top node's transform itself.
            CompInstance = BaseComponentInstance.EnsureComponentInstance(transform.gameObject, ParentAssembly.CADAssembly.TopNode.Transform.parent);
            MeshNode = GetComponent<MeshNodeViewModel>();
            if (MeshNode == null)
                Debug.LogError("Mesh node not found!");

            _cadNode = cadNode;
            // Registering here makes IsTopNode usable for the rest of initialisation.
            _cadNode.SetGuidesNodeComponent(this);
            DataManager.PairWithData(this);
            Name = DataManager.GetName(this);
            if (IsTopNode)
            {
                Thumbnail = ParentAssembly.Thumbnail;
            }
            else
            {
                Thumbnail = await _cadNode.GetThumbnail();
            }

            // The node starts under the scenery transform; a later LoadAStep moves it under its
            // CAD parent if it is assembled.
            transform.parent = ParentAssembly.SceneryTransform;

            // Constraints work in the CAD parent's space and use local original positions, and
            // sectioning is disabled for them.
            if (DataManager.GetConstraints(this) != null)
            {
                CompInstance.SetTransformConstraints(DataManager.GetConstraints(this));
                CompInstance.Constraints.SetParent(CADNode.Parent.Transform);
                CompInstance.Constraints.SetSectioningAllowed(false);
                CompInstance.Constraints.UseLocalOriginalPositions = true;
            }

            // force thumbnails to redraw based on new name
            cadNode.MarkForThumbnailRegeneration();
            foreach (var ancestor in cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }

            // Monitoring starts only after the data, name, thumbnail and constraints are all in
            // place.
            _stepTracker.StartMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;
            // The node stays hidden until a loaded step sets its active state.
            SetActiveState(false);
        }
        /// <summary>
        /// Creates this node's data first, then seeds per-step visibility and copies the current
        /// pose into earlier steps, and ends visible and unassembled in the current step.
        /// </summary>
        public async Task InitialiseAsNew(CADNode cadNode, GuideAssembly parentAssembly)
        {
            ObjectType = GuideObjectType.AssemblyNode;
            SetActiveTransform(transform);
            OriginalRotation = ActiveTransform.rotation;
            _cadNode = cadNode;
            _cadNode.SetGuidesNodeComponent(this);
            Name = _cadNode.CADName;
            ParentAssembly = parentAssembly;
            CompInstance = BaseComponentInstance.EnsureComponentInstance(transform.gameObject, ParentAssembly.CADAssembly.TopNode.Transform);
            MeshNode = GetComponent<MeshNodeViewModel>();
            if (MeshNode == null)
                Debug.LogError("Mesh node not found!");
            // The data has to exist before SetVisibilityStateOnStep and
            // CopyCurrentPositionToGivenStep write to it.
            DataManager.CreateNewAssemblyNodeData(this);

            // data case-specific
            if (IsTopNode)
            {
                foreach (var step in _stepTracker.PreviousSteps)
                {
                    SetVisibilityStateOnStep(false, step);
                }

                foreach (var step in _stepTracker.FutureSteps)
                {
                    SetVisibilityStateOnStep(true, step);
                }
                SetVisibilityStateOnStep(true, _stepTracker.CurrentStep);
            }
            else
            {
                // A child follows the top node's first active step. For steps A, B, C and D with
                // the top node first active on C, A and B are hidden, D is visible, and C itself
                // is left unchanged.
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
                }
            }

            // this relies on the visibility being right for the steps
            foreach (var step in DataManager.Steps)
            {
                // Only steps strictly before the current one get the pose. With current step C,
                // steps A and B receive it, and later steps keep their own values.
                if (StepTracker.Instance.StepIsBefore(step, _stepTracker.CurrentStep))
                {
                    CopyCurrentPositionToGivenStep(step);
                }
            }

            // The name starts as the CAD name and is re-read here in case data creation or seeding
            // changed it.
            Name = DataManager.GetName(this);
            if (IsTopNode)
            {
                Thumbnail = ParentAssembly.Thumbnail;
            }
            else
            {
                Thumbnail = await _cadNode.GetThumbnail();
            }

            SetParent(ParentAssembly.SceneryTransform);

            // force thumbnails to redraw based on new name
            foreach (var ancestor in cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }

            _stepTracker.StartMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;
            // The new node starts unassembled and visible in the current step.
            SetAssembledState(false);
            SetActiveState(true);
        }

        /// <summary>
        /// Returns the node to its CAD parent at the CAD local pose, removes its guide data, resets
        /// constraints and destroys only this component. The GameObject stays in place, and
        /// OnDestroy then unsubscribes it.
        /// </summary>
        public void Reattach()
        {
            if (Parent != null)
            {
                SetParent(Parent);
            }
            GuidesManipulationHandler.EndManipulation();
            AuthorMenuInfoPanel.Instance.ClearOutlineEffects();

            SetNodeLocalPosition(CADPosition, CADRotation.eulerAngles);
            // The reattached part follows the top node's visibility.
            if (!ParentAssembly.TopNode.IsCurrentlyActive)
                SetActiveState(false);

            DataManager.RemoveFromData(this);

            foreach (var ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }
            CompInstance.Constraints.ResetConstraints();
            Destroy(this);
        }

        /// <summary>
        /// Computes the CAD world pose from the parent's transform. The pose is saved for the
        /// current step only when the node is not grouped.
        /// </summary>
        public void MoveToOriginalPosition()
        {
            var position = Parent.TransformPoint(CADPosition);
            var rotation = Parent.rotation * CADRotation;

            SetNodePosition(position, rotation);
            if (!IsInGroup)
            {
                DataManager.SaveGuideObjectDataOnStep(this, _stepTracker.CurrentStep, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        /// <summary>
        /// Reparents the node under the group so that the node's offset inside the group equals the
        /// CAD arrangement, then restores the group's previous world pose.
        /// </summary>
        public void SetGroup(AssemblyNodeGroup group)
        {
            if (group != null)
            {
                // For the core node, the group is moved onto the node's CAD pose and the node sits
                // at zero local offset. The group is then moved back to the node's earlier pose,
                // so the node appears not to move.
                if (group.CoreNode == this)
                {
                    var defaultPos = ActiveTransform.position;
                    var defaultRot = ActiveTransform.eulerAngles;

                    MoveToOriginalPosition();
                    group.SetPositionAndRotation(ActiveTransform.position, ActiveTransform.rotation);
                    SetParent(group.ActiveTransform);
                    SetNodeLocalPosition(Vector3.zero, Vector3.zero);

                    group.SetPositionAndRotation(defaultPos, Quaternion.Euler(defaultRot));
                }
                else
                {
                    // For any other node, the group and the node are both moved to their CAD poses
                    // before parenting, so the child's local offset equals the CAD relative
                    // offset. Restoring the group's pose then carries the node along.
                    var groupPos = group.ActiveTransform.position;
                    var groupRot = group.ActiveTransform.rotation;

                    group.MoveToOriginalPosition();
                    MoveToOriginalPosition();

                    SetParent(group.ActiveTransform);
                    group.SetPositionAndRotation(groupPos, groupRot);
                }
            }

            else
                SetParent(ParentAssembly.SceneryAssembly.transform);

            ClearGhosts();
            // Group is assigned only after MoveToOriginalPosition ran. For a node that was not
            // grouped before, those calls still save the pose to the current step.
            Group = group;

            // thumbnail regen
            foreach (var ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }
        }
        /// <summary>
        /// This is async void, so callers cannot await or observe when the node has been added to
        /// the group.
        /// </summary>
        public async void AddToGroup(string groupName)
        {
            await ParentAssembly.AddNodeToGroup(this, groupName);
        }

        /// <summary>
        /// Ghosts are not cleared here. Setting the parent keeps the world pose, so the node stays
        /// where the group left it.
        /// </summary>
        public void RemoveFromGroup()
        {
            Group = null;
            SetParent(ParentAssembly.SceneryTransform);

            foreach (var ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }
        }

        /// <summary>
        /// Works only once per loaded step: CanBeSelected is cleared until the next LoadAStep arms
        /// it again.
        /// </summary>
        public void Select()
        {
            if (SelectionRequired && CanBeSelected)
            {
                CanBeSelected = false;
                LabelManager.Instance.GenerateLabelOnSelection(true, MeshNode, Name);
            }
        }

        /// <summary>
        /// With updateData, the value is written for the step tracker's current step.
        /// </summary>
        public void SetSelectionRequirement(bool required, bool updateData = false)
        {
            SelectionRequired = required;
            if (updateData)
            {
                DataManager.SetSelectionRequired(this, StepTracker.Instance.CurrentStep, required);
            }
        }

        public void SetLinkAutomoversState(bool link, bool updateData = false)
        {
            if (!IsTopNode)
                return;

            LinkAutomovers = link;
            if (updateData)
            {
                DataManager.SetLinkAutomoversState(this, StepTracker.Instance.CurrentStep, link);
            }
        }

        /// <summary>
        /// The node is reparented before the CAD local pose is applied, so the pose is read in the
        /// new parent's space. When unassembled, the node keeps its world pose.
        /// </summary>
        public void SetAssembledState(bool assembled, bool updateData = false)
        {
            IsAssembled = assembled;
            SetParent(IsAssembled ? Parent : ParentAssembly.SceneryTransform);

            if (assembled)
            {
                SetNodeLocalPosition(DataManager.GetCADPosition(this), DataManager.GetCADRotation(this));
            }

            if (updateData)
                DataManager.SetAssembledState(this, StepTracker.Instance.CurrentStep, assembled);

            // thumbnail regen
            foreach (var ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }
        }

        public void SetNodeLocalPosition(Vector3 localPos, Vector3 localRot)
        {
            ActiveTransform.localPosition = localPos;
            ActiveTransform.localEulerAngles = localRot;
        }

        /// <summary>
        /// Assigning Transform.parent keeps the world pose, so callers that need a CAD placement
        /// set the local pose afterwards.
        /// </summary>
        public void SetParent(Transform parent)
        {
            ActiveTransform.parent = parent;
        }

        /// <summary>
        /// The top node always uses the assembly's thumbnail, so this setter ignores it.
        /// </summary>
        public void SetThumbnail(Sprite thumbnail)
        {
            if (IsTopNode)
                return;

            Thumbnail = thumbnail;
        }

        protected override void SnapToGhost()
        {
            base.SnapToGhost();
            // After the base handling, the node takes the target ghost's world pose.
            SetNodePosition(TargetGhost.ActiveTransform.position, TargetGhost.ActiveTransform.rotation);
        }

        /// <summary>
        /// Trees and boxes are cached on the first call that reaches the enable branch. Before
        /// that, the disable step has nothing to act on.
        /// </summary>
        private void HandleQuadTrees(bool active)
        {
            if (!active)
            {
                SetQuadTreesEnabledState(false);
            }

            var meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }

            // The trees are enabled again when the node is active or when hidden objects are
            // shown.
            if (active || (!active && GuidesSettings.Instance.HiddenObjectsVisible))
            {
                SetQuadTreesEnabledState(true);

                if (_quadTrees == null)
                    _quadTrees = GetComponentsInChildren<QuadTree>();
                if (_quadTreeBoxes == null)
                    _quadTreeBoxes = GetComponentsInChildren<QuadTreeBoxContainer>();

                foreach (var tree in _quadTrees)
                {
                    tree.ReestablishRenderingMode();
                }
            }
        }

        private void SetQuadTreesEnabledState(bool enabled)
        {
            if (_quadTrees != null)
            {
                foreach (var tree in _quadTrees)
                    tree.enabled = enabled;
            }

            if (_quadTreeBoxes != null)
            {
                foreach (var tree in _quadTreeBoxes)
                    tree.enabled = enabled;
            }
        }

        /// <summary>
        /// Swaps to the hidden material only when the node is inactive and hidden objects are
        /// visible; otherwise the assembly's recorded original material is used. Every renderer on
        /// these layers is expected to have an entry in OriginalMaterials.
        /// </summary>
        private void SetMaterialState(bool onShowHidden = false)
        {
            var renderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (var meshRenderer in renderers)
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning"))
                {
                    meshRenderer.material = !IsCurrentlyActive && GuidesSettings.Instance.HiddenObjectsVisible ? XR.General.BaseGlobalMaterialsManager.Instance.HiddenMat : ParentAssembly.OriginalMaterials[meshRenderer];
                }
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.material = !IsCurrentlyActive && GuidesSettings.Instance.HiddenObjectsVisible ? XR.General.BaseGlobalMaterialsManager.Instance.HiddenMat : ParentAssembly.OriginalMaterials[meshRenderer];
                }
            }

            // When the show-hidden setting changes while the node is inactive, the visibility is
            // reapplied. SetActiveState calls back into this method with the default false, so the
            // calls do not repeat.
            if (onShowHidden && !IsCurrentlyActive)
            {
                SetActiveState(false);
            }
        }

        /// <summary>
        /// Sets world pose; the Quaternion overload converts to Euler angles and forwards here.
        /// </summary>
        private void SetNodePosition(Vector3 position, Vector3 rotation)
        {
            ActiveTransform.position = position;
            ActiveTransform.eulerAngles = rotation;
        }

        private void SetNodePosition(Vector3 position, Quaternion rotation)
        {
            SetNodePosition(position, rotation.eulerAngles);
        }

        /// <summary>
        /// Reverses the step monitoring and event subscription made by the initialisers, and
        /// removes any ghosts still present.
        /// </summary>
        private void OnDestroy()
        {
            _stepTracker.StopMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged -= SetMaterialState;
            ClearGhosts();
        }
    }
}

using System;
using System.Collections.Generic;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using TS_Outlines;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;
using XR.Utility;

namespace Tallafen.Guides
{
    /// <summary>
    /// Base of every object a guide places in the scene: components, assemblies and their nodes and
    /// groups, ghosts, shapes, tool activators, media items, animated models and point clouds. It
    /// holds what they share (type, name, thumbnail, the transform that moves, the visible state)
    /// and loads and saves its state through the guide's data manager as steps change.
    /// </summary>
    public abstract class GuidesObject : MonoBehaviour, IOutlinable, IStepMonitor
    {
        public GuideObjectType ObjectType { get; protected set; }
        public string Name { get; protected set; }
        public Sprite Thumbnail { get; protected set; }
        /// <summary>
        /// The transform that is moved, shown and hidden for this object.
        /// </summary>
        public Transform ActiveTransform { get; private set; }
        public bool IsCurrentlyActive { get; protected set; }
        /// <summary>
        /// Set once the object has loaded the current step, cleared when it unloads it.
        /// </summary>
        public bool CanBeActivated { get; protected set; }
        public Quaternion OriginalRotation { get; protected set; }
        public ComponentInstance CompInstance { get; protected set; }
        public MeshNodeViewModel MeshNode { get; protected set; }
        /// <summary>
        /// The CAD nodes below the active transform, found by GetMaxTreeLevel.
        /// </summary>
        public List<MeshNodeViewModel> Nodes { get; } = new List<MeshNodeViewModel>();
        public int MaxTreeLevel { get; private set; }
        public Bounds Bounds => ActiveTransform != null ? ActiveTransform.RendererBounds() : new Bounds(transform.position, Vector3.zero);

        public bool IsComponent => ObjectType == GuideObjectType.Component;
        public bool IsAssembly => ObjectType == GuideObjectType.Assembly;
        public bool IsAssemblyNode => ObjectType == GuideObjectType.AssemblyNode;
        public bool IsGroup => ObjectType == GuideObjectType.AssemblyNodeGroup;
        public bool IsGhost => ObjectType == GuideObjectType.Ghost;
        public bool IsShape => ObjectType == GuideObjectType.Shape;
        public bool IsToolActivator => ObjectType == GuideObjectType.ToolActivator;
        public bool IsMedia => ObjectType == GuideObjectType.MediaItem;
        public bool IsAnimatedModel => ObjectType == GuideObjectType.AnimatedModel;
        public bool IsPointCloud => ObjectType == GuideObjectType.PointCloud;
        public bool IsGhostParent => this is GhostParent;

        public GuidesComponent AsComponent => this as GuidesComponent;
        public GuideAssembly AsAssembly => this as GuideAssembly;
        public GuideAssemblyNode AsAssemblyNode => this as GuideAssemblyNode;
        public AssemblyNodeGroup AsGroup => this as AssemblyNodeGroup;
        public GuidesGhost AsGhost => this as GuidesGhost;
        public GhostParent AsGhostParent => this as GhostParent;
        public GuideShape AsShape => this as GuideShape;
        public ToolActivator AsToolActivator => this as ToolActivator;
        public GuidesMediaItem AsMedia => this as GuidesMediaItem;
        public AnimatedModel AsAnimatedModel => this as AnimatedModel;

        protected GuidesManager _guidesManager;
        protected StepTracker _stepTracker;
        protected GuideDataManager DataManager => _guidesManager.DataManager;

        /// <summary>
        /// The outline of the object: the classes that declare an outline give theirs, the others
        /// the outline on their active transform, if any.
        /// </summary>
        OutlineExt IOutlinable.Outline
        {
            get
            {
                switch (this)
                {
                    case GuidesComponent component: return component.Outline;
                    case GuideAssemblyNode node: return node.Outline;
                    case AssemblyNodeGroup group: return group.Outline;
                    default: return ActiveTransform != null ? ActiveTransform.GetComponent<OutlineExt>() : null;
                }
            }
        }

        #region State

        /// <summary>
        /// Shows or hides the object.
        /// </summary>
        public virtual void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            if (ActiveTransform != null)
            {
                ActiveTransform.gameObject.SetActive(active || GuidesSettings.Instance.HiddenObjectsVisible);
            }
        }

        public virtual void SetName(string name)
        {
            Name = name;
            if (DataManager != null)
            {
                DataManager.SetName(this, name);
            }
        }

        /// <summary>
        /// Stores whether the object is visible on a step.
        /// </summary>
        public void SetVisibilityStateOnStep(bool visible, Guid stepId)
        {
            DataManager.SetActiveState(this, stepId, visible);
        }

        /// <summary>
        /// Writes the current pose to the data of the given step and, for an assembly node or
        /// group when copyAssembledState is set, its current assembled state.
        /// </summary>
        public void CopyCurrentPositionToGivenStep(Guid stepId, bool copyAssembledState = true)
        {
            DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);

            if (copyAssembledState)
            {
                if (IsAssemblyNode)
                {
                    DataManager.SetAssembledState(this, stepId, AsAssemblyNode.IsAssembled);
                }
                else if (IsGroup)
                {
                    DataManager.SetAssembledState(this, stepId, AsGroup.IsAssembled);
                }
            }
        }

        public virtual void RestoreOrientation()
        {
            ActiveTransform.rotation = OriginalRotation;
        }

        #endregion

        #region Steps

        /// <summary>
        /// Writes the object's state on the step (author mode only).
        /// </summary>
        public virtual void SaveData(Guid stepId)
        {
            if (_guidesManager != null && _guidesManager.IsAuthorMode && DataManager != null && ActiveTransform != null)
            {
                DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        /// <summary>
        /// Applies the visibility and pose stored for the step.
        /// </summary>
        public virtual void LoadAStep(Guid stepId)
        {
            SetActiveState(DataManager.GetActiveState(this, stepId));
            var position = DataManager.GetPosition(this, stepId);
            if (position != Vector3.zero)
            {
                ActiveTransform.position = position;
                ActiveTransform.eulerAngles = DataManager.GetRotation(this, stepId);
            }
            CanBeActivated = true;
        }

        public virtual void UnloadAStep(Guid stepId)
        {
            SaveData(stepId);
            CanBeActivated = false;
        }

        #endregion

        /// <summary>
        /// Removes the object from the guide (author mode): its data, its layout component, the
        /// panels that show it, then the object itself.
        /// </summary>
        public virtual void Delete()
        {
            GuidesManipulationHandler.EndManipulationIfManipulatedObject(this);

            if (DataManager != null)
            {
                DataManager.RemoveFromData(this);
            }

            if (CompInstance != null && (IsComponent || IsAssembly || IsAnimatedModel))
            {
                _ = BaseComponentManagerBase.Instance.RemoveAsync(CompInstance.InstanceId, CompInstance.gameObject);
            }

            if (LabelsPanel.Instance != null)
            {
                LabelsPanel.Instance.ModelDeleted(this);
            }
            if (AuthorMenuInfoPanel.Instance != null)
            {
                AuthorMenuInfoPanel.Instance.ObjectDeleted(this);
            }
            if (GuideModelsManager.Instance != null)
            {
                GuideModelsManager.Instance.ObjectDeleted(this);
            }

            Destroy(gameObject);
        }

        protected void SetActiveTransform(Transform activeTransform)
        {
            ActiveTransform = activeTransform;
        }

        /// <summary>
        /// Collects the CAD nodes below the transform into Nodes and returns the deepest tree level
        /// among them, which is also kept in MaxTreeLevel.
        /// </summary>
        protected int GetMaxTreeLevel(Transform root)
        {
            Nodes.Clear();
            Nodes.AddRange(root.GetComponentsInChildren<MeshNodeViewModel>(true));

            MaxTreeLevel = 0;
            foreach (var node in Nodes)
            {
                MaxTreeLevel = Mathf.Max(MaxTreeLevel, node.TreeLevel);
            }
            return MaxTreeLevel;
        }

        protected virtual void Awake()
        {
            _guidesManager = GuidesManager.Instance;
            _stepTracker = StepTracker.Instance;
        }

        protected virtual void OnDestroy()
        {
            if (_stepTracker != null)
            {
                _stepTracker.StopMonitoring(this);
            }
        }
    }
}

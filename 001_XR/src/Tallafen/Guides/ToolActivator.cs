using System;
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// A point where a tool must be used. It counts as done once the matching tool has played its
    /// animation on it. An activator linked to an automover ghost moves the ghost's object to the
    /// ghost when it is used; it has no data of its own, the ghost's type stands for it.
    /// </summary>
    public class ToolActivator : GuidesObject
    {
        private const string TOOL_ACTIVATOR_TAG = "ToolActivator";

        public ActivatorType Type { get; private set; }
        public bool HasBeenActivated { get; private set; }
        public GuidesGhost LinkedGhost { get; private set; }
        public bool HasLinkedGhost => LinkedGhost != null;

        /// <summary>
        /// The tool that fits an activator type.
        /// </summary>
        public static GuidesTool ToolFor(ActivatorType type)
        {
            switch (type)
            {
                case ActivatorType.FlatScrewdriverClockwise:
                case ActivatorType.FlatScrewdriverAntiClockwise:
                    return GuidesTool.FlatScrewdriver;
                case ActivatorType.PhillipsScrewdriverClockwise:
                case ActivatorType.PhillipsScrewdriverAntiClockwise:
                    return GuidesTool.PhillipsScrewdriver;
                case ActivatorType.PistolGun:
                    return GuidesTool.PistolGun;
                case ActivatorType.AdjustableWrench:
                    return GuidesTool.AdjustableWrench;
                case ActivatorType.Combiwrench:
                    return GuidesTool.Combiwrench;
                case ActivatorType.Cloth:
                    return GuidesTool.Cloth;
                default:
                    return GuidesTool.Pliers;
            }
        }

        public bool CanBeActivatedBy(GuidesTool tool)
        {
            return ToolFor(Type) == tool;
        }

        /// <summary>
        /// Marks the activator as used (or not). Using a linked activator sends its object to the
        /// ghost.
        /// </summary>
        public void Activate(bool activated)
        {
            HasBeenActivated = activated;
            if (!activated)
            {
                return;
            }

            if (HasLinkedGhost && LinkedGhost.Parent != null)
            {
                LinkedGhost.Parent.MoveToGhost(LinkedGhost);
            }

            if (GuidesUI.StepPanel != null)
            {
                GuidesUI.StepPanel.WriteActionsRequiredPanel();
            }
        }

        public void InitialiseAsNew(ActivatorType type)
        {
            Initialise(type);
            DataManager.CreateNewToolActivatorData(this, type);

            if (Camera.main != null)
            {
                ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward;
            }
            SaveData(_stepTracker.CurrentStep);

            _stepTracker.StartMonitoring(this);
            SetActiveState(true);
            RegisterOnStep();
        }

        public void InitialiseFromData(ActivatorType type, int instanceIndex)
        {
            Initialise(type);
            DataManager.PairWithToolData(this, type, instanceIndex);
            Name = DataManager.GetName(this);

            _stepTracker.StartMonitoring(this);
            SetActiveState(false);
        }

        /// <summary>
        /// Used for the activator of an automover ghost; it follows the ghost and has no step
        /// data of its own.
        /// </summary>
        public void InitialiseAsLinked(GuidesGhost ghost, ActivatorType type)
        {
            Initialise(type);
            LinkedGhost = ghost;
            SetActiveState(ghost.IsCurrentlyActive);
            RegisterOnStep();
        }

        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            bool visible = active || (_guidesManager != null && _guidesManager.IsAuthorMode && GuidesSettings.Instance.HiddenObjectsVisible);
            foreach (var meshRenderer in GetComponentsInChildren<Renderer>(true))
            {
                meshRenderer.enabled = visible;
            }
            foreach (var activatorCollider in GetComponentsInChildren<Collider>(true))
            {
                activatorCollider.enabled = visible;
            }
        }

        public override void LoadAStep(Guid stepId)
        {
            if (HasLinkedGhost)
            {
                return;
            }
            HasBeenActivated = false;
            base.LoadAStep(stepId);
            RegisterOnStep();
        }

        public override void UnloadAStep(Guid stepId)
        {
            if (HasLinkedGhost)
            {
                return;
            }
            base.UnloadAStep(stepId);
        }

        public override void SaveData(Guid stepId)
        {
            if (!HasLinkedGhost)
            {
                base.SaveData(stepId);
            }
        }

        /// <summary>
        /// Deleting the activator of an automover turns the ghost back into a normal one.
        /// </summary>
        public override void Delete()
        {
            if (HasLinkedGhost)
            {
                var ghost = LinkedGhost;
                if (AuthorMenuInfoPanel.Instance != null)
                {
                    AuthorMenuInfoPanel.Instance.ObjectDeleted(this);
                }
                ghost.ChangeGhostType(GhostType.Normal);
                return;
            }
            base.Delete();
        }

        private void Initialise(ActivatorType type)
        {
            Type = type;
            ObjectType = GuideObjectType.ToolActivator;
            Name = type.ToString();
            SetActiveTransform(transform);
            OriginalRotation = transform.rotation;
            CompInstance = GetComponent<XR.ProductionLayout.ComponentInstance>();
            if (Toolbox.Instance != null)
            {
                Thumbnail = Toolbox.Instance.ToolSprite(type);
            }
            foreach (var activatorCollider in GetComponentsInChildren<Collider>(true))
            {
                activatorCollider.gameObject.tag = TOOL_ACTIVATOR_TAG;
            }
        }

        /// <summary>
        /// An activator visible on the loaded step is one the user must use.
        /// </summary>
        private void RegisterOnStep()
        {
            if (IsCurrentlyActive && _guidesManager.ProgressTracker != null)
            {
                _guidesManager.ProgressTracker.AddToToolActivatorsThisStep(this);
            }
        }
    }
}

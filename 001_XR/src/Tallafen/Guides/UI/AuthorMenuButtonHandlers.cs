/*
 * Every handler reads the shown object and node afresh from the info panel singleton through the
 * static properties below. It checks the object's kind (assembly node, group, ghost parent, shape
 * and so on) and forwards to the static method classes, then refreshes the info panel where the
 * display changes. Most handlers return without acting when nothing is shown or the kind does not
 * match. Changes tied to a step use the step tracker's current step.
 */
using Tallafen.Guides.AssemblyGroups;
using UnityEngine;
using XR.Assembly;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// What the author menu's buttons and toggles do. Each AuthorPanelSelectable below this
    /// component calls one of these methods by name: buttons call a method without parameters,
    /// toggles one with a bool. They act on the object (or CAD node) shown in the author info
    /// panel. The names are unique, since they are looked up by name.
    /// </summary>
    public class AuthorMenuButtonHandlers : MonoBehaviour
    {
        /// <summary>
        /// Cycling starts from the area's colour in this list; a colour missing from it restarts at
        /// the first entry.
        /// </summary>
        [Tooltip("The colours an area shape cycles through.")]
        [SerializeField] private Color[] _areaColours = { Color.red, Color.yellow, Color.green, Color.cyan, Color.blue, Color.magenta };

        private static AuthorMenuInfoPanel InfoPanel => AuthorMenuInfoPanel.Instance;
        /// <summary>
        /// Null when there is no info panel, which most handlers below treat as "do nothing".
        /// </summary>
        private static GuidesObject Current => InfoPanel != null ? InfoPanel.CurrentlyDisplayedObject : null;
        private static System.Guid CurrentStep => StepTracker.Instance.CurrentStep;

        /// <summary>
        /// The CAD node shown: the node picked in an assembly, or the node of a guide node.
        /// </summary>
        private static CADNode CurrentNode
        {
            get
            {
                if (InfoPanel == null) return null;
                // A node picked inside an assembly takes precedence over the guide object shown.
                if (InfoPanel.CurrentlyDisplayedNode != null) return InfoPanel.CurrentlyDisplayedNode;
                return Current != null && Current.IsAssemblyNode ? Current.AsAssemblyNode.CADNode : null;
            }
        }

        #region Assembly tree

        public async void DetachNode()
        {
            var node = CurrentNode;
            // Only nodes of an assembly that belongs to the guide can be detached.
            if (node == null || node.Assembly.GuideAssembly == null) return;
            // Detaching yields a guide node, which the panel then shows in place of the CAD node.
            var guideNode = await AssemblyMethods.DetachNode(node);
            InfoPanel.ShowInfoForGuidesObject(guideNode, true);
        }

        public void ReattachNode()
        {
            // The top node has nothing to reattach to, so it is excluded.
            if (Current != null && Current.IsAssemblyNode && !Current.AsAssemblyNode.IsTopNode)
            {
                var node = Current.AsAssemblyNode;
                // The assembly and CAD node are read before Reattach, so the panel can show the
                // node again by its transform once the guide node is gone.
                var assembly = node.ParentAssembly;
                var cadNode = node.CADNode;
                node.Reattach();
                InfoPanel.ShowInfoForNode(assembly, cadNode.Transform);
            }
        }

        public void GoToTopNode()
        {
            if (CurrentNode != null) AssemblyMethods.GoToTop(CurrentNode);
        }

        public void WalkUpTree()
        {
            // The parent, children and sibling checks in these handlers keep the walk from leaving
            // the tree.
            if (CurrentNode != null && CurrentNode.Parent != null) AssemblyMethods.WalkUpTree(CurrentNode);
        }

        public void WalkDownTree()
        {
            if (CurrentNode != null && CurrentNode.Children.Length > 0) AssemblyMethods.WalkDownTree(CurrentNode);
        }

        public void NextSibling()
        {
            if (CurrentNode != null && CurrentNode.NextSibling != null) AssemblyMethods.NextSibling(CurrentNode);
        }

        public void PreviousSibling()
        {
            if (CurrentNode != null && CurrentNode.PreviousSibling != null) AssemblyMethods.PreviousSibling(CurrentNode);
        }

        public void RestoreToCADPosition()
        {
            if (Current != null) AssemblyMethods.RestoreToCADPosition(Current);
        }

        public void ToggleAssembledState(bool isAssembled)
        {
            if (Current == null) return;
            if (Current.IsAssemblyNode) AssemblyMethods.ToggleAssembledState(Current.AsAssemblyNode, isAssembled);
            else if (Current.IsGroup) AssemblyMethods.ToggleAssembledState(Current.AsGroup, isAssembled);
            // The panel is told the new state whenever an object is shown, whichever branch ran.
            InfoPanel.OnAssembledStateChange(isAssembled);
        }

        public void CopyAssembledStateToFutureSteps()
        {
            if (Current == null) return;
            if (Current.IsAssemblyNode) AssemblyMethods.CopyAssembledStateToFutureSteps(Current.AsAssemblyNode);
            else if (Current.IsGroup) AssemblyMethods.CopyAssembledStateToFutureSteps(Current.AsGroup);
        }

        public void CopyAssembledStateToPreviousSteps()
        {
            if (Current == null) return;
            if (Current.IsAssemblyNode) AssemblyMethods.CopyAssembledStateToPrevousSteps(Current.AsAssemblyNode);
            else if (Current.IsGroup) AssemblyMethods.CopyAssembledStateToPrevousSteps(Current.AsGroup);
        }

        public void ShowGroupsPanel()
        {
            // Groups belong to the assembly shown, not to the object picked inside it.
            var assembly = InfoPanel != null ? InfoPanel.CurrentlyDisplayedAssembly : null;
            if (assembly != null) NodeGroupManager.Instance.ShowGroupsPanel(assembly);
        }

        public void DeleteGroup()
        {
            if (Current != null && Current.IsGroup) AssemblyMethods.DeleteGroup(Current.AsGroup);
        }

        public void ShowProductStructure()
        {
            if (Current != null) ProductStructureHandler.ShowProductStructurePanel(Current, CurrentNode);
        }

        #endregion

        #region Ghosts

        public void AddGhost()
        {
            if (Current != null && Current.IsGhostParent)
            {
                GhostMethods.AddGhost(Current.AsGhostParent);
                // The ghost area is refreshed with the same object, so the new ghost's row
                // appears.
                InfoPanel.GhostArea.NewObjectHighlighted(Current);
            }
        }

        public void AddGhostOnPreviousStep()
        {
            if (Current != null && Current.IsGhostParent) GhostMethods.AddGhostOnPreviousStep(Current.AsGhostParent);
        }

        public void SetLinkAutomovers(bool isOn)
        {
            var assembly = InfoPanel != null ? InfoPanel.CurrentlyDisplayedAssembly : null;
            // An assembly without a top node is left alone.
            if (assembly != null && assembly.TopNode != null) GhostMethods.SetLinkAutomoversOn(assembly, isOn);
        }

        #endregion

        #region Step state

        public void SetSelectionRequirement(bool isRequired)
        {
            if (Current != null) SelectableMethods.SetSelectionRequirement(Current, isRequired);
        }

        public void SetLabelShowing(bool show)
        {
            if (Current != null) GuidesManager.Instance.DataManager.SetLabelShowing(Current, CurrentStep, show);
        }

        /// <summary>
        /// Shows or hides the object on the current step.
        /// </summary>
        public void ToggleVisibility()
        {
            var target = VisibilityTarget;
            if (target == null) return;
            // The new state flips the live one. For example, if the object is showing now, it is
            // hidden at once and stored as hidden on the current step.
            bool visible = !target.IsCurrentlyActive;
            target.SetActiveState(visible);
            target.SetVisibilityStateOnStep(visible, CurrentStep);
            InfoPanel.Refresh();
        }

        /// <summary>
        /// Gives the following steps the object's visibility on the current step.
        /// </summary>
        public void CopyVisibilityToFutureSteps()
        {
            var target = VisibilityTarget;
            if (target == null) return;
            foreach (var step in StepTracker.Instance.FutureSteps)
            {
                // Each future step receives the live state, which ToggleVisibility has just
                // written to the current step.
                target.SetVisibilityStateOnStep(target.IsCurrentlyActive, step);
            }
        }

        /// <summary>
        /// An assembly is shown and hidden through its top node.
        /// </summary>
        private static GuidesObject VisibilityTarget => Current != null && Current.IsAssembly ? Current.AsAssembly.TopNode : Current;

        public void SetHideScenery(bool hide)
        {
            if (Current != null && Current.IsAnimatedModel) Current.AsAnimatedModel.SetHideScenery(hide);
        }

        public void ShowHiddenObjects(bool show)
        {
            GuidesSettings.Instance.ShowHiddenObjects(show, true);
        }

        #endregion

        #region Moving

        public void ToggleManipulation(bool isOn)
        {
            if (Current == null) return;
            // Turning the toggle off ends whatever manipulation is running, without checking which
            // object it was on.
            if (isOn) GuidesManipulationHandler.ManipulateObject(Current);
            else GuidesManipulationHandler.EndManipulation();
        }

        public void ToggleScaling(bool isOn)
        {
            if (Current == null || TransformScaler.Instance == null) return;
            if (isOn)
            {
                // The object is held in a local so the save callback writes to the object that was
                // scaled, even if the panel shows another one later.
                var target = Current;
                TransformScaler.Instance.SetScalingModeOn(TransformScaler.ScalingMode.Locked, target.ActiveTransform, () => target.SaveData(CurrentStep));
            }
            else
            {
                TransformScaler.Instance.SetScalingModeOff();
                // The scale is saved to the current step once scaling mode ends.
                Current.SaveData(CurrentStep);
            }
        }

        public void RestoreOrientation()
        {
            if (Current == null) return;
            Current.RestoreOrientation();
            // Saving keeps the restored orientation on the current step.
            Current.SaveData(CurrentStep);
        }

        #endregion

        #region Shapes

        public void CycleShapeAnimation()
        {
            if (Current != null && Current.IsShape) ShapeMethods.CycleShapeAnimation(Current.AsShape);
        }

        public void CycleArrowCurvature()
        {
            if (Current is ArrowShape arrow) ShapeMethods.CycleArrowCurvature(arrow);
        }

        public void CycleHandSetting()
        {
            if (Current is HandShape hand) ShapeMethods.CycleHandSetting(hand);
        }

        public void CycleAreaColour()
        {
            if (!(Current is AreaShape area) || _areaColours == null || _areaColours.Length == 0) return;
            // With the six default colours, a yellow area gives index 1 and turns green; magenta
            // gives (5 + 1) % 6 = 0 and turns red; an unlisted colour gives -1 and turns red.
            int index = System.Array.IndexOf(_areaColours, area.Color);
            ShapeMethods.SetShapeColor(area, _areaColours[(index + 1) % _areaColours.Length]);
        }

        public void RemoveShapeLabel()
        {
            if (Current != null && Current.IsShape) ShapeMethods.RemoveShapeLabel(Current.AsShape);
            // The shape area's button text is updated whether or not a label was removed.
            if (InfoPanel != null) InfoPanel.ShapeArea.UpdateButtonText();
        }

        #endregion

        #region Panel

        public void ShowDeleteMenu()
        {
            // The delete menu is opened only while an object is shown.
            if (Current != null) InfoPanel.SetDeleteMenuActiveState(true);
        }

        public void CloseInfoPanel()
        {
            InfoPanel.Refresh(true);
        }

        #endregion
    }
}

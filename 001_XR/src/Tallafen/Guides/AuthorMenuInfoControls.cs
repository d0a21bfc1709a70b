/*
 * Static helper classes supply the author menu's button actions, and each one passes the call to
 * the assembly, group, shape, data manager or panel singleton that does the work. AssemblyMethods
 * moves the info panel around a CAD node tree (top, parent, first child, siblings), detaches
 * nodes, restores CAD positions, and copies assembled state to earlier or later steps.
 * GhostMethods creates ghosts, and SelectableMethods sets selection requirements. ShapeMethods
 * edits labels, animation, curvature, hand type and colour, refreshing the shape area's button
 * text after each cycle. ProductStructureHandler opens the product structure panel on the CAD node
 * behind a guides object and scrolls that node into view.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using UnityEngine;
using XR.Assembly;
using XR.ProductStructure;
using XR.Utility;

namespace Tallafen.Guides
{
    public static class AssemblyMethods
    {
        /// <summary>
        /// Awaits the node's own GuideAssembly detaching it and returns the guide node that
        /// results.
        /// </summary>
        public static async Task<GuideAssemblyNode> DetachNode(CADNode cadNode)
        {
            GuideAssemblyNode retVal = await cadNode.Assembly.GuideAssembly.DetachNode(cadNode);
            return retVal;
        }
        
        public static void GoToTop(CADNode node)
        {
            // Always jumps to the assembly's top node, wherever the given node sits in the tree.
            AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(node.Assembly.GuideAssembly.TopNode);
        }

        public static void WalkUpTree(CADNode node)
        {
            // Relies on node having a parent.
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, node.Parent.Transform);
        }

        public static void WalkDownTree(CADNode node)
        {
            // Steps down only to the first child, so the node needs at least one child.
            var child = node.Children[0];
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, child.Transform);
        }

        public static void NextSibling(CADNode node)
        {
            // Relies on a next sibling existing; PreviousSibling below relies on a previous one in
            // the same way.
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, node.NextSibling.Transform);
        }

        public static void PreviousSibling(CADNode node)
        {
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, node.PreviousSibling.Transform);
        }

        public static void RestoreToCADPosition(GuidesObject guidesObject)
        {
            // The assembly-node case is tried first, then the group case; any other object type is
            // left where it is.
            if (guidesObject.IsAssemblyNode)
            {
                guidesObject.AsAssemblyNode.MoveToOriginalPosition();
                return;
            }

            if (guidesObject.IsGroup)
            {
                guidesObject.AsGroup.MoveToOriginalPosition();
                return;
            }
        }

        public static async void DeleteGroup(AssemblyNodeGroup group)
        {
            // The group's nodes are first copied into a separate list, because each removal may
            // change NodesInGroup while it is being enumerated.
            List<GuideAssemblyNode> nodes = new List<GuideAssemblyNode>();
            foreach (var node in group.NodesInGroup)
            {
                nodes.Add(node);
            }
            foreach (var node in nodes)
            {
                // Removals run one at a time, and each is awaited before the next starts.
                await group.ParentAssembly.RemoveNodeFromGroup(node, group.Name);
            }
        }

        public static void ToggleAssembledState(AssemblyNodeGroup group, bool isAssembled)
        {
            group.SetAssembledState(isAssembled, true);
        }

        public static void ToggleAssembledState(GuideAssemblyNode node, bool isAssembled)
        {
            node.SetAssembledState(isAssembled, true); 
        }
        
        public static void CopyAssembledStateToFutureSteps(AssemblyNodeGroup group)
        {
            // Passes the group's current IsAssembled value, so later steps take the state this
            // step shows now.
            GuidesManager.Instance.DataManager.CopyAssembledStateToFutureSteps(group, group.IsAssembled);
        }

        public static void CopyAssembledStateToFutureSteps(GuideAssemblyNode node)
        {
            GuidesManager.Instance.DataManager.CopyAssembledStateToFutureSteps(node, node.IsAssembled);
        }

        public static void CopyAssembledStateToPrevousSteps(AssemblyNodeGroup group)
        {
            // Mirrors the future-steps copy: earlier steps take the current IsAssembled value.
            GuidesManager.Instance.DataManager.CopyAssembledStateToPreviousSteps(group, group.IsAssembled);
        }

        public static void CopyAssembledStateToPrevousSteps(GuideAssemblyNode node)
        {
            GuidesManager.Instance.DataManager.CopyAssembledStateToPreviousSteps(node, node.IsAssembled);
        }
    }
    
    public static class GhostMethods
    {
        public static void AddGhost(GhostParent ghostParent)
        {
            // Ends any manipulation in progress before the ghost is created, and then rewrites the
            // step panel's actions-required list.
            GuidesManipulationHandler.EndManipulation();
            ghostParent.CreateGhost();
            GuidesUI.StepPanel.WriteActionsRequiredPanel();
        }

        public static void AddGhostOnPreviousStep(GhostParent ghostParent)
        {
            GuidesManipulationHandler.EndManipulation();
            // Unlike AddGhost, this does not rewrite the actions-required panel.
            ghostParent.CreateGhostOnPreviousStep();
        }

        public static void SetLinkAutomoversOn(GuideAssembly assembly, bool isOn)
        {
            // Applies the state at the assembly's top node, not at any chosen node.
            assembly.TopNode.SetLinkAutomoversState(isOn, true);
        }
    }

    public static class SelectableMethods
    {
        public static void SetSelectionRequirement(GuidesObject guidesObject, bool isRequired)
        {
            // A non-selectable object only logs an error; the switch below still runs, and any
            // type other than the three listed is ignored.
            if (!(guidesObject is IGuideSelectable))
            {
                UnityEngine.Debug.LogErrorFormat("You can't set a selection requirement on {0} as it is not a selectable object.", guidesObject.Name);
            }

            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    guidesObject.AsComponent.SetSelectionRequirement(isRequired);
                    break;
                case GuideObjectType.AssemblyNode:
                    guidesObject.AsAssemblyNode.SetSelectionRequirement(isRequired);
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    guidesObject.AsGroup.SetSelectionRequirement(isRequired);
                    break;
            }
        }
    }

    public static class ShapeMethods
    {
        public static void AddShapeLabel(GuideShape shape, string text)
        {
            // The text is set on the shape before LabelManager builds the label. On removal, the
            // label is destroyed before the text is cleared.
            shape.SetLabelText(text);
            LabelManager.Instance.AddShapeLabel(shape);
        }

        public static void RemoveShapeLabel(GuideShape shape)
        {
            LabelManager.Instance.DestroyShapeLabel(shape);
            shape.SetLabelText("");
        }

        public static void CycleShapeAnimation(GuideShape shape)
        {
            // Only arrows and symbols cycle; for any other shape type, the animation and the
            // button text stay unchanged.
            if(shape.Type == ShapeType.Arrow || shape.Type == ShapeType.Symbol)
            {
                shape.SetAnimation(shape.CurrentAnimation.NextEnumValue());
                AuthorMenuInfoPanel.Instance.ShapeArea.UpdateButtonText();
            }
        }

        public static void CycleArrowCurvature(ArrowShape shape)
        {
            shape.SetArrowCurvature(shape.CurrentCurvature.NextEnumValue());
            AuthorMenuInfoPanel.Instance.ShapeArea.UpdateButtonText();
        }

        public static void CycleHandSetting(HandShape handShape)
        {
            handShape.SetHandShape(handShape.HandType.NextEnumValue());
            AuthorMenuInfoPanel.Instance.ShapeArea.UpdateButtonText();
        }

        public static void SetShapeColor(AreaShape shape, UnityEngine.Color color)
        {
            shape.SetColor(color);
        }
    }

    public static class ProductStructureHandler
    {
        public static void ShowProductStructurePanel(GuidesObject guidesObject, CADNode node = null)
        {
            // panelNode stays null for object types outside the three cases, and it is used after
            // the switch, so only Assembly, AssemblyNode and AssemblyNodeGroup objects can be
            // passed.
            ProductStructurePanelNode panelNode = null;
            
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Assembly:
                    // For a whole assembly the caller must pass the CAD node to show, because
                    // node.PanelNode is read.
                    BaseProductStructurePanel.Instance.ShowInfoForAssembly(guidesObject.AsAssembly.CADAssembly);
                    BaseProductStructurePanel.Instance.EnsureNodeIsVisible(node);
                    panelNode = node.PanelNode;
                    break;
                case GuideObjectType.AssemblyNode:
                    BaseProductStructurePanel.Instance.ShowInfoForAssembly(guidesObject.AsAssemblyNode.ParentAssembly.CADAssembly);
                    BaseProductStructurePanel.Instance.EnsureNodeIsVisible(guidesObject.AsAssemblyNode.CADNode);
                    panelNode = guidesObject.AsAssemblyNode.CADNode.PanelNode;
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                   // For a group, the group's core node stands in for all of its members.
                   BaseProductStructurePanel.Instance.ShowInfoForAssembly(guidesObject.AsGroup.CoreNode.CADNode.Assembly);
                   BaseProductStructurePanel.Instance.EnsureNodeIsVisible(guidesObject.AsGroup.CoreNode.CADNode);
                   panelNode = guidesObject.AsGroup.CoreNode.CADNode.PanelNode;
                   break;
            }
            
            // Outside VR, the panel is freed from auto-positioning, pinned to the UI's top-left
            // corner and its auto-position button hidden; in VR it is only shown.
            if(!PlatformHandler.IsVR)
            {
                BaseProductStructurePanel.Instance.SetPanelIsFreePositioned();
                BaseProductStructurePanel.Instance.GetComponent<RectTransform>().position = GuidesUI.Instance.TopLeft.position;
                BaseProductStructurePanel.Instance.SetAutoPositionButtonActive(false);
                BaseProductStructurePanel.Instance.SetPanelIsShowing(true);
            }
            else
            {
                BaseProductStructurePanel.Instance.SetPanelIsShowing(true);
            }

            // Selection happens at once, and visibility is checked again after a delay.
            panelNode.OnNodeSelected();
            DelayedEnsureNodeIsVisible(panelNode);
        }

        private static async void DelayedEnsureNodeIsVisible(ProductStructurePanelNode node)
        {
            // Runs 100 ms later on the node's PairedNode; ShowProductStructurePanel returns
            // without waiting for it.
            await Task.Delay(100);
            BaseProductStructurePanel.Instance.EnsureNodeIsVisible(node.PairedNode);
        }
    }
}

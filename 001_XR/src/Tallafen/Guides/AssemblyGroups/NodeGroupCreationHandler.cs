/*
 * Collects CAD nodes picked one at a time into a pending selection, then turns that selection into
 * an assembly node group. The group is either a new one or an existing one being edited.
 * NodeGroupManager is a scene singleton. It starts a selection by creating a
 * GroupMultiSelectHandler and handing it to GuidesGrabBehaviour to switch on group selection mode,
 * and EndMultiSelect clears it again. While the handler is live, each accepted node appears in the
 * groups panel, gets a yellow outline and is put on the highlight exclusion list; removing the
 * node or ending the selection undoes the outline and exclusion entry. The async create and add
 * methods read the handler's name, assembly and nodes, and add the nodes to the named group on the
 * assembly.
 */
using System.Threading.Tasks;
using UnityEngine;
using Tallafen.Guides.UI;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using XR.Assembly;
using XR.ProductStructure;

namespace Tallafen.Guides.AssemblyGroups
{
    /// <summary>
    /// Holds the pending selection for one group session. The add and remove methods keep the node
    /// list, the panel entries and the outlines in step with each other.
    /// </summary>
    public class GroupMultiSelectHandler
    {
        /// <summary>
        /// A read-only wrapper over the live list rather than a copy, so callers see later
        /// additions and removals.
        /// </summary>
        public ReadOnlyCollection<CADNode> SelectedNodes => _selectedNodes.AsReadOnly();


        private List<CADNode> _selectedNodes = new List<CADNode>();
        public GuideAssembly Assembly { get; }

        public string Name { get; private set; }
        /// <summary>
        /// Fixed by whichever constructor was used: true for a fresh group, false when editing. It
        /// only decides which panel AddNode writes to.
        /// </summary>
        private bool _isNewGroup { get; }


        public GroupMultiSelectHandler(GuideAssembly assembly)
        {
            _isNewGroup = true;
            Assembly = assembly;
        }

        /// <summary>
        /// Editing mode. It preloads the group's current nodes and outlines them, but unlike
        /// AddNode it does not add them to the panel. Name comes from the group, so the add methods
        /// can later target that group by name.
        /// </summary>
        public GroupMultiSelectHandler(AssemblyNodeGroup group)
        {
            _isNewGroup = false;
            Assembly = group.ParentAssembly;
            Name = group.Name;

            foreach (GuideAssemblyNode node in group.NodesInGroup)
            {
                CADNode cadNode = node.CADNode;
                _selectedNodes.Add(cadNode);

                ActiveOutlineEffects.Add(cadNode);
                ActiveOutlineEffects.UpdateVisuals(node, Color.yellow, 2f, TS_Outlines.OutlineMode.OutlineAll);
                HighlightedObjectOutlineEffectManager.AddToExclusionList(cadNode);
            }
        }
        
        public void AddNode(CADNode node, bool isCoreNode = false)
        {
            // A node is accepted only if it belongs to this handler's CAD assembly, is not already
            // selected and is not in any group yet. Anything else, including a second tap on the
            // same node, plays the fail sound and changes nothing.
            if (node.Assembly == Assembly.CADAssembly && !_selectedNodes.Contains(node) && NodeGroupManager.Instance.NodeAlreadyInGroup(node) == false)
            {
                AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
        
                _selectedNodes.Add(node);
                
                // The core-node flag only reaches the new-group panel; the edit panel call does
                // not take it.
                if (_isNewGroup)
                {
                    NodeGroupManager.Instance.GroupsPanel.AddNodeToMultiSelectPanel(node, isCoreNode);
                }
                else
                {
                    NodeGroupManager.Instance.GroupsPanel.AddNodeToEditGroupMultiSelectPanel(node);
                }

                ActiveOutlineEffects.Add(node);
                ActiveOutlineEffects.UpdateVisuals(node, Color.yellow, 2f, TS_Outlines.OutlineMode.OutlineAll);
                HighlightedObjectOutlineEffectManager.AddToExclusionList(node);
            }
            else
            {
                AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);
            }
        }

        /// <summary>
        /// Counterpart of AddNode for new groups. A node that is not selected is ignored. The
        /// caller has to pick the remove method that matches the panel in use.
        /// </summary>
        public void RemoveNodeFromGroupCreationPanel(CADNode node)
        {
            if (_selectedNodes.Contains(node))
            {
                _selectedNodes.Remove(node);
                NodeGroupManager.Instance.GroupsPanel.RemoveNodeFromMultiSelectPanel(node);

                ActiveOutlineEffects.Remove(node);
                HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(node);
            }
        }

        /// <summary>
        /// Counterpart of AddNode for editing. It updates the edit panel before dropping the node
        /// from the list.
        /// </summary>
        public void RemoveNodeFromEditGroupPanel(CADNode node)
        {
            if (_selectedNodes.Contains(node))
            {
                NodeGroupManager.Instance.GroupsPanel.RemoveNodeFromEditGroupMultiSelect(node);
                _selectedNodes.Remove(node);

                ActiveOutlineEffects.Remove(node);
                HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(node);
            }
        }

        /// <summary>
        /// A new group gets no name from its constructor, so this must run before
        /// CreateGroupFromMultiSelection, which uses Name as the group key.
        /// </summary>
        public void SetName(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Entry point class for creating AssemblyNodeGroups. Use a GroupMultipSelectHandler for short term node/group modifications prior to creating a new control group.
    /// Use AssemblyNodeGroup.AddNode for larger node modifications after the group has already been made.
    /// </summary>
    public class NodeGroupManager : MonoBehaviour
    {
        [SerializeField] public GroupsPanel _groupsPanelVM;
        public GroupsPanel GroupsPanel => _groupsPanelVM;

        /// <summary>
        /// Set in Awake by the first manager. Handlers reach the panel and the group check through
        /// it, so it must exist before any handler adds a node.
        /// </summary>
        public static NodeGroupManager Instance { get; private set; }
        public GroupMultiSelectHandler ActiveMultiSelectHandler { get; private set; }

        
        /// <summary>
        /// Displays the group creation/editing panel for a given assembly.
        /// </summary>
        /// <param name="assembly"></param>
        public void ShowGroupsPanel(GuideAssembly assembly)
        {
            _groupsPanelVM.SetPanelActiveState(true, assembly);
        }
        
        public void HideGroupsPanel()
        {
            _groupsPanelVM.SetPanelActiveState(false);
        }
        
        /// <summary>
        /// Checks whether the given node has already been added to a control group. This info is stored in the node's GuidesNodeComponent.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public bool NodeAlreadyInGroup(CADNode node) => node.GuidesNodeComponent != null && node.GuidesNodeComponent.IsInGroup;

        /// <summary>
        /// Renames a group that already exists.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="newName"></param>
        public void RenameGroup(AssemblyNodeGroup group, string newName)
        {
            // The parent assembly does the rename, using the group's current name as the key.
            group.ParentAssembly.ChangeGroupName(group.Name, newName);
        }

        public void BeginMultiSelect(GuideAssembly assembly, CADNode node)
        {
            ActiveMultiSelectHandler = new GroupMultiSelectHandler(assembly);
            // The first node is added as the core node. If AddNode rejects it, the handler still
            // becomes active, just with an empty selection.
            ActiveMultiSelectHandler.AddNode(node, true);

            GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(true, ActiveMultiSelectHandler);
        }

        public void BeginMultiSelect(AssemblyNodeGroup activeGroup)
        {
            // The constructor already outlines the group's nodes, so only selection mode needs
            // switching on here.
            GroupMultiSelectHandler handler = new GroupMultiSelectHandler(activeGroup);

            GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(true, handler);
            ActiveMultiSelectHandler = handler;
        }

        public void EndMultiSelect()
        {
            // Only the outline and exclusion-list state of the selected nodes is undone here; the
            // groups panel is not touched.
            if (ActiveMultiSelectHandler != null)
            {
                foreach (CADNode node in ActiveMultiSelectHandler.SelectedNodes)
                {
                    HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(node);
                    ActiveOutlineEffects.Remove(node);
                }
            }

            ActiveMultiSelectHandler = null;
            GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(false, null);
        }

        /// <summary>
        /// Builds new group from all nodes in a groupMultiSelectHandler. Primarily created for usage with groups panel and selecting individual parts.
        /// </summary>
        /// <param name="handler"></param>
        /// <returns></returns>
        public async Task<AssemblyNodeGroup> CreateGroupFromMultiSelection(GroupMultiSelectHandler handler)
        {
            string groupName = handler.Name;
            GuideAssembly assembly = handler.Assembly;
            ReadOnlyCollection<CADNode> nodes = handler.SelectedNodes;
            
            // Each node without a GuidesNodeComponent is passed to AssemblyMethods.DetachNode,
            // awaited one at a time, before any node joins the group. The next loop reads that
            // component from every node.
            foreach (CADNode node in nodes)
            {
                if (node.GuidesNodeComponent == null)
                {
                    await AssemblyMethods.DetachNode(node);
                }
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                // Adds nodes in selection order and awaits each one, so additions never overlap.
                await assembly.AddNodeToGroup(nodes[i].GuidesNodeComponent, groupName);
            }

            // Wait until the texture for each group has been captured and put into the screenshot.
            if (assembly.Groups[groupName].Thumbnail == null)
                await Task.Delay(100);
            
            // Only a single 100 ms wait is made when the thumbnail is still missing, so the
            // returned group may still lack one.
            return assembly.Groups[groupName];
        }

        public async Task<AssemblyNodeGroup> AddNodesToExistingGroupFromMultiSelection(GroupMultiSelectHandler handler)
        {
            string groupName = handler.Name;
            GuideAssembly assembly = handler.Assembly;
            ReadOnlyCollection<CADNode> nodes = handler.SelectedNodes;

            List<GuideAssemblyNode> nodesNotYetInGroup = new List<GuideAssemblyNode>();
            
            // Nodes already marked IsInGroup are skipped, so only newly picked nodes are added.
            // The IsInGroup check reads the component right after DetachNode, so it relies on
            // DetachNode having supplied one.
            foreach (CADNode node in nodes)
            {
                if (node.GuidesNodeComponent == null)
                {
                    await AssemblyMethods.DetachNode(node);
                }

                if (node.GuidesNodeComponent.IsInGroup == false)
                {
                    nodesNotYetInGroup.Add(node.GuidesNodeComponent);
                }
            }
            
            foreach (GuideAssemblyNode node in nodesNotYetInGroup)
            {
                await assembly.AddNodeToGroup(node, groupName);
            }

            // Unlike creation, there is no wait for a thumbnail here.
            return assembly.Groups[groupName];
        }

        #region Startup

        private void Awake()
        {
            // A duplicate manager destroys only its own component, not its GameObject, and the
            // first Instance stays in place.
            if (Instance != null)
            {
                Debug.LogError("There are multiple NodeGroupManagers active in the scene.");
                Destroy(this);
                return;
            }

            Instance = this;
        }

        #endregion
    }
}

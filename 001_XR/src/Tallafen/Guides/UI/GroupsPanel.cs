/*
 * Runs the author-menu groups side panel for one active assembly and switches among four pages: a
 * list of the assembly's groups, a page to add the displayed node to an existing group, a page to
 * build a new group from a multi-selection, and an edit page for one group. Every page change goes
 * through SetActivePanel, which hides all four pages and then rebuilds the chosen one from
 * _activeAssembly and _activeGroup, so those fields must be set before the switch. Button handlers
 * pass the actual group changes to NodeGroupManager or the assembly. A multi-select is begun when
 * the create page opens or multi-add starts, and it is ended after the group is created or the
 * nodes are added. Public AddNode and RemoveNode methods let outside code edit the node rows, and
 * a coroutine forces a layout rebuild at end of frame after content changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides.AssemblyGroups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR;
using XR.Assembly;
using XR.ProductStructure;
using XR.General;
using UILayoutRebuilder = UnityEngine.UI.LayoutRebuilder;
using XR.Utility;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Registers with StepTracker as a step monitor in Start and unregisters in OnDestroy, so
    /// LoadAStep can close the panel when a step loads outside author mode.
    /// </summary>
    public class GroupsPanel : MonoBehaviour, IStepMonitor, ITabbedPanel, IAuthorPanelElement
    {
        [Header("Tabbed Panel")]
        [SerializeField] private AuthorMenuTabbedPanelManager _sideBarManager;
        [SerializeField] private AuthorMenuInfoPanel _infoPanel;

        [Header("Group Listing Page")]
        [SerializeField] private GameObject _groupsListingPanel;
        [SerializeField] private ScrollRect _groupListingScrollRect;
        /// <summary>
        /// Sits inside the listing scroll content: PopulateGroupsScrollRect keeps it while
        /// destroying the other children, and shows it only when the assembly has no groups.
        /// </summary>
        [SerializeField] private GameObject _noGroupsExistText;
        [SerializeField] private ButtonBehaviour _groupListingCreateNewGroupButton;
        /// <summary>
        /// Enabled only when the assembly has at least one group and the displayed object is an
        /// assembly node, or an assembly that has a displayed CAD node.
        /// </summary>
        [SerializeField] private ButtonBehaviour _addToExistingGroupButton;

        [Header("Add To Group Panel")]
        [SerializeField] private GameObject _addToGroupPanel;
        [SerializeField] private ScrollRect _addToGroupPanelScrollRect;
        [SerializeField] private TextMeshProUGUI _addToGroupTextField;
        /// <summary>
        /// Turned off each time the add-to-group page is built, and turned on again once a group
        /// toggle switches on.
        /// </summary>
        [SerializeField] private ButtonBehaviour _addToGroupButton;
        
        
        [Header("Create New Group Page")]
        [SerializeField] private GameObject _createNewGroupPanel;
        [SerializeField] private TMP_InputField _createNewGroupNameInputField;
        [SerializeField] private ButtonBehaviour _createGroupFromMultiSelectButton;
        [SerializeField] private ScrollRect _newGroupNodeListScrollRect;

        [Header("Edit Group Page")]
        [SerializeField] private GameObject _editGroupPanel;
        [SerializeField] private ScrollRect _editGroupNodeListScrollRect;
        [SerializeField] private GameObject _multiAddInstructions;
        [SerializeField] private Button _multiAddButton;
        [SerializeField] private Button _endMultiAddButton;

        [Header("Prefabs")]
        [SerializeField] private GroupsPanelGroupButton _groupButtonPrefab;
        [SerializeField] private GroupsPanelNodeButton _nodeButtonPrefab;
        [SerializeField] private AddToGroupPanelGroupButton _addToGroupPanelButtonPrefab;

        [Header("Error Panel")]
        [SerializeField] private ErrorPanelViewModel _errorPanel;

        public PanelTab RespectiveTab { get; private set; }
        public string PanelName => "Groups";


        
        /// <summary>
        /// Assembly whose groups every page reads. RefreshGroupPanel compares a newly highlighted
        /// object's assembly against it to decide whether to reopen the panel.
        /// </summary>
        private GuideAssembly _activeAssembly;
        /// <summary>
        /// Group shown on the edit page. SetEditGroupPanelActive walks its NodesInGroup, so it must
        /// be assigned before switching to EditGroup.
        /// </summary>
        private AssemblyNodeGroup _activeGroup;
        /// <summary>
        /// Set by a group toggle on the add page and cleared after a successful add. While it is
        /// null, OnAddNodeToGroupPressed only logs an error.
        /// </summary>
        private AssemblyNodeGroup _selectedGroupToAddToGroup;

        /// <summary>
        /// Last page passed to SetActivePanel. NameUpdated replays it, and RefreshGroupPanel
        /// branches on it.
        /// </summary>
        private PanelType _activePanel;
        /// <summary>
        /// Set whenever SetAddToGroupPanelActive runs. The next SetActivePanel sees it, turns grab
        /// mode back on and clears it.
        /// </summary>
        private bool _disabledGrabMode;
        /// <summary>
        /// Lets only the first activation that leaves this object active in the hierarchy schedule
        /// a FixLayout pass.
        /// </summary>
        private bool _firstTimeActive = true;

        private enum PanelType
        {
            GroupsListing,
            AddToGroup,
            CreateNewGroup,
            EditGroup,
        }

        /// <summary>
        /// Decides what a GroupsPanelNodeButton's delete does and whether the row reacts to hover.
        /// The three kinds are new-group multi-select, multi-add to an existing group, and the
        /// plain edit list.
        /// </summary>
        public enum NodeButtonType
        {
            NewGroupMultiSelect,
            ExistingGroupMultiSelect,
            ExistingGroupStandard,
        }

        

        
        
        public void SetRespectiveTab(PanelTab tab) => RespectiveTab = tab;

        /// <summary>
        /// Opening takes the assembly from the info panel and does nothing when none is displayed.
        /// Closing ends any multi-select and then hides this object.
        /// </summary>
        public void SetPanelActiveState(bool active)
        {
            if (active)
            {
                var assembly = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedAssembly;
                if (assembly)
                {
                    _activeAssembly = assembly;
                    SetActivePanel(PanelType.GroupsListing);
                    gameObject.SetActive(true);
                
                    // activeInHierarchy stays false under an inactive parent, and a coroutine
                    // cannot start then. In that case the first layout pass waits for a later
                    // call.
                    if (gameObject.activeInHierarchy && _firstTimeActive)
                    { 
                        _firstTimeActive = false;
                        StartCoroutine(FixLayout());
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                NodeGroupManager.Instance.EndMultiSelect();
                gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Opens with the given assembly instead of the info panel's. Closing also differs from the
        /// one-argument overload: it turns group node selection mode off and hands the tab bar back
        /// to its main panel.
        /// </summary>
        public void SetPanelActiveState(bool active, GuideAssembly assembly)
        {
            if (active)
            {
                _activeAssembly = assembly;
                SetActivePanel(PanelType.GroupsListing);
                gameObject.SetActive(true);
                
                if (gameObject.activeInHierarchy && _firstTimeActive)
                { 
                    _firstTimeActive = false;
                    StartCoroutine(FixLayout());
                }
            }
            else
            {
                GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(false, null);
                _sideBarManager.ShowMainPanel();
            }
        }

        /// <summary>
        /// While the panel is shown, highlighting anything other than a group rebuilds the listing
        /// page in place of the current page.
        /// </summary>
        public void NewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode)
        {
            if (gameObject.activeSelf && !guidesObject.IsGroup)
            {
                SetActivePanel(PanelType.GroupsListing);
            }
        }
        public void LateNewObjectHighlighted(GuidesObject guidesObject, CADNode cadNode) {}

        /// <summary>
        /// Outside author mode, loading a step closes the panel.
        /// </summary>
        public void LoadAStep(Guid stepId) { if (!GuidesManager.Instance.IsAuthorMode) SetPanelActiveState(false); }
        public void UnloadAStep(Guid stepId) {  }

        /// <summary>
        /// Goes through SetPanelActiveState(true), which reloads _activeAssembly from the info
        /// panel and shows the listing. With no active assembly it does nothing.
        /// </summary>
        public void ShowGroupsPanel()
        {
            if (_activeAssembly)
            {
                SetPanelActiveState(true);
            }
        }

        /// <summary>
        /// ShowGroupsPanel rebuilds the listing and may replace _activeAssembly, so the AddToGroup
        /// switch has to come after it.
        /// </summary>
        public void ShowAddNodeToGroupPanel(CADNode node)
        {
            _activeAssembly = node.Assembly.GuideAssembly;
            ShowGroupsPanel();
            SetActivePanel(PanelType.AddToGroup);
        }

        /// <summary>
        /// _activeGroup is set before ShowGroupsPanel so that the EditGroup page built afterwards
        /// lists this group's nodes.
        /// </summary>
        public void ShowEditGroupPanel(AssemblyNodeGroup group)
        {
            _activeAssembly = group.ParentAssembly;
            _activeGroup = group;
            ShowGroupsPanel();
            SetActivePanel(PanelType.EditGroup);
        }
        
        public void SetActiveAssembly(GuideAssembly assembly)
        {
            _activeAssembly = assembly;
        }

        /// <summary>
        /// Finds the assembly that owns the highlight: a node's or group's parent assembly, or the
        /// assembly itself. Does nothing while the panel is hidden.
        /// </summary>
        public void RefreshGroupPanel(GuidesObject highlightedObject, CADNode highlightedNode = null)
        {
            if (!gameObject.activeSelf)
            {
                return;
            }
            
            GuideAssembly newAssembly;
            if (highlightedObject.IsAssemblyNode)
            {
                newAssembly = highlightedObject.AsAssemblyNode.ParentAssembly;
            }
            else if (highlightedObject.IsGroup)
            {
                newAssembly = highlightedObject.AsGroup.ParentAssembly;
            }
            else if (highlightedObject.IsAssembly)
            {
                newAssembly = highlightedObject.AsAssembly;
            }
            else
            {
                newAssembly = null;
            }

            // A missing owner, from an unrecognised object type or a null parent, forgets the
            // assembly and closes the panel.
            if (newAssembly == null)
            {
                _activeAssembly = null;
                SetPanelActiveState(false);
                return;
            }
            
            // A different assembly reopens on the listing through the two-argument overload, so
            // the new assembly is used rather than the info panel's.
            if (newAssembly != _activeAssembly)
            {
                SetPanelActiveState(true, newAssembly);
            }
            else
            {
                switch (_activePanel)
                {
                    case PanelType.GroupsListing:
                        // Rebuilds the listing so the button states follow the new highlight.
                        SetActivePanel(PanelType.GroupsListing);
                        break;
                    case PanelType.AddToGroup:
                        // The add page stays open for a node not yet in a group. A node already in
                        // a group, or a whole assembly, sends it back to the listing.
                        if (highlightedObject.IsAssemblyNode && highlightedObject.AsAssemblyNode.IsInGroup)
                        {
                            SetActivePanel(PanelType.GroupsListing);
                        }
                        else if (highlightedObject.IsAssembly)
                        {
                            SetActivePanel(PanelType.GroupsListing);
                        }
                        break;
                    case PanelType.EditGroup:
                        // Highlighting anything but the edited group, including a different group,
                        // returns to the listing.
                        if (!highlightedObject.IsGroup || highlightedObject.AsGroup != _activeGroup) {SetActivePanel(PanelType.GroupsListing);}
                        break;
                    // The creation page is left in place, so highlighting nodes during its
                    // multi-select does not close it.
                    case PanelType.CreateNewGroup:
                        break;
                }
            }
        }
        
        /// <summary>
        /// Rebuilds the current page so its lists and labels show a changed name.
        /// </summary>
        public void NameUpdated()
        {
            SetActivePanel(_activePanel);
        }

        /// <summary>
        /// Ends any object manipulation before the create page starts its multi-select, which is
        /// seeded with the displayed node.
        /// </summary>
        public void OnCreateNewGroupButtonPressed()
        {
            GuidesManipulationHandler.EndManipulation();
            SetActivePanel(PanelType.CreateNewGroup);
        }
        
        /// <summary>
        /// Ends the multi-select first, so the listing is rebuilt with no selection running, then
        /// hides any tooltip.
        /// </summary>
        public void OnCancelGroupCreationButtonPressed()
        {
            NodeGroupManager.Instance.EndMultiSelect();
            SetPanelActiveState(true, _activeAssembly);
            TooltipHandler.HideTooltip();
        }

        public void OnCancelEditGroupButtonPressed()
        {
            NodeGroupManager.Instance.EndMultiSelect();
            SetPanelActiveState(true, _activeAssembly);
            TooltipHandler.HideTooltip();
        }

        /// <summary>
        /// Switches every row already on the edit page to multi-select mode, where delete only
        /// drops the node from the pending selection, then starts a multi-select on the active
        /// group.
        /// </summary>
        public void OnMultiAddButtonPressed()
        {
            TooltipHandler.HideTooltip();
            foreach (RectTransform tf in _editGroupNodeListScrollRect.content)
            {
                var groupsNode = tf.GetComponent<GroupsPanelNodeButton>();
                var node = groupsNode.CADNode;
                // Reuses each row's own CAD node and guides node component, so the rows keep their
                // nodes while changing mode.
                groupsNode.Initialise(NodeButtonType.ExistingGroupMultiSelect, node, false, node.GuidesNodeComponent);
            }
            
            _multiAddButton.gameObject.SetActive(false);
            _endMultiAddButton.gameObject.SetActive(true);
            _multiAddInstructions.SetActive(true);
            
            // Rebuilds the layout because three controls just changed visibility.
            StartCoroutine(FixLayout());
            NodeGroupManager.Instance.BeginMultiSelect(_activeGroup);
        }

        /// <summary>
        /// The name from the field passes through RemoveWhitespace, and that result is what gets
        /// checked for duplicates and given to the group.
        /// </summary>
        public async void OnCreateGroupButtonPressed()
        {
            string groupName = _createNewGroupNameInputField.text.RemoveWhitespace();

            if (!_activeAssembly.GroupExists(groupName))
            {
                // An unused name names the current multi-selection and awaits NodeGroupManager to
                // turn it into a group. The selection is ended only after that returns.
                var multiSelect = NodeGroupManager.Instance.ActiveMultiSelectHandler;
                multiSelect.SetName(groupName);
                var newGroup = await NodeGroupManager.Instance.CreateGroupFromMultiSelection(multiSelect);
                NodeGroupManager.Instance.EndMultiSelect();
                
                // Set before reopening so the info panel, and any later edit page, refer to the
                // new group.
                _activeGroup = newGroup;
                ShowGroupsPanel();
        
                AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_activeGroup, true);
            }
            else
            {
                // A taken name shows an error and empties the field. The multi-select stays
                // running, so the author can enter another name.
                _errorPanel.ShowError("Error", $"Group name '{groupName}' already exists - try a different name.", true);
                _createNewGroupNameInputField.text = "";
            }
        }
        
        /// <summary>
        /// Commits the pending selection through the active multi-select handler, then ends the
        /// selection and puts the multi-add controls back in their idle state. It then rebuilds the
        /// edit page from the returned group and refreshes the info panel.
        /// </summary>
        public async void OnEndMultiAddToGroupPressed()
        {
            var handler = NodeGroupManager.Instance.ActiveMultiSelectHandler;
            var group = await NodeGroupManager.Instance.AddNodesToExistingGroupFromMultiSelection(handler);
            NodeGroupManager.Instance.EndMultiSelect();
            
            _activeGroup = group;
            
            _multiAddButton.gameObject.SetActive(true);
            _endMultiAddButton.gameObject.SetActive(false);
            _multiAddInstructions.gameObject.SetActive(false);
            
            SetActivePanel(PanelType.EditGroup);
            AuthorMenuInfoPanel.Instance.Refresh(false);

            AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(group, false);
            
            StartCoroutine(FixLayout());
        }

        
        /// <summary>
        /// Reached from GroupsPanelGroupButton through GetComponentInParent. Ends manipulation,
        /// then opens the edit page for the pressed group.
        /// </summary>
        public void OnGroupButtonPressed(AssemblyNodeGroup group)
        {
            GuidesManipulationHandler.EndManipulation();
            _activeGroup = group;
            SetActivePanel(PanelType.EditGroup);
        }

        /// <summary>
        /// The duplicate check runs against _activeAssembly's groups. A successful rename rebuilds
        /// the edit page so the new name shows.
        /// </summary>
        public void RenameGroup(AssemblyNodeGroup group, string newName)
        {
            if (!_activeAssembly.GroupExists(newName))
            {
                NodeGroupManager.Instance.RenameGroup(group, newName);
                SetActivePanel(PanelType.EditGroup);
            }
            else
            {
                _errorPanel.ShowError("Error", $"Group name '{newName}' already exists - try a different name.", true);
            }
        }

        /// <summary>
        /// Deletes a group by removing its nodes one at a time. The nodes are first copied to a
        /// list so the loop does not walk NodesInGroup while the removals change it.
        /// </summary>
        public async void OnDeleteGroupConfirmed()
        {
            List<GuideAssemblyNode> nodesToRemove = new List<GuideAssemblyNode>();
            
            foreach (GuideAssemblyNode node in _activeGroup.NodesInGroup)
            {
                nodesToRemove.Add(node);
            }

            foreach (GuideAssemblyNode node in nodesToRemove)
            {
                await _activeGroup.ParentAssembly.RemoveNodeFromGroup(node, _activeGroup.Name);
            }
            
            // Afterwards the listing is rebuilt and the info panel shows nothing as highlighted.
            SetPanelActiveState(true, _activeAssembly);
            AuthorMenuInfoPanel.Instance.SetNoObjectHighlightedPanelActive();
        }

        public void OnAddToExistingGroupPressed()
        {
            SetActivePanel(PanelType.AddToGroup);
        }

        /// <summary>
        /// A displayed assembly node is added to the chosen group directly. Any other object type
        /// adds nothing but still reopens the listing and shows the chosen group.
        /// </summary>
        public async void OnAddNodeToGroupPressed() 
        {
            if (_selectedGroupToAddToGroup != null)
            {
                GuidesObject objectToAdd = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject;
                if (objectToAdd.IsAssemblyNode)
                {
                    GuideAssemblyNode node = objectToAdd.AsAssemblyNode;
                    await node.ParentAssembly.AddNodeToGroup(node, _selectedGroupToAddToGroup.Name);
                }
                else if (objectToAdd.IsAssembly)
                {
                    // A displayed sub-assembly is first detached into a single node from the info
                    // panel's displayed CAD node, and that node is then added.
                    GuideAssemblyNode subAssemNode = await AssemblyMethods.DetachNode(AuthorMenuInfoPanel.Instance.CurrentlyDisplayedNode);
                    await subAssemNode.ParentAssembly.AddNodeToGroup(subAssemNode, _selectedGroupToAddToGroup.Name);
                }
                
                SetPanelActiveState(true, _activeAssembly);
                AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_selectedGroupToAddToGroup, true);
                // Cleared so the next add page starts with no target chosen.
                _selectedGroupToAddToGroup = null;
            }
            
            else
            {
                Debug.LogError("No selected group!");
            }
        }
        
        /// <summary>
        /// Also called after each row add or remove to re-check the create button. It needs more
        /// than one selected node and a non-empty name: two nodes and name "A" enable it, while one
        /// node or an empty field leaves it off.
        /// </summary>
        public void OnCreateGroupPanelGroupNameInputFieldChanged(string text)
        {
            var handler = NodeGroupManager.Instance.ActiveMultiSelectHandler;
            var buttonShouldBeInteractable = handler.SelectedNodes.Count > 1;
            
            _createGroupFromMultiSelectButton.interactable = buttonShouldBeInteractable && text != string.Empty;
        }

        /// <summary>
        /// Removing a group's only node goes to DeleteGroup instead, so a group is not emptied by
        /// this path.
        /// </summary>
        public async void RemoveNodeFromActiveGroup(GuideAssemblyNode node)
        {
            if (node.Group.NodesInGroup.Count == 1)
            {
                DeleteGroup();
                return;
            }
            
            // Removes the node from its own Group, which is not necessarily _activeGroup, then
            // rebuilds the edit page from _activeGroup.
            await node.ParentAssembly.RemoveNodeFromGroup(node, node.Group.Name);
            SetActivePanel(PanelType.EditGroup);
        }

        /// <summary>
        /// Destroy only takes effect later in the frame, so the re-check reads the selection count
        /// from the handler rather than from the remaining rows.
        /// </summary>
        public void RemoveNodeFromMultiSelectPanel(GroupsPanelNodeButton nodeButton)
        {
            Destroy(nodeButton.gameObject);
            
            Debug.LogError("Prevent removal of core node here.");
            
            OnCreateGroupPanelGroupNameInputFieldChanged(_createNewGroupNameInputField.text);
        }

        /// <summary>
        /// Destroys the first create-page row holding this CAD node, then re-checks the create
        /// button whether or not a row matched.
        /// </summary>
        public void RemoveNodeFromMultiSelectPanel(CADNode node) //by cadnode
        {
            Debug.LogError("Prevent removal of corenode here");
            foreach (RectTransform tf in _newGroupNodeListScrollRect.content)
            {
                var child = tf.GetComponent<GroupsPanelNodeButton>();
                if (child != null && child.CADNode == node)
                {
                    Destroy(child.gameObject);
                    // Breaking here still lets the create-button refresh at the end run.
                    break;
                }
            }

            OnCreateGroupPanelGroupNameInputFieldChanged(_createNewGroupNameInputField.text);
        }

        /// <summary>
        /// Destroys the first edit-page row holding this CAD node. Unlike the create-page version,
        /// it re-checks no button.
        /// </summary>
        public void RemoveNodeFromEditGroupMultiSelect(CADNode node)
        {
            foreach (RectTransform tf in _editGroupNodeListScrollRect.content)
            {
                var child = tf.GetComponent<GroupsPanelNodeButton>();
                if (child != null && child.CADNode == node)
                {
                    Destroy(child.gameObject);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds a row to the create page, with no delete button for the core node, and re-checks
        /// the create button each time.
        /// </summary>
        public void AddNodeToMultiSelectPanel(CADNode node, bool isCoreNode)
        {
            var newButton = Instantiate(_nodeButtonPrefab, _newGroupNodeListScrollRect.content);
            newButton.Initialise(NodeButtonType.NewGroupMultiSelect,node, isCoreNode, node.GuidesNodeComponent);
            OnCreateGroupPanelGroupNameInputFieldChanged(_createNewGroupNameInputField.text);
        }

        /// <summary>
        /// Standard rows remove their node from the group at once when deleted.
        /// </summary>
        public void AddNodeToEditGroupPanel(CADNode node)
        {
            var newButton = Instantiate(_nodeButtonPrefab, _editGroupNodeListScrollRect.content);
            newButton.Initialise(NodeButtonType.ExistingGroupStandard, node, false, node.GuidesNodeComponent);
        }

        /// <summary>
        /// Multi-select rows only drop their node from the pending selection when deleted.
        /// </summary>
        public void AddNodeToEditGroupMultiSelectPanel(CADNode node)
        {
            var newButton = Instantiate(_nodeButtonPrefab, _editGroupNodeListScrollRect.content);
            newButton.Initialise(NodeButtonType.ExistingGroupMultiSelect,node, false, node.GuidesNodeComponent);
        }
        
        /// <summary>
        /// Only switching a toggle on changes state: that group becomes the add target and the add
        /// button turns on.
        /// </summary>
        public void OnAddToGroupPanelGroupButtonToggled(bool isOn, AssemblyNodeGroup group)
        {
            if (isOn)
            {
                _selectedGroupToAddToGroup = group;
                _addToGroupButton.interactable = true;
            }
        }


        /// <summary>
        /// Hides all four pages so only one shows. Each page setter rebuilds its content when
        /// activated, so passing the current page acts as a refresh.
        /// </summary>
        private void SetActivePanel(PanelType panel)
        {
            SetGroupsListingPanelActive(false);
            SetEditGroupPanelActive(false);
            SetAddToGroupPanelActive(false);
            SetCreateNewGroupPanelActive(false);

            _activePanel = panel;
            
            // SetAddToGroupPanelActive(false) above always sets this flag and turns grab mode off,
            // so this block runs on every switch and turns grab mode back on. Only the AddToGroup
            // case below turns it off again.
            if (_disabledGrabMode)
            {
                _disabledGrabMode = false;
                GuidesGrabBehaviour.Instance.SetGrabModeActive(true);
            }
            
            switch (panel)
            {
                case PanelType.GroupsListing:
                    SetGroupsListingPanelActive(true);
                    break;
                case PanelType.AddToGroup:
                    SetAddToGroupPanelActive(true);
                    break;
                case PanelType.CreateNewGroup:
                    SetCreateNewGroupPanelActive(true);
                    break;
                case PanelType.EditGroup:
                    SetEditGroupPanelActive(true);
                    break;
            }
        }

        private void DeleteGroup()
        {
            Debug.LogError("Handle group deletion here");
        }
        
        /// <summary>
        /// Builds the list of groups and sets the buttons. Create-new is off while a group is the
        /// displayed object.
        /// </summary>
        private void SetGroupsListingPanelActive(bool active)
        {
            if (active)
            {
                PopulateGroupsScrollRect(_activeAssembly);
                GuidesObject displayedObject = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject;

                _addToExistingGroupButton.interactable = 
                    _activeAssembly.Groups.Count > 0 &&
                    (displayedObject.IsAssemblyNode || (displayedObject.IsAssembly && AuthorMenuInfoPanel.Instance.CurrentlyDisplayedNode != null));
                
                _groupListingCreateNewGroupButton.interactable = _infoPanel.CurrentlyDisplayedObject.ObjectType != GuideObjectType.AssemblyNodeGroup;
            }
            _groupsListingPanel.SetActive(active);
        }


        /// <summary>
        /// Opening clears outlines and old rows, blanks the name, and starts a multi-select on the
        /// assembly seeded with the displayed node. Rows for the selection are added through
        /// AddNodeToMultiSelectPanel, not here.
        /// </summary>
        private void SetCreateNewGroupPanelActive(bool active)
        {
            if (active)
            {
                AuthorMenuInfoPanel.Instance.ClearOutlineEffects();

                foreach (RectTransform tf in _newGroupNodeListScrollRect.content)
                {
                    Destroy(tf.gameObject);
                }
                
                // Setting the text without notify keeps the input-changed handler from running
                // before BeginMultiSelect below has started the new selection.
                _createNewGroupNameInputField.SetTextWithoutNotify("");
                
                NodeGroupManager.Instance.BeginMultiSelect(_activeAssembly, _infoPanel.CurrentlyDisplayedNode);
            }
            _createNewGroupPanel.SetActive(active);
        }

        /// <summary>
        /// Rebuilds one row per node in the group. The group's core node is passed as the core
        /// flag, so its row hides delete. The multi-add controls are reset to idle and the group is
        /// shown in the info panel.
        /// </summary>
        private void SetEditGroupPanelActive(bool active)
        {
            if (active)
            {
                foreach (RectTransform tf in _editGroupNodeListScrollRect.content)
                {
                    Destroy(tf.gameObject);
                }
                
                foreach (GuideAssemblyNode node in _activeGroup.NodesInGroup)
                {
                    var newButton = Instantiate(_nodeButtonPrefab, _editGroupNodeListScrollRect.content);
                    newButton.Initialise(NodeButtonType.ExistingGroupStandard, node.CADNode, node.Group.CoreNode == node, node);
                }

                _multiAddButton.gameObject.SetActive(true);
                _endMultiAddButton.gameObject.SetActive(false);
                _multiAddInstructions.gameObject.SetActive(false);
                
                AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_activeGroup, true);
            }
            _editGroupPanel.SetActive(active);
            
            // The layout pass runs on hide as well as show, but only while this object is active,
            // because a coroutine cannot start on an inactive object.
            if (gameObject.activeSelf) {StartCoroutine(FixLayout());}
        }


        private void SetAddToGroupPanelActive(bool active)
        {
            if (active)
            {
                GuidesObject displayedObject = AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject;
                
                // An assembly node is labelled with its guide name, and anything else with the
                // displayed CAD node's name.
                string nodeName = displayedObject.IsAssemblyNode
                                  ? displayedObject.Name
                                  : AuthorMenuInfoPanel.Instance.CurrentlyDisplayedNode.CADName;

                _addToGroupTextField.text = $"{nodeName} \n\nSelect a group to add this node to.";

                foreach (RectTransform tf in _addToGroupPanelScrollRect.content)
                {
                    Destroy(tf.gameObject);
                }
                
                foreach (AssemblyNodeGroup group in _activeAssembly.Groups)
                {
                    var newButton = Instantiate(_addToGroupPanelButtonPrefab, _addToGroupPanelScrollRect.content);
                    newButton.Initialise(group);
                }
                _addToGroupButton.interactable = false;
            }
            
            // Runs whether the page is opening or hiding. SetActivePanel then decides whether grab
            // mode comes back on.
            _disabledGrabMode = true;
            GuidesGrabBehaviour.Instance.SetGrabModeActive(false);
            _addToGroupPanel.SetActive(active);
        }


        /// <summary>
        /// Destroys every listing child except the placeholder text, then adds one button per
        /// group, or shows the placeholder when there are none.
        /// </summary>
        private void PopulateGroupsScrollRect(GuideAssembly assembly)
        {
            foreach (Transform tf in _groupListingScrollRect.content)
            {
                if (tf != _noGroupsExistText.transform)
                {
                    Destroy(tf.gameObject);
                }
            }
            
            if (assembly.Groups.Count > 0)
            {
                foreach (AssemblyNodeGroup group in assembly.Groups)
                {
                    var newButton = Instantiate(_groupButtonPrefab, _groupListingScrollRect.content);
                    newButton.Initialise(group);
                }
                _noGroupsExistText.SetActive(false);
            }

            else
            {
                _noGroupsExistText.SetActive(true);
            }
        }

        /// <summary>
        /// Waits until end of frame, when this frame's Destroy calls have taken effect and new rows
        /// exist. It then recalculates this object's vertical layout, force-rebuilds its
        /// RectTransform and asks the info panel to rebuild.
        /// </summary>
        private IEnumerator FixLayout()
        {
            yield return new WaitForEndOfFrame();
            GetComponent<VerticalLayoutGroup>().CalculateLayoutInputVertical();
            GetComponent<VerticalLayoutGroup>().SetLayoutVertical();
            UILayoutRebuilder.ForceRebuildLayoutImmediate(gameObject.GetComponent<RectTransform>());
            _infoPanel.RebuildLayout();
        }
        
        #region UnityCallbacks

        private void Start()
        {
            StepTracker.Instance.StartMonitoring(this);
            
        }
        
        private void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);
        }
        
        #endregion
    }
}

/*
 * Renders an assembly's node tree as a flat list of pooled UI rows: a node's children are inserted
 * directly below it by sibling index, and their indent shows depth. One pool feeds both the tree
 * container and the search results container. Showing a row moves it into _activeNodes or
 * _activeSearchNodes, and hiding returns it to _inactiveNodes. Expanded CADNodes are remembered,
 * so re-expanding a parent also reopens its previously expanded descendants. Selection is held as
 * a CADNode plus, when chosen from search results, the search row paired with it, and host state
 * from the panel is pushed to every visible row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;
using XR.UI;
using XR.Utility;

namespace XR.ProductStructure
{
    public abstract class BaseProductStructureOverlay : MonoBehaviour
    {
        #region Properties and Constants

        /// <summary>
        /// Indent step per tree level, supplied by the subclass and used by GetIndentValue.
        /// </summary>
        protected abstract int INDENT_VALUE { get; }
        public CADAssembly CurrentAssembly
        {
            get => _currentAssembly;
        }

        #endregion

        #region Protected variables

        [field: SerializeField] protected ProductStructurePanel _productStructurePanel;
        [field: SerializeField] private ProductStructurePanelNode _nodeUIPrefab;
        [field: Header("Display Modes")]
        [field: SerializeField] protected Transform _nodeContainer;
        [field: SerializeField] protected Transform _searchNodeContainer;
        [field: Header("Search Bar")]
        [field: SerializeField] protected BaseTSInputField _searchInputField;
        protected CADAssembly _currentAssembly;
        protected CADNode _selectedNode;
        private ProductStructurePanelNode _selectedSearchNode;
        protected bool _clearing;
        protected bool _initialized;
        
        #endregion

        #region Global variables

        /// <summary>
        /// CADNodes whose children were shown. Entries survive the collapse of an ancestor, so
        /// their expansion returns when the ancestor reopens; the list is reset only by
        /// ShowInfoForAssembly.
        /// </summary>
        private List<CADNode> _expandedNodes = new List<CADNode>();
        protected readonly List<ProductStructurePanelNode> _activeNodes = new List<ProductStructurePanelNode>();
        /// <summary>
        /// Hidden rows shared by the tree and search displays. GetPooledNode and
        /// GetPooledNodeForSearch return the first entry without removing it.
        /// </summary>
        private readonly List<ProductStructurePanelNode> _inactiveNodes = new List<ProductStructurePanelNode>();
        protected List<ProductStructurePanelNode> _activeSearchNodes = new List<ProductStructurePanelNode>();

        /// <summary>
        /// Applied to each row as it is shown, so rows shown after a host change still match it.
        /// </summary>
        protected bool _isHost = true;

        #endregion

        #region Functions

        public abstract void ShowColourPicker(ProductStructurePanelNode node);

        public virtual void Initialise()
        {
            if (!_initialized)
            {
                _productStructurePanel.OnHostStateChanged += HostStateChanged;
                
                // The true argument includes inactive children, so rows already placed under the
                // container join the pool.
                foreach (ProductStructurePanelNode panelNode in _nodeContainer.GetComponentsInChildren<ProductStructurePanelNode>(true))
                    _inactiveNodes.Add(panelNode);

                // Prevents a second subscription and tells OnDestroy whether to unsubscribe.
                _initialized = true;
            }
        }

        public virtual void SetVisibility(bool visibility)
        {
            if (!_initialized)
                return;
            
            // Only showing does anything; a false value leaves the panel as it is.
            if (visibility)
            {
                if (ProductionLayoutManager.Instance != null) 
                {  
                    // With a layout manager several assemblies can exist, so the model listing is
                    // shown until one is chosen.
                    if (_currentAssembly == null)
                        ShowModelListing();
                }
                else 
                {
                    // Can't show anything if the AssemblyDictionary doesn't exist or if we didn't load anything
                    if (AssemblyDictionary.Instance == null)
                        return;
                    if (AssemblyDictionary.Instance.GetAssembly() == null)
                        return;

                    ShowInfoForAssembly(AssemblyDictionary.Instance.GetAssembly());
                }
            }
        }

        public void ShowInfoForAssembly(CADAssembly assembly)
        {
            // Reselecting the assembly already on display keeps the current rows.
            if (_currentAssembly == assembly && _currentAssembly != null)
                return;

            ClearPanel();
            // Expansion memory belongs to the previous assembly, so it is discarded.
            _expandedNodes = new List<CADNode>();

            _currentAssembly = assembly;
            
            //TopNode
            ProductStructurePanelNode instantiatedNode = GetPooledNode();
            // Both GetPooledNode calls return the same pool entry, because getting does not remove
            // it; ShowPanelNode does. So instantiatedNode is the row shown for the top node, and
            // that row is then expanded.
            ShowPanelNode(GetPooledNode(), assembly.TopNode, 0);
            
            ExpandNode(instantiatedNode);
        }

        /// <summary>
        /// Clicking the selected tree row deselects it. Clicking the selected search row deselects
        /// it and its tree row. Any other row clears earlier selection visuals and selects its
        /// paired node; when that row is not the node's tree row, it is a search result and is kept
        /// as _selectedSearchNode.
        /// </summary>
        public virtual void SelectNode(ProductStructurePanelNode panelNode)
        {
            if (_selectedNode != null && _selectedNode.PanelNode == panelNode)
            {
                if (_selectedSearchNode != null && _selectedSearchNode.PairedNode == _selectedNode)
                {
                    _selectedSearchNode = null;
                }
                _selectedNode = null;
                panelNode.UnselectNode();
                return;
            }
            
            if (_selectedSearchNode != null && _selectedSearchNode == panelNode)
            {
                _selectedSearchNode = null;
                panelNode.UnselectNode();
                if (_selectedNode != null && _selectedNode.PanelNode != null)
                    _selectedNode.PanelNode.UnselectNode();
                _selectedNode = null;
                return;
            }
            
            if (_selectedNode != null && _selectedNode.PanelNode != null)
                _selectedNode.PanelNode.UnselectNode();
            if (_selectedSearchNode)
                _selectedSearchNode.UnselectNode();

            _selectedNode = panelNode.PairedNode;
            
            if (_selectedNode.PanelNode != panelNode)
                _selectedSearchNode = panelNode;
        }

        public virtual void ExpandNode(ProductStructurePanelNode panelNode, bool updateColours=false)
        {
            ExpandNodeRecursively(panelNode, updateColours);
        }

        private void ExpandNodeRecursively(ProductStructurePanelNode panelNode, bool updateColours) 
        {
            // A node without children inserts nothing, and its row is not marked expanded.
            if (panelNode.PairedNode.Children.Length == 0)
                return;

            List<CADNode> expandedChildren = new List<CADNode>();

            panelNode.SetExpandedState(true);

            // Children go directly below the parent: with the parent at sibling index 5, child i
            // is placed at 6 + i.
            int siblingIndex = panelNode.transform.GetSiblingIndex();
            for (int i = 0; i < panelNode.PairedNode.Children.Length; i++)
            {
                ProductStructurePanelNode instantiatedNode = GetPooledNode();
                ShowPanelNode(instantiatedNode, panelNode.PairedNode.Children[i], siblingIndex + i + 1);
                
                // Reopening waits until all siblings are placed. Each reopened child then reads
                // its own current sibling index, so its rows push later siblings down correctly.
                if (_expandedNodes.Contains(panelNode.PairedNode.Children[i]))
                    expandedChildren.Add(panelNode.PairedNode.Children[i]); // Add children here to prevent iterating over a list while editing it
            }
                
            if (!_expandedNodes.Contains(panelNode.PairedNode))
                _expandedNodes.Add(panelNode.PairedNode);
            
            // Expand visible children
            foreach (CADNode childNode in expandedChildren)
                ExpandNodeRecursively(childNode.PanelNode, updateColours);

            if (updateColours)
            {
                // Loop through all the active nodes in the product structure
                foreach (var node in _activeNodes)
                {
                    node.UpdateNodeColour();
                }
            }
        }

        public virtual void CollapseNode(ProductStructurePanelNode panelNode)
        {
            // Hiding each visible child also hides its expanded descendants through HidePanelNode.
            // Their _expandedNodes entries are kept; only this node's own entry is removed.
            panelNode.SetExpandedState(false);

            if (panelNode.PairedNode.Children.Length != 0)
                foreach (CADNode childNode in panelNode.PairedNode.Children)
                    if (childNode.PanelNode != null)
                        HidePanelNode(childNode.PanelNode);

            if (_expandedNodes.Contains(panelNode.PairedNode))
                _expandedNodes.Remove(panelNode.PairedNode);

            // Loop through all the active nodes in the product structure
            foreach (var node in _activeNodes)
            {
                node.UpdateNodeColour();
            }
        }

        /// <summary>
        /// When true, EnsureNodeIsVisible may also expand leaf nodes.
        /// </summary>
        protected virtual bool CanExpandNode
        {
            get => PreferenceManager.Instance.ShowDetailedProductStructure;
        }

        /// <summary>
        /// When true, search results are limited to nodes of type Part.
        /// </summary>
        protected virtual bool CanHideNode
        {
            get => !PreferenceManager.Instance.ShowDetailedProductStructure;
        }
        
        public virtual void EnsureNodeIsVisible(CADNode node)
        {
            // The list runs from the node up through its ancestors to the nearest one that already
            // has a row; for D under C under a shown B, it is [D, C, B]. Walking back expands B,
            // which creates C's row, then expands C with a colour refresh so D appears. Index 0,
            // the node itself, is never expanded, and if D already has a row the list is just [D].
            List<CADNode> nodes = GetNodesToExpandToEnsureVisibility(new List<CADNode>() { node });
            for (int i = nodes.Count-1; i > 0; i--)
            {
                if (nodes[i].PanelNode.IsExpanded)
                {
                    // The final step refreshes colours even when no expansion is needed.
                    if (i == 1)
                        foreach (var activeNode in _activeNodes)
                            activeNode.UpdateNodeColour();
                    continue;
                }
                // Leaf nodes are expanded only when detailed view is enabled.
                if (nodes[i].Type != NodeType.Leaf || CanExpandNode)
                    ExpandNode(nodes[i].PanelNode, i==1);
            }
        }

        public virtual void SearchNodes(string searchString) 
        {
            // ToArray copies the list, because HidePanelNode removes entries from
            // _activeSearchNodes during the loop.
            foreach (ProductStructurePanelNode node in _activeSearchNodes.ToArray())
                HidePanelNode(node);

            List<CADNode> allNodesList = new List<CADNode>(_currentAssembly.Nodes);
            // Case-insensitive substring match; an empty search string matches every node.
            List<CADNode> filteredList = allNodesList.FindAll(x => x.DisplayName.ToLower().Contains(searchString.ToLower()));
            if (CanHideNode)
            {
                filteredList = filteredList.FindAll(x => x.Type == NodeType.Part);
            }

            for (int i = 0; i < filteredList.Count; i++)
                ShowSearchPanelNode(GetPooledNodeForSearch(), filteredList[i], i);
        }

        public virtual void ClearSearch()
        {
            // Stops a nested call from clearing again while a clear is in progress.
            if (_clearing)
                return;

            _clearing = true;
            _searchInputField.SetTextWithoutNotify(string.Empty);

            foreach (ProductStructurePanelNode node in _activeSearchNodes.ToArray())
                HidePanelNode(node);

            if (_selectedNode != null)
            {
                // With the search rows gone, the selected node is revealed in the tree and its row
                // highlighted.
                EnsureNodeIsVisible(_selectedNode);
                _selectedNode.PanelNode.SetSelectedVisuals();
            }

            _clearing = false;
        }

        public void ClearPanel()
        {
            // Hiding the top row recursively hides all of its expanded descendants.
            if (_currentAssembly != null && _currentAssembly.TopNode.PanelNode != null) //Null check in case it was destroyed
                HidePanelNode(_currentAssembly.TopNode.PanelNode);

            foreach (ProductStructurePanelNode node in _activeSearchNodes.ToArray())
                HidePanelNode(node);
            _selectedNode = null;

            _currentAssembly = null;
        }

        public int GetIndentValue(CADNode node)
        {
            // Depth is NodeRef.Length - 1 steps, plus 10 for leaves. With INDENT_VALUE 20, a leaf
            // whose NodeRef has length 3 gets 20*2 + 10 = 50.
            int leafValue = node.Type == NodeType.Leaf ? 10 : 0;
            return INDENT_VALUE * (node.NodeRef.Length-1) + leafValue;
        }

        public virtual void ShowModelListing()
        {
            _productStructurePanel.ShowModelListing();
        }

        public virtual void HostStateChanged(bool isHost)
        {
            _isHost = isHost;
            foreach (ProductStructurePanelNode panelNode in _activeNodes)
            {
                panelNode.HostStateChanged(isHost);
            }
            foreach (ProductStructurePanelNode panelNode in _activeSearchNodes)
            {
                panelNode.HostStateChanged(isHost);
            }
        }

        private void ShowPanelNode(ProductStructurePanelNode nodeToShow, CADNode node, int siblingIndex)
        {
            _inactiveNodes.Remove(nodeToShow);
            _activeNodes.Add(nodeToShow);
            // The as-cast yields null unless this object is a ProductStructureOverlay.
            nodeToShow.Show(this as ProductStructureOverlay, node, siblingIndex);
            nodeToShow.HostStateChanged(_isHost);
        }
        
        private void ShowSearchPanelNode(ProductStructurePanelNode nodeToShow, CADNode node, int siblingIndex)
        {
            _inactiveNodes.Remove(nodeToShow);
            _activeSearchNodes.Add(nodeToShow);
            nodeToShow.ShowAsSearchNode(this as ProductStructureOverlay, node, siblingIndex);
            nodeToShow.HostStateChanged(_isHost);

            // A search result for the selected node takes the selection highlight and becomes
            // _selectedSearchNode.
            if (nodeToShow.PairedNode == _selectedNode)
            {
                _selectedSearchNode = nodeToShow;
                nodeToShow.SetSelectedVisuals();
            }
        }

        private void HidePanelNode(ProductStructurePanelNode nodeToHide)
        {
            // Selection is cleared only when the node's tree row is hidden; hiding a search row
            // for the selected node keeps _selectedNode.
            if (_selectedNode != null && nodeToHide.PairedNode == _selectedNode && _selectedNode.PanelNode == nodeToHide)
                _selectedNode = null;

            // Children of an expanded row are separate rows in the flat list, so they are hidden
            // first.
            if (nodeToHide.IsExpanded)
                for (int i = 0; i < nodeToHide.PairedNode.Children.Length; i++)
                    HidePanelNode(nodeToHide.PairedNode.Children[i].PanelNode);

            if (_activeNodes.Contains(nodeToHide))
                _activeNodes.Remove(nodeToHide);
            else if (_activeSearchNodes.Contains(nodeToHide))
                _activeSearchNodes.Remove(nodeToHide);

            _inactiveNodes.Add(nodeToHide);
            nodeToHide.Hide();

            // Moved to the end so hidden rows sit after the visible ones and do not shift the
            // sibling indices used when inserting children.
            nodeToHide.transform.SetAsLastSibling();
        }

        private List<CADNode> GetNodesToExpandToEnsureVisibility(List<CADNode> nodes)
        {
            // Appends each Parent until the last entry has a row, so this relies on the node or
            // some ancestor being shown.
            if (nodes[nodes.Count-1].PanelNode != null)
                return nodes;
            else
            {
                nodes.Add(nodes[nodes.Count-1].Parent);
                return GetNodesToExpandToEnsureVisibility(nodes);
            }
        }

        /// <summary>
        /// Creates a row only when the pool is empty. The returned row stays in _inactiveNodes
        /// until a Show method removes it, so two calls without showing return the same row.
        /// </summary>
        private ProductStructurePanelNode GetPooledNode()
        {
            if (_inactiveNodes.Count == 0) {
                ProductStructurePanelNode newNode = Instantiate(_nodeUIPrefab, _nodeContainer);
                _inactiveNodes.Add(newNode);
            }
            // Reparenting moves a row last used in search results back into the tree container.
            _inactiveNodes[0].transform.SetParent(_nodeContainer);
            return _inactiveNodes[0];
        }

        private ProductStructurePanelNode GetPooledNodeForSearch()
        {
            if (_inactiveNodes.Count == 0) {
                ProductStructurePanelNode newNode = Instantiate(_nodeUIPrefab, _searchNodeContainer);
                _inactiveNodes.Add(newNode);
            }
            _inactiveNodes[0].transform.SetParent(_searchNodeContainer);
            return _inactiveNodes[0];
        }

        private void OnDestroy()
        {
            // Unsubscribes only if Initialise subscribed.
            if (_initialized)
            {
                _productStructurePanel.OnHostStateChanged -= HostStateChanged;
            }
        }

        #endregion
    }
}

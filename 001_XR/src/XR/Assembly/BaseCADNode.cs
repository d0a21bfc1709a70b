using System.Collections.Generic;
using TS_Outlines;
using UnityEngine;
using XR.ModelLoad;
using XR.ProductStructure;

namespace XR.Assembly
{
    /// <summary>
    /// For every node in the model tree, a corresponding CADNode is created.
    /// This structure replicates the information in the nodes, along with visibility states and naming information.
    /// </summary>
    public class BaseCADNode : IOutlinable
    {
        private ProductStructurePanelNode _panelNode;
        private List<CADNode> _ancestors;
        private readonly List<CADNode> _children = new();
        protected OutlineExt _outline;
        private Color? _outlineEffectColor;

        #region Properties

        public CADAssembly Assembly { get; }

        /// <summary>
        /// Returns a fresh copy on every read, so callers cannot change the child list, and each
        /// read allocates.
        /// </summary>
        public CADNode[] Children => _children.ToArray();

        public string CADName { get; }

        /// <summary>
        /// Name of the object in Unity scene
        /// </summary>
        public string DisplayName { get; }
        
        public bool IsHighlighted => ActiveOutlineEffects.NodeIsHighlighted((CADNode)this);

        public CADNode NextSibling { get; private set; }

        public int[] NodeRef { get; }

        /// <summary>
        /// Joins the reference with commas, e.g. {1,4,2} gives "1,4,2".
        /// </summary>
        public string NodeRefString => GetStringFromNodeRef(NodeRef);

        public CADNode Parent { get; }

        public CADNode PreviousSibling { get; private set; }
        
        public NodeType Type { get; private set; }

        /// <summary>
        /// Null unless the unity equivalent is type leaf
        /// </summary>
        public MeshNodeViewModel MeshNode { get; private set; }

        public Transform Transform { get; private set; }
        
        public VisualState VisibilityState { get; private set; }
        
        public ProductStructurePanelNode PanelNode => _panelNode;

        /// <summary>
        /// Nearest first: the parent, then its parent, up to the root. The list is built once and
        /// cached, so it does not follow later changes to the tree.
        /// </summary>
        public List<CADNode> Ancestors
        {
            get
            {
                // This field is lazy loaded
                _ancestors ??= GetAncestors(new List<CADNode>(), (CADNode)this);
                return _ancestors;
            }
        }

        public string Name => CADName;

        /// <summary>
        /// Adds an OutlineExt to the node's game object on first read. Returns null until a
        /// transform has been set.
        /// </summary>
        public OutlineExt Outline
        {
            get
            {
                if (Transform == null)
                    return null;

                if (_outline == null)
                    _outline = Transform.gameObject.AddComponent<OutlineExt>();

                return _outline;
            }
        }

        public event System.Action OnOutlineStateChanged;
        #endregion Properties

        #region Constructor
        
        public BaseCADNode(string name, string objectName, int[] nodeRef, CADNode parent, CADAssembly assembly, NodeType type)
        {
            Assembly = assembly;
            CADName = name;
            // Falls back to the CAD name when no scene object name is given.
            DisplayName = !string.IsNullOrEmpty(objectName) ? objectName : name;
            NodeRef = nodeRef;
            Parent = parent;
            Type = type;
            // Registers with the parent here, so a node is in its parent's children as soon as it
            // is built.
            Parent?.AddChild((CADNode)this);
            VisibilityState = VisualState.Visible;
        }

        /// <summary>
        /// Runs on the finaliser thread at an unknown time. It only unregisters the outline effect;
        /// OnAssemblyDeleted does the same thing sooner.
        /// </summary>
        ~BaseCADNode()
        {
           ActiveOutlineEffects.Remove(this, false);
        }

        #endregion Constructor

        #region .Public

        public void SetNodeVM(MeshNodeViewModel nodeVM)
        {
            if (Type != NodeType.Leaf)
            {
                Debug.LogWarning("Use SetTransform rather than SetNodeVM here.");
            }

            MeshNode = nodeVM;
            Transform = nodeVM.transform;
            MeshNode.SetAssemblyNode((CADNode)this);
        }

        public void SetTransform(Transform transform)
        {
            if (Type != NodeType.Leaf)
            {
                Debug.LogWarning("Use SetNodeVM rather than SetTransform here.");
            }

            Transform = transform;
        }

        public void SetPreviousSibling(CADNode previousSibling)
        {
            PreviousSibling = previousSibling;
        }

        public void SetNextSibling(CADNode nextSibling)
        {
            NextSibling = nextSibling;
        }

        public void SetNavigatorPanelNode(ProductStructurePanelNode panelNode)
        {
            _panelNode = panelNode;
        }
        
        /// <summary>
        /// The top node counts as an ancestor of every node. The recursion stops at the top node's
        /// children; the top node, having no parent, descends from no other node.
        /// </summary>
        public bool IsDescendantOf(CADNode node)
        {
            if (node == Parent || node == Assembly.TopNode)
                return true;
            return Parent != null && Parent != Assembly.TopNode && Parent.IsDescendantOf(node);
        }

        public bool IsAncestorOf(CADNode node)
        {
            if (node == this)
                return false;
            // The top node is an ancestor of every node except itself.
            if (_children.Contains(node) || Assembly.TopNode == this)
                return true;
            foreach (var child in _children)
            {
                if (child.IsAncestorOf(node))
                    return true;
            }

            return false;
        }
        
        public void SetOutlineEffectActive(bool active)
        {
            ActiveOutlineEffects.SetOutlineEffectActive(this, active, true);
            OnOutlineStateChanged?.Invoke();
        }

        public void SetOutlineEffectVisuals(float width, Color colour, OutlineMode mode)
        {
            ActiveOutlineEffects.UpdateVisuals(this, colour, width, mode);
        }

        public void SetOutlineEffectColour(Color colour, bool updateOutline = true)
        {
            _outlineEffectColor = colour;
            if (updateOutline)
            {
                ActiveOutlineEffects.UpdateColour(this, colour);
            }
            OnOutlineStateChanged?.Invoke();
        }

        public void SetOutlineEffectMode(OutlineMode mode)
        {
            ActiveOutlineEffects.UpdateMode(this, mode);
        }

        /// <summary>
        /// With setIfMissing, the default colour is stored, so later changes to the application
        /// default no longer reach this node.
        /// </summary>
        public Color GetOutlineEffectColour(bool setIfMissing)
        {
            if (_outlineEffectColor != null)
                return _outlineEffectColor.Value;

            var colour = ApplicationManager.Instance.DefaultHighlightColour;

            if (setIfMissing)
                _outlineEffectColor = colour;

            return colour;
        }

        /// <summary>
        /// Clear cached colour values in this node, and all child nodes.
        /// This is used when switching from default to branch colours - to keep assembly nodes
        /// and product structure panels coherent.
        /// </summary>
        public void ClearOutlineEffectColours()
        {
            _outlineEffectColor = null;
            foreach (var child in Children)
            {
                child.ClearOutlineEffectColours();
            }
        }

        /// <summary>
        /// Callback from PanelNode, to alert the (non-mono) nodes that they have been changed
        /// so that they can update their child panel if it has been generated.
        /// </summary>
        public void ChildVisibilityStateChanged()
        {
            var oldVisibility = VisibilityState;

            // look at each immediate child - if one or more children are not visible, change this node's visibility.
            var newVisibility = 0;
            // Children with no children and no mesh are left out of the count, so empty groups do
            // not stop a parent from reading as fully visible.
            var realChildCount = Children.Length;
            foreach(var child in Children)
            {
                // if the child node has no children, and no mesh, then skip it.
                if(child.Children.Length == 0 && child.MeshNode == null)
                {
                    realChildCount--;
                    continue;
                }
                // One partly visible child makes this node partly visible straight away. It then
                // stops early, skipping the check that removes it from the hidden list.
                if(child.VisibilityState == VisualState.SomeChildrenVisible)
                {
                    // one child in a subset of another child - so return that this component must be some visbility.
                    VisibilityState = VisualState.SomeChildrenVisible;
                    if (PanelNode)
                    {
                        PanelNode.SetToggleVisuals((int)VisibilityState);
                    }
                    Parent?.ChildVisibilityStateChanged();

                    return;
                }
                if(child.VisibilityState == VisualState.Visible)
                {
                    newVisibility++;
                }
            }

            // If every child is skipped, both counts are 0, and the node reads as Visible rather
            // than Hidden.
            if(newVisibility == realChildCount)
            {
                VisibilityState = VisualState.Visible;
            }
            else if(newVisibility == 0)
            {
                VisibilityState = VisualState.Hidden;
            }
            else
            {
                VisibilityState = VisualState.SomeChildrenVisible;
            }

            if (PanelNode)
            {
                PanelNode.SetToggleVisuals((int)VisibilityState);
            }
            // The change passes up to the root, one level per call.
            Parent?.ChildVisibilityStateChanged();

            // A node is taken off the hidden list only when it becomes fully visible.
            if (oldVisibility != VisualState.Visible && VisibilityState == VisualState.Visible)
            {
                RemoveFromHidden();
            }
        }

        public void OnAssemblyDeleted()
        {
            ActiveOutlineEffects.Remove(this, false);
        }

        public void SetComponentHideState(bool isHidden, bool updateParents)
        {
            VisibilityState = isHidden
                ? VisualState.Hidden
                : VisualState.Visible;
            if (PanelNode)
            {
                // Toggle values: 2 means visible and 0 means hidden, matching the VisualState
                // integers passed elsewhere.
                PanelNode.SetToggleVisuals(VisibilityState == VisualState.Visible ? 2 : 0);
            }

            if (updateParents && Parent != null)
            {
                Parent.ChildVisibilityStateChanged();
            }
        }
        #endregion

        #region .Private

        private void AddChild(CADNode child)
        {
            if (!_children.Contains(child))
            {
                _children.Add(child);
            }
        }

        private string GetStringFromNodeRef(int[] noderef)
        {
            var returnStr = "";
            foreach(var node in noderef)
            {
                returnStr += node + ",";
            }
            // An empty reference would make this Substring(0, -1) and throw, so NodeRef must hold
            // at least one value.
            return returnStr.Substring(0,returnStr.Length - 1);
        }

        private List<CADNode> GetAncestors(List<CADNode> list, CADNode node)
        {
            if (node.Parent != null)
            {
                list.Add(node.Parent);
                // Walks up the tree until it reaches the root, which has no parent.
                return GetAncestors(list, node.Parent);
            }

            return list;
        }

        protected virtual void RemoveFromHidden()
        {
            
        }
        #endregion
    }
}

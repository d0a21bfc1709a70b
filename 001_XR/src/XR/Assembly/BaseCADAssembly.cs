/*
 * Builds a tree of CADNode objects from an assembly definition, then binds them to the scene's
 * MeshNodeViewModel objects and transforms so nodes can be found by node ref string or by
 * transform. A constructor creates the nodes, gives each an index path (node ref), links siblings
 * into rings, and records definition nodes without children as leaf parents. One
 * AssignMonoBehaviours overload must run next: it writes node refs onto the view models by
 * matching names, attaches them to nodes, adds leaf nodes for CAD model meshes under leaf parents,
 * sets HasInitialised and registers the assembly with AssemblyDictionary.Instance, which must
 * therefore already exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ionic.Zlib;
using UnityEngine;
using XR.External;
using XR.ModelLoad;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.Assembly
{
    /// <summary>
    /// Holds the original loaded assembly structure from the SDK with all nodes being
    /// stored as a CADNode for accessibility in the SMT and Thin
    /// </summary>
    public class BaseCADAssembly
    {
        /// <summary>
        /// All of the nodes from the loaded assembly
        /// </summary>
        public ReadOnlyCollection<CADNode> Nodes => _allNodes.AsReadOnly();

        /// <summary>
        /// The very top node of the loaded assembly
        /// </summary>
        public CADNode TopNode { get; }

        /// <summary>
        /// The GameObject of the top node
        /// </summary>
        public GameObject TopNodeObject => TopNode.Transform.gameObject;
        
        /// <summary>
        /// A screenshot of the assembly used for thumbnails within the product structure
        /// </summary>
        public Sprite Thumbnail => _thumbnail;

        /// <summary>
        /// The original file selected for the loaded assembly
        /// </summary>
        public External.CADFile CADFile { get; private set; }

        /// <summary>
        /// Stays 0 unless the transform-root AssignMonoBehaviours overload supplies a value.
        /// </summary>
        public int InstanceId => _instanceId;

        /// <summary>
        /// Has this assembly finished initialising
        /// </summary>
        public bool HasInitialised { get; private set; }

        /// <summary>
        /// Filled while view models are bound and leaf nodes are created; it serves
        /// GetNode(Transform) and the navigation helpers.
        /// </summary>
        private readonly Dictionary<Transform, CADNode> _nodesFromTransforms = new();

        /// <summary>
        /// Keys are comma-joined node refs, e.g. [0,2,1] becomes "0,2,1", as built by
        /// GetStringFromNodeRef and NodeRefString.
        /// </summary>
        private readonly Dictionary<string, CADNode> _nodesFromNodeRefs = new();

        /// <summary>
        /// Holds nodes in depth-first creation order, with leaf nodes later inserted right after
        /// their parent.
        /// </summary>
        private readonly List<CADNode> _allNodes = new();

        /// <summary>
        /// A list of all parent nodes that have no children (used for part instances)
        /// </summary>
        private readonly List<CADNode> _leafNodeParents = new();

        /// <summary>
        /// A screenshot of the assembly used for thumbnails
        /// </summary>
        private Sprite _thumbnail;

        private int _instanceId = default;

        /// <summary>
        /// The definition of the loaded assembly, used to look up instance names
        /// </summary>
        private readonly IAssemblyDefinition _assemblyDefinition;

        public BaseCADAssembly(IAssemblyDefinition assemblyDefinition)
        {
            HasInitialised = false;

            _assemblyDefinition = assemblyDefinition;

            // The top node always has node ref [0]; the children built below extend it, so its
            // first child is [0,0].
            TopNode = new CADNode(
                assemblyDefinition.RootName,
                assemblyDefinition.GetInstanceName(assemblyDefinition.RootName),
                new[] { 0 },
                null,
                (CADAssembly)this,
                NodeType.Part);
            _allNodes.Add(TopNode);
            // Nodes are registered by node ref only at the end of the top-level pass, so the
            // lookup is empty until the recursion is complete.
            CreateNodes(TopNode, TopNode.CADName, assemblyDefinition);
        }

        public BaseCADAssembly(CADAssembly original, string childName)
        {
            // Builds a two-node assembly: a copy of the original top node and one child at [0,0]
            // named childName, sharing the original's definition for instance names.
            TopNode = new CADNode(original.TopNode.CADName, original.TopNode.DisplayName, new[] { 0 },
                null,
                (CADAssembly)this,
                NodeType.Part);
            _allNodes.Add(TopNode);

            _assemblyDefinition = original._assemblyDefinition;

            CADNode child = new CADNode(childName, _assemblyDefinition.GetInstanceName(childName),
                new[] { 0, 0 }, TopNode, (CADAssembly)this, NodeType.Part);
            _allNodes.Add(child);

            // Both nodes are indexed here because CreateNodes is not used on this path; the
            // assembly counts as initialised at once, with no scene objects bound.
            foreach (CADNode node in Nodes)
            {
                _nodesFromNodeRefs.Add(node.NodeRefString, node);
            }

            HasInitialised = true;
        }

        public void AssignMonoBehaviours(GameObject root, CADFile cadFile, int instanceId)
        {
            // GetComponentInChildren also checks root itself, so the first MeshNodeViewModel
            // found, root first, becomes the top node's view model.
            MeshNodeViewModel topMNVM = root.GetComponentInChildren<MeshNodeViewModel>();

            TopNode.SetNodeVM(topMNVM);
            TopNode.MeshNode.SetAssembly((CADAssembly)this);
            TopNode.MeshNode.SetNodeRef(new[] { 0 });

            _nodesFromTransforms.Add(TopNode.Transform, TopNode);

            // Node refs must be written onto the view models before the loop below, which finds
            // each view model's node through its node ref.
            AssignMNVMNodeRefs(TopNode.MeshNode);

            // Assign remaining nodes
            MeshNodeViewModel[] mnvms = topMNVM.gameObject.GetComponentsInChildren<MeshNodeViewModel>();

            // Every other view model under the top is bound to the node with the same node ref; a
            // view model whose ref has no node is logged and left unbound.
            for (int i = 0; i < mnvms.Length; i++)
            {
                if (mnvms[i] == topMNVM)
                {
                    continue;
                }

                if (_nodesFromNodeRefs.ContainsKey(GetStringFromNodeRef(mnvms[i].NodeRef)))
                {
                    _nodesFromNodeRefs[GetStringFromNodeRef(mnvms[i].NodeRef)].SetNodeVM(mnvms[i]);
                    _nodesFromTransforms.Add(mnvms[i].transform, _nodesFromNodeRefs[GetStringFromNodeRef(mnvms[i].NodeRef)]);
                }
                else
                {
                    Debug.LogError(
                        "Noderef " + GetStringFromNodeRef(mnvms[i].NodeRef) + " not found!");
                }
            }

            // Runs after the view models are bound; leaf parents whose Transform is still null are
            // skipped.
            CreateLeafNodes();

            CADFile = cadFile;
            _instanceId = instanceId;
            _thumbnail = cadFile.ImageSprite;
            HasInitialised = true;

            // Registration comes last, so the registry and panel only see an assembly that is
            // fully set up.
            AssemblyDictionary.Instance.AddAssembly((CADAssembly)this);
        }

        public void AssignMonoBehaviours(Dictionary<string, MeshNodeViewModel> allComponents, CADFile cadFile)
        {
            MeshNodeViewModel topMNVM = null;
            // The top view model is the entry whose InstanceName equals "0:"; without one, the
            // method logs and returns, leaving the assembly uninitialised and unregistered.
            foreach (var item in allComponents)
            {
                if (item.Value.InstanceName == "0:")
                {
                    topMNVM = item.Value;
                    break;
                }
            }

            if (topMNVM == null)
            {
                Debug.LogError("Top MNVM not found!");
                return;
            }

            TopNode.SetNodeVM(topMNVM);
            TopNode.MeshNode.SetAssembly((CADAssembly)this);
            TopNode.MeshNode.SetNodeRef(new[] { 0 });

            AssignMNVMNodeRefs(topMNVM);

            // Assign remaining nodes
            foreach (var item in allComponents)
            {
                // Unlike the other overload, the top view model is also handled in this loop,
                // because the dictionary includes it.
                if (_nodesFromNodeRefs.ContainsKey(GetStringFromNodeRef(item.Value.NodeRef)))
                {
                   _nodesFromNodeRefs[GetStringFromNodeRef(item.Value.NodeRef)].SetNodeVM(item.Value);
                    _nodesFromTransforms.Add(item.Value.transform, _nodesFromNodeRefs[GetStringFromNodeRef(item.Value.NodeRef)]);
                }
                else
                {
                    Debug.LogError("Noderef " + GetStringFromNodeRef(item.Value.NodeRef) + " not found for " + item.Key);
                    continue;
                }
            }

            // Drops node-ref entries that got no scene object, before leaf nodes are added, so
            // only bound nodes stay findable by ref.
            OptimiseNodes();

            CreateLeafNodes();

            CADFile = cadFile;
            _thumbnail = cadFile.ImageSprite;
            HasInitialised = true;

            AssemblyDictionary.Instance.AddAssembly((CADAssembly)this);
        }

        public void AssemblyDeleted()
        {
            // Every node, leaves included, is notified; AssemblyDictionary calls this just before
            // dropping the entry.
            foreach (var node in Nodes)
            {
                node.OnAssemblyDeleted();
            }
        }

        /// <summary>
        /// Returns the CADNode of a given noderef
        /// </summary>
        /// <returns></returns>
        public CADNode GetNode(string nodeRef)
        {
            // An unknown ref yields null rather than an exception.
            if (!_nodesFromNodeRefs.ContainsKey(nodeRef))
            {
                return null;
            }

            return _nodesFromNodeRefs[nodeRef];
        }

        /// <summary>
        /// Returns the CADNode for a given transform
        /// </summary>
        public CADNode GetNode(Transform transform)
        {
            if (!_nodesFromTransforms.ContainsKey(transform))
            {
                return null;
            }

            return _nodesFromTransforms[transform];
        }

        public Transform GetParentTransform(Transform transform)
        {
            CADNode node = GetNode(transform);
            // Both the top node and unknown transforms give null, so callers can walk upward until
            // null.
            if (node == null || node == TopNode)
            { 
                return null;
            }

            return GetNode(transform).Parent.Transform;
        }

        public Transform GetNextSiblingTransform(Transform transform)
        {
            CADNode node = GetNode(transform);
            if (node != null)
            {
                // A missing sibling throws inside the try and gives null; this happens for a leaf
                // that has no siblings linked.
                try
                {
                    return node.NextSibling.Transform;
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        public Transform GetPreviousSiblingTransform(Transform transform)
        {
            CADNode node = GetNode(transform);
            if (node != null)
            {
                try
                {
                    return node.PreviousSibling.Transform;
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        public Transform GetChildTransform(Transform transform)
        {
            CADNode node = GetNode(transform);
            if (node != null)
            {
                // Returns the first child only; a node with no children gives null through the
                // catch.
                try
                {
                    return node.Children[0].Transform;
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        public Transform GetNodeTransform(string nodeRef)
        {
            // A missing key or a null entry both give null.
            return _nodesFromNodeRefs.TryGetValue(nodeRef, out CADNode node) ? node?.Transform : null;
        }

        /// <summary>
        /// Recursively goes through and caches all children CADFiles and CADNodes for faster
        /// retrieval later on; utilises the original node refs to figure out indices
        /// </summary>
        private void CreateNodes(CADNode parentNode, string instanceObjectName, IAssemblyDefinition definition)
        {
            // Starts at -1 so that the first child gets index 0 after the increment.
            int index = -1;

            if (definition.HasChildren(instanceObjectName))
            {
                string[] children = definition.GetInstances(instanceObjectName);
                foreach (var child in children)
                {
                    index++;
                    // Each child's ref is the parent's ref plus its position, e.g. the third child
                    // of [0,1] gets [0,1,2].
                    int[] newNodeRef = new int[parentNode.NodeRef.Length + 1];
                    Array.Copy(parentNode.NodeRef, newNodeRef, parentNode.NodeRef.Length);
                    newNodeRef[newNodeRef.Length - 1] = index;

                    CADNode node = new CADNode(child, definition.GetInstanceName(child), newNodeRef, parentNode,
                        (CADAssembly)this, NodeType.Part);
                    _allNodes.Add(node);

                    // The recursion looks up grandchildren by the child's instance name, not by
                    // its CAD name.
                    CreateNodes(node, definition.GetInstanceName(child), definition);
                }

                // Links siblings in a ring: with three children, the last one's next is the first
                // and the first one's previous is the last; a single child links to itself both
                // ways.
                for (int i = 0; i < parentNode.Children.Length; i++)
                {
                    parentNode.Children[i].SetNextSibling(parentNode.Children.Length > i + 1
                        ? parentNode.Children[i + 1]
                        : parentNode.Children[0]);
                    parentNode.Children[i].SetPreviousSibling(i > 0
                        ? parentNode.Children[i - 1]
                        : parentNode.Children[^1]);
                }

                // Only do this at the end of all the recursive passes
                if (parentNode == TopNode)
                {
                    foreach (var node in Nodes)
                    {
                        _nodesFromNodeRefs.Add(node.NodeRefString, node);
                    }
                }
            }
            else
            {
                // A definition node without children is kept so that CreateLeafNodes can later add
                // its mesh children as leaf nodes.
                _leafNodeParents.Add(parentNode);
            }
        }

        /// <summary>
        /// Creates CADNodes for the CAD model children of all leaf parents
        /// </summary>
        private void CreateLeafNodes()
        {
            // Create nodes for all the leaf nodeRefs
            foreach (var node in _leafNodeParents)
            {
                if (node.Transform == null)
                {
                    continue;
                }

                int index = -1;
                List<CADNode> leafNodes = new List<CADNode>();

                foreach (Transform leafNodeTransform in node.Transform)
                {
                    // Only children on the CADModel layer whose names do not end in "reversed"
                    // become leaf nodes; the others do not use up an index.
                    if (leafNodeTransform.gameObject.layer != LayerMask.NameToLayer("CADModel")
                        || leafNodeTransform.name.EndsWith("reversed"))
                    {
                        continue;
                    }

                    index++;
                    int[] leafNodeRef = node.NodeRef;
                    int[] newLeafNodeRef = new int[node.NodeRef.Length + 1];
                    Array.Copy(leafNodeRef, newLeafNodeRef, leafNodeRef.Length);
                    newLeafNodeRef[^1] = index;
                    CADNode newNode = new CADNode(leafNodeTransform.name, _assemblyDefinition.GetInstanceName(leafNodeTransform.name),
                        newLeafNodeRef, node, (CADAssembly)this, NodeType.Leaf);
                    newNode.SetTransform(leafNodeTransform);
                    leafNodes.Add(newNode);
                    // Not perfect but puts the created nodes under the top level component rather than all at the end
                    int parentIndex = _allNodes.IndexOf(node);
                    _allNodes.Insert(parentIndex + index + 1, newNode);
                    _nodesFromTransforms.Add(newNode.Transform, newNode);
                    _nodesFromNodeRefs.Add(newNode.NodeRefString, newNode);
                }
                
                // A single leaf, or none, gets no sibling links.
                if (leafNodes.Count <= 1)
                {
                    continue;
                }

                // Same ring as CreateNodes: the first leaf's previous is the last one and the last
                // leaf's next is the first.
                for (int i = 0; i < leafNodes.Count; i++)
                {
                    if (i == 0)
                    {
                        leafNodes[i].SetPreviousSibling(leafNodes[leafNodes.Count - 1]);
                        leafNodes[i].SetNextSibling(leafNodes[i + 1]);
                    }
                    else if (i == leafNodes.Count - 1)
                    {
                        leafNodes[leafNodes.Count - 1].SetPreviousSibling(leafNodes[i - 1]);
                        leafNodes[leafNodes.Count - 1].SetNextSibling(leafNodes[0]);
                    }
                    else
                    {
                        leafNodes[i].SetPreviousSibling(leafNodes[i - 1]);
                        leafNodes[i].SetNextSibling(leafNodes[i + 1]);
                    }
                }
            }
        }

        /// <summary>
        /// Recursively assigns node references to the MeshNodeViewModels beneath the parent
        /// </summary>
        private void AssignMNVMNodeRefs(MeshNodeViewModel parent)
        {
            // Deal with inner nodes first
            int index = -1;

            // The index counts every child transform, including ones without a view model, and is
            // not reset between children, so a skip carries over to later siblings.
            foreach (Transform child in parent.transform)
            {
                index++;
                if (child.TryGetComponent(out MeshNodeViewModel mnvm))
                {
                    int[] noderef = new int[parent.NodeRef.Length + 1];
                    Array.Copy(parent.NodeRef, noderef, parent.NodeRef.Length);

                    bool child_found = false;

                    // Moves the index forward until the node at that ref has the view model's
                    // name; e.g. if [0,1] names another part, [0,2] is tried next. A missing ref
                    // stops the search.
                    do
                    {
                        noderef[^1] = index;

                        if (!_nodesFromNodeRefs.TryGetValue(GetStringFromNodeRef(noderef), out CADNode node))
                        {
                            break;
                        }

                        if (node.CADName == mnvm.name)
                        {
                            child_found = true;
                        }
                        else
                        {
                            index++;
                        }
                    } while (child_found == false);

                    // An unmatched view model still gets the last tried ref and is still recursed
                    // into; only a warning is logged.
                    if (!child_found)
                    {
                        Debug.LogWarning("[Assign Nodes] Failed to match assembly node " + mnvm.name);
                    }

                    mnvm.SetAssembly((CADAssembly)this);
                    mnvm.SetNodeRef(noderef);

                    AssignMNVMNodeRefs(mnvm);
                }
            }
        }

        /// <summary>
        /// Removes all nodes from the dictionary that don't have a corresponding node in the assembly;
        /// these can be generated causing invalid NodeRefs.
        /// </summary>
        private void OptimiseNodes()
        {
            List<string> nodesToRemove = new List<string>();
            foreach (KeyValuePair<string, CADNode> nodePair in _nodesFromNodeRefs)
            {
                // A node with a null Transform was never bound to a scene object; it is removed
                // from the ref lookup but stays in Nodes.
                if (nodePair.Value.Transform == null)
                {
                    nodesToRemove.Add(nodePair.Key);
                }
            }

            if (nodesToRemove.Count > 0)
            {
                Debug.Log($"[CADAssembly] Removing {nodesToRemove.Count} unreferenced nodes");
                foreach (string noderef in nodesToRemove)
                {
                    _nodesFromNodeRefs.Remove(noderef);
                }
            }
        }

        private string GetStringFromNodeRef(int[] noderef)
        {
            string noderefString = "";

            if (noderef != null && noderef.Length != 0)
            {
                // Joins the values with commas and then trims the trailing comma, e.g. [0,3]
                // becomes "0,3".
                for (int i = 0; i < noderef.Length; i++)
                {
                    noderefString += noderef[i] + ",";
                }

                noderefString = noderefString.Remove(noderefString.Length - 1, 1);
            }
            else
            {
                // A null or empty ref gives an empty string, with a warning.
                Debug.LogWarning("[CADAssembly] GetStringFromNodeRef argument has no reference values");
            }

            return noderefString;
        }
    }
}

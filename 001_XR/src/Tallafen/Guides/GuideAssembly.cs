using System.Collections.Generic;
using System.Threading.Tasks;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;

namespace Tallafen.Guides
{
    /// <summary>
    /// A CAD assembly placed in a guide. Its top node, the nodes the author detached and the
    /// groups of nodes are guide objects of their own; the assembly creates them, from data or new,
    /// and keeps the groups by name.
    /// </summary>
    public class GuideAssembly : GuidesObject
    {
        /// <summary>
        /// The groups of an assembly: listed in the order they were made, found by name.
        /// </summary>
        public class GroupCollection : IEnumerable<AssemblyNodeGroup>
        {
            private readonly List<string> _names = new List<string>();
            private readonly Dictionary<string, AssemblyNodeGroup> _groups = new Dictionary<string, AssemblyNodeGroup>();

            public int Count => _names.Count;
            public AssemblyNodeGroup this[string groupName] => _groups[groupName];

            public bool ContainsKey(string groupName) => groupName != null && _groups.ContainsKey(groupName);
            public bool TryGetValue(string groupName, out AssemblyNodeGroup group) => _groups.TryGetValue(groupName, out group);

            public void Add(string groupName, AssemblyNodeGroup group)
            {
                if (!_groups.ContainsKey(groupName))
                {
                    _names.Add(groupName);
                }
                _groups.Add(groupName, group);
            }

            public bool Remove(string groupName)
            {
                _names.Remove(groupName);
                return _groups.Remove(groupName);
            }

            public void Rename(string oldName, string newName)
            {
                int index = _names.IndexOf(oldName);
                var group = _groups[oldName];
                _groups.Remove(oldName);
                _groups[newName] = group;
                _names[index] = newName;
            }

            public IEnumerator<AssemblyNodeGroup> GetEnumerator()
            {
                foreach (var groupName in _names.ToArray())
                {
                    yield return _groups[groupName];
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        private readonly GroupCollection _groups = new GroupCollection();
        private readonly Dictionary<MeshRenderer, Material> _originalMaterials = new Dictionary<MeshRenderer, Material>();

        public CADAssembly CADAssembly { get; private set; }
        public GuideAssemblyNode TopNode { get; private set; }
        public SceneryAssembly SceneryAssembly { get; private set; }
        public GroupCollection Groups => _groups;
        /// <summary>
        /// The material each renderer of the assembly had when it was loaded.
        /// </summary>
        public IReadOnlyDictionary<MeshRenderer, Material> OriginalMaterials => _originalMaterials;

        /// <summary>
        /// Where detached nodes and groups live: the assembly's scenery object.
        /// </summary>
        public Transform SceneryTransform
        {
            get
            {
                if (SceneryAssembly == null)
                {
                    return transform;
                }
                var sceneryTransform = SceneryAssembly.transform;
                return CADAssembly != null && CADAssembly.TopNode.Transform == sceneryTransform ? sceneryTransform.parent : sceneryTransform;
            }
        }

        public bool GroupExists(string groupName) => groupName != null && _groups.ContainsKey(groupName);

        /// <summary>
        /// Sets up an assembly newly added to the guide; its top node becomes a guide node visible
        /// from the current step on.
        /// </summary>
        public async Task InitialiseAsNew(CADAssembly assembly, int modelsIndex, bool cadPosition)
        {
            Setup(assembly);
            DataManager.CreateNewAssemblyData(this, modelsIndex);
            Name = DataManager.GetName(this);

            if (cadPosition)
            {
                DataManager.SaveCADPositionValues(this, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
            else if (Camera.main != null)
            {
                var bounds = Bounds;
                float distance = 0.5f + bounds.size.magnitude / 1.5f;
                ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward * distance;
            }

            await DetachNode(CADAssembly.TopNode);
        }

        /// <summary>
        /// Rebuilds an assembly of the guide: its detached nodes (top node first), then its groups.
        /// </summary>
        public async Task InitialiseFromData(CADAssembly assembly, int modelsIndex, int assemblyIndex)
        {
            Setup(assembly);
            DataManager.PairWithData(this, modelsIndex, assemblyIndex);
            Name = DataManager.GetName(this);

            var topRef = CADAssembly.TopNode.NodeRefString;
            var nodeData = new List<XML.AssemblyNodeXML>(DataManager.GetAssemblyNodes(this));
            nodeData.Sort((a, b) => (b.NodeRef == topRef).CompareTo(a.NodeRef == topRef));

            if (!nodeData.Exists(n => n.NodeRef == topRef))
            {
                await DetachNode(CADAssembly.TopNode);
            }

            foreach (var data in nodeData)
            {
                var cadNode = CADAssembly.GetNode(data.NodeRef);
                if (cadNode == null)
                {
                    Debug.LogWarningFormat("Guide node {0} is not in assembly {1}.", data.NodeRef, Name);
                    continue;
                }
                var node = cadNode.Transform.gameObject.AddComponent<GuideAssemblyNode>();
                if (cadNode == CADAssembly.TopNode)
                {
                    TopNode = node;
                }
                await node.InitialiseFromData(cadNode, this);
            }

            var groups = DataManager.GetNodeGroups(this);
            for (int i = 0; i < groups.Count; i++)
            {
                var group = CreateGroupObject(groups[i].GroupName);
                await group.InitialiseFromData(this, i);
            }
        }

        /// <summary>
        /// Makes a CAD node of the assembly a guide node (author mode); a node that already is one
        /// is returned as it is.
        /// </summary>
        public async Task<GuideAssemblyNode> DetachNode(CADNode cadNode)
        {
            if (cadNode.GuidesNodeComponent != null)
            {
                return cadNode.GuidesNodeComponent;
            }

            var node = cadNode.Transform.gameObject.AddComponent<GuideAssemblyNode>();
            if (cadNode == CADAssembly.TopNode)
            {
                TopNode = node;
            }
            await node.InitialiseAsNew(cadNode, this);
            return node;
        }

        /// <summary>
        /// Adds a node to the named group, creating the group around it when there is none.
        /// </summary>
        public async Task AddNodeToGroup(GuideAssemblyNode node, string groupName)
        {
            if (node.IsInGroup)
            {
                if (node.Group.Name == groupName)
                {
                    return;
                }
                await RemoveNodeFromGroup(node, node.Group.Name);
            }

            if (_groups.TryGetValue(groupName, out var group))
            {
                await group.AddNodeToGroup(node);
            }
            else
            {
                group = CreateGroupObject(groupName);
                await group.InitialiseAndAddNode(this, groupName, node);
            }
        }

        /// <summary>
        /// Takes a node out of the named group; a group left empty is removed.
        /// </summary>
        public async Task RemoveNodeFromGroup(GuideAssemblyNode node, string groupName)
        {
            if (!_groups.TryGetValue(groupName, out var group))
            {
                return;
            }

            await group.RemoveNodeFromGroup(node);

            if (group.NodesInGroup.Count == 0)
            {
                _groups.Remove(groupName);
                DataManager.RemoveFromData(group);
                if (AuthorMenuInfoPanel.Instance != null && AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == group)
                {
                    AuthorMenuInfoPanel.Instance.SetNoObjectHighlightedPanelActive();
                }
                Destroy(group.gameObject);
            }
        }

        /// <summary>
        /// Renames a group; nothing changes when the new name is taken or the group is unknown.
        /// </summary>
        public void ChangeGroupName(string oldName, string newName)
        {
            if (string.IsNullOrEmpty(newName) || !_groups.TryGetValue(oldName, out var group) || _groups.ContainsKey(newName))
            {
                return;
            }

            _groups.Rename(oldName, newName);
            group.name = newName;
            group.SetName(newName);
        }

        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            if (TopNode != null)
            {
                TopNode.SetActiveState(active);
            }
        }

        /// <summary>
        /// Removes the whole assembly, with its nodes and groups, from the guide and the layout.
        /// </summary>
        public override void Delete()
        {
            GuidesManipulationHandler.EndManipulation();
            DataManager.RemoveFromData(this);

            if (CADAssembly != null && SceneryAssembly != null)
            {
                _ = BaseComponentManagerBase.Instance.RemoveAsync(CADAssembly.InstanceId, SceneryAssembly.gameObject);
            }
            if (AuthorMenuInfoPanel.Instance != null)
            {
                AuthorMenuInfoPanel.Instance.ObjectDeleted(this);
            }
            if (LabelsPanel.Instance != null && TopNode != null)
            {
                LabelsPanel.Instance.ModelDeleted(TopNode);
            }
            if (GuideModelsManager.Instance != null)
            {
                GuideModelsManager.Instance.ObjectDeleted(this);
            }
            Destroy(gameObject);
        }

        private void Setup(CADAssembly assembly)
        {
            ObjectType = GuideObjectType.Assembly;
            CADAssembly = assembly;
            CADAssembly.SetGuideAssembly(this);
            SetActiveTransform(transform);
            OriginalRotation = transform.rotation;
            Thumbnail = assembly.Thumbnail;
            SceneryAssembly = GetComponentInChildren<SceneryAssembly>(true);
            IsCurrentlyActive = true;

            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!_originalMaterials.ContainsKey(meshRenderer))
                {
                    _originalMaterials.Add(meshRenderer, meshRenderer.sharedMaterial);
                }
            }

            GetMaxTreeLevel(ActiveTransform);
        }

        private AssemblyNodeGroup CreateGroupObject(string groupName)
        {
            var groupObject = new GameObject(groupName);
            groupObject.transform.SetParent(SceneryTransform, false);
            var group = groupObject.AddComponent<AssemblyNodeGroup>();
            _groups.Add(groupName, group);
            return group;
        }
    }
}

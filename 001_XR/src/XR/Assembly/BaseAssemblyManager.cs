using System;
using System.Collections.Generic;
using XR.External;
using UnityEngine;
using XR.Utility;

namespace XR.Assembly
{
    /// <summary>
    /// Basic assembly manager which holds a loaded assembly and its MeshTree structure
    /// </summary>
    public class BaseAssemblyManager
    {
        public event Action AssemblyChanged;

        /// <summary>
        /// Rotation provided from the assembly to properly align it to Unitys axis system
        /// </summary>
        public Quaternion AxisRotation => _cadFile == null ? Quaternion.identity : _cadFile.AxisRotation;

        /// <summary>
        /// The Id of the loaded assembly (of which all nodes will hold a reference)
        /// </summary>
        public Guid Id => _cadFile == null ? Guid.Empty : _cadFile.Id;

        /// <summary>
        /// Name for the loaded assembly
        /// </summary>
        public string Name => _meshTree != null && _meshTree.Mesh != null ? _meshTree.Mesh.name : string.Empty;

        /// <summary>
        /// The root GameObject that contains the assembly
        /// </summary>
        public GameObject Root => _meshTree != null && _meshTree.Mesh != null ? _meshTree.Mesh : null;
        
        /// <summary>
        /// The root node of the MeshTree
        /// </summary>
        public MeshNodeViewModel RootNode => _meshTree?.NodeVM;

        /// <summary>
        /// The root Transform that contains the assembly
        /// </summary>
        public Transform RootTransform => _meshTree != null && _meshTree.Mesh != null ? _meshTree.Mesh.transform : null;

        /// <summary>
        /// The bounding box around the assembly including any child parts
        /// </summary>
        public Vector3 RootBounds => _rootMeshGO.GetComponent<MeshNodeViewModel>().RendererBounds.size * _rootMeshGO.transform.localScale.x;

        /// <summary>
        /// The transform of all children (usually used as top level part)
        /// </summary>
        public Transform GetChildren
        {
            get
            {
                if (_meshTree == null || !_meshTree.Mesh) return null;

                return _meshTree.Mesh.transform;
            }
        }

        /// <summary>
        /// The file that the current assembly represents
        /// </summary>
        public External.CADFile CadFile => _cadFile;

        private External.CADFile _cadFile;

        /// <summary>
        /// The MeshTree holding the original assembly structure, with applicable attributes
        /// attached to each applicable node
        /// </summary>
        private MeshTree _meshTree;

        /// <summary>
        /// The root container for the loaded assembly
        /// </summary>
        private GameObject _meshContainer;

        /// <summary>
        /// The root Game object that contains the loaded assembly
        /// </summary>
        private GameObject _rootMeshGO;

        /// <summary>
        /// Takes over the loaded assembly and builds its MeshTree
        /// </summary>
        public virtual void ManageAssembly(GameObject meshContainer, CADFile cadFile)
        {
            _meshContainer = meshContainer;
            _cadFile = cadFile;

            // The root node will be the first child of the mesh container
            _rootMeshGO = meshContainer.transform.GetChild(0).gameObject;
            _meshTree = new MeshTree(null, _rootMeshGO);

            VerboseDebug.Log(
                $"Assembly [{cadFile.Name}, ID={cadFile.Id}] root name = {Name}.",
                LogType.Log);

            // Listeners fire after the tree is built, so they can read Root and RootNode.
            AssemblyChanged?.Invoke();
        }

        public void Clear()
        {
            // The mesh container itself is kept so a later ManageAssembly can reuse it; only its
            // contents are removed.
            _cadFile = null;

            if (_meshContainer)
            {
                _meshContainer.transform.RemoveContents();
            }

            if (_meshTree != null)
            {
                _meshTree.Clear();
                _meshTree = null;
            }

            AssemblyChanged?.Invoke();
        }

        public Dictionary<string, MeshTree> GetAllInstances()
        {
            Dictionary<string, MeshTree> allComponents = new Dictionary<string, MeshTree>();
            // Throws if no assembly has been managed, since _meshTree is then null.
            if (_meshTree.HasChildren)
            {
                foreach (var item in _meshTree.Children)
                {
                    item.GetNodes(allComponents);
                }
            }

            return allComponents;
        }

        public void GetAllComponents(Dictionary<string, MeshNodeViewModel> components)
        {
            // The caller's dictionary is emptied even when no assembly is loaded, so the result is
            // empty rather than stale.
            components.Clear();

            if (_meshTree != null)
            {
                var nodeList = GetAllInstances();
                // Add throws on a repeated instance name, so names must be unique across the whole
                // tree including the root.
                components.Add( _meshTree.NodeVM.InstanceName, _meshTree.NodeVM);
                foreach (var mesh in nodeList.Values)
                {
                    components.Add(mesh.NodeVM.InstanceName, mesh.NodeVM);
                }
            }
        }

        public Dictionary<string, MeshNodeViewModel> GetAllComponents()
        {
            Dictionary<string, MeshNodeViewModel> components = new Dictionary<string, MeshNodeViewModel>();
            var nodeList = GetAllInstances();
            // Unlike the overload that fills a caller's dictionary, this one throws when nothing
            // is managed.
            components.Add(_meshTree.NodeVM.InstanceName, _meshTree.NodeVM);
            foreach (var mesh in nodeList.Values)
            {
                components.Add(mesh.NodeVM.InstanceName, mesh.NodeVM);
            }

            return components;
        }
    }
}

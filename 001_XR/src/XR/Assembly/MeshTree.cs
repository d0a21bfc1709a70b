using System.Collections.Generic;
using UnityEngine;

namespace XR.Assembly
{
    /// <summary>
    /// A wrapper around the mesh instances, to created a searchable tree of parents and children.
    /// </summary>
    public class MeshTree
    {
        public MeshTree(MeshTree parent, GameObject mesh)
        {
            _parent = parent;
            _mesh = mesh;
            _position = mesh.transform.localPosition;
            _rotation = mesh.transform.localRotation;
            _scale = mesh.transform.localScale;

            // Names build up along the path, e.g. root "0:", then child "0:Bolt:", then grandchild
            // "0:Bolt:Nut:".
            _instanceName = parent == null ? BASE_ROOT_MESH_NAME : parent.InstanceName + _mesh.name + ":";
            if (_mesh.TryGetComponent(out _nodeVM))
            {
                _nodeVM.SetInstanceName(_instanceName);
            }

            var count = mesh.transform.childCount;
            // Only the first child is checked. If it has no view model, the whole subtree below
            // this point is not wrapped.
            if (count > 0 && mesh.transform.GetChild(0).GetComponent<MeshNodeViewModel>() != null)
            {
                _children = new MeshTree[count];
                for (int i = 0; i < count; i++)
                {
                    _children[i] = new MeshTree(this, mesh.transform.GetChild(i).gameObject);
                }
            }
        }

        public GameObject Mesh => _mesh;
        public MeshNodeViewModel NodeVM => _nodeVM;
        public MeshTree Parent => _parent;
        public string InstanceName => _instanceName;

        public MeshTree[] Children => _children;

        public bool HasChildren => _children != null;

        /// <summary>
        /// Returns a count of the number of immediate children of the current mesh tree.
        /// This will still return 0 if there are children in the MeshTree children, these
        /// are ignored.  This is to match the transform.childCount.
        /// </summary>
        public int ChildCount => _children == null ? 0 : _children.Length;

        public void Clear()
        {
            if (_mesh != null && _nodeVM != null)
            {
                _nodeVM.Clear();
            }

            if (_children != null)
            {
                for (var i = 0; i < _children.Length; i++)
                {
                    _children[i].Clear();
                }
            }
        }

        public MeshTree GetChild(GameObject child)
        {
            // This assumes there are children; on a leaf, _children is null and this throws.
            for (int i = 0; i < _children.Length; i++)
            {
                if (_children[i]._mesh == child)
                    return _children[i];
            }

            return null;
        }

        public void ResetChildTransforms()
        {
            if (_children != null)
            {
                foreach(var child in _children)
                    child.Reset();
            }
        }

        public void ResetAll()
        {
            if (_children != null)
            {
                foreach (var child in _children)
                    child.Reset(true);
            }
        }

        #region .Private


        private readonly MeshTree _parent;
        private readonly GameObject _mesh;
        private readonly MeshTree[] _children;
        private readonly Vector3 _position;
        private readonly Quaternion _rotation;
        private readonly Vector3 _scale;
        private readonly MeshNodeViewModel _nodeVM;
        public const string BASE_ROOT_MESH_NAME = "0:";
        private readonly string _instanceName;

        /// <summary>
        /// Puts the mesh back under its parent with the local pose it had when built. The root has
        /// no parent, so this is only called on children.
        /// </summary>
        void Reset(bool isRursive = false)
        {
            _mesh.transform.SetParent(_parent._mesh.transform);
            _mesh.transform.SetLocalPositionAndRotation(_position, _rotation);
            _mesh.transform.localScale = _scale;
            if (isRursive)
                ResetAll();
        }

        /// <summary>
        /// Each node specifies an in-built rotation as a manikin - to view the model from a particluar viewpoint.  This
        /// meant x and z were often flipped and it led to overlaps and misalignment when used on a standard cylinder.  This method
        /// aligns the components by applying the local view-rotation to the model geom.
        /// </summary>
        public void NormaliseRotations()
        {
            // This throws on a leaf, and NormaliseRotation needs each child to have a view model.
            foreach (var child in _children)
            {
                child.NormaliseRotation();
            }
        }

        private void NormaliseRotation()
        {
            _mesh.transform.rotation = Quaternion.Euler(_nodeVM.ViewRotation);
        }
        #endregion

        public void GetNodes(Dictionary<string, MeshTree> nodes)
        {
            if (NodeVM)
            {
                // If an instance name is already taken, it logs a warning and skips this node and
                // its whole subtree.
                if (nodes.ContainsKey(_instanceName))
                {
                    Debug.LogWarning($"Duplicate instance name: {_instanceName}");
                    return;
                }

                nodes.Add(_instanceName, this);
                if (_children != null)
                {
                    for (int i = 0; i < _children.Length; i++)
                    {
                        _children[i].GetNodes(nodes);
                    }
                }
            }
        }
    }
}

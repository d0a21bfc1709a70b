using Cintoo.Viewer.Scene;

namespace DalriRa
{
    /// <summary>
    /// Base class for Cintoo node data.
    /// </summary>
    public class CintooNodeData
    {
        /// <summary>
        /// Empty, zero and null fields are treated as not yet loaded, and the getters below fill
        /// them from _cintooMesh.
        /// </summary>
        private CintooNodeType _nodeType;
        private string _id = string.Empty;
        private string _name = string.Empty;
        private uint _meshpartCount;
        private Cintoo.Data.Pose _originalPose;
        private Mesh _cintooMesh;
        private ICintooNode _cintooNode;
        private ICintooUpdatable _cintooUpdatable;
        protected MixedToggleStateEnum _visibilityState;

        /// <summary>
        /// Action for notifying other actions that the ICintooUpdatable reference has been set.
        /// </summary>
        public System.Action OnCintooUpdatableEstablished;

        /// <summary>
        /// The node type enum of the node.
        /// </summary>
        public CintooNodeType NodeType => _nodeType;
        /// <summary>
        /// The Cintoo Mesh of the node. This will either be Scan or Model.
        /// </summary>
        public Mesh CintooMesh => _cintooMesh;
        /// <summary>
        /// The string ID of the node.
        /// </summary>
        public string ID
        {
            get
            {
                // Reads _cintooMesh, which only one constructor sets, so data built from plain IDs
                // with an empty id has nothing to fall back on.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = _cintooMesh.id;
                }

                return _id;
            }
        }
        /// <summary>
        /// The name of the node.
        /// </summary>
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(_name))
                {
                    _name = _cintooMesh.name;
                }

                return _name;
            }
        }
        /// <summary>
        /// The count of meshparts contained within the node.
        /// </summary>
        public uint MeshPartCount
        {
            get
            {
                // A mesh that really has zero parts is read from the mesh again on every access.
                if (_meshpartCount == 0)
                {
                    _meshpartCount = _cintooMesh.nbMeshParts;
                }

                return _meshpartCount;
            }
        }
        /// <summary>
        /// The original pose of the mesh, from when it was imported.
        /// </summary>
        public Cintoo.Data.Pose Pose
        {
            get
            {
                if (_originalPose == null)
                {
                    _originalPose = _cintooMesh.originalPose;
                }

                return _originalPose;
            }
        }
        /// <summary>
        /// The CintooNode reference with the node.
        /// </summary>
        public ICintooNode CintooNode => _cintooNode;
        /// <summary>
        /// The ICintooUpdatable reference within the node.
        /// </summary>
        public ICintooUpdatable CintooUpdatable => _cintooUpdatable;
        /// <summary>
        /// The current visibility state of the node.
        /// </summary>
        public MixedToggleStateEnum VisibilityState => _visibilityState;
        
        /// <summary>
        /// Constructor for CintooNodeData.
        /// </summary>
        public CintooNodeData() {}
        /// <summary>
        /// Constructor for CintooNodeData, where we already know the IDs and Name.
        /// </summary>
        /// <param name="nodeType">The NodeType of the node.</param>
        /// <param name="id">The ID of the node.</param>
        /// <param name="name">The name of the node.</param>
        public CintooNodeData(CintooNodeType nodeType, string id, string name)
        {
            // This overload leaves _cintooMesh null, so only ID and Name can be read.
            _nodeType = nodeType;
            _id = id;
            _name = name;
        }
        /// <summary>
        /// Constructor for CintooNodeData that takes the Cintoo Mesh as the base.
        /// </summary>
        /// <param name="nodeType">The NodeType of the node.</param>
        /// <param name="cintooMesh">The Cintoo Mesh that this node is derived from.</param>
        public CintooNodeData(CintooNodeType nodeType, Mesh cintooMesh)
        {
            _nodeType = nodeType;
            _cintooMesh = cintooMesh;
        }

        /// <summary>
        /// Sets the reference to the ICintooUpdatable in the node. Whilst this is currently for rebasing,
        /// using this to update visibility states is also a good idea.
        /// </summary>
        /// <param name="cintooUpdatable">The ICintooUpdatable in the node.</param>
        public void SetCintooUpdatableReference(ICintooUpdatable cintooUpdatable)
        {
            _cintooUpdatable = cintooUpdatable;
            // Fires on every call, including when the same reference is set again.
            OnCintooUpdatableEstablished?.Invoke();
        }

        /// <summary>
        /// Sets the visibility state of the content.
        /// </summary>
        /// <param name="visibilityState">The new state to use.</param>
        public virtual void SetContentVisibility(MixedToggleStateEnum visibilityState) => _visibilityState = visibilityState;
    }
}

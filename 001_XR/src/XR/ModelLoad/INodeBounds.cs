using System.Collections.Generic;
using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>
    /// The bounds of one loaded object, in its own local space (before its own scale).
    /// </summary>
    public struct NodeBoundsData
    {
        /// <summary>
        /// True for an object that holds a mesh, false for a node of the product structure.
        /// </summary>
        public bool isLeaf;

        /// <summary>
        /// The bounds of the geometry under the object.
        /// </summary>
        public Bounds meshBounds;

        /// <summary>
        /// The bounds of everything drawn under the object (the same geometry as meshBounds, as
        /// every loaded renderer draws its whole mesh).
        /// </summary>
        public Bounds rendererBounds;

        /// <summary>
        /// The centre of the bounds, in local space.
        /// </summary>
        public Vector3 centre;

        /// <summary>
        /// The object's uniform scale relative to the model's container.
        /// </summary>
        public float scale;
    }

    /// <summary>
    /// The bounds the loader worked out for every object it created.
    /// </summary>
    public interface INodeBounds
    {
        IEnumerable<GameObject> AllBoundsObjects { get; }

        bool TryGetBounds(GameObject boundsObject, out NodeBoundsData data);
    }
}

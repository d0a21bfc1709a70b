/*
 * Stores one bounds record per object of a loaded model. A list keeps the order in which objects
 * were first added, for enumeration, and a dictionary gives lookup, so adding an object again
 * replaces its data without moving or duplicating it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>
    /// The bounds of every object of a loaded model, in the order the objects were created.
    /// </summary>
    public class NodeBounds : INodeBounds
    {
        private readonly List<GameObject> _objects = new List<GameObject>();
        private readonly Dictionary<GameObject, NodeBoundsData> _bounds = new Dictionary<GameObject, NodeBoundsData>();

        public IEnumerable<GameObject> AllBoundsObjects => _objects;

        public void Add(GameObject boundsObject, NodeBoundsData data)
        {
            if (!_bounds.ContainsKey(boundsObject))
            {
                _objects.Add(boundsObject);
            }

            _bounds[boundsObject] = data;
        }

        public bool TryGetBounds(GameObject boundsObject, out NodeBoundsData data)
        {
            // A null or destroyed object, by Unity's equality, gives false and default data
            // without reaching the dictionary, which would throw on a null key.
            if (boundsObject != null && _bounds.TryGetValue(boundsObject, out data))
            {
                return true;
            }

            data = default;
            return false;
        }
    }
}

/*
 * Try-pattern lookup of a MeshNodeViewModel by instance name, returning a bool.
 */
using XR.Assembly;
using UnityEngine;

namespace XR.SnapshotSequence
{ 
    public interface IMeshNodeLookup
    {
        bool TryGetMeshNodeForInstance(string instanceName, out MeshNodeViewModel meshNode);
    }
}

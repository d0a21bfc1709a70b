using UnityEngine;

namespace XR.UndoRedo
{
    /// <summary>
    /// Local structure used for storing instance ID and transforms in a more convenient container for Undo/Redo action handling
    /// </summary>
    public struct UndoRedoModelStruct
    {
        /// <summary>
        /// Entry i of each of the four arrays belongs to the same transform, so the arrays should
        /// match in length.
        /// </summary>
        public int _instanceID;
        public Vector3[] _undoPositions;
        public Quaternion[] _undoRotations;
        public Vector3[] _redoPositions;
        public Quaternion[] _redoRotations;
    }
}

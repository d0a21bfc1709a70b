using UnityEngine;

namespace XR.UndoRedo
{
    /// <summary>
    /// This is a internal interface that allows a transform of properties, methods and values outside of the scope of either undoaction type
    /// </summary>
    internal interface IUndoPosition
    {
        /// <summary>
        /// Internal, so it is visible only inside this assembly.
        /// </summary>
        Vector3 UndoPosition { get; }
    }

}

/*
 * Scenery move action that identifies its target by a full path string and passes the undo pose,
 * and optionally a redo pose, straight to BaseMoveSceneryAction without adding behaviour.
 */
using UnityEngine;

namespace XR.UndoRedo
{
    public class MoveSceneryAction : BaseMoveSceneryAction
    {
        public MoveSceneryAction(string fullPath, Vector3 position, Quaternion rotation)
            : base(fullPath, position, rotation)
        {
            // ignore
        }

        public MoveSceneryAction(string fullPath, Vector3 position, Quaternion rotation, Vector3 redoPosition, Quaternion redoRotation)
            : base(fullPath, position, rotation, redoPosition, redoRotation)
        {
            // ignore
        }
    }
}

/*
 * Undo action for rotating the CAD model that records local position and rotation before and
 * after, so undo and redo restore both with SetLocalPositionAndRotation. The before values come
 * from either constructor; the after values from the four-argument constructor or SetRedoData. It
 * matches the revolve action except that it carries no axis and its texts are fixed.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    internal class VisualisationRotateAction : BaseUndoAction, INetworkCaller, IUndoPosition
    {
        public override string ShortDescription => "Rotate";
        public override string DetailText => "Rotate the model";

        private readonly Vector3 _undoPosition;
        private readonly Quaternion _undoRotation;
        
        private Vector3 _redoPosition;
        /// <summary>
        /// With the two-argument constructor these keep their default values until SetRedoData
        /// runs, so a Redo before then applies those defaults.
        /// </summary>
        private Quaternion _redoRotation;

        public VisualisationRotateAction(Vector3 position, Quaternion rotation)
        {
            _undoPosition = position;
            _undoRotation = rotation;
        }

        public VisualisationRotateAction(Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation)
        {
            _undoPosition = undoPosition;
            _undoRotation = undoRotation;
            _redoPosition = redoPosition;
            _redoRotation = redoRotation;
        }

        public Vector3 UndoPosition => _undoPosition;
        
        public void SetRedoData(Vector3 position, Quaternion rotation)
        {
            _redoPosition = position;
            _redoRotation = rotation;
        }

        public void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            // The listener receives the undo values, then the redo values.
            undoActionListener.VisualisationRotate(_undoPosition, _undoRotation, _redoPosition, _redoRotation);
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.SetLocalPositionAndRotation(_redoPosition, _redoRotation);
            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            UndoHelper.ModelTransform.SetLocalPositionAndRotation(_undoPosition, _undoRotation);
            return Task.CompletedTask;
        }
    }
}

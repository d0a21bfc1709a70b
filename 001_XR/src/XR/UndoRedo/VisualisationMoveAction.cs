/*
 * Undo action for moving the CAD model. It stores the local position before the move and, through
 * the second constructor or SetRedoData, after it. Undo and redo write only localPosition, leaving
 * rotation and scale alone, and NetworkUndoAction sends both positions to a listener, undo first.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    internal class VisualisationMoveAction : BaseUndoAction, INetworkCaller, IUndoPosition
    {
        public override string ShortDescription => "Move";
        public override string DetailText => "Move the position of the model";

        private readonly Vector3 _undoPosition;
        /// <summary>
        /// With the one-argument constructor this stays the zero vector until SetRedoData runs, so
        /// a Redo before then moves the model to its local origin.
        /// </summary>
        private Vector3 _redoPosition;

        public VisualisationMoveAction(Vector3 undoPosition)
        {
            _undoPosition = undoPosition;
        }
        
        public VisualisationMoveAction(UnityEngine.Vector3 undoPosition, Vector3 redoPosition)
        {
            _undoPosition = undoPosition;
            _redoPosition = redoPosition;
        }
        
        public UnityEngine.Vector3 UndoPosition => _undoPosition;

        public void SetRedoData(Vector3 redoPosition)
        {
            _redoPosition = redoPosition;
        }

        public void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            undoActionListener.VisualisationMove(_undoPosition, _redoPosition);
        }

        public override Task Undo()
        {
            UndoHelper.ModelTransform.localPosition = _undoPosition;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.localPosition = _redoPosition;
            return Task.CompletedTask;
        }
    }
}

/*
 * Undo action for revolving the CAD model about an axis. It records local position and rotation
 * before and after, and undo or redo sets both together. The before values and the axis are set at
 * construction; the after values come from the five-argument constructor or SetRedoData. The
 * detail text names the axis through the enum's string form.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    internal class VisualisationRevolveAction : BaseUndoAction, INetworkCaller, IUndoPosition
    {
        public override string ShortDescription => "Revolve";
        public override string DetailText => $"Revolve around the {_axis} axis";

         private readonly Vector3 _undoPosition;
        private readonly Quaternion _undoRotation;
        private readonly XR_General.EAxis _axis;
        
        private Vector3 _redoPosition;
        /// <summary>
        /// With the three-argument constructor these keep their default values until SetRedoData
        /// runs, so a Redo before then applies those defaults.
        /// </summary>
        private Quaternion _redoRotation;
        
        public VisualisationRevolveAction(Vector3 position, Quaternion rotation, XR_General.EAxis axis)
        {
            _undoPosition = position;
            _undoRotation = rotation;
            _axis = axis;
        }
        
        public VisualisationRevolveAction(Vector3 undoPosition, Quaternion undoRotation, Vector3 redoPosition, Quaternion redoRotation, XR_General.EAxis axis)
        {
            _undoPosition = undoPosition;
            _undoRotation = undoRotation;
            _redoPosition = redoPosition;
            _redoRotation = redoRotation;
            _axis = axis;
        }

        public Vector3 UndoPosition => _undoPosition;
        
        public void SetRedoData(Vector3 position, Quaternion rotation)
        {
            _redoPosition = position;
            _redoRotation = rotation;
        }

        public void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            // The axis is cast to its underlying int for the listener, after the undo values and
            // then the redo values.
            undoActionListener.VisualisationRevolve(_undoPosition, _undoRotation, _redoPosition, _redoRotation, (int)_axis);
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

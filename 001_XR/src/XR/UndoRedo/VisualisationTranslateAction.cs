/*
 * Undo action for translating the CAD model along one axis, recording local positions before and
 * after plus the axis used. The axis appears only in the detail text and, cast to int, in the
 * listener call made by NetworkUndoAction. The after position comes from the three-argument
 * constructor or SetRedoData.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    internal class VisualisationTranslateAction : BaseUndoAction, INetworkCaller, IUndoPosition
    {
        public override string ShortDescription => "Translate";
        public override string DetailText => $"Translate the position along the {_axis} axis";

        private readonly Vector3 _undoPosition;
        private readonly XR_General.EAxis _axis;
        /// <summary>
        /// With the two-argument constructor this stays the zero vector until SetRedoData runs.
        /// </summary>
        private Vector3 _redoPosition;
        
        public VisualisationTranslateAction(Vector3 position, XR_General.EAxis axis)
        {
            _undoPosition = position;
            _axis = axis;
        }
        
        public VisualisationTranslateAction(Vector3 undoPosition, Vector3 redoPosition, XR_General.EAxis axis)
        {
            _undoPosition = undoPosition;
            _redoPosition = redoPosition;
            _axis = axis;
        }

        public Vector3 UndoPosition => _undoPosition;

        public void SetRedoData(Vector3 position)
        {
            _redoPosition = position;
        }

        public void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            undoActionListener.VisualisationTranslate(_undoPosition, _redoPosition, (int)_axis);
        }

        public override Task Undo()
        {
            // The whole stored position is written, so all three coordinates are restored, not
            // only the one along the axis.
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

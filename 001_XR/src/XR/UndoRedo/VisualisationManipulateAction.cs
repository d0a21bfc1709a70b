/*
 * Undo action for a combined move, rotate and scale of the CAD model, storing local position,
 * rotation and uniform scale before and after. The before values are fixed at construction. The
 * after values come from the full constructor or a later SetRedoData call, and both paths build
 * the detail text naming what changed. NetworkUndoAction passes all six values to a listener, and
 * undo or redo applies one set to the transform from UndoHelper.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    public class VisualisationManipulateAction : BaseUndoAction, INetworkCaller, IUndoPosition
    {
        public override string ShortDescription => "Manipulate";

        private readonly Vector3 _undoPosition;
        private readonly Quaternion _undoRotation;
        private readonly float _undoScale;
        
        /// <summary>
        /// With the three-argument constructor these keep their default values until SetRedoData
        /// runs, so a Redo before then applies those defaults.
        /// </summary>
        private Vector3 _redoPosition;
        private Quaternion _redoRotation;
        private float _redoScale;
        
        /// <summary>
        /// Stays null with the three-argument constructor until SetRedoData builds it.
        /// </summary>
        private string _detailsText;
        public override string DetailText => _detailsText;
        
        public VisualisationManipulateAction(Vector3 undoPosition, Quaternion undoRotation, float undoScale)
        {
            _undoPosition = undoPosition;
            _undoRotation = undoRotation;
            _undoScale = undoScale;
        }

        public VisualisationManipulateAction(Vector3 undoPosition, Quaternion undoRotation, float undoScale, Vector3 redoPosition, Quaternion redoRotation, float redoScale)
        {
            _undoPosition = undoPosition;
            _undoRotation = undoRotation;
            _undoScale = undoScale;
            _redoPosition = redoPosition;
            _redoRotation = redoRotation;
            _redoScale = redoScale;
            
            // Unity compares Vector3 and Quaternion approximately, but the float scale exactly.
            // Example: position and scale changed with rotation equal gives "Move, Scale"; nothing
            // changed gives an empty string.
            _detailsText = _undoPosition != _redoPosition ? "Move" : "";
            if (_undoRotation != _redoRotation)
            {
                // A separator is added only when an entry is already present.
                _detailsText += _detailsText.Length == 0 ? "" : ", ";
                _detailsText += "Rotate";
            }
            if (_undoScale != _redoScale)
            {
                _detailsText += _detailsText.Length == 0 ? "" : ", ";
                _detailsText += "Scale";
            }
        }

        public Vector3 UndoPosition => _undoPosition;
        
        public void SetRedoData(Vector3 redoPosition, Quaternion redoRotation, float redoScale)
        {
            _redoPosition = redoPosition;
            _redoRotation = redoRotation;
            _redoScale = redoScale;
            
            // Repeats the constructor's text building, so the two copies must be kept in step.
            _detailsText = _undoPosition != _redoPosition ? "Move" : "";
            if (_undoRotation != _redoRotation)
            {
                _detailsText += _detailsText.Length == 0 ? "" : ", ";
                _detailsText += "Rotate";
            }
            if (_undoScale != _redoScale)
            {
                _detailsText += _detailsText.Length == 0 ? "" : ", ";
                _detailsText += "Scale";
            }
        }

        public void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            // The values go in order: undo position, rotation and scale, then redo position,
            // rotation and scale.
            undoActionListener.VisualisationManipulate(_undoPosition, _undoRotation, _undoScale, _redoPosition,
                _redoRotation, _redoScale);
        }

        public override Task Undo()
        {
            var trans = UndoHelper.ModelTransform;
            // Position and rotation are set in one call, then scale is applied as (s, s, s).
            trans.SetLocalPositionAndRotation(_undoPosition, _undoRotation);
            trans.localScale = Vector3.one * _undoScale;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            var trans = UndoHelper.ModelTransform;
            trans.SetLocalPositionAndRotation(_redoPosition, _redoRotation);
            trans.localScale = Vector3.one * _redoScale;
            return Task.CompletedTask;
        }
    }
}

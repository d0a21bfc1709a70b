/*
 * Undo action for uniform scaling of the CAD model. It stores the scale before and, through the
 * second constructor or SetRedoData, after. Undo and redo write (s, s, s) to the model's local
 * scale, and NetworkUndoAction passes both scales to a listener. Unlike the move-type actions, it
 * does not implement IUndoPosition.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    internal class VisualisationScaleAction : BaseUndoAction, INetworkCaller
    {
        public override string ShortDescription => "Scale";
        public override string DetailText => "Scale the model";
        
        private readonly float _undoScale;
        /// <summary>
        /// With the one-argument constructor this stays 0 until SetRedoData runs, so a Redo before
        /// then sets the scale to (0, 0, 0).
        /// </summary>
        private float _redoScale;

        public VisualisationScaleAction(float scale)
        {
            _undoScale = scale;
        }
        
        public VisualisationScaleAction(float undoScale,  float redoScale)
        {
            _undoScale = undoScale;
            _redoScale = redoScale;
        }
        
        public void SetRedoData(float scale)
        {
            _redoScale = scale;
        }

        public void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            undoActionListener.VisualisationScale(_undoScale, _redoScale);
        }

        public override Task Undo()
        {
            UndoHelper.ModelTransform.localScale = Vector3.one * _undoScale;
            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            UndoHelper.ModelTransform.localScale = Vector3.one * _redoScale;
            return Task.CompletedTask;
        }
    }
}

/*
 * Replaces the base gaze handling without calling it: gaze only shows and hides the text tip, and
 * only while the end cannot be modified. The original-component flag is kept in its own field.
 */
using UnityEngine;
using XR.General;

namespace XR.Measurement
{
    public class RulerEndNode : BaseRulerEndNode
    {
        private bool _attachedToOriginalComponent;

        public override bool AttachedToOriginalComponent
        {
            get => _attachedToOriginalComponent;
            set => _attachedToOriginalComponent = value;
        }

        public override void OnGazeEnter(IGazeRay gazeRay)
        {
            if (!_canModify && _textTip != null)
            {
                _textTip.ShowTip(gazeRay);
            }
        }
        public override void OnGazeExit(IGazeRay gazeRay)
        {
            if (!_canModify && _textTip != null)
            {
                _textTip.HideTip(gazeRay);
            }
        }
    }
}

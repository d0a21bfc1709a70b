/*
 * A label for a guide shape. It shows the shape's Label text at the centre of its bounds, anchored
 * to the first child of the shape's transform. It fades together with ShapesManager: while a fade
 * runs, a coroutine sets the background and text alpha to FadeProgress every frame, then restores
 * full opacity when the fade ends. Its canvas and line follow the shape's IsCurrentlyActive every
 * frame.
 */
using Tallafen.Guides.UI;
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides.Labels
{
    public class ShapeLabel : BaseLabel
    {
        #region Public
        public GuideShape PairedShape { get; private set; }
        #endregion

        #region Private Properties
        /// <summary>
        /// This flag is set by fade events and read by FadeCanvas to know when to stop.
        /// </summary>
        private bool _isFading;
        #endregion

        #region Public Methods

        public void Initialise(GuideShape parentShape)
        {
            Type = LabelType.Shape;

            PairedShape = parentShape;

            IsShapeLabel = true;

            LabelText.text = parentShape.Label;

            SetLabelPoints(parentShape.Bounds.center, parentShape.ActiveTransform.GetChild(0), parentShape.Bounds, parentShape.ActiveTransform.lossyScale.x);

            LabelsPanel.Instance.OnHideLabels += DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle += DestroyLabel;

            ShapesManager.Instance.OnFadeCoroutineChange += FadingActionListener;

            // Proto required code to let the label know when it shouldn't show
            StartCoroutine(MonitorActiveState());
            
        }
        #endregion
        #region Private Methods
        private void FadingActionListener(bool isFading)
        {
            // Each true event starts a new FadeCanvas. A false event only clears the flag, which
            // ends every running fade loop on its next frame.
            _isFading = isFading;

            if (isFading)
            {
                StartCoroutine(FadeCanvas());
            }
        }

        private IEnumerator FadeCanvas()
        {
            // The colours are captured before the loop so that the final restore keeps their RGB
            // and sets alpha back to 1.
            Color canvasBG = CanvasBackground.color;
            Color text = LabelText.color;

            while (_isFading)
            {
                CanvasBackground.color = new Color(canvasBG.r, canvasBG.g, canvasBG.b, ShapesManager.Instance.FadeProgress);
                LabelText.color =  new Color(text.r, text.g, text.b, ShapesManager.Instance.FadeProgress);
                yield return null;
            }

            CanvasBackground.color = new Color(canvasBG.r, canvasBG.g, canvasBG.b, 1f);
            LabelText.color = new Color(text.r, text.g, text.b, 1f);
        }

        // Proto required method
        private IEnumerator MonitorActiveState()
        {
            while (enabled)
            {
                // The label is visible only while its shape is active, and this is checked every
                // frame.
                Canvas.enabled = PairedShape.IsCurrentlyActive;
                LineRenderer.enabled = PairedShape.IsCurrentlyActive;
                yield return null;
            }
        }

        private void OnDestroy()
        {
            // All three subscriptions are removed so that no event reaches a destroyed label.
            LabelsPanel.Instance.OnHideLabels -= DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle -= DestroyLabel;
            ShapesManager.Instance.OnFadeCoroutineChange -= FadingActionListener;
        }
        #endregion
    }
}

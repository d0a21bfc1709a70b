/*
 * Switches an arrow between its three prefab visuals and keeps the chosen curvature in the shape
 * data. SetArrowCurvature sets the curvature from code and writes it to the data, while ApplyData
 * reads it back when a shape loads.
 */
using Tallafen.Guides.XML;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// An arrow shape whose visual is straight or curved to the left or right; the prefab holds one
    /// visual for each curvature.
    /// </summary>
    public class ArrowShape : GuideShape
    {
        [SerializeField] private GameObject _straightArrow;
        [SerializeField] private GameObject _leftArrow;
        [SerializeField] private GameObject _rightArrow;

        public ArrowCurvature CurrentCurvature { get; private set; }

        public void SetArrowCurvature(ArrowCurvature curvature)
        {
            CurrentCurvature = curvature;
            ShowCurvature();
            var data = ShapeData;
            if (data != null) data.Curvature = curvature;
        }

        protected override void ApplyData(ShapeInstanceXML data)
        {
            base.ApplyData(data);
            CurrentCurvature = data.Curvature;
            ShowCurvature();
        }

        private void ShowCurvature()
        {
            // Only the visual that matches CurrentCurvature stays active. An unassigned visual is
            // skipped, so a prefab without it shows no arrow for that curvature.
            if (_straightArrow) _straightArrow.SetActive(CurrentCurvature == ArrowCurvature.Straight);
            if (_leftArrow) _leftArrow.SetActive(CurrentCurvature == ArrowCurvature.Left);
            if (_rightArrow) _rightArrow.SetActive(CurrentCurvature == ArrowCurvature.Right);
        }
    }
}

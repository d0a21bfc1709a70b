/*
 * Extends the shape with a hand pose chosen from three child objects, only one of which is shown
 * at a time. ApplyData restores the pose after the base settings, and SetHandShape changes it and
 * also writes it to the shape's data.
 */
using Tallafen.Guides.XML;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// A hand shape shown open, grabbing or pointing; the prefab holds one visual for each.
    /// </summary>
    public class HandShape : GuideShape
    {
        [SerializeField] private GameObject _openHand;
        [SerializeField] private GameObject _grabbingHand;
        [SerializeField] private GameObject _pointingHand;

        public HandType HandType { get; private set; }

        public void SetHandShape(HandType handType)
        {
            HandType = handType;
            ShowHand();
            var data = ShapeData;
            if (data != null) data.HandType = handType;
        }

        protected override void ApplyData(ShapeInstanceXML data)
        {
            base.ApplyData(data);
            HandType = data.HandType;
            ShowHand();
        }

        private void ShowHand()
        {
            // Unassigned visuals are skipped. A HandType that matches none of the three hides all
            // of them.
            if (_openHand) _openHand.SetActive(HandType == HandType.OpenHand);
            if (_grabbingHand) _grabbingHand.SetActive(HandType == HandType.Grabbing);
            if (_pointingHand) _pointingHand.SetActive(HandType == HandType.Pointing);
        }
    }
}

/*
 * Radius editor that shows one slider at a time, with buttons choosing whether the inner or outer
 * sphere is being edited. The sliders hold radii in tenths of a metre. Every change keeps inner no
 * larger than outer, then pushes both radii to the serialized TransitionManager and refreshes the
 * single label.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XR.RoomTransition
{
    public class TransitionSphereManager : MonoBehaviour
    {
        [SerializeField]
        private TransitionManager transitionManager;
        [SerializeField]
        private GameObject innerButton;
        [SerializeField]
        private GameObject outerButton;
        [SerializeField]
        private Text radiusText;
        [SerializeField]
        private Slider innerSlider;
        [SerializeField]
        private Slider outerSlider;

        /// <summary>
        /// Defaults to Inner, the first enum value, so the label shows the inner radius until
        /// OuterSliderSelected is called.
        /// </summary>
        private Sphere currentEditingSphere;

        private enum Sphere
        {
            Inner,
            Outer
        }

        public static TransitionSphereManager Instance { get; private set; }

        public float InnerSphereRadius { get; private set; }
        public float OuterSphereRadius { get; private set; }

        /// <summary>
        /// Replaces Instance unconditionally and starts at 10 and 20 m, which places the sliders at
        /// 100 and 200.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            InnerSphereRadius = 10.0f;
            OuterSphereRadius = 20.0f;

            innerSlider.value = InnerSphereRadius * 10;
            outerSlider.value = OuterSphereRadius * 10;
            UpdateText();

            if (transitionManager != null)
            {
                transitionManager.UpdateSpheres(InnerSphereRadius, OuterSphereRadius);
            }
        }

        public void InnerSliderSelected()
        {
            currentEditingSphere = Sphere.Inner;
            innerSlider.gameObject.SetActive(true);
            outerSlider.gameObject.SetActive(false);
            UpdateText();
            // Only the button for the sphere not being edited is shown, so pressing it switches to
            // the other sphere.
            outerButton.SetActive(true);
            innerButton.SetActive(false);
        }

        public void OuterSliderSelected()
        {
            currentEditingSphere = Sphere.Outer;
            innerSlider.gameObject.SetActive(false);
            outerSlider.gameObject.SetActive(true);
            UpdateText();
            outerButton.SetActive(false);
            innerButton.SetActive(true);
        }

        public void OnInnerSliderValueChanged()
        {
            float value = innerSlider.value;
            // A slider value of 150 gives 15 m; if that exceeds an outer of 12 m, the outer radius
            // and its hidden slider follow to 15 m and 150.
            InnerSphereRadius = value / 10.0f;

            if (InnerSphereRadius > OuterSphereRadius)
            {
                OuterSphereRadius = InnerSphereRadius;
                outerSlider.value = value;
            }

            UpdateText();
            if (transitionManager != null)
            {
                transitionManager.UpdateSpheres(InnerSphereRadius, OuterSphereRadius);
            }
        }

        public void OnOuterSliderValueChanged()
        {
            float value = outerSlider.value;
            OuterSphereRadius = value / 10.0f;

            // Moving outer below inner pulls inner down to the same value, so inner is never
            // larger than outer.
            if (OuterSphereRadius < InnerSphereRadius)
            {
                InnerSphereRadius = OuterSphereRadius;
                innerSlider.value = value;
            }

            UpdateText();
            if (transitionManager != null)
            {
                transitionManager.UpdateSpheres(InnerSphereRadius, OuterSphereRadius);
            }
        }

        private void UpdateText()
        {
            // Only the radius currently being edited is printed.
            switch (currentEditingSphere)
            {
                case Sphere.Inner:
                    radiusText.text = "Inner Radius: " + RadiusToString(InnerSphereRadius) + "m";
                    break;
                case Sphere.Outer:
                    radiusText.text = "Outer Radius: " + RadiusToString(OuterSphereRadius) + "m";
                    break;
                default:
                    break;
            }
        }

        private string RadiusToString(float value)
        {
            return value.ToString("F1"); // "F1" specifies one digit after the decimal point
        }
    }
}

/*
 * Forwards a slider's value to the material creator with this slider's configured property type,
 * so one script serves every property slider.
 */
using UnityEngine;

namespace XR.SwapMaterial
{
    public class MaterialColourSliderBehaviour : MonoBehaviour
    {
        [SerializeField]
        private MaterialPropertyType _propertyType;
        [SerializeField]
        private MaterialCreationBehaviour _materialCreationBehaviour;

        public void OnSliderChanged(float value)
        {
            _materialCreationBehaviour.ChangeColourValues(_propertyType, value);
        }
    }
}

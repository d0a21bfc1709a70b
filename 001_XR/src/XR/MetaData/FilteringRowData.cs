/*
 * Data row whose own visual is a toggle image, shown exactly when the base's _isVisible is set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XR.MetaData
{
    public class FilteringRowData : BaseFilteringRowData
    {
        [SerializeField] private Image _toggleOnImage = null;

        protected override void UpdateRowVisuals()
        {
            _toggleOnImage.gameObject.SetActive(_isVisible);
        }
    }
}

/*
 * One reusable row for a filtering category. Initialise shows the category name and subscribes to
 * its compound visibility event. That event stores the reported state and swaps the toggle sprite.
 * The row button sets every item in the category on or off through the category, and Deactivate
 * hides the row and unsubscribes so it can be bound to another category.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.MetaData
{
    public class FilteringRowCategory : MonoBehaviour
    {
        [SerializeField] private Image _toggleOnImage = null;
        [SerializeField] private Sprite _allOnSprite = null;
        [SerializeField] private Sprite _allOffSprite = null;
        [SerializeField] private Sprite _mixedSprite = null;
        [SerializeField] private TMP_Text _dataText = null;
        /// <summary>
        /// Initialise neither sets this state nor refreshes the sprite, so a reused row keeps its
        /// last state until the category raises its event.
        /// </summary>
        [SerializeField] private CategoryVisibilityState _visibilityState;

        private FilteringInfoCategory _linkedFilteringCategory;

        public void Initialise(FilteringInfoCategory linkedCategory)
        {
            _linkedFilteringCategory = linkedCategory;
            _dataText.text = linkedCategory.CategoryName;
            // Deactivate removes this handler and must run before the row is bound again.
            _linkedFilteringCategory.CompoundVisibilityStateChanged += OnLinkedCategoryCompoundVisibilityChanged;
        }

        public void Deactivate()
        {
            gameObject.SetActive(false);
            _dataText.text = "";
            if (_linkedFilteringCategory != null)
            {
                _linkedFilteringCategory.CompoundVisibilityStateChanged -= OnLinkedCategoryCompoundVisibilityChanged;
            }
            _linkedFilteringCategory = null;
        }

        /// <summary>
        /// Button callback: turns all data on when all are off, otherwise turns all data off
        /// </summary>
        public void OnRowButtonPressed()
        {
            // Mixed counts as on here, so a press on a mixed row turns everything off.
            switch (_visibilityState)
            {
                case CategoryVisibilityState.AllOff:
                    SetAllDataVisibilityStates(true);
                    break;
                case CategoryVisibilityState.AllOn:
                case CategoryVisibilityState.Mixed:
                    SetAllDataVisibilityStates(false);
                    break;
            }
        }

        public void SetVisibilityState(CategoryVisibilityState visibilityState)
        {
            _visibilityState = visibilityState;
            UpdateRowVisuals();
        }

        public void SetAllDataVisibilityStates(bool visible)
        {
            // Needs a bound category: before Initialise or after Deactivate the field is null.
            _linkedFilteringCategory.SetAllStates(visible);
        }

        public void UpdateRowVisuals()
        {
            _toggleOnImage.gameObject.SetActive(true);

            // A state outside the three cases keeps the current sprite, though the image is still
            // shown.
            switch (_visibilityState)
            {
                case CategoryVisibilityState.AllOn:
                    _toggleOnImage.sprite = _allOnSprite;
                    break;
                case CategoryVisibilityState.AllOff:
                    _toggleOnImage.sprite = _allOffSprite;
                    break;
                case CategoryVisibilityState.Mixed:
                    _toggleOnImage.sprite = _mixedSprite;
                    break;
            }
        }

        private void OnLinkedCategoryCompoundVisibilityChanged(CategoryVisibilityState visibilityState)
        {
            SetVisibilityState(visibilityState);
        }
    }
}

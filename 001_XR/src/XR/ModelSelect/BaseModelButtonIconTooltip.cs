/*
 * Swaps an icon between a default and an alternate sprite while the pointer is over it, but only
 * if the serialized flag enables swapping. Pointer enter and exit set _isHovered and call the
 * virtual UpdateAppearance, which subclasses can override to drive more of the look from that
 * flag. Disabling the component clears the hover state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.ModelSelect
{
    public class BaseModelButtonIconTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        #region Public
        
        /// <summary>
        /// The sprite is set here and again by UpdateAppearance with the same result, so an
        /// override that skips the base call still gets the swap.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_showAlternateIconWhenHovered)
            {
                _iconImage.sprite = _alternateSprite;
            }

            _isHovered = true;
            UpdateAppearance();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_showAlternateIconWhenHovered)
            {
                _iconImage.sprite = _defaultSprite;
            }

            _isHovered = false;
            UpdateAppearance();
        }
        
        /// <summary>
        /// Sprites come only from this call. Until it runs, both are null, so with swapping enabled
        /// the Image is given a null sprite.
        /// </summary>
        public void SetSprites(Sprite defaultSprite, Sprite hoveredSprite)
        {
            _defaultSprite = defaultSprite;
            _alternateSprite = hoveredSprite;
            UpdateAppearance();
        }

        #endregion
        
        #region Protected
        
        [SerializeField]
        protected CanvasGroup _iconTooltipCanvasGroup;
        [SerializeField]
        protected bool _isHovered;
        [SerializeField]
        private bool _showAlternateIconWhenHovered;
        [SerializeField]
        private Image _iconImage;
        
        protected virtual void UpdateAppearance()
        {
            if (_showAlternateIconWhenHovered)
            {
                _iconImage.sprite = _isHovered ? _alternateSprite : _defaultSprite;
            }
        }
        
        #endregion
        
        #region Private

        private Sprite _defaultSprite;
        private Sprite _alternateSprite;
        
        //Unity events

        protected virtual void Awake()
        {
            UpdateAppearance();
        }
        
        /// <summary>
        /// Clears the hover state because no exit event arrives while the object is disabled;
        /// without this, it could reappear showing the alternate sprite.
        /// </summary>
        private void OnDisable()
        {
            _isHovered = false;
            UpdateAppearance();
        }
        
        #endregion
    }
}

/*
 * Shows a sort button's selection by tinting its image (full colour when selected, reduced alpha
 * otherwise) and its direction with an up or down sprite. Initialise captures the colours once;
 * Awake and the public setters call it, so the setters work even before Awake runs. Pressing an
 * already selected button flips its direction. Pressing an unselected one keeps its direction and
 * selects it.
 */
namespace XR.UI
{
    using UnityEngine;
    using UnityEngine.UI;
    using Utility;

    public class SortButton : MonoBehaviour
    {
        [Header("Selection Indicator")]
        [SerializeField] private Image _buttonImage;
        [SerializeField] private float _unselectedAlpha = 0.8f;
        [SerializeField] private bool _isCurrentSelection;

        [Header("Direction Indicator")]
        [SerializeField] private Image _directionImage;
        [SerializeField] private Sprite _upSprite;
        [SerializeField] private Sprite _downSprite;
        [SerializeField] private bool _sortDescending = true;

        /// <summary>
        /// The selected colour is the image colour at Initialise; the unselected colour is that
        /// colour passed through ModifyAlpha with _unselectedAlpha.
        /// </summary>
        private Color _selectedColor;
        private Color _unselectedColor;

        public bool SortDescending => _sortDescending;

        public bool IsCurrentSelection => _isCurrentSelection;

        private bool _hasInitialised;

        private void Awake()
        {
            Initialise();
        }
        
        private void Initialise()
        {
            // Capturing only once matters: a later call would read an already dimmed image colour
            // as the selected colour.
            if (_hasInitialised == true)
            {
                return;
            }

            RefreshDirectionIndicator();

            _selectedColor = _buttonImage.color;
            _unselectedColor = _selectedColor.ModifyAlpha(_unselectedAlpha);

            _hasInitialised = true;
        }

        public void OnSortButtonPressed()
        {
            if (_isCurrentSelection)
            {
                _sortDescending = !_sortDescending;
            }

            RefreshDirectionIndicator();

            _isCurrentSelection = true;
            RefreshSelectedIndicator();
        }

        public void SetButtonUnselected()
        {
            Initialise();

            _isCurrentSelection = false;
            RefreshSelectedIndicator();
        }

        public void SetButtonSelected()
        {
            Initialise();
            
            _isCurrentSelection = true;
            RefreshDirectionIndicator();
            RefreshSelectedIndicator();
        }

        /// <summary>
        /// The direction is set before SetButtonSelected so that its sprite refresh shows the new
        /// direction.
        /// </summary>
        public void SetInitialSelectedSortButton(bool sortDescending)
        {
            _sortDescending = sortDescending;
            SetButtonSelected();
        }

        public void DeactivateButton()
        {
            SetButtonUnselected();
            gameObject.SetActive(false);
        }

        private void RefreshSelectedIndicator()
        {
            _buttonImage.color = _isCurrentSelection ? _selectedColor : _unselectedColor;
        }

        private void RefreshDirectionIndicator()
        {
            _directionImage.sprite = _sortDescending ? _downSprite : _upSprite;
        }
    }
}

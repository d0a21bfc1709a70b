/*
 * Shows or hides the comment settings page and dims its controls when they are unavailable.
 * SetPanelIsShowing calls Initialise every time, but the guard limits setup to one run. That first
 * run sets the size slider from the manager's placed comments scale.
 */
using XR.External;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace XR.Comments
{
    public class CommentsSettingsPanel : BaseCommentsSettingsPanel
    {
        [Header("VR Settings")]

        [SerializeField]
        private CanvasGroup _showTogglesCanvasGroup;
        
        [SerializeField]
        private CanvasGroup _sliderCanvasGroup;

        [SerializeField]
        private Slider _placedCommentsSizeSlider;
        
        #region Public Method Calls

        public void SetPanelIsShowing(bool enabled)
        {
            Initialise();

            gameObject.SetActive(enabled);
        }

        public void OnBackButtonPressed()
        {
            SetPanelIsShowing(false);
        }
        
        #endregion

        protected override void UpdateUIAvailability(bool isAvailable)
        {
            _showTogglesCanvasGroup.interactable = isAvailable;
            // Unavailable controls stay visible at 30% opacity and cannot be used.
            _showTogglesCanvasGroup.alpha = isAvailable ? 1f : 0.3f;
            
            _sliderCanvasGroup.interactable = isAvailable;
            _sliderCanvasGroup.alpha = isAvailable ? 1f : 0.3f;
        }

        protected override void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }
            
            base.Initialise();

            _placedCommentsSizeSlider.value = _baseCommentsManager.PlacedCommentsScale;
        }
    }
}

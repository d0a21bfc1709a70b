/*
 * Quit dialog for guides. In operator mode it confirms leaving, and in author mode it offers save
 * options; it also shows progress while a save runs. Every save path funnels into SaveGuide, which
 * starts the save on GuidesManager and then waits on MonitorSaveSlider to animate the slider until
 * the save is no longer in progress. Success is judged only by whether LastSaveResult starts with
 * "Error". While a save runs, ShowPanel returns early and _canBeClosed is cleared. An exit after
 * saving happens only once the result message has been shown.
 */
using System;
using System.Threading.Tasks;
using Tallafen.Guides.Comments;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace Tallafen.Guides.UI
{
    public class QuitGuidePanel : GuidesBasePanel
    {
        [Header("Panel Object")]
        [SerializeField] private RectTransform[] _layoutRects;

        [Header("Error Panel")]
        [SerializeField] private ErrorPanelViewModel _errorPanel;

        [Header("Text elements")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _messageText;

        [Header("Buttons")]
        [SerializeField] private GameObject _yesButton;
        [SerializeField] private GameObject _noButton;
        [SerializeField] private GameObject _saveButton;
        [SerializeField] private GameObject _saveAsNewButton;
        [SerializeField] private GameObject _exitWithoutSavingButton;
        
        [Header("Save Slider")]
        [SerializeField] private GameObject _sliderObject;
        [SerializeField] private Slider _slider;
        [SerializeField] private TextMeshProUGUI _sliderText;
        
        /// <summary>
        /// Set for the whole of SaveGuide, so a ShowPanel call during a save cannot reset the text
        /// and buttons.
        /// </summary>
        bool _isSaving = false;

        
        private const string AUTHOR_MESSAGE = "Would you like to save the guide?";
        private const string OPERATOR_MESSAGE = "Are you sure you want to quit?";

        
        private void Start()
        {
            _slider.minValue = 0;
            _slider.maxValue = 1;
            
            _sliderObject.SetActive(false);
            
            ClosePanel();
        }

        #region Buttons

        public override void ShowPanel()
        {
            if (_isSaving) return;
            
            if (PlatformHandler.IsVR)
                transform.position = GuidesUI.Instance.PanelSpawnPosition;

            _titleText.text = "Quit";
            _canBeClosed = true;

            // Operators see Yes and No. Authors see Save As New and Exit Without Saving, plus Save
            // only when the guide is not protected.
            var isOperator = GuidesManager.Instance.IsOperatorMode;
            _messageText.text = isOperator ? OPERATOR_MESSAGE : AUTHOR_MESSAGE;
            _yesButton.SetActive(isOperator);
            _noButton.SetActive(isOperator);
            _saveButton.SetActive(!isOperator && !GuidesManager.Instance.DataManager.GuideProtected);
            _saveAsNewButton.SetActive(!isOperator);
            _exitWithoutSavingButton.SetActive(!isOperator);
            
            _errorPanel.Close();

            GuideSnapCommentManager.Instance.Hide();

            // Forces the layout now because the message and the set of visible buttons have just
            // changed.
            RebuildLayout();

            base.ShowPanel();
        }
        
        public async Task SaveProtectedGuide()
        {
            await SaveGuide(false, false, true);
        }

        public async void SaveClicked()
        {
            await SaveGuide(false, false);
        }

        public async void SaveAsNewClicked()
        {
            await SaveGuide(true, false);
        }

        public async void SaveClickedOnExit()
        {
            await SaveGuide(false, true);
        }

        public async void SaveAsNewClickedOnExit()
        {
            await SaveGuide(true, true);
        }

        public async void ExitYesClicked()
        {
            // Outside author mode, comments added this session are saved first, and the save's
            // exit path then leaves the guides; otherwise the guides are left at once.
            if (!GuidesManager.Instance.IsAuthorMode && Comments.GuidesCommentsManager.Instance.CommentsAddedThisSession)
            {
                await SaveGuide(false, true, false, true);
                return;
            }
            
            ClosePanel();
            GuidesManager.Instance.ExitGuides();
        }

        public void ShowErrorPanel(string title, string message, Action onClose = null)
        {
            _errorPanel.ShowError(title, message, true);
            
            if (onClose != null)
                _errorPanel.SetCloseAction(() =>
                {
                    onClose();
                });
        }

        #endregion

        /// <summary>
        /// onProtect marks the protected-guide save and commentSaving marks an operator's comment
        /// save; both, like asNew, skip the redirect below.
        /// </summary>
        private async Task SaveGuide(bool asNew, bool onExit, bool onProtect = false, bool commentSaving = false)
        {
            _isSaving = true;

            GuideSnapCommentManager.Instance.Hide();

            _canBeClosed = false;

            _titleText.text = "Save";
            _messageText.text = commentSaving ? "Saving comments..." : "Saving...";
            _yesButton.SetActive(false);
            _saveButton.SetActive(false);
            _saveAsNewButton.SetActive(false);
            _noButton.SetActive(false);
            _exitWithoutSavingButton.SetActive(false);

            _errorPanel.Close();
            
            gameObject.SetActive(true);

            RebuildLayout();
            
            // An overwrite of a protected guide is turned into a save as new. For example, when an
            // author presses Save on a protected guide, asNew becomes true and the success message
            // shows the new name.
            if (!commentSaving && !onProtect && !asNew && GuidesManager.Instance.DataManager.GuideProtected)
            {
                Debug.LogError("Can't overwrite guide. Saving as new...");
                asNew = true;
            }

            GuidesManager.Instance.SaveGuide(asNew);

            var saveSuccess = await MonitorSaveSlider();

            if (saveSuccess)
            {
                // The timestamp in the message is taken from DateTime.Now at this point.
                var successMessage = asNew ? $"Guide saved as:\n\n{GuidesManager.Instance.DataManager.GuideName}_{DateTime.Now:ddMMMyy-HHmmss}" : commentSaving ? "Comments saved." : "Guide saved.";
                _messageText.text = successMessage;
                
                RebuildLayout();
                
                await Task.Delay((int)(1.5f * 1000)); //Read message.
                
                // After the 1.5 s message, an exit waits another 0.9 s on "Exiting..." before
                // leaving; without onExit the panel just closes.
                if (onExit)
                {
                    _messageText.text = "Exiting...";
                    
                    await Task.Delay((int)(0.9f * 1000)); //Exit message.
                    
                    ClosePanel();
                    GuidesManager.Instance.ExitGuides();
                }

                ClosePanel();
            }

            else
            {
                // On failure the panel stays open with the save result as the error text, and no
                // exit happens even if onExit was set.
                _errorPanel.ShowError("Error!", GuidesManager.Instance.LastSaveResult, true);
            }

            _isSaving = false;
        }

        private async Task<bool> MonitorSaveSlider()
        {
            _sliderObject.SetActive(true);
            _slider.value = 0;
            _sliderText.text = "Saving...";
            
            RebuildLayout();

            var time = 0f;

            // The slider value is time clamped to 0..1, so the slider is full after 1 s. At 1.8
            // the time stops advancing while SaveInProgress is true, so the loop reaches 2 only
            // after the save has finished. A save that takes 5 s keeps the slider full until then.
            while (time < 2)
            {
                if (time >= 1.8f && GuidesManager.Instance.SaveInProgress)
                {
                    time += 0f;
                }
                else
                {
                    time += Time.deltaTime;
                }
                
                var value = Mathf.Lerp(0f, 1f, time);
                
                _slider.value = value;
                
                await Task.Delay(5);
            }

            // Any result text that does not begin with "Error" counts as success and shows "Save
            // Complete!" for 0.6 s.
            if (!GuidesManager.Instance.LastSaveResult.StartsWith("Error"))
            {
                _sliderText.text = "Save Complete!";
                await Task.Delay((int)(0.6f * 1000)); //Read message.
                _sliderObject.SetActive(false);
                
                RebuildLayout();
                
                return true;
            }

            _sliderObject.SetActive(false);
            return false;
        }
        
        /// <summary>
        /// Rebuilds each listed rect immediately, so changed text and toggled buttons are laid out
        /// in the current frame.
        /// </summary>
        private void RebuildLayout()
        {
            // Go through _layoutRects
            foreach (var rect in _layoutRects)
            {
                // Refresh layout for rect
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            }
        }
    }
}

using UnityEngine;

namespace XR.Animation
{
    /// <summary>
    /// The controller made for each model's animation experiences. It reports the loading of the
    /// animation data on the progress and error panels of its row in the animation overview.
    /// </summary>
    public class AnimationController : BaseAnimationController
    {
        protected override void ShowProgressMessage(string message)
        {
            if (_linkedPreviewRow != null && _linkedPreviewRow.ProgressPanelVM != null)
            {
                _linkedPreviewRow.ProgressPanelVM.ShowProgress(message, null, false);
            }
        }

        protected override void SetProgressValue(float value)
        {
            if (_linkedPreviewRow != null && _linkedPreviewRow.ProgressPanelVM != null)
            {
                _linkedPreviewRow.ProgressPanelVM.SetProgress(value, false);
            }
        }

        protected override void ShowErrorMessage(string title, string message)
        {
            if (_linkedPreviewRow != null && _linkedPreviewRow.ErrorPanelVM != null)
            {
                _linkedPreviewRow.ErrorPanelVM.ShowError(title, message, true);
            }
            else
            {
                Debug.LogError($"{title}: {message}");
            }
        }
    }
}

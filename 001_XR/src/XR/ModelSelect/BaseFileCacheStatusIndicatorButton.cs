/*
 * Keeps a cache indicator in step with one file's cached state and routes presses to the matching
 * action. SetActions stores the download and delete callbacks, and SetFileCachedStatus records the
 * state and updates the label, the out-of-date marker and the tooltip sprites. OnButtonPressed
 * then invokes delete when cached and download otherwise, and if no actions were set a press does
 * nothing.
 */
#nullable enable

using System;
using TMPro;
using UnityEngine;

namespace XR.ModelSelect
{
    public class BaseFileCacheStatusIndicatorButton : MonoBehaviour
    {
        [SerializeField] private TMP_Text _cachedStatusTextLabel = null!;
        [SerializeField] private Sprite _downloadIcon = null!;
        [SerializeField] private string _downloadPromptString = null!;
        [SerializeField] private Sprite _deleteIcon = null!;
        [SerializeField] private string _deletePromptString = null!;
        [SerializeField] private Sprite _cachedIcon = null!;
        [SerializeField] private GameObject _outOfDateIndicator = null!;
        [SerializeField] protected ModelButtonIconTooltip _hoverDisplayTooltip = null!;

        private Action? _downloadAction;
        private Action? _deleteAction;
        private bool _linkedContentIsCached;

        public void SetActions(Action downloadAction, Action deleteAction)
        {
            _downloadAction = downloadAction;
            _deleteAction = deleteAction;
        }

        public void SetFileCachedStatus(bool fileIsCached, bool isCachedFileOutOfDate = false)
        {
            _linkedContentIsCached = fileIsCached;

            // The marker and tooltip are optional references that are skipped when unassigned; the
            // marker shows only for a file that is both cached and out of date.
            if (_outOfDateIndicator != null)
            {
                _outOfDateIndicator.SetActive(fileIsCached && isCachedFileOutOfDate);
            }

            // While cached, the button shows the cached icon but its tooltip shows the delete
            // icon, matching what a press would do; when uncached, both use the download icon.
            var iconToShow = _linkedContentIsCached ? _cachedIcon : _downloadIcon;
            var tooltipIcon = _linkedContentIsCached ? _deleteIcon : _downloadIcon;

            _cachedStatusTextLabel.text = _linkedContentIsCached ? _deletePromptString : _downloadPromptString;

            if (_hoverDisplayTooltip != null)
            {
                _hoverDisplayTooltip.SetSprites(iconToShow, tooltipIcon);
            }
        }

        public void OnButtonPressed()
        {
            if (_linkedContentIsCached)
            {
                _deleteAction?.Invoke();
            }
            else
            {
                _downloadAction?.Invoke();
            }
        }
    }
}

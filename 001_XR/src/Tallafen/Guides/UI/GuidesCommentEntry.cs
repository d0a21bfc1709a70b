/*
 * A reusable row in the comments list. The panel calls Initialise once to wire the click to a
 * selection callback, then Show fills the row from the guide data by comment id and Hide blanks
 * it. A click passes whatever CommentId the row holds at that moment.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// One comment in the comments panel's list: its type icon, step, author and date. Picking it
    /// opens the comment.
    /// </summary>
    public class GuidesCommentEntry : MonoBehaviour
    {
        [SerializeField] private Button _button;
        [SerializeField] private Image _icon;
        [SerializeField] private TMP_Text _stepText;
        [SerializeField] private TMP_Text _authorText;
        [SerializeField] private TMP_Text _dateText;

        private GuidesCommentsPanel _panel;
        private Action<Guid> _onSelected;

        public Guid CommentId { get; private set; }

        public void Initialise(GuidesCommentsPanel panel, Action<Guid> onSelected)
        {
            _panel = panel;
            _onSelected = onSelected;
            // Falls back to a Button on the same object when none is assigned.
            if (_button == null) _button = GetComponent<Button>();
            if (_button != null)
            {
                // Old listeners are removed so calling Initialise again does not stack handlers.
                _button.onClick.RemoveAllListeners();
                // CommentId is read at click time, so a hidden row passes Guid.Empty.
                _button.onClick.AddListener(() => _onSelected?.Invoke(CommentId));
            }
        }

        public void Show(Guid commentId)
        {
            CommentId = commentId;
            var dataManager = GuidesManager.Instance.DataManager;

            // The icon is set only when a panel was given in Initialise.
            if (_icon != null && _panel != null) _icon.sprite = _panel.GetIconForCommentType(commentId);
            if (_stepText != null) _stepText.text = StepTracker.Instance.GetTaskAndStepStringFromStepId(dataManager.GetCommentStepId(commentId));
            if (_authorText != null) _authorText.text = dataManager.GetCommentAuthor(commentId);
            // Shows day, abbreviated month name, four-digit year and 24-hour time, formatted with
            // the current culture.
            if (_dateText != null) _dateText.text = dataManager.GetCommentDate(commentId).ToString("dd MMM yyyy HH:mm");

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            // Guid.Empty marks the row as unused.
            CommentId = Guid.Empty;
            gameObject.SetActive(false);
        }
    }
}

/*
 * Drives the undo/redo panel: the undo, redo and undo-all buttons, each with the icon and text of
 * the next action, plus a history list left to subclasses. Button handlers run the UndoManager
 * operation, asking for confirmation first where required, then call Refresh to repaint the undo
 * and redo sections. Subclasses supply the dialog through ShowQuestion and fill the history
 * through PopulateHistory. The manager is fetched in Awake, which Unity runs before OnEnable, so
 * the first populate already has it.
 */
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.UI;

namespace XR.UndoRedo
{
    public abstract class BaseUndoHistoryPanelController : MonoBehaviour
    {
        [Header("Undo Button")]
        [SerializeField] private BaseTSButton _undoButton;
        [SerializeField] private Image _undoActionIcon;
        [SerializeField] private TMP_Text _undoShortDescription;
        [SerializeField] private TMP_Text _undoDetailsLabel;

        [Header("Redo Button")]
        [SerializeField] private BaseTSButton _redoButton;
        [SerializeField] private Image _redoActionIcon;
        [SerializeField] private TMP_Text _redoShortDescription;
        [SerializeField] private TMP_Text _redoDetailsLabel;

        [Header("Undo All Button")]
        [SerializeField] private BaseTSButton _undoAllButton;

        /// <summary>
        /// Taken from UndoManager.Instance in Awake and shared with subclasses.
        /// </summary>
        protected UndoManager _undoManager;

        protected abstract void ShowQuestion(string title, string message, Action callback);
        protected abstract void PopulateHistory();

        /// <summary>
        /// Declared async void so it can be bound to a UI event. When confirmation is required, the
        /// undo runs only from the dialog callback; otherwise it runs at once.
        /// </summary>
        public async void OnUndoButtonPressedAsync()
        {
            if (_undoManager.IsConfirmRequiredForUndo)
            {
                ShowQuestion("Undo " + _undoManager.UndoAction.ShortDescription, "Are you sure that you want to undo changes to a large file?", async () => await UndoAsync());
            }
            else
            {
                await UndoAsync();
            }
        }

        public async void OnRedoButtonPressedAsync()
        {
            if (_undoManager.IsConfirmRequiredForRedo)
            {
                ShowQuestion("Redo " + _undoManager.RedoAction.ShortDescription, "Are you sure that you want to redo changes to a large file?", async () => await RedoAsync());
            }
            else
            {
                await RedoAsync();
            }
        }

        public void OnUndoAllButtonPressed()
        {
            // Always asks first, whatever the manager's confirmation flags say. The lambda does
            // not await UndoAll, so Refresh runs as soon as that call returns.
            ShowQuestion("Undo All", "Are you sure that you want to undo all changes?", () =>
            {
                _undoManager.UndoAll();
                Refresh();
            });
        }

        private async Task UndoAsync()
        {
            await _undoManager.UndoAsync();

            Refresh();
        }

        private async Task RedoAsync()
        {
            await _undoManager.RedoAsync();

            Refresh();
        }

        /// <summary>
        /// Repaints only the undo and redo sections; the history list is filled in OnEnable through
        /// PopulateHistory.
        /// </summary>
        protected virtual void Refresh()
        {
            PopulateUndo();
            PopulateRedo();
        }

        protected void PopulateUndo()
        {
            var undoAction = _undoManager.UndoAction;

            if (undoAction != null)
            {
                _undoButton.interactable = true;
                // Undo-all is enabled exactly when there is something to undo.
                _undoAllButton.interactable = true;
                _undoActionIcon.sprite = BaseUndoActionIconManager.GetSprite(undoAction);
                // Fades the icon in over 0.2 seconds, ignoring time scale. The empty case sets
                // alpha to 0 with zero duration, which hides the icon at once.
                _undoActionIcon.CrossFadeAlpha(1f, 0.2f, true);
                _undoShortDescription.text = undoAction.ShortDescription;
                _undoDetailsLabel.text = undoAction.DetailText;
            }
            else
            {
                // Clear the data
                _undoActionIcon.CrossFadeAlpha(0f, 0f, true);
                _undoShortDescription.text = "<i>nothing to undo</i>";
                _undoDetailsLabel.text = string.Empty;
                _undoButton.interactable = false;
                _undoAllButton.interactable = false;
            }
        }

        protected void PopulateRedo()
        {
            var redoAction = _undoManager.RedoAction;

            if (redoAction != null)
            {
                _redoButton.interactable = true;
                _redoActionIcon.sprite = BaseUndoActionIconManager.GetSprite(redoAction);
                _redoActionIcon.CrossFadeAlpha(1f, 0.2f, true);
                _redoShortDescription.text = redoAction.ShortDescription;
                _redoDetailsLabel.text = redoAction.DetailText;
            }
            else
            {
                // Clear the data
                _redoActionIcon.CrossFadeAlpha(0f, 0f, true);
                _redoShortDescription.text = "<i>nothing to redo</i>";
                _redoDetailsLabel.text = string.Empty;
                _redoButton.interactable = false;
            }
        }

        /// <summary>
        /// The as cast turns an argument that is not an action into null, which is passed to
        /// RollToAction unchanged.
        /// </summary>
        protected async Task OnUndoRowSelectedAsync(object obj)
        {
            await _undoManager.RollToAction(obj as IUndoAction);

            Refresh();
        }

        private void Awake()
        {
            _undoManager = UndoManager.Instance;
        }

        protected virtual void OnEnable()
        {
            PopulateUndo();
            PopulateRedo();
            PopulateHistory();
        }
    }
}

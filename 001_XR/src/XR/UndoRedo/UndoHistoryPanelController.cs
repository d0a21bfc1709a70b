/*
 * Fills the undo history panel with one row per action: redo entries first in reverse order, then
 * undo entries. Row objects are reused between rebuilds, and the scroll position is adjusted to
 * keep the row at nextIndex in view. OnEnable assigns the undo manager's four change callbacks so
 * each change repopulates the matching undo or redo part and the whole history; OnDisable clears
 * them. Selecting a row starts the base class's asynchronous row handler without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using XR.UI;

namespace XR.UndoRedo
{
    public class UndoHistoryPanelController : BaseUndoHistoryPanelController
    {
        [SerializeField]
        private int _visibleRows = 4;
        
        [Header("History")]
        [SerializeField]
        private Transform _historyActionRowContainer;

        [SerializeField]
        private UndoHistoryRow _historyRowPrefab;

        [SerializeField]
        private ScrollRect _scrollView;
        
        /// <summary>
        /// Count of rows filled during the current PopulateHistory. Pooled rows at or beyond this
        /// index are hidden.
        /// </summary>
        private int _rowsUsed;

        private readonly List<UndoHistoryRow> _historyRows = new List<UndoHistoryRow>();

        protected override void ShowQuestion(string title, string message, Action callback)
        {
            // Title and message are joined with a newline into a single dialog text with Yes and
            // No buttons.
            InteractionMenuManager.Instance.QuestionDlg.Show(title + "\n" + message, EDialogButtons.YesNo, callback);
        }

        protected override void PopulateHistory()
        {
            _rowsUsed = 0;
            
            // Example: RedoHistory [A, B] and UndoHistory [C, D] give rows B, A, C, D from the
            // top, so the last redo row, index RedoHistory.Length - 1, sits directly above the
            // first undo row.
            foreach (var action in _undoManager.RedoHistory.Reverse())
            {
                AddRow(action);
            }

            foreach (var action in _undoManager.UndoHistory)
            {
                AddRow(action);
            }

            // Rows left over from a longer earlier list are deactivated rather than destroyed, so
            // AddRow can reuse them.
            for (var i = _rowsUsed; i < _historyRows.Count; i++)
            {
                _historyRows[i].gameObject.SetActive(false);
            }
        }
        
        protected override void Refresh()
        {
            base.Refresh();
            
            // figure out what the new normalized position should be
            var scrollableRows = _rowsUsed - _visibleRows;
            if (scrollableRows > 0)
            {
                // A normalized position of 1 is the top and 0 the bottom, so position is the index
                // of the topmost visible row. Example: 10 rows and 4 visible give scrollableRows
                // 6, and a normalized position of 0.5 gives position 3.
                var position = (1f - _scrollView.verticalNormalizedPosition) * scrollableRows;
                var nextIndex = _undoManager.CanRedo ? _undoManager.RedoHistory.Length - 1 : 0;

                // The target is above the viewport, so scroll until it becomes the top row. In the
                // example, nextIndex 1 is below ceil(3), giving Lerp(1, 0, 1/6), about 0.83.
                if (nextIndex < Mathf.CeilToInt(position))
                {
                    _scrollView.verticalNormalizedPosition = Mathf.Lerp(1f, 0f, (float)nextIndex / scrollableRows);
                }
                else if (nextIndex + 1 >= Mathf.FloorToInt(position) + _visibleRows)
                {
                    // The target or the row below it reaches the bottom edge, so scroll until row
                    // nextIndex + 1 is the last visible one. In the example, nextIndex 7 satisfies
                    // 8 >= 3 + 4, giving Lerp(1, 0, 5/6), about 0.17, which shows rows 5 to 8.
                    _scrollView.verticalNormalizedPosition = Mathf.Lerp(1f, 0f, (float)(nextIndex + 2 - _visibleRows) / scrollableRows);
                }
            } 
        }

        private void AddRow(IUndoAction action)
        {
            UndoHistoryRow undoRow;
            // When the pool is used up, a new row is instantiated under the container and kept.
            // Otherwise the next pooled row is reactivated. Both branches advance _rowsUsed.
            if (_historyRows.Count <= _rowsUsed) 
            {
                undoRow = Instantiate(_historyRowPrefab, _historyActionRowContainer);
                _historyRows.Add(undoRow);
                _rowsUsed++;
            }
            else
            {
                undoRow = _historyRows[_rowsUsed++];
                undoRow.gameObject.SetActive(true);
            }
            undoRow.SetData(action, o =>
            {
                // The task is discarded, so the click handler returns without waiting for the
                // selection to finish.
                _ = OnUndoRowSelectedAsync(o);
            });
        }

        protected override void OnEnable()
        {
            // These are assignments, not subscriptions, so they replace any handler already on the
            // undo manager.
            _undoManager.OnUndoStateChanged = _ =>
            {
                PopulateUndo();
                PopulateHistory();
            };
            _undoManager.OnRedoStateChanged = _ =>
            {
                PopulateRedo();
                PopulateHistory();
            };
            _undoManager.OnUndoActionChanged = _ =>
            {
                PopulateUndo();
                PopulateHistory();
            };
            _undoManager.OnRedoActionChanged = _ =>
            {
                PopulateRedo();
                PopulateHistory();
            };
            
            base.OnEnable();
        }

        private void OnDisable()
        {
            // Clearing the callbacks stops a disabled panel from being rebuilt. It also removes
            // whatever handler was assigned last, even one set by another object.
            _undoManager.OnUndoStateChanged = null;
            _undoManager.OnRedoStateChanged = null;
            _undoManager.OnUndoActionChanged = null;
            _undoManager.OnRedoActionChanged = null;
        }
    }
}

/*
 * Shows one entry of the undo history with its icon, short description and detail text, and tints
 * a highlight according to the action's place in UndoManager. Pressing the row's button hands its
 * action to the select handler passed into SetData.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.UndoRedo
{
    public class BaseUndoHistoryRow : MonoBehaviour
    {
        [SerializeField] private Image _actionIcon;
        [SerializeField] private TMP_Text _actionDescription;

        [Header("Highlight")]
        [SerializeField] private Image _highlightImage;
        [SerializeField] private Color _undoHighlight;
        [SerializeField] private Color _redoHighlight;
        [SerializeField] private Color _redoHistoryHighlight;

        private Action<object> _selectHandler;
        private IUndoAction _undoAction;

        public void SetData(object data, Action<object> selectHandler, object extraData = null)
        {
            // This is a hard cast: data that is not an IUndoAction throws InvalidCastException.
            _undoAction = (IUndoAction)data;
            _selectHandler = selectHandler;

            _actionIcon.sprite = BaseUndoActionIconManager.GetSprite(_undoAction);
            // The text reads "<short>: <detail>". The highlight checks below run in order, so the
            // current undo action wins first, and the current redo action gets its own colour
            // rather than the broader history colour. Rows that match none of the checks hide the
            // highlight.
            _actionDescription.text = _undoAction.ShortDescription + ": " + _undoAction.DetailText;

            // Test if this is the current undo position
            if (UndoManager.Instance.UndoAction == _undoAction)
            {
                _highlightImage.color = _undoHighlight;
                _highlightImage.gameObject.SetActive(true);
            }
            // or current redo position
            else if (UndoManager.Instance.RedoAction == _undoAction)
            {
                _highlightImage.color = _redoHighlight;
                _highlightImage.gameObject.SetActive(true);
            }
            // or action history
            else if (UndoManager.Instance.IsRedoAction(_undoAction))
            {
                _highlightImage.color = _redoHistoryHighlight;
                _highlightImage.gameObject.SetActive(true);
            }
            else
            {
                _highlightImage.gameObject.SetActive(false);
            }
        }

        public void OnRewindButtonPressed()
        {
            // Passes this row's action to the handler given in SetData.
            _selectHandler.Invoke(_undoAction);
        }
    }
}

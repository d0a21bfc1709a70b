using System;
using XR.UndoRedo;
using UnityEngine;
using UnityEngine.UI;

namespace XR.ProductStructure
{
    public class BaseProductStructureColorPicker : MonoBehaviour
    {
        #region INSPECTOR FIELDS
        [SerializeField]
        protected ColorPicker _colorPicker = null;

        [SerializeField]
        private Image _defaultColorIndicator = null;
        #endregion

        #region FIELDS
        private bool _shownAsDefaultColorPicker = false;
        private Action<Color> _onClosedCallback = null;
        private Color _serverDefaultColor = Color.cyan;
        private Color _userDefaultColor = Color.cyan;
        #endregion

        #region PROPERTIES
        public bool ColorChanged { get { return _colorPicker.ColorChanged; } }
        public Color CurrentColor { get { return _colorPicker.CurrentColor; } }
        public ColorChangedEvent OnValueChanged => _colorPicker.onValueChanged;
        #endregion

        #region PUBLIC FUNCTIONS

        public void SetDefaultColor(Color color, bool userDefaultColor)
        {
            if (userDefaultColor)
            {
                _userDefaultColor = color;
            }
            else
            {
                _serverDefaultColor = color;
            }
        }
        /// <summary>
        /// The initialColor flag is passed through to the picker.
        /// </summary>
        public void SetColorPicker(Color color, bool initialColor)
        {
            _colorPicker.AssignColor(color, initialColor);
            _colorPicker.UpdateBoxSlider();
        }

        /// <summary>
        /// Display the color picker, which is a standalone overlay which can be shown as a standard color picker or a default color picker.
        /// </summary>
        /// <param name="showAsDefaultColorPicker">Determines whether the panel is being used to change the default color or the current color.</param>
        /// <param name="onClosedCallback">The callback which is invoked when the panel is closed so that changes applied can be added to the undo redo manager and networked.</param>
        public void ShowColorPicker(bool showAsDefaultColorPicker, Action<Color> onClosedCallback = null)
        {
            _shownAsDefaultColorPicker = showAsDefaultColorPicker;

            _onClosedCallback = onClosedCallback;

            _defaultColorIndicator.color = _shownAsDefaultColorPicker ? _serverDefaultColor : _userDefaultColor;

            if (_shownAsDefaultColorPicker)
            {
                SetColorPicker(_userDefaultColor, true);                
            }
            gameObject.SetActive(true);
        }

        public virtual void CloseColorPicker()
        {
        }

        /// <summary>
        /// Reset the default colour picked values to the original colour.
        /// </summary>
        public void ResetToDefaultColor()
        {
            SetColorPicker(_shownAsDefaultColorPicker ? _serverDefaultColor : _userDefaultColor, false);

            if (_shownAsDefaultColorPicker)
            {
                ApplicationManager.Instance.ClearDefaultHighlightColor(_serverDefaultColor);
                _defaultColorIndicator.color = _serverDefaultColor;
            }
        }
        #endregion

        #region MONOBEHAVIOUR FUNCTIONS
        /// <summary>
        /// The picker reports a confirmed colour when it is disabled, however it was closed.
        /// </summary>
        private void OnDisable()
        {            
            if (_colorPicker.ColorChanged)
            {
                _onClosedCallback?.Invoke(_colorPicker.CurrentColor);
            }
        }
        #endregion        
    }
}

/*
 * Runs the edit panel for one waypoint: EditWaypoint makes a working copy of the chosen waypoint,
 * shows it through a separate indicator and hooks up the input fields, and each control then
 * changes only that copy. The original changes only on Apply, when ApplyWaypointEdits copies the
 * values across and the manager is notified; Apply and Discard both go through LeaveEditMode,
 * which unhooks the fields and tells the linked panel to leave edit mode. A positioning mode makes
 * the copy's indicator follow the pointer each frame until the trigger is released off the UI.
 * Subclasses supply the player manager, pointer state and gesture hook-up.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.Utility;

namespace XR.Waypoints
{
    public abstract class WaypointEditPanelBase : MonoBehaviour
    {
        // Basic UI
        [SerializeField] 
        private WaypointIndicator _editedWaypointIndicator;
        [Header("Interface Elements")]
        [SerializeField]
        private InputFieldEditGroup _nameTextInput;
        [SerializeField]
        private InputFieldEditGroup _descriptionTextInput;
        [SerializeField]
        private InputFieldEditGroup _posXInput;
        [SerializeField]
        private InputFieldEditGroup _posYInput;
        [SerializeField]
        private InputFieldEditGroup _posZInput;
        [SerializeField]
        private TextMeshProUGUI _rotationText;
        [SerializeField]
        private Slider _rotationSlider;
        [SerializeField]
        private GameObject _selectPositionToggleOnGraphic;

        // Position Type Selection
        [Header("Waypoint Type Interface")]
        [SerializeField]
        private TextMeshProUGUI _modeText;
        [SerializeField]
        private Image _modeIconImage;
        [SerializeField]
        private Sprite _modeIconView;
        [SerializeField]
        private Sprite _modeIconFeet;

        // Edit Handling
        private Waypoint _currentWaypointToEdit = null;
        /// <summary>
        /// Working copy changed by the controls; the live waypoint in _currentWaypointToEdit stays
        /// as it was until ApplyWaypointEdits.
        /// </summary>
        private Waypoint _editedWaypointObject = null;
        /// <summary>
        /// Cached on first use from the abstract PlayerManager property by EditWaypoint and the
        /// position buttons.
        /// </summary>
        private IPlayerManager _playerManager = null;
        private IWaypointsPanel _waypointsPanel = null;
        /// <summary>
        /// True while the edited indicator follows the pointer; only SetPositioningModeActiveState
        /// changes it, keeping the gesture subscription in step.
        /// </summary>
        private bool _positioningModeActive = false;

        protected abstract IPlayerManager PlayerManager { get; }
        protected abstract bool IsPointerOnUI { get; }
        protected abstract Vector3 PointerPosition { get; }
        protected abstract void SetGestureEvent(Action pointerTriggerReleased);
        protected abstract void ReleaseGestureEvent(Action pointerTriggerReleased);

        public void LinkWaypointsPanel(IWaypointsPanel panel)
        {
            _waypointsPanel = panel;
        }

        // This connects this object to a waypoint, and will display the current information for that waypoint. This activates the edit panel.
        public void EditWaypoint(Waypoint waypointToEdit)
        {
            if (_playerManager == null)
            {
                _playerManager = PlayerManager;
            }

            _currentWaypointToEdit = waypointToEdit;
            // The waypoint must already have a LinkedIndicator; it stays marked as being edited
            // until LeaveEditMode clears the mark.
            _currentWaypointToEdit.LinkedIndicator.SetBeingEditedState(true);
            // The copy constructor re-parses the Position string, so the copy starts at the stored
            // position.
            _editedWaypointObject = new Waypoint(_currentWaypointToEdit);

            // Update UI Values
            _nameTextInput.Text = waypointToEdit.Name;
            _descriptionTextInput.Text = waypointToEdit.Description;
            _rotationSlider.value = waypointToEdit.ViewRotation;

            _editedWaypointIndicator.SetWaypointDefinition(_editedWaypointObject);
            _editedWaypointIndicator.gameObject.SetActive(true);

            waypointToEdit.LinkedIndicator.Label.SetLinkedEditLabel(_editedWaypointIndicator.Label);

            // Handlers are attached only after the fields have been filled, and each call adds
            // them again, so every EditWaypoint must be matched by a LeaveEditMode before the
            // next.
            _nameTextInput.ValueEditAccepted += OnNameTextValueChanged;
            _descriptionTextInput.ValueEditAccepted += OnDescriptionTextValueChanged;
            _posXInput.ValueEditAccepted += OnPositionTextInputValueChanged;
            _posYInput.ValueEditAccepted += OnPositionTextInputValueChanged;
            _posZInput.ValueEditAccepted += OnPositionTextInputValueChanged;
            
            UpdateVisualElements();
        }

        private void LeaveEditMode(bool applyEdits)
        {
            // Positioning mode is ended first so the gesture handler is released and the visuals
            // refreshed before the waypoint link is cleared.
            SetPositioningModeActiveState(false);
            
            if (applyEdits)
            {
                ApplyWaypointEdits();
                WaypointsManagerBase.Instance.NotifyWaypointEdit(_currentWaypointToEdit);
            }
            
            // remove any waypoint elements being displayed
            _editedWaypointIndicator.gameObject.SetActive(false);

            _currentWaypointToEdit.LinkedIndicator.SetBeingEditedState(false);
            _currentWaypointToEdit.LinkedIndicator.Label.SetLinkedEditLabel(null);
            _currentWaypointToEdit = null;

            _nameTextInput.ValueEditAccepted -= OnNameTextValueChanged;
            _descriptionTextInput.ValueEditAccepted -= OnDescriptionTextValueChanged;
            _posXInput.ValueEditAccepted -= OnPositionTextInputValueChanged;
            _posYInput.ValueEditAccepted -= OnPositionTextInputValueChanged;
            _posZInput.ValueEditAccepted -= OnPositionTextInputValueChanged;

            // Requires LinkWaypointsPanel to have been called.
            _waypointsPanel.ExitWaypointEdit();
        }

        private void ApplyWaypointEdits()
        {
            // Name and Description come from the input fields' text; the position goes through
            // SetPosition so the original's Position string is rebuilt from the copy's vector.
            _currentWaypointToEdit.Name = _nameTextInput.Text;
            _currentWaypointToEdit.Description = _descriptionTextInput.Text;
            _currentWaypointToEdit.Type = _editedWaypointObject.Type;
            _currentWaypointToEdit.SetPosition(_editedWaypointObject.WaypointPosition);
            _currentWaypointToEdit.ViewRotation = _editedWaypointObject.ViewRotation;
        }

        // UI EVENTS
        private void OnNameTextValueChanged(string newNameText)
        {
            _editedWaypointObject.Name = newNameText;
            // Passes updatePosition as false while positioning mode is on, when Update is moving
            // the indicator with the pointer.
            UpdateVisualElements(!_positioningModeActive);
        }

        private void OnDescriptionTextValueChanged(string newDescriptionText)
        {
            _editedWaypointObject.Description = newDescriptionText;
            UpdateVisualElements(!_positioningModeActive);
        }

        private void OnPositionTextInputValueChanged(string text)
        {
            // All three fields are read whichever one was accepted; float.Parse throws on text
            // that is not a number in the current culture, leaving the copy unchanged.
            float posX = float.Parse(_posXInput.Text);
            float posY = float.Parse(_posYInput.Text);
            float posZ = float.Parse(_posZInput.Text);

            Vector3 newPos = new Vector3(posX, posY, posZ);
            _editedWaypointObject.SetPosition(newPos);

            UpdateVisualElements(!_positioningModeActive);
        }

        public void OnSetToCurrentPositionButtonPressed()
        {
            if (_playerManager == null)
            {
                _playerManager = PlayerManager;
            }
            
            // cancel any current position select operation
            if (_positioningModeActive)
            {
                SetPositioningModeActiveState(false);
            }

            // Head position for view waypoints, feet position otherwise; only WaypointPosition is
            // set here, and ApplyWaypointEdits later rebuilds the Position string from it.
            _editedWaypointObject.WaypointPosition =
                _editedWaypointObject.Type == WaypointType.ViewPosition
                    ? _playerManager.GetPosition(PlayerPositioningType.HeadPosition).ToXRSpace()
                    : _playerManager.GetPosition(PlayerPositioningType.FeetPosition).ToXRSpace();
            
            _editedWaypointObject.ViewRotation = _playerManager.GetYRotation().ToXRYRotation();
            UpdateVisualElements();
        }

        private Vector3 _positionBeforeSelectionBegan = Vector3.zero;
        public void OnPositionSelectToggleButtonPressed()
        {
            SetPositioningModeActiveState(!_positioningModeActive);
        }

        public void OnSetAsViewPositionButtonPressed()
        {
            if (_playerManager == null)
            {
                _playerManager = PlayerManager;
            }
            
            // cancel any current position select operation
            if (_positioningModeActive)
            {
                SetPositioningModeActiveState(false);
            }

            Debug.LogWarning("OnSetAsViewPositionButtonPressed");
            // Sets the type and takes the head position and the player's Y rotation together,
            // whereas OnCycleWaypointTypeButtonPressed changes only the type.
            _editedWaypointObject.Type = WaypointType.ViewPosition;
            _editedWaypointObject.WaypointPosition = _playerManager.GetPosition(PlayerPositioningType.HeadPosition).ToXRSpace();
            _editedWaypointObject.ViewRotation = _playerManager.GetYRotation().ToXRYRotation();

            UpdateVisualElements();
        }

        public void OnSetAsFeetPositionButtonPressed()
        {
            if (_playerManager == null)
            {
                _playerManager = PlayerManager;
            }
            
            // cancel any current position select operation
            if (_positioningModeActive)
            {
                SetPositioningModeActiveState(false);
            }

            Debug.LogWarning("OnSetAsFeetPositionButtonPressed");
            _editedWaypointObject.Type = WaypointType.FeetPosition;
            _editedWaypointObject.WaypointPosition = _playerManager.GetPosition(PlayerPositioningType.FeetPosition).ToXRSpace();
            _editedWaypointObject.ViewRotation = _playerManager.GetYRotation().ToXRYRotation();

            UpdateVisualElements();
        }

        public void OnCycleWaypointTypeButtonPressed()
        {
            // Flips between FeetPosition and ViewPosition; any other type, such as Undefined,
            // becomes FeetPosition. The position is left as it is.
            switch (_editedWaypointObject.Type)
            {
                case WaypointType.FeetPosition:
                    _editedWaypointObject.Type = WaypointType.ViewPosition;
                    break;
                case WaypointType.ViewPosition:
                    _editedWaypointObject.Type = WaypointType.FeetPosition;
                    break;
                default:
                    _editedWaypointObject.Type = WaypointType.FeetPosition;
                    break;
            }

            UpdateVisualElements(!_positioningModeActive);
        }

        public void OnApplyChangesButtonPressed()
        {
            LeaveEditMode(true);
        }

        public void OnDiscardChangesButtonPressed()
        {
            LeaveEditMode(false);
        }

        public void OnTeleportToWaypointButtonPressed()
        {
            // Teleports to the working copy, so edits not yet applied are used.
            WaypointsManagerBase.Instance.TeleportToWaypoint(_editedWaypointObject);
        }

        public void OnDeleteWaypointButtonPressed()
        {
            Debug.LogWarning("OnDeleteWaypointButtonPressed");
            // Hands the live waypoint to the linked panel for deletion and hides the working
            // copy's indicator.
            _waypointsPanel.DeleteWaypoint(_currentWaypointToEdit);
            _editedWaypointIndicator.gameObject.SetActive(false);
            _currentWaypointToEdit = null;
        }

        public void OnViewRotationSliderValueChanged(float viewRotation)
        {
            _editedWaypointObject.ViewRotation = viewRotation;
            UpdateVisualElements(!_positioningModeActive);
        }
        
        // HELPER METHODS
        private string GetRotationText(float rotation)
        {
            // For example, 90 gives "90°".
            return $"{rotation}°";
        }

        private void UpdateVisualElements(bool updatePosition = true)
        {
            _modeText.text = GetWaypointTypeText(_editedWaypointObject.Type);
            _modeIconImage.sprite = GetWaypointTypeIcon(_editedWaypointObject.Type);

            _posXInput.Text = GetPositionText(_editedWaypointObject.WaypointPosition.x);
            _posYInput.Text = GetPositionText(_editedWaypointObject.WaypointPosition.y);
            _posZInput.Text = GetPositionText(_editedWaypointObject.WaypointPosition.z);
            _rotationText.text = GetRotationText(_editedWaypointObject.ViewRotation);

            // The slider is written only when its value differs, so a refresh leaves a slider that
            // already matches untouched.
            if (_rotationSlider.value != _editedWaypointObject.ViewRotation)
            {
                _rotationSlider.value = _editedWaypointObject.ViewRotation;
            }

            // Skipped until the indicator has a definition.
            if (_editedWaypointIndicator.PointDefinition != null)
            {
                _editedWaypointIndicator.UpdateVisuals(updatePosition);
            }
        }

        private string GetWaypointTypeText(WaypointType waypointType)
        {
            switch (waypointType)
            {
                case WaypointType.FeetPosition:
                    return "Feet Position";
                case WaypointType.ViewPosition:
                    return "View Position";
                case WaypointType.Undefined:
                    return "Undefined Type";
                default:
                    Debug.LogError("Unhandled Waypoint Type");
                    return "Undefined Type";
            }
        }

        /// <summary>
        /// Undefined and unlisted types log an error and return a null sprite.
        /// </summary>
        private Sprite GetWaypointTypeIcon(WaypointType waypointType)
        {
            switch (waypointType)
            {
                case WaypointType.FeetPosition:
                    return _modeIconFeet;
                case WaypointType.ViewPosition:
                    return _modeIconView;
                case WaypointType.Undefined:
                default:
                    Debug.LogError("Unhandled Waypoint Type");
                    return null;
            }
        }

        private string GetPositionText(float positionComponent)
        {
            // Three decimal places in the current culture, e.g. 1.23456 becomes "1.235".
            return $"{positionComponent:F3}";
        }

        public void SetActiveState(bool active)
        {
            // Deactivating the object runs OnDisable, which already ends positioning mode, so the
            // check below matters when activating.
            gameObject.SetActive(active);

            if (_positioningModeActive)
            {
                SetPositioningModeActiveState(false);
            }

            if (!active)
            {
                _editedWaypointIndicator.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Turning on subscribes OnPointerTriggerReleased to the gesture; turning off unsubscribes
        /// it and refreshes all visuals with updatePosition true from the working copy.
        /// </summary>
        private void SetPositioningModeActiveState(bool active)
        {
            _positioningModeActive = active;

            if (active)
            {
                _editedWaypointIndicator.transform.position = _positionBeforeSelectionBegan;
                SetGestureEvent(OnPointerTriggerReleased);
                _positionBeforeSelectionBegan = _editedWaypointIndicator.transform.position;
            }
            else
            {
                ReleaseGestureEvent(OnPointerTriggerReleased);
                UpdateVisualElements();
            }

            _selectPositionToggleOnGraphic.SetActive(active);
        }

        private void Update()
        {
            // The indicator follows the pointer each frame but holds its last position while the
            // pointer is over the UI.
            if (_positioningModeActive && !IsPointerOnUI)
            {
                _editedWaypointIndicator.transform.position = PointerPosition;
            }
        }

        private void OnPointerTriggerReleased()
        {
            // A release over the UI is ignored and positioning mode stays on; otherwise the
            // indicator's position is written to the copy through SetPosition before the mode
            // ends.
            if (!IsPointerOnUI)
            {
                _editedWaypointObject.SetPosition(_editedWaypointIndicator.transform.position);
                SetPositioningModeActiveState(false);
            }
        }

        private void OnDisable()
        {
            // Ends positioning mode when the panel is disabled so the gesture handler is released.
            if (_positioningModeActive)
            {
                SetPositioningModeActiveState(false);
            }
        }
    }
}

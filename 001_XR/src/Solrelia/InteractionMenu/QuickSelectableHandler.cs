/*
 * Makes a quick-access slot mirror one InteractionMenuSelectable from a menu row, either a button
 * or a toggle, or show an empty default state. Linking copies the selectable's icon, name and
 * optional secondary icon, shows the matching quick control and makes the source non-interactable.
 * Replacing or clearing the link makes the previous source interactable again. Presses and toggle
 * changes on the slot are forwarded to the source, and toggle state can put the linked row into
 * always-on mode. Pointer events drive haptics, audio and tooltips for whichever type is linked.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using XR.UI;
using XR.External;
using Solrelia.OpenXR;

namespace Solrelia.InteractionMenu
{
    public class QuickSelectableHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerClickHandler {
        #region Serialized Fields
        /// <summary>
        /// The slot starts with this selectable and relinks it whenever SetNoQuickAction clears the
        /// slot.
        /// </summary>
        [SerializeField] private InteractionMenuSelectable _initialSelectableToCopy = null;
        [SerializeField] private Image _iconImage = null;
        [SerializeField] private TextMeshProUGUI _nameText = null;
        [Header("Quick Button Elements")]
        [SerializeField] private Button _button = null;
        [Header("Quick Toggle Elements")]
        [SerializeField] private Toggle _toggle = null;
        [SerializeField] private Image _toggleOutlineImage = null;
        [Header("Exclusive Toggle Elements")]
        [SerializeField] private Toggle _exclusiveToggle = null;
        [Header("Default Tooltip")]
        [SerializeField] private bool _hasTooltip = false;
        [SerializeField] private string _tooltipName = string.Empty;
        [SerializeField, TextArea] private string _tooltipDescription = string.Empty;
        #endregion Serialized Fields
        #region Non-Serialized Variables
        private QuickSelectableType _currentQuickSelectableType = QuickSelectableType.None;
        public QuickSelectableType CurrentQuickSelectableType { get { return _currentQuickSelectableType; } }
        /// <summary>
        /// At most one of these two is non-null: each Set method clears the other, and
        /// SetNoQuickAction clears both.
        /// </summary>
        private InteractionMenuButton _currentLinkedQuickButton = null;
        private InteractionMenuToggle _currentLinkedQuickToggle = null;
        public InteractionMenuSelectable CurrentLinkedQuickSelectable { get { 
                if(_currentLinkedQuickButton != null) { return _currentLinkedQuickButton; }
                else if(_currentLinkedQuickToggle != null) { return _currentLinkedQuickToggle; }
                else { return null; } 
            } }
        private string _noQuickActionName = string.Empty;
        private CanvasGroup _canvasGroup = null;
        private RectTransform _quickSelectableRect = null;
        private Image _backgroundImage = null;
        private Image _iconImageSecondary = null;
        private Sprite _noQuickActionIcon = null;
        private InteractionMenuRow _linkedMenuRow = null;
        public InteractionMenuRow LinkedMenuRow { get { return _linkedMenuRow; } }
        private bool _hasAwoken = false;
        #endregion Non-Serialized Variables
        #region Monobehaviour Methods
        /// <summary>
        /// Runs once through Unity, or earlier through SetColors. The icon sprite and name text
        /// present at that moment become the empty-slot defaults that SetNoQuickAction restores.
        /// </summary>
        private void Awake(){
            _canvasGroup = GetComponent<CanvasGroup>();
            _quickSelectableRect = GetComponent<RectTransform>();
            _backgroundImage = GetComponent<Image>();
            _noQuickActionIcon = _iconImage.sprite;
            _noQuickActionName = _nameText.text;
            _hasAwoken = true;
        }
        private void Start() {
            if(_initialSelectableToCopy != null) {
                SetLinkedSelectable(_initialSelectableToCopy);
            } else {
                SetNoQuickAction();
            }
        }
        #endregion Monobehaviour Methods
        #region Mutators
        public void LinkMenuRow(InteractionMenuRow rowToLink) {
            _linkedMenuRow = rowToLink;
        }
        /// <summary>
        /// The visible text changes only while the slot is empty; a linked selectable keeps showing
        /// its own name.
        /// </summary>
        public void SetDefaultName(string defaultName) {
            _noQuickActionName = defaultName;
            if(_currentQuickSelectableType == QuickSelectableType.None) {
                _nameText.text = _noQuickActionName;
            }
        }
        public void SetSprite(Sprite newSprite) { _iconImage.sprite = newSprite; }
        #endregion Mutators
        #region Quick Selectable Setting
        /// <summary>
        /// Runs before the new link is stored, because ReenableCurrentQuickAction uses the old type
        /// and reference. Both quick controls are hidden so the calling Set method can show just
        /// the right one.
        /// </summary>
        private void OnNewQuickSelectable() {
            ReenableCurrentQuickAction();
            SetQuickInteractablesOff();
            TooltipManager.Instance.HideTooltip();
        }
        public void SetLinkedSelectable(InteractionMenuSelectable selectable) {
            if(selectable is InteractionMenuButton) {
                SetQuickButton(selectable as InteractionMenuButton);
            } else if(selectable is InteractionMenuToggle) {
                SetQuickToggle(selectable as InteractionMenuToggle);
            } else {
                Debug.LogError("In SetLinkedSelectable, failed to cast selectable to any known type");
            }
        }
        public void SetQuickButton(InteractionMenuButton newQuickButton) {
            OnNewQuickSelectable();
            _currentQuickSelectableType = QuickSelectableType.Button;
            _currentLinkedQuickButton = newQuickButton;
            _currentLinkedQuickToggle = null;

            _iconImage.sprite = newQuickButton.SelectableSprite;
            _nameText.text = newQuickButton.SelectableName;
            GetSecondaryIconImage(newQuickButton);

            _button.gameObject.SetActive(true);
            // The source button stays non-interactable while it sits in this slot;
            // ReenableCurrentQuickAction restores it when the slot changes.
            newQuickButton.SetInteractable(false);
        }
        public void SetQuickToggle(InteractionMenuToggle newQuickToggle) {
            // Relinking the same toggle skips the reset and only refreshes the slot from the
            // toggle's current state, so calling this again resyncs the slot.
            if(_currentLinkedQuickToggle == null || 
                _currentLinkedQuickToggle != newQuickToggle) {
                OnNewQuickSelectable();
                _currentQuickSelectableType = QuickSelectableType.Toggle;
                _currentLinkedQuickToggle = newQuickToggle;
                _currentLinkedQuickButton = null;
                _nameText.text = newQuickToggle.SelectableName;
                GetSecondaryIconImage(newQuickToggle);
            }
            _toggle.isOn = newQuickToggle.LinkedToggle.isOn;
            // Outline keeps one sprite and shows the outline when on. SpriteSwap swaps the sprite
            // and shows no outline. BothSwap swaps both sprite and name. SpriteSwapOutline swaps
            // the sprite and also shows the outline when on.
            switch(newQuickToggle.ToggleType) {
                case ToggleType.Outline:
                    _iconImage.sprite = newQuickToggle.SelectableSprite;
                    _toggleOutlineImage.gameObject.SetActive(newQuickToggle.LinkedToggle.isOn);
                    break;
                case ToggleType.SpriteSwap:
                    _iconImage.sprite = newQuickToggle.GetSpriteForCurrentToggleState();
                    _toggleOutlineImage.gameObject.SetActive(false);
                    break;
                case ToggleType.BothSwap:
                    _iconImage.sprite = newQuickToggle.GetSpriteForCurrentToggleState();
                    _nameText.text = newQuickToggle.GetStringForCurrentToggleState();
                    _toggleOutlineImage.gameObject.SetActive(false);
                    break;
                case ToggleType.SpriteSwapOutline:
                    _iconImage.sprite = newQuickToggle.GetSpriteForCurrentToggleState();
                    _toggleOutlineImage.gameObject.SetActive(newQuickToggle.LinkedToggle.isOn);
                    break;
            }
            _toggle.gameObject.SetActive(true);
            newQuickToggle.SetInteractable(false);
            // Called directly rather than through _toggle's change event, because that event does
            // not fire when isOn already held this value.
            OnQuickToggleValueChanged(newQuickToggle.LinkedToggle.isOn);
        }
        /// <summary>
        /// When an initial selectable is configured, clearing relinks it instead of emptying the
        /// slot.
        /// </summary>
        public void SetNoQuickAction() {
            if(_initialSelectableToCopy != null) {
                SetLinkedSelectable(_initialSelectableToCopy);
                return;
            }
            _iconImage.sprite = _noQuickActionIcon;
            _nameText.text = _noQuickActionName;
            if(_iconImageSecondary != null) { _iconImageSecondary.gameObject.SetActive(false); }
            // An exclusive toggle that is off hides the outline here; further down, a linked
            // toggle hides it regardless of the exclusive state.
            if(_exclusiveToggle != null) {
                if(!_exclusiveToggle.isOn) { _toggleOutlineImage.gameObject.SetActive(false); }
            }

            // This has to run before the type is reset to None below, since it uses the old type
            // to find the source to re-enable.
            ReenableCurrentQuickAction();
            SetQuickInteractablesOff();
            if(_currentLinkedQuickToggle != null) {
                _toggleOutlineImage.gameObject.SetActive(false);
            }
            _currentLinkedQuickToggle = null;
            _currentLinkedQuickButton = null;
            _currentQuickSelectableType = QuickSelectableType.None;
        }
        /// <summary>
        /// The slot is cleared only when the disabled selectable is the one currently linked.
        /// </summary>
        public void RowSelectableDisabled(InteractionMenuSelectable disabledSelectable) {
            if(_currentLinkedQuickToggle != null && _currentLinkedQuickToggle == disabledSelectable ||
                _currentLinkedQuickButton != null && _currentLinkedQuickButton == disabledSelectable) {
                SetNoQuickAction();
            }
        }
        private void ReenableCurrentQuickAction() {
            switch(_currentQuickSelectableType) {
                case QuickSelectableType.Button:
                    _currentLinkedQuickButton.SetInteractable(true);
                    break;
                case QuickSelectableType.Toggle:
                    _currentLinkedQuickToggle.SetInteractable(true);
                    break;
            }
        }
        private void SetQuickInteractablesOff() {
            _button.gameObject.SetActive(false);
            _toggle.gameObject.SetActive(false);
        }
        private void ClearAll() {
            _button.onClick.RemoveAllListeners();
            _toggle.onValueChanged.RemoveAllListeners();
        }
        /// <summary>
        /// The secondary icon is a clone of _iconImage, made the first time a linked selectable has
        /// one and reused after that; selectables without one hide it.
        /// </summary>
        private void GetSecondaryIconImage(InteractionMenuSelectable selectable) {
            if(selectable.SecondaryIconImage != null) {
                if(_iconImageSecondary == null) {
                    _iconImageSecondary = Instantiate(_iconImage, _iconImage.transform.parent);
                    _iconImageSecondary.name = "Icon-Secondary";
                }
                _iconImageSecondary.gameObject.SetActive(true);
                _iconImageSecondary.sprite = selectable.SecondaryIconImage.sprite;
                _iconImageSecondary.color = selectable.SecondaryIconImage.color;
            }else if(_iconImageSecondary != null) {
                _iconImageSecondary.gameObject.SetActive(false);
            }
        }
        #endregion Quick Selectable Setting
        #region Color & Rect Setting
        /// <summary>
        /// The lazy lookup allows sizing before Awake has cached the rect.
        /// </summary>
        public void SetRectSize(Vector2 newSize) {
            if(_quickSelectableRect == null){ _quickSelectableRect = GetComponent<RectTransform>(); }
            _quickSelectableRect.sizeDelta = newSize;
        }
        public void SetColors(Color newBackgroundColor, Color newIconColor, Color newToggleOutlineColor) {
            // Forces Awake's caching when colors are set before Unity has called it, because
            // _backgroundImage is cached there.
            if (!_hasAwoken) { Awake(); }
            if(_backgroundImage == null) { Debug.LogWarning("No Background Image for " + gameObject.name); }
            else { _backgroundImage.color = UIHelpers.GetColorWithUnchangedAlpha(_backgroundImage.color, newBackgroundColor); }
            _nameText.color = newIconColor;
            _iconImage.color = newIconColor;
            _toggleOutlineImage.color = newToggleOutlineColor;
        }
        #endregion Color & Rect Setting
        #region UI Functionality
        public void OnQuickButtonPressed() {
            if(_currentQuickSelectableType == QuickSelectableType.Button && 
                _currentLinkedQuickButton != null && _button.gameObject.activeInHierarchy) {
                _currentLinkedQuickButton.SimulateButtonClick();
            }
        }
        /// <summary>
        /// Pushes the slot's value to the source toggle with SetToggleState(value, false). When
        /// persistent menu rows are enabled and the linked row has MuteRowWhenQuickSelectableOn
        /// set, the row's always-on state follows the value.
        /// </summary>
        public void OnQuickToggleValueChanged(bool value) {
            if(_currentQuickSelectableType == QuickSelectableType.Toggle && 
                _currentLinkedQuickToggle != null) {
                _currentLinkedQuickToggle.SetToggleState(value, false);
                if (PreferenceManager.Instance.PersistentMenuRowsEnabled && _linkedMenuRow != null && _linkedMenuRow.MuteRowWhenQuickSelectableOn) {
                    _linkedMenuRow.SetRowAlwaysOnState(value);
                }
            }
        }
        /// <summary>
        /// Applies the same row rule as above, driven by the exclusive toggle, whose state the
        /// outline also shows.
        /// </summary>
        public void OnExclusiveToggleValueChanged(bool value) {
            _toggleOutlineImage.gameObject.SetActive(value);
            if (PreferenceManager.Instance.PersistentMenuRowsEnabled && _linkedMenuRow != null && _linkedMenuRow.MuteRowWhenQuickSelectableOn) {
                _linkedMenuRow.SetRowAlwaysOnState(value);
            }
        }
        #endregion UI Functionality
        #region InteractionMenu Methods
        public void SetExclusiveToggleState(bool isOn) {
            if(_exclusiveToggle != null) { _exclusiveToggle.isOn = isOn; }
        }
        /// <summary>
        /// A disabled slot fades to InteractionMenuManager's SelectableDisabledAlpha. Disabling
        /// while a linked toggle is on also switches the source toggle off, which raises that
        /// Toggle's onValueChanged listeners.
        /// </summary>
        public void SetInteractableState(bool interactable) {
            if (_canvasGroup != null) {
                _canvasGroup.interactable = interactable;
                _canvasGroup.alpha = interactable ? 1.0f : InteractionMenuManager.Instance.SelectableDisabledAlpha;
            } else {
                Debug.LogWarning("In QuickSelectableHandler, can't find a canvasGroup to modify");
            }
            if (_currentQuickSelectableType == QuickSelectableType.Toggle) {
                if (!interactable && _currentLinkedQuickToggle != null && _currentLinkedQuickToggle.LinkedToggle.isOn) {
                    _currentLinkedQuickToggle.LinkedToggle.isOn = false;
                }
            }
        }
        #endregion InteractionMenu Methods
        #region Pointer Methods
        /// <summary>
        /// Feedback and tooltips happen only while the canvas group is interactable, and the
        /// tooltip content depends on the linked type.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) {
            if(_canvasGroup.interactable) {
                GestureManager.Instance.HapticFeedback(GestureManager.HapticEvent.PointerEnter, eventData);
                AudioFeedbackManager.Instance.GazeOver(transform.position);
                switch(_currentQuickSelectableType) {
                    case QuickSelectableType.None:
                        ShowDefaultTooltip(); break;
                    case QuickSelectableType.Button:
                        ShowTooltipForButton(); break;
                    case QuickSelectableType.Toggle:
                        ShowTooltipForToggle(); break;
                }
            }
        }
        /// <summary>
        /// Hides the tooltip unconditionally, so a tooltip opened before the slot was disabled
        /// still closes.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) {
            TooltipManager.Instance.HideTooltip();
        }
        /// <summary>
        /// Plays the tap sound only while the slot is interactable; the click itself is not
        /// forwarded from here.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) {
            if(_canvasGroup.interactable) {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
        }
        #endregion Pointer Methods
        #region Tooltip Behaviour
        /// <summary>
        /// An empty slot shows its inspector tooltip only when _hasTooltip is set.
        /// </summary>
        private void ShowDefaultTooltip() {
            if (_currentQuickSelectableType == QuickSelectableType.None) {
                if (_hasTooltip) {
                    TooltipManager.Instance.ShowTooltip(_tooltipName, _tooltipDescription, _quickSelectableRect);
                }
            }
        }
        /// <summary>
        /// Linked tooltips use the source selectable's text but are anchored to this slot's rect
        /// rather than the source's.
        /// </summary>
        private void ShowTooltipForButton() {
            if (_currentQuickSelectableType == QuickSelectableType.Button) {
                TooltipManager.Instance.ShowTooltip(_currentLinkedQuickButton.TooltipName,
                    _currentLinkedQuickButton.TooltipDescription, _quickSelectableRect);
            }
        }
        private void ShowTooltipForToggle() {
            if(_currentQuickSelectableType == QuickSelectableType.Toggle) {
                TooltipManager.Instance.ShowTooltip(_currentLinkedQuickToggle.TooltipName,
                    _currentLinkedQuickToggle.TooltipDescription, _quickSelectableRect);
            }
        }
        #endregion Tooltip Behaviour
    }
}

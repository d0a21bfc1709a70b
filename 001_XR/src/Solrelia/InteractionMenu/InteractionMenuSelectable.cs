using TMPro;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using XR.UI;
using Solrelia.OpenXR;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// The simplest type of VR-UI button pointer interactable in the XRTiHM.
    /// Like a cross between a button and a toggle. Can be a quick select if needed.
    /// </summary>
    public class InteractionMenuSelectable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {

        #region Editor-Defined Fields
        [Header("Selectable")]
        [SerializeField] private bool _isQuickSelectable = false;
        [SerializeField] protected Image _selectableIconImage = null;
        [SerializeField] private TextMeshProUGUI _selectableNameText = null;
        [SerializeField] private string _tooltipName = string.Empty;
        [SerializeField, TextArea] private string _tooltipDescription = string.Empty;
        [SerializeField] private bool _ignoreIconColorChanges;

        [Header("Secondary Icon Elements (only needed for 2 part icons)")]
        [SerializeField] protected Image _secondaryIconImage = null;
        [SerializeField] private bool _useNegativeColorForSecondary = false;

        [Header("Tooltip")]
        [SerializeField] private bool _hasTooltip = false;
        #endregion Editor-Defined Fields

        #region Runtime Variables
        private Sprite _iconSprite;
        private string _name;
        protected InteractionMenuRow _linkedRow;
        protected CanvasGroup _canvasGroup;
        private RectTransform _selectableRect;
        private Image _backgroundImage;
        private bool _isExternallyManaged = false;
        protected bool _hasInitialised = false;
        #endregion Runtime Variables

        #region Public Accessors
        public InteractionMenuRow LinkedMenuRow
        {
            get
            {
                return _linkedRow;
            }
        }

        public Sprite SelectableSprite
        {
            get
            {
                return _iconSprite;
            }
        }

        public string SelectableName
        {
            get
            {
                return _name;
            }
        }

        public bool IsQuickSelectable
        {
            get
            {
                return _isQuickSelectable;
            }
        }

        public Image SecondaryIconImage
        {
            get
            {
                return _secondaryIconImage;
            }
        }

        public bool UseNegativeColorForSecondary
        {
            get
            {
                return _useNegativeColorForSecondary;
            }
        }

        public bool HasTooltip
        {
            get
            {
                return _hasTooltip;
            }
            set
            {
                _hasTooltip = value;
            }
        }

        public string TooltipName
        {
            get
            {
                return _tooltipName;
            }
        }

        public string TooltipDescription
        {
            get
            {
                return _tooltipDescription;
            }
        }

        public RectTransform SelectableRect
        {
            get
            {
                return _selectableRect;
            }
        }

        public virtual bool IsInteractable
        {
            get
            {
                return _canvasGroup.interactable;
            }
        }

        public bool IsExternallyManaged
        {
            get
            {
                return _isExternallyManaged;
            }
            set
            {
                _isExternallyManaged = value;
            }
        }
        #endregion Public Accessors

        #region Initialisation
        /// <summary>
        /// Set up references and settings.
        /// </summary>
        public virtual void Initialise()
        {
            // Initialise can run more than once, from Awake and again from subclasses or callers;
            // the flag makes the reference lookups and the name and sprite capture happen only
            // once.
            if (!_hasInitialised)
            {
                // CanvasGroup, RectTransform and Image are fetched from this same GameObject.
                // IsInteractable, the pointer handlers and SetInteractable read _canvasGroup
                // without a null check, so the component must be present.
                _canvasGroup = GetComponent<CanvasGroup>();
                _selectableRect = GetComponent<RectTransform>();
                _backgroundImage = GetComponent<Image>();

                // Only quick selectables read their name, so _selectableNameText must be assigned
                // whenever _isQuickSelectable is set. For other selectables SelectableName stays
                // null.
                if (_isQuickSelectable)
                {
                    _name = _selectableNameText.text;
                }

                // The icon image is optional here, but SetColors and SetIconSprite use it without
                // a check.
                if (_selectableIconImage)
                {
                    _iconSprite = _selectableIconImage.sprite;
                }
            }

            // This is set outside the guard, so a subclass that skips base.Initialise and assigns
            // the flag itself still ends up marked as initialised.
            _hasInitialised = true;
        }

        protected virtual void Awake()
        {
            Initialise();
        }
        #endregion Initialisation

        #region Configuration
        /// <summary>
        /// Establish the link between the selectable and its parent row.
        /// </summary>
        public void SetLinkedRow(InteractionMenuRow rowToLink)
        {
            _linkedRow = rowToLink;
        }

        /// <summary>
        /// Remove the selectable from its parent row.
        /// </summary>
        public void RemoveSelectable()
        {
            // This needs SetLinkedRow to have run first, or _linkedRow is null.
            _linkedRow.RemoveSelectable(this);
        }

        public void SetRectSize(Vector2 newSize)
        {
            // The lookup is repeated here so the size can be set before Awake has run.
            if (_selectableRect == null)
            {
                _selectableRect = GetComponent<RectTransform>();
            }

            _selectableRect.sizeDelta = newSize;
        }

        /// <summary>
        /// Assigns new background and icon colors based on the selected ColorPalette.
        /// </summary>
        /// <param name="newPalette">The pallet being swapped to.</param>
        public virtual void SetColors(ColorPalette newPalette)
        {
            // This can be called before Initialise has run, so the background image is looked up
            // lazily.
            if (_backgroundImage == null)
            {
                _backgroundImage = GetComponent<Image>();
            }

            // Only the RGB of the palette colour is applied, so any transparency set on the prefab
            // background is kept.
            _backgroundImage.color = UIHelpers.GetColorWithUnchangedAlpha(_backgroundImage.color, newPalette.BackgroundColor);
            if (_selectableNameText != null)
            {
                _selectableNameText.color = newPalette.IconColor;
            }

            // With _ignoreIconColorChanges set, neither icon is recoloured. The name text is
            // always recoloured.
            if (!_ignoreIconColorChanges)
            {
                _selectableIconImage.color = newPalette.IconColor;

                if (_secondaryIconImage != null)
                {
                    // The secondary icon takes a highlight colour, not the icon colour, so a
                    // two-part icon keeps its contrast with the main icon.
                    _secondaryIconImage.color = _useNegativeColorForSecondary ? newPalette.HighlightNegative : newPalette.HighlightPositive;
                }
            }
        }

        /// <summary>
        /// Called when something occurs that is not the parent row sending an action.
        /// </summary>
        protected void OnSelectableInteracted()
        {

        }
        #endregion Configuration

        #region Events & Methods
        /// <summary>
        /// Called when a hover event starts on the selectable.
        /// </summary>
        /// <param name="eventData">Related event data</param>
        public void OnPointerEnter(PointerEventData eventData)
        {
            // A subclass may override IsInteractable, so both the raw CanvasGroup flag and the
            // override must allow the hover feedback.
            if (_canvasGroup.interactable && IsInteractable)
            {
                GestureManager.Instance.HapticFeedback(GestureManager.HapticEvent.PointerEnter, eventData);
                AudioFeedbackManager.Instance.GazeOver(transform.position);

                // Show the tooltip when hovered
                if (_hasTooltip)
                {
                    TooltipManager.Instance.ShowTooltipOnSelectable(this);
                }
            }
        }

        /// <summary>
        /// Called when a hover event on the selectable stops.
        /// </summary>
        /// <param name="eventData">Related event data</param>
        public void OnPointerExit(PointerEventData eventData)
        {
            // The tooltip is hidden on exit even when the selectable is not interactable, so a
            // tooltip shown before it was disabled is not left open.
            TooltipManager.Instance.HideTooltip();
        }

        /// <summary>
        /// Called when the selectable is clicked.
        /// </summary>
        /// <param name="eventData">Related event data</param>
        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the tap sound is played here. Toggles and buttons dispatch their actions
            // through their own Unity UI components.
            if (_canvasGroup.interactable && IsInteractable)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
        }

        /// <summary>
        /// Setter to allow reference to internal CanvasGroup component
        /// </summary>
        /// <param name="interactable">Whether this interaction should be enabled.</param>
        public virtual void SetInteractable(bool interactable)
        {
            _canvasGroup.interactable = interactable;
            // A disabled selectable stays visible but is faded to the menu-wide alpha, so the
            // layout does not shift.
            _canvasGroup.alpha = interactable ? 1 : InteractionMenuManager.Instance.SelectableDisabledAlpha;
        }
        
        /// <summary>
        /// Setter to allow external alteration of whether the selectable is active.
        /// </summary>
        /// <param name="active">Whether the gameobject should be active.</param>
        public void SetSelectableActiveState(bool active)
        {
            // Deactivating the GameObject also stops the pointer events on it.
            gameObject.SetActive(active);

            // If the selectable is set to inactive and the linked row has a quick selectable, 
            // the quick selectable is told so it can reset its state if needed.
            if (!active && _linkedRow.LinkedQuickSelectable != null)
            {
                // This is called only when the row has a quick selectable, but _linkedRow itself
                // must not be null.
                _linkedRow.LinkedQuickSelectable.RowSelectableDisabled(this);
            }
        }

        /// <summary>
        /// A setter to allow the selectable's icon to be changed via code.
        /// </summary>
        public void SetIconSprite(Sprite newIconSprite)
        {
            _selectableIconImage.sprite = newIconSprite;
            // _iconSprite is updated as well, so SelectableSprite and any quick-select copy report
            // the new icon.
            _iconSprite = newIconSprite;
        }

        /// <summary>
        /// A setter to allow the text used on the selectable and its tooltip to be updated.
        /// </summary>
        /// <param name="tooltipName">The title text for the selectable's tooltip.</param>
        /// <param name="tooltipDescription">The body text (if any) for the selectable's tooltip.</param>
        /// <param name="selectableName">Only required if the selectable is a quick selectable. If provided, will update the title text.</param>
        public void SetTextElements(string tooltipName = null, string tooltipDescription = null, string selectableName = null)
        {
            // A null or empty argument leaves the current value in place. An empty string
            // therefore cannot clear a tooltip name or description.
            if (!string.IsNullOrEmpty(tooltipName))
            {
                _tooltipName = tooltipName;
            }

            if (!string.IsNullOrEmpty(tooltipDescription))
            {
                _tooltipDescription = tooltipDescription;
            }

            if (!string.IsNullOrEmpty(selectableName))
            {
                // The label text is changed, and for quick selectables _name is kept in step so
                // SelectableName reports the new name.
                _selectableNameText.text = selectableName;

                if (_isQuickSelectable)
                {
                    _name = selectableName;
                }
            }
        }
        #endregion Events & Methods
    }
}

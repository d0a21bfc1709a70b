using TMPro;

using UnityEngine;
using UnityEngine.UI;

using XR.UI;
using Solrelia.OpenXR;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Extends InteractionMenuSelectable to allow for better extensibility for menus created from the prefab.
    /// Encompasses all toggles for any Menu layout.
    /// </summary>
    public class InteractionMenuToggle : InteractionMenuSelectable, ITSToggle
    {
        #region Editor-Defined Fields
        [Header("Toggle Specific Fields")]
        [SerializeField] private ToggleType _toggleType;

        // Acts like the unity native automated toggle group functionality, but with more flexibility.
        // Indicate which items can't be turned on at the same time. Acts like a radio button group despite using toggles. (E.g. Colorway selection in Interaction Menu)
        protected string _interactionToggleGroupKey = null;

        [Header("Sprite Swap Graphics")]
        [SerializeField] private Sprite _toggleOnSprite = null;
        [SerializeField] private Sprite _toggleOffSprite = null;
        [SerializeField] private bool _setToggleOffWhenRowTurnedOff = true;

        [Header("String Swap")]
        [SerializeField] private TextMeshProUGUI _stringSwapText = null;
        [SerializeField] private string _toggleOnString = "";
        [SerializeField] private string _toggleOffString = "";
        #endregion Editor-Defined Fields

        #region Private Variables
        private Toggle _toggle;
        private bool _canIgnoreResetRequests;
        #endregion Private Variables

        #region Public Accessors
        public ToggleType ToggleType
        {
            get
            {
                return _toggleType;
            }
        }

        public Toggle LinkedToggle
        {
            get
            {
                return _toggle;
            }
        }

        public Sprite ToggleOnSprite
        {
            get
            {
                return _toggleOnSprite;
            }
        }

        public Sprite ToggleOffSprite
        {
            get
            {
                return _toggleOffSprite;
            }
        }

        public bool SetToggleOffWhenRowTurnedOff
        {
            get
            {
                return _setToggleOffWhenRowTurnedOff;
            }
        }

        public string GroupKey
        {
            get
            {
                return _interactionToggleGroupKey;
            }
        }
        #endregion Public Accessors

        #region Initialisation
        /// <summary>
        /// The guard runs before base.Initialise sets _hasInitialised, so the toggle-specific setup
        /// runs only once.
        /// </summary>
        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();

                // The string swap text starts hidden. SetStringFromToggleState turns it back on
                // only for the string-swap types.
                if(_stringSwapText != null)
                {
                    _stringSwapText.gameObject.SetActive(false);
                }

                // _toggle must be set before the switch below, because the sprite and string
                // helpers read _toggle.isOn.
                _toggle = GetComponent<Toggle>();

                // This calls the base Awake, which calls the overridden Initialise. By then the
                // guard is already set, so it does nothing.
                base.Awake();

                switch (_toggleType)
                {
                    case ToggleType.Outline:
                        break;
                    case ToggleType.SpriteSwap:
                        PrepareSpriteSwapToggle();
                        break;
                    case ToggleType.StringSwap:
                        PrepareStringSwapToggle();
                        break;
                    case ToggleType.BothSwap:
                        PrepareSpriteSwapToggle();
                        PrepareStringSwapToggle();
                        break;
                    // The outline type keeps _toggle.graphic so SetOutlineColor can tint it. Only
                    // the icon sprite is swapped.
                    case ToggleType.SpriteSwapOutline:
                        SetSpriteFromToggleState();
                        break;
                    // Any ToggleType value not listed here is logged and left unprepared.
                    default:
                        Debug.LogError("Unexpected Toggle Type given on " + gameObject.name);
                        break;
                }
            }
        }

        /// <summary>
        /// The base Awake is overridden so that Initialise runs only through the guarded path
        /// above.
        /// </summary>
        protected override void Awake()
        {
            //Allow the public initialise method to control when this is called rather than unity
            Initialise();
        }
        #endregion Initialisation

        #region Public Setup
        /// <summary>
        /// Used to configure toggles to be linked to other toggles that can't be on at the same time.
        /// </summary>
        /// <param name="key">Group identifier</param>
        public void SetInteractionToggleGroupKey(string key)
        {
            _interactionToggleGroupKey = key;
        }

        /// <summary>
        /// Setup for a standard sprite swap toggle.
        /// </summary>
        private void PrepareSpriteSwapToggle()
        {
            //This removes the sprite we normally display so that we can swap it out
            _toggle.graphic = null;

            // This draws the starting sprite so the icon matches the toggle's serialized isOn
            // state before any click.
            SetSpriteFromToggleState();
        }

        /// <summary>
        /// Setup for a standard string swap toggle.
        /// </summary>
        private void PrepareStringSwapToggle()
        {
            //This removes the sprite we normally display so that we can swap it out
            _toggle.graphic = null;

            SetStringFromToggleState();
        }
        
        /// <summary>
        /// Used by selectables that have having icons swapped on click.
        /// </summary>
        private void SetSpriteFromToggleState()
        {
            // The type is checked again because OnInteractionMenuToggleValueChanged calls this for
            // several types.
            if (_toggleType == ToggleType.SpriteSwap || _toggleType == ToggleType.BothSwap || _toggleType == ToggleType.SpriteSwapOutline)
            {
                //We use the selectable icon instead of the toggle icon for flexibility
                _selectableIconImage.sprite = GetSpriteForCurrentToggleState();
            }
        }
        
        /// <summary>
        /// Used by selectables that have having text swapped on click.
        /// </summary>
        private void SetStringFromToggleState()
        {
            if (_toggleType == ToggleType.StringSwap || _toggleType == ToggleType.BothSwap)
            {
                _stringSwapText.gameObject.SetActive(true);
                _stringSwapText.text = GetStringForCurrentToggleState();
            }
        }

        /// <summary>
        /// Get which sprite to display - just for readability.
        /// </summary>
        public Sprite GetSpriteForCurrentToggleState()
        {
            return (_toggle.isOn) ? _toggleOnSprite : _toggleOffSprite;
        }

        /// <summary>
        /// Get which string to display - just for readability.
        /// </summary>
        public string GetStringForCurrentToggleState()
        {
            return _toggle.isOn ? _toggleOnString : _toggleOffString;
        }
        #endregion Public Setup

        #region Event Methods
        /// <summary>
        /// This method is executed when we click a toggle selectable. 
        /// We calculate whether the selectable was turned on or off.
        /// </summary>
        /// <param name="value">This indicates whether the toggle is selected.</param>
        public void OnInteractionMenuToggleValueChanged(bool value)
        {
            // A value change can fire before Awake, for example while the toggle's starting state
            // is being set, so initialisation is forced here.
            Initialise();

            //Updates the toggle state based on its configured type.
            switch (_toggleType)
            {
                case ToggleType.SpriteSwap:
                case ToggleType.SpriteSwapOutline:
                    SetSpriteFromToggleState();
                    break;
                case ToggleType.StringSwap:
                    SetStringFromToggleState();
                    break;
                case ToggleType.BothSwap:
                    SetSpriteFromToggleState();
                    SetStringFromToggleState();
                    break;
                default:
                    break;
            }

            // The row is told first, then the group. Group handling can switch other toggles off,
            // which raises their own callbacks.
            if(_linkedRow != null)
            {
                // Notify row of interaction for action dispatch.
                _linkedRow.ChildTogglePressed(this, value);
            }

            // Immediately notify groupkey for action dispatch.
            if (!string.IsNullOrEmpty(_interactionToggleGroupKey))
            {
                // The value is passed through, so the group can tell a toggle turning on from one
                // turning off.
                InteractionMenuManager.Instance.OnGroupedTogglePressed(_interactionToggleGroupKey, this, value);
            }
        }

        /// <summary>
        /// Allows external classes to alter the toggle state.
        /// </summary>
        public void SetToggleState(bool isOn, bool isIgnorable = false)
        {
            // A toggle on an inactive object may not have run Awake yet, so the component is
            // fetched lazily here.
            if(_toggle == null)
            {
                //There seems to be an issue with this referencing OK, but it's not worthwhile looking for
                _toggle = GetComponent<Toggle>();
            }

            if (_toggle == null)
            {
                Debug.LogWarning("No Toggle available on " + name);
                return;
            }

            //If we don't want this invocation to succeed, it's either because somewhere else forced a toggle change and we don't want to undo it.
            // Or, it's because we know this module isn't complete and don't want to report a successful invocation.
            if (isIgnorable && _canIgnoreResetRequests)
            {
                return;
            }

            // Setting isOn raises onValueChanged when the value differs, which runs the normal
            // swap and dispatch path.
            _toggle.isOn = isOn;
        }

        /// <summary>
        /// Setter to allow reference to base and toggle Graphic component
        /// </summary>
        /// <param name="interactable">Whether this interaction should be enabled.</param>
        public override void SetInteractable(bool interactable)
        {
            // Both the Unity Toggle and the CanvasGroup are disabled. This needs _toggle to be
            // set, so it must run after Initialise.
            _toggle.interactable = interactable;
            base.SetInteractable(interactable);
        }

        /// <summary>
        /// Assigns new colors based on the selected ColorPalette.
        /// </summary>
        /// <param name="newPalette">The pallet being swapped to.</param>
        public override void SetColors(ColorPalette newPalette)
        {
            base.SetColors(newPalette);

            // The outline always uses the positive highlight colour. SetOutlineColor ignores types
            // that have no outline.
            SetOutlineColor(newPalette.HighlightPositive);
        }

        /// <summary>
        /// Allows outline color to be set.
        /// </summary>
        /// <param name="newOutlineColor">The color that the outline should be assigned.</param>
        public void SetOutlineColor(Color newOutlineColor)
        {
            if (_toggleType == ToggleType.Outline || _toggleType == ToggleType.SpriteSwapOutline)
            {
                if (_toggle == null)
                {
                    _toggle = GetComponent<Toggle>();
                }

                // For outline types, _toggle.graphic must stay assigned. The prepare methods clear
                // it only for the swap types.
                _toggle.graphic.color = newOutlineColor;
            }
        }

        public void SetCanIgnoreResetRequests(bool canIgnoreResetRequests)
        {
            _canIgnoreResetRequests = canIgnoreResetRequests;
        }
        #endregion Event Methods
    }
}

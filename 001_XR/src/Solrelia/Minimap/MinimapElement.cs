using System;
using UnityEngine;

namespace Solrelia.Minimap
{
    /// <summary>
    /// Registers its GameObject on the minimap and forwards colour, tooltip and selection changes
    /// to the MinimapManager.
    /// </summary>
    public class MinimapElement : MonoBehaviour
    {
        #region Inspector Variables

        [SerializeField]
        private MinimapElementType _elementType = MinimapElementType.Undefined;

        [SerializeField]
        private MinimapIndicatorGraphic _indicatorGraphicDefinition;

        [SerializeField]
        private bool _indicatorMatchRotation = true;

        [SerializeField]
        private bool _indicatorTrackOutOfFrame;

        [SerializeField]
        private string _tooltipName = "";

        [SerializeField]
        private string _tooltipDescription = "";

        #endregion

        #region Private Variables

        private bool _hasInitialised;

        private MinimapManager _minimapManager;
        private Action _onSelectedAction;

        #endregion

        #region Public Accessors

        /// <summary>
        /// The type of this <see cref="MinimapElement"/>, defining how the <see cref="MinimapManager"/> will interpret it
        /// </summary>
        public MinimapElementType Type { get => _elementType; }

        /// <summary>
        /// The settings for the graphic of the Minimap Indicator for tracking
        /// </summary>
        public MinimapIndicatorGraphic Graphic { get => _indicatorGraphicDefinition; }

        /// <summary>
        /// Whether or not the <see cref="MinimapIndicator"/> should match the rotation of this <see cref="MinimapElement"/>
        /// </summary>
        public bool MatchRotation { get => _indicatorMatchRotation; }

        /// <summary>
        /// Whether or not the <see cref="MinimapIndicator"/> should track this <see cref="MinimapElement"/> when the target is off the <see cref="Minimap"/>
        /// </summary>
        public bool TrackOutOfFrame { get => _indicatorTrackOutOfFrame; }

        /// <summary>
        /// What to show in the header of the tooltip
        /// </summary>
        public string TooltipName { get => _tooltipName; }

        /// <summary>
        /// What should be shown as the description in the Tooltip for this Element
        /// </summary>
        public string TooltipDescription { get => _tooltipDescription; }
        #endregion

        private void Initialise()
        {
            if (_hasInitialised == false)
            {
                _minimapManager = MinimapManager.Instance;

                _hasInitialised = true;
            }
        }

        #region Unity Methods

        /// <summary>
        /// Elements register in Start, so OnEnable calls before the first Start have no manager and
        /// do nothing.
        /// </summary>
        public virtual void Start()
        {
            Initialise();
            _minimapManager.AddNewElement(this);
        }

        /// <summary>
        /// Initialise is called here so that removal still reaches the manager if this object is
        /// destroyed before Start.
        /// </summary>
        private void OnDestroy()
        {
            Initialise();
            _minimapManager.RemoveElement(this);
        }

        private void OnEnable()
        {
            if (_minimapManager != null)
            {
                _minimapManager.SetElementActiveState(this, true);
            }
        }

        private void OnDisable()
        {
            if (_minimapManager != null)
            {
                _minimapManager.SetElementActiveState(this, false);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Action to invoke when this Minimap Element is interacted with
        /// </summary>
        public virtual void OnIndicatorSelected()
        {
            Debug.LogWarningFormat("Minimap Element attached to {0} selected", gameObject.name);

            if (_onSelectedAction != null)
            {
                _onSelectedAction();
            }
        }

        /// <summary>
        /// Set a new color of this Minimap element
        /// </summary>
        /// <param name="newColor">Color to display indicator as</param>
        public void SetElementColor(Color newColor)
        {
            // Initialise lets this work before Start. The colour is written to the graphic
            // definition before the indicator is refreshed.
            Initialise();

            _indicatorGraphicDefinition.Color = newColor;
            _minimapManager.UpdateElementIndicator(this);
        }

        /// <summary>
        /// Set an update to the Element Name & Description shown in the Tooltip
        /// </summary>
        /// <param name="name">New Display name</param>
        /// <param name="description">New Description</param>
        public void SetElementTooltip(string name, string description)
        {
            Initialise();

            _tooltipName = name;
            _tooltipDescription = description;

            _minimapManager.UpdateElementIndicator(this);
        }

        /// <summary>
        /// Assign the action to invoke when this <see cref="MinimapElement"/> is clicked on the <see cref="MinimapIndicator"/>
        /// </summary>
        /// <param name="onSelectedAction">Action to invoke</param>
        public void SetOnSelectedAction(Action onSelectedAction)
        {
            // Replaces any earlier action. Null clears it, and selection then only logs.
            _onSelectedAction = onSelectedAction;
        }

        /// <summary>
        /// Set the Secondary color of this Element
        /// </summary>
        /// <param name="secondaryColor">New Color</param>
        public void SetSecondaryColor(Color secondaryColor)
        {
            // Like the other setters, this calls Initialise, so it also works before Start has
            // run.
            Initialise();

            _indicatorGraphicDefinition.SecondaryColor = secondaryColor;
            _minimapManager.UpdateElementIndicator(this);
        }
        #endregion
    }
}

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using XR.UI;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// Base of every row of the Interaction Menu. A row is a quick selectable slot followed by a
    /// container of selectables that opens on hover (through its HoverMenuRowBehaviour) and folds
    /// away again. The row keeps its active, interactable and override state, drives its
    /// selectables from them, and follows the menu manager's mode, override and exclusive-row
    /// events through the virtual handlers its subclasses override.
    /// </summary>
    public abstract class InteractionMenuRow : MonoBehaviour
    {
        #region Editor-Defined Fields
        [Header("Interaction Menu Row")]
        [SerializeField] private QuickSelectableHandler _linkedQuickSelectable = null;
        [SerializeField] private HoverMenuRowBehaviour _hoverMenuRowBehaviour = null;
        [Tooltip("Shown while the row is open; its CanvasGroup is faded in and out")]
        [SerializeField] private CanvasGroup _selectablesContainer = null;
        [Tooltip("Parent of the row's selectables; its CanvasGroup (if any) enables or disables them together")]
        [SerializeField] private RectTransform _selectablesParent = null;
        [SerializeField] private Image _rowBackgroundImage = null;
        [SerializeField] private ExclusiveMenuRowType _exclusiveMenuRowType = ExclusiveMenuRowType.None;
        [SerializeField] private bool _muteRowWhenQuickSelectableOn = false;
        #endregion Editor-Defined Fields

        #region Runtime Variables
        protected bool _hasInitialised = false;

        private readonly List<InteractionMenuSelectable> _selectables = new List<InteractionMenuSelectable>();
        private CanvasGroup _rowCanvasGroup;
        private CanvasGroup _selectablesCanvasGroup;
        private HorizontalOrVerticalLayoutGroup _selectablesLayoutGroup;
        private Coroutine _fadeCoroutine;

        private bool _rowActiveState = true;
        private bool _rowInteractableState = true;
        private bool _selectablesEnabled = true;
        private bool _isRowOverridden;
        #endregion Runtime Variables

        #region Public Accessors
        public QuickSelectableHandler LinkedQuickSelectable => _linkedQuickSelectable;
        public ExclusiveMenuRowType ExclusiveMenuRowType => _exclusiveMenuRowType;
        public bool MuteRowWhenQuickSelectableOn => _muteRowWhenQuickSelectableOn;
        #endregion Public Accessors

        #region Initialisation
        /// <summary>
        /// Collects the selectables under the selectables parent (inactive ones included), links
        /// them, the quick slot and the hover behaviour to this row, folds the row and subscribes to
        /// the menu manager. Guarded, so the manager and the row's owner may both call it.
        /// </summary>
        public virtual void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _rowCanvasGroup = GetComponent<CanvasGroup>();

            if (_selectablesParent == null && _selectablesContainer != null)
            {
                _selectablesParent = _selectablesContainer.GetComponent<RectTransform>();
            }

            if (_selectablesParent != null)
            {
                _selectablesCanvasGroup = _selectablesParent.GetComponent<CanvasGroup>();
                _selectablesLayoutGroup = _selectablesParent.GetComponent<HorizontalOrVerticalLayoutGroup>();

                foreach (InteractionMenuSelectable selectable in _selectablesParent.GetComponentsInChildren<InteractionMenuSelectable>(true))
                {
                    LinkSelectable(selectable);
                }
            }

            if (_linkedQuickSelectable != null)
            {
                _linkedQuickSelectable.LinkMenuRow(this);
            }

            // A row with a hover behaviour starts folded; a row without one keeps its selectables
            // shown.
            if (_hoverMenuRowBehaviour != null)
            {
                _hoverMenuRowBehaviour.LinkMenuRow(this);
                SetSelectablesContainerVisible(false);
            }
            else
            {
                SetSelectablesContainerVisible(true);
            }

            InteractionMenuManager menuManager = InteractionMenuManager.Instance;
            menuManager.MenuModeChanged += OnMenuModeChangedEvent;
            menuManager.MenuOverrideStateChanged += OnMenuOverrideStateChangedEvent;
            menuManager.ExclusiveMenuRowStateChanged += OnExclusiveMenuRowStateChanged;

            _hasInitialised = true;
        }

        protected virtual void OnDestroy()
        {
            UnsubscribeFromMenuManager();
        }

        private void UnsubscribeFromMenuManager()
        {
            if (!_hasInitialised || InteractionMenuManager.Instance == null)
            {
                return;
            }

            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChangedEvent;
            InteractionMenuManager.Instance.MenuOverrideStateChanged -= OnMenuOverrideStateChangedEvent;
            InteractionMenuManager.Instance.ExclusiveMenuRowStateChanged -= OnExclusiveMenuRowStateChanged;
        }

        private void LinkSelectable(InteractionMenuSelectable selectable)
        {
            selectable.Initialise();
            selectable.SetLinkedRow(this);

            if (!_selectables.Contains(selectable))
            {
                _selectables.Add(selectable);
            }
        }
        #endregion Initialisation

        #region Menu Manager Events
        private void OnMenuModeChangedEvent(InteractionMenuMode newMenuMode)
        {
            OnMenuModeChanged(newMenuMode);
        }

        private void OnMenuOverrideStateChangedEvent(InteractionMenuOverrideState newMenuOverrideState)
        {
            // The flag is raised before the row handles the state, so ClearRowOverride knows there
            // is an override to clear when None arrives.
            if (newMenuOverrideState != InteractionMenuOverrideState.None)
            {
                _isRowOverridden = true;
            }

            OnMenuOverrideStateChanged(newMenuOverrideState);
        }

        /// <summary>
        /// Each row decides in which modes it is shown. The base unpins a row that the new mode
        /// leaves hidden, so it comes back folded when a later mode shows it again.
        /// </summary>
        protected virtual void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            if (!_rowActiveState && _hoverMenuRowBehaviour != null && _hoverMenuRowBehaviour.IsMuted)
            {
                _hoverMenuRowBehaviour.SetAlwaysOnState(false);
            }
        }

        /// <summary>
        /// The base keeps the quick slot's exclusive toggle in step with this row's own exclusive
        /// state; rows that react to other exclusive rows override this.
        /// </summary>
        protected virtual void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            if (exclusiveRowType != ExclusiveMenuRowType.None && exclusiveRowType == _exclusiveMenuRowType && _linkedQuickSelectable != null)
            {
                _linkedQuickSelectable.SetExclusiveToggleState(state);
            }
        }

        /// <summary>
        /// The base leaves the row as it is during an override and gives it back to its menu mode
        /// when the override ends.
        /// </summary>
        protected virtual void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            if (newMenuOverrideState == InteractionMenuOverrideState.None)
            {
                ClearRowOverride();
            }
        }

        /// <summary>
        /// Ends an override on this row: the row's state is rebuilt from the current menu mode, so
        /// whatever the override hid or changed comes back as the mode wants it. Does nothing when
        /// no override was in force.
        /// </summary>
        protected void ClearRowOverride()
        {
            if (!_isRowOverridden)
            {
                return;
            }

            _isRowOverridden = false;
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
        }
        #endregion Menu Manager Events

        #region Row State
        /// <summary>
        /// Shows or hides the whole row. A row that goes from shown to hidden switches off the
        /// toggles that ask for it (ignorable toggles keep their state) and folds away.
        /// </summary>
        public void SetRowActiveState(bool active)
        {
            bool wasActive = _rowActiveState;
            _rowActiveState = active;

            if (wasActive && !active)
            {
                SetTogglesOff(true);
                if (_hoverMenuRowBehaviour != null && !_hoverMenuRowBehaviour.IsMuted)
                {
                    HideMenuRow(false);
                }
            }

            gameObject.SetActive(active);
        }

        /// <summary>
        /// Enables or disables the whole row. A disabled row stays visible, dimmed to the menu's row
        /// alpha, and its quick slot is disabled too (which switches off a toggle linked there).
        /// </summary>
        public void SetRowInteractableState(bool interactable)
        {
            _rowInteractableState = interactable;

            if (_rowCanvasGroup == null)
            {
                _rowCanvasGroup = GetComponent<CanvasGroup>();
            }

            if (_rowCanvasGroup != null)
            {
                _rowCanvasGroup.interactable = interactable;
                _rowCanvasGroup.alpha = interactable ? 1f : InteractionMenuManager.Instance.RowDisabledAlpha;
            }

            ApplySelectablesInteractableState();

            if (_linkedQuickSelectable != null)
            {
                _linkedQuickSelectable.SetInteractableState(interactable);
            }

            if (!interactable && _hoverMenuRowBehaviour != null && !_hoverMenuRowBehaviour.IsMuted)
            {
                HideMenuRow(false);
            }
        }

        /// <summary>
        /// Shows or hides every selectable of the row at once; hidden selectables drop out of the
        /// quick slot.
        /// </summary>
        public void SetAllSelectablesActiveState(bool active)
        {
            foreach (InteractionMenuSelectable selectable in _selectables)
            {
                if (selectable != null)
                {
                    selectable.SetSelectableActiveState(active);
                }
            }
        }

        /// <summary>
        /// Enables or disables the selectables together (the exclusive rows enable theirs only
        /// while their exclusive toggle is on). Disabled selectables are dimmed to the selectable
        /// disabled alpha.
        /// </summary>
        public void SetSelectablesCanvasGroupEnabled(bool enabled)
        {
            _selectablesEnabled = enabled;
            ApplySelectablesInteractableState();
        }

        private void ApplySelectablesInteractableState()
        {
            if (_selectablesCanvasGroup == null)
            {
                return;
            }

            bool interactable = _selectablesEnabled && _rowInteractableState;
            _selectablesCanvasGroup.interactable = interactable;
            _selectablesCanvasGroup.alpha = _selectablesEnabled ? 1f : InteractionMenuManager.Instance.SelectableDisabledAlpha;
        }

        /// <summary>
        /// Pins the row open (or releases it) through its hover behaviour; used by the quick slot
        /// when the row mutes while its quick toggle is on.
        /// </summary>
        public void SetRowAlwaysOnState(bool alwaysOn)
        {
            if (_hoverMenuRowBehaviour != null)
            {
                _hoverMenuRowBehaviour.SetAlwaysOnState(alwaysOn);
            }
            else if (alwaysOn)
            {
                ShowMenuRow();
            }
        }

        /// <summary>
        /// Switches off the row's toggles that switch off with their row and, when asked, clears the
        /// quick slot. With isIgnorable set, toggles that ignore reset requests keep their state.
        /// </summary>
        public virtual void ResetRow(bool isIgnorable = false, bool clearQuickSelectable = true)
        {
            SetTogglesOff(isIgnorable);

            if (clearQuickSelectable)
            {
                ResetQuickAction();
            }
        }

        /// <summary>
        /// Empties the quick slot; a slot with an initial selectable falls back to it.
        /// </summary>
        public void ResetQuickAction()
        {
            if (_linkedQuickSelectable != null)
            {
                _linkedQuickSelectable.SetNoQuickAction();
            }
        }

        private void SetTogglesOff(bool isIgnorable)
        {
            foreach (InteractionMenuSelectable selectable in _selectables)
            {
                InteractionMenuToggle toggle = selectable as InteractionMenuToggle;
                if (toggle != null && toggle.SetToggleOffWhenRowTurnedOff && toggle.LinkedToggle != null && toggle.LinkedToggle.isOn)
                {
                    toggle.SetToggleState(false, isIgnorable);
                }
            }
        }
        #endregion Row State

        #region Selectables
        /// <summary>
        /// Called by a toggle of this row when its value changes. A quick-selectable toggle that is
        /// switched on takes the quick slot; the toggle already in the slot refreshes it.
        /// </summary>
        public void ChildTogglePressed(InteractionMenuToggle toggle, bool value)
        {
            if (_linkedQuickSelectable == null || !toggle.IsQuickSelectable)
            {
                return;
            }

            if (value || _linkedQuickSelectable.CurrentLinkedQuickSelectable == toggle)
            {
                _linkedQuickSelectable.SetQuickToggle(toggle);
            }
        }

        /// <summary>
        /// Called by a button of this row when it is pressed. A quick-selectable button takes the
        /// quick slot.
        /// </summary>
        public void ChildButtonPressed(InteractionMenuButton button)
        {
            if (_linkedQuickSelectable != null && button.IsQuickSelectable && _linkedQuickSelectable.CurrentLinkedQuickSelectable != button)
            {
                _linkedQuickSelectable.SetQuickButton(button);
            }
        }

        /// <summary>
        /// Moves a selectable into this row as its right-most entry, sized and coloured like the
        /// others.
        /// </summary>
        public void AddSelectableRelativeToRight(InteractionMenuSelectable selectable)
        {
            Transform parent = _selectablesParent != null ? _selectablesParent : transform;
            selectable.transform.SetParent(parent, false);
            selectable.transform.SetAsLastSibling();

            LinkSelectable(selectable);

            InteractionMenuManager menuManager = InteractionMenuManager.Instance;
            selectable.SetRectSize(menuManager.GridCellSize);
            if (menuManager.CurrentColorPalette != null)
            {
                selectable.SetColors(menuManager.CurrentColorPalette);
            }
        }

        /// <summary>
        /// Takes a selectable out of the row and destroys it; it leaves the quick slot first.
        /// </summary>
        public void RemoveSelectable(InteractionMenuSelectable selectable)
        {
            if (_linkedQuickSelectable != null)
            {
                _linkedQuickSelectable.RowSelectableDisabled(selectable);
            }

            _selectables.Remove(selectable);
            Destroy(selectable.gameObject);
        }

        /// <summary>
        /// Takes the row out of the menu: it stops following the menu manager, clears its quick
        /// slot and is destroyed, or only hidden when destroyRow is false.
        /// </summary>
        public virtual void RemoveRow(bool destroyRow = true)
        {
            ResetQuickAction();
            UnsubscribeFromMenuManager();
            _hasInitialised = false;

            if (destroyRow)
            {
                Destroy(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        #endregion Selectables

        #region Show & Hide
        /// <summary>
        /// Opens the row's selectables, fading them in with the menu's fade-in curve.
        /// </summary>
        public virtual void ShowMenuRow()
        {
            if (_selectablesContainer != null)
            {
                _selectablesContainer.gameObject.SetActive(true);
                StartFade(true);
            }

            OnShowMenuRow();
        }

        /// <summary>
        /// Folds the row's selectables away, fading them out first when animate is set.
        /// </summary>
        public virtual void HideMenuRow(bool animate = true)
        {
            if (_selectablesContainer == null || _hoverMenuRowBehaviour == null)
            {
                return;
            }

            if (animate && isActiveAndEnabled && _selectablesContainer.gameObject.activeInHierarchy)
            {
                StartFade(false);
            }
            else
            {
                StopFade();
                SetSelectablesContainerVisible(false);
            }
        }

        /// <summary>
        /// Called each time the row opens. The base refreshes a toggle held in the quick slot, so
        /// the slot shows a state changed elsewhere while the row was folded.
        /// </summary>
        protected virtual void OnShowMenuRow()
        {
            if (_linkedQuickSelectable != null && _linkedQuickSelectable.CurrentLinkedQuickSelectable is InteractionMenuToggle quickToggle)
            {
                _linkedQuickSelectable.SetQuickToggle(quickToggle);
            }
        }

        private void SetSelectablesContainerVisible(bool visible)
        {
            if (_selectablesContainer == null)
            {
                return;
            }

            _selectablesContainer.alpha = visible ? 1f : 0f;
            _selectablesContainer.gameObject.SetActive(visible);
        }

        private void StartFade(bool fadeIn)
        {
            StopFade();

            if (!isActiveAndEnabled)
            {
                SetSelectablesContainerVisible(fadeIn);
                return;
            }

            _fadeCoroutine = StartCoroutine(FadeSelectables(fadeIn));
        }

        private void StopFade()
        {
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }
        }

        /// <summary>
        /// Fades from the current alpha, so a fade that reverses one in progress carries on from
        /// where it was instead of jumping.
        /// </summary>
        private IEnumerator FadeSelectables(bool fadeIn)
        {
            InteractionMenuManager menuManager = InteractionMenuManager.Instance;
            AnimationCurve curve = fadeIn ? menuManager.FadeInCurve : menuManager.FadeOutCurve;
            float duration = fadeIn ? menuManager.FadeInTime : menuManager.FadeOutTime;
            float startAlpha = _selectablesContainer.alpha;
            float targetAlpha = fadeIn ? 1f : 0f;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = curve != null && curve.length > 0 ? curve.Evaluate(elapsed / duration) : elapsed / duration;
                // The fade-out curve runs from 1 down to 0 like the menu's own fade, so it is
                // mirrored into a 0..1 progress here.
                float progress = fadeIn ? t : 1f - t;
                _selectablesContainer.alpha = Mathf.Lerp(startAlpha, targetAlpha, Mathf.Clamp01(progress));
                yield return null;
            }

            _fadeCoroutine = null;
            SetSelectablesContainerVisible(fadeIn);
        }
        #endregion Show & Hide

        #region Appearance
        /// <summary>
        /// Gives every selectable the cell size and the selectables the cell spacing.
        /// </summary>
        public void SetDimensions(Vector2 cellSize, float cellSpacing)
        {
            if (this == null)
            {
                return;
            }

            foreach (InteractionMenuSelectable selectable in _selectables)
            {
                if (selectable != null)
                {
                    selectable.SetRectSize(cellSize);
                }
            }

            if (_linkedQuickSelectable != null)
            {
                _linkedQuickSelectable.SetRectSize(cellSize);
            }

            if (_selectablesLayoutGroup != null)
            {
                _selectablesLayoutGroup.spacing = cellSpacing;
            }

            RectTransform rowRect = transform as RectTransform;
            if (rowRect != null)
            {
                rowRect.sizeDelta = new Vector2(rowRect.sizeDelta.x, cellSize.y);
            }
        }

        /// <summary>
        /// Colours the row, its quick slot and its selectables from the palette.
        /// </summary>
        public void SetRowColors(ColorPalette palette)
        {
            if (this == null || palette == null)
            {
                return;
            }

            if (_rowBackgroundImage != null)
            {
                _rowBackgroundImage.color = UIHelpers.GetColorWithUnchangedAlpha(_rowBackgroundImage.color, palette.BackgroundColor);
            }

            if (_linkedQuickSelectable != null)
            {
                _linkedQuickSelectable.SetColors(palette.BackgroundColor, palette.IconColor, palette.HighlightPositive);
            }

            foreach (InteractionMenuSelectable selectable in _selectables)
            {
                if (selectable != null)
                {
                    selectable.SetColors(palette);
                }
            }
        }
        #endregion Appearance
    }
}

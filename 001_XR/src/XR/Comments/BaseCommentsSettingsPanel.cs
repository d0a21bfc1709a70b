/*
 * Links a settings panel's toggles and slider to the shared comments manager's visibility,
 * show-attached, show-sticky-note and scale settings, and applies each change to every placed
 * comment in the world. Awake runs a one-time initialisation that caches the manager singleton,
 * copies its stored settings onto the toggles and applies them to the comments. The change
 * handlers rely on that having run, because they all use the cached manager. Derived panels decide
 * how their controls are enabled through the abstract availability method.
 */
using UnityEngine;
using XR.UI;

namespace XR.Comments
{
    /// <summary>
    /// The base comments settings panel class for derived settings panels to base their implementation on.
    /// </summary>
    public abstract class BaseCommentsSettingsPanel : MonoBehaviour
    {
        // ===== Fields: (private) Serialized ========================================================

        [Header("Visibility Mode Toggles")]
        [SerializeField] BaseTSButton _visibilityToggleNotVisible = null;
        [SerializeField] BaseTSButton _visibilityToggleVisibleOnHover = null;
        [SerializeField] BaseTSButton _visibilityToggleFullyVisible = null;

        [Header("Show Toggles")]
        [SerializeField] protected BaseTSButton _showAttachedCommentsToggle = null;
        [SerializeField] protected BaseTSButton _showStickyNoteCommentsToggle = null;

        // ===== Fields: (protected) =================================================================

        protected bool _hasInitialised = false;

        /// <summary>
        /// Cached from BaseCommentsManager.Instance in Initialise and null until then, so every
        /// handler below depends on Awake having run.
        /// </summary>
        protected BaseCommentsManager _baseCommentsManager;

        // ===== Methods: ============================================================================

        public void OnPlacedCommentsScaleSliderValueChanged(float value)
        {
            foreach (BasePlacedComment placedComment in _baseCommentsManager.GetAllCommentsInWorld())
                placedComment.SetCanvasScale(value);

            // The stored setting is clamped to the manager's limits, so a value above
            // MAXIMUM_PLACED_COMMENTS_SCALE is saved as that maximum, while each comment above
            // receives the slider value as given.
            _baseCommentsManager.PlacedCommentsScale = Mathf.Clamp(value, BaseCommentsManager.MINIMUM_PLACED_COMMENTS_SCALE, BaseCommentsManager.MAXIMUM_PLACED_COMMENTS_SCALE);
        }

        public void OnPlacedCommentsVisibilityToggleValueChanged(bool isOn)
        {
            // Only a toggle reporting on rewrites the setting and refreshes the comments; an off
            // event still re-evaluates UI availability from the stored setting.
            if (isOn)
            {
                _baseCommentsManager.PlacedCommentsVisibilitySetting = GetPlacedCommentsVisibilityStateFromCurrentToggle();

                UpdatePlacedCommentsVisibility();
            }

            UpdateUIAvailability();
        }

        public void OnShowAttachedCommentsToggleValueChanged(bool isOn)
        {
            // This flag is applied only to CommentAttachment instances, but the refresh re-applies
            // all three settings to every placed comment.
            _baseCommentsManager.ShowAttachedCommentsSetting = isOn;

            UpdatePlacedCommentsVisibility();
        }

        public void OnShowStickyNoteCommentsToggleValueChanged(bool isOn)
        {
            _baseCommentsManager.ShowStickyNoteCommentsSetting = isOn;

            UpdatePlacedCommentsVisibility();
        }

        /// <summary>
        /// The toggles are checked in order, and the result falls back to FullyVisible whenever
        /// neither of the first two is on, without reading the fully-visible toggle itself.
        /// </summary>
        private PlacedCommentsVisibility GetPlacedCommentsVisibilityStateFromCurrentToggle()
        {
            if (_visibilityToggleNotVisible.isOn) return PlacedCommentsVisibility.NotVisible;
            if (_visibilityToggleVisibleOnHover.isOn) return PlacedCommentsVisibility.VisibleOnHover;

            return PlacedCommentsVisibility.FullyVisible;
        }

        /// <summary>
        /// Each toggle is set on exactly when it matches the given state, so for any of the three
        /// states one toggle ends on and the other two off.
        /// </summary>
        protected virtual void EnsureCorrectVisibilityToggleFromState(PlacedCommentsVisibility placedCommentsVisibility)
        {
            _visibilityToggleNotVisible.isOn = placedCommentsVisibility == PlacedCommentsVisibility.NotVisible;
            _visibilityToggleVisibleOnHover.isOn = placedCommentsVisibility == PlacedCommentsVisibility.VisibleOnHover;
            _visibilityToggleFullyVisible.isOn = placedCommentsVisibility == PlacedCommentsVisibility.FullyVisible;
        }

        private void UpdatePlacedCommentsVisibility()
        {
            // The settings are read once, so every comment in the loop gets the same values.
            PlacedCommentsVisibility placedCommentsVisibility = _baseCommentsManager.PlacedCommentsVisibilitySetting;
            bool showAttachedComments = _baseCommentsManager.ShowAttachedCommentsSetting;
            bool showStickyNoteComments = _baseCommentsManager.ShowStickyNoteCommentsSetting;

            foreach (BasePlacedComment placedComment in _baseCommentsManager.GetAllCommentsInWorld())
            {
                // CommentAttachment instances follow the attached-comments flag, and every other
                // placed comment follows the sticky-note flag.
                if (placedComment is CommentAttachment)
                    placedComment.SetCommentVisibility(placedCommentsVisibility, showAttachedComments);
                else
                    placedComment.SetCommentVisibility(placedCommentsVisibility, showStickyNoteComments);
            }
        }

        private void UpdateUIAvailability()
        {
            // The controls count as available for every visibility setting except NotVisible.
            UpdateUIAvailability(_baseCommentsManager.PlacedCommentsVisibilitySetting != PlacedCommentsVisibility.NotVisible);
        }

        protected abstract void UpdateUIAvailability(bool isAvailable);

        protected virtual void Initialise()
        {
            // The guard turns every call after the first into a no-op, whether it comes from Awake
            // or from a derived class.
            if (!_hasInitialised)
            {
                _baseCommentsManager = BaseCommentsManager.Instance;

                _showAttachedCommentsToggle.isOn = _baseCommentsManager.ShowAttachedCommentsSetting;
                _showStickyNoteCommentsToggle.isOn = _baseCommentsManager.ShowStickyNoteCommentsSetting;

                // The toggles are set from the stored state before the comments and UI are
                // updated, so the panel shows what is actually applied.
                EnsureCorrectVisibilityToggleFromState(_baseCommentsManager.PlacedCommentsVisibilitySetting);
                UpdatePlacedCommentsVisibility();
                UpdateUIAvailability();

                _hasInitialised = true;
            }
        }

        // ===== Methods: Unity ========================================================

        void Awake()
        {
            // Initialise is virtual, so a derived override runs here.
            Initialise();
        }
    }
}

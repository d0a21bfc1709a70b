/*
 * Runs the playback panel for completed animations, which has two pages. The list page has one row
 * per active animation plus play, pause and skip-all buttons. The individual page has one
 * animation's transport buttons, a loop toggle and a progress slider. Pressing a list row goes
 * through the manager, whose control-target event brings up the individual page here. The panel
 * then follows that component's elapsed-time event to move the slider. Initialise must run after
 * the manager's own Initialise.
 */
using Solrelia.PathAnalysis.OrthogonalAnimation;
using XR.ProductionLayout;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public class PathAnalysisOrthogAnimControlInterface : OrthogonalAnimationDisplayManager
    {

        #region Inspector Fields


        /// <summary>
        /// Parent for the list rows, and hidden when no animations are active.
        /// </summary>
        [SerializeField] Transform _componentSelectionScrollViewContent;

        [SerializeField] GameObject _listControlsPage;
        [SerializeField] GameObject _individualControlsPage;
        [SerializeField] Transform _individialRowContainer;

        [SerializeField] Toggle _loopToggle;
        [SerializeField] Slider _animationControlBar;
        [SerializeField] GameObject _noComponentsToEditText;
        [SerializeField] OrthogonalAnimationObjectDetailsRow _rowPrefab;

        #endregion

        #region Private Fields
        OrthogonalAnimationManager _manager;
        /// <summary>
        /// The component whose elapsed-time event currently drives the slider. It is kept so that
        /// handler can be removed later.
        /// </summary>
        OrthogonalAnimationComponent _controlledComponent;
        /// <summary>
        /// Created from the row prefab the first time one is needed, then reused for every chosen
        /// component.
        /// </summary>
        OrthogonalAnimationObjectDetailsRow _selectedAnimationRow;
        bool _isInitialised;
        #endregion

        /// <summary>
        /// The guard keeps the control-target handler from being subscribed more than once.
        /// </summary>
        public override void Initialise()
        {
            if (!_isInitialised)
            {
                _manager = OrthogonalAnimationManager.Instance;

                _isInitialised = true;
                _manager.CurrentOrthogonalAnimationControlTargetChanged += ComponentAnimationToControlSelected;

                base.Initialise();
            }

        }

        /// <summary>
        /// Removes the list rows and unsubscribes from both the manager and the controlled
        /// component, so neither calls back into a destroyed panel.
        /// </summary>
        protected override void OnDestroy()
        {
            ClearAnimationRowList();

            base.OnDestroy();
            Destroy(_selectedAnimationRow);
            _manager.CurrentOrthogonalAnimationControlTargetChanged -= ComponentAnimationToControlSelected;
            if (_controlledComponent != null)
            {
                _controlledComponent.OnTimeElapsedUpdated -= SetSliderValue;
            }
        }

        #region List Animations

        /// <summary>
        /// Switches to the list page and appends one AnimationControlRow per active animation. It
        /// does not replace rows already shown, which ClearAnimationRowList removes. With none
        /// active, it shows the empty-list text instead.
        /// </summary>
        public void DisplayAnimations()
        {
            _listControlsPage.SetActive(true);
            _individualControlsPage.SetActive(false);

            var activeAnimations = _manager.ActiveOrthogonalAnimations;
            bool hasActiveAnimations = activeAnimations.Count > 0;
            _componentSelectionScrollViewContent.gameObject.SetActive(hasActiveAnimations);
            _noComponentsToEditText.SetActive(!hasActiveAnimations);

            if (hasActiveAnimations)
            {
                foreach (var component in activeAnimations)
                {
                    OrthogonalAnimationObjectDetailsRow row = GetDisplayRow(_rowPrefab);
                    row.Intialise(component, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.AnimationControlRow);
                    row.transform.SetParent(_componentSelectionScrollViewContent, false);
                    row.transform.SetAsLastSibling();
                    _displayedAnimationRows.Add(row);
                }
            }
        }

        public void SkipAllToStartButtonPressed()
        {
            _manager.AllAnimationsToStart();
        }

        public void SkipAllToEndButtonPressed()
        {
            _manager.AllAnimationsToEnd();
        }

        public void PlayAllButtonPressed()
        {
            _manager.PlayAllAnimations();
        }

        public void PauseAllButtonPressed()
        {
            _manager.PauseAllAnimations();
        }
        #endregion

        #region Component Animation


        public void SkipToStartButtonPressed()
        {
            _manager.CurrentAnimationToStart();
        }

        public void SkipToEndButtonPressed()
        {
            _manager.CurrentAnimationToEnd();
        }
        public void PlayButtonPressed()
        {
            _manager.PlayCurrentAnimation();
        }

        public void PauseButtonPressed()
        {
            _manager.PauseCurrentAnimation();
        }

        /// <summary>
        /// When the manager has a target, clearing it raises the control-target event with null.
        /// That removes the list rows, hides the selected row and unsubscribes the slider before
        /// the list is rebuilt.
        /// </summary>
        public void BackButtonPressed()
        {
            ClearComponents();
            DisplayAnimations();
        }

        public void ExitButtonPressed()
        {
            ClearComponents();
            ClearAnimationRowList();
        }

        #endregion

        #region Other Function Callbacks

        public void LoopToggleValueChanged(bool shouldLoop)
        {
            _manager.CurrentAnimationLoopToggled(shouldLoop);
        }

        /// <summary>
        /// User drags seek the current animation. Time updates coming back use
        /// SetValueWithoutNotify, so they don't re-enter here.
        /// </summary>
        public void AnimationSliderValueChanged(float value)
        {
            _manager.CurrentAnimationSkipToSpecifiedTime(value);
        }

        #endregion

        #region Utility

        /// <summary>
        /// Handles the manager's control-target event, always clearing the list rows first. A
        /// component switches to the individual page, shows a view-only row, sets the loop toggle
        /// silently, subscribes the slider and asks for its current time. Null hides the row and
        /// unsubscribes the previous component. The new value is stored last, so the null branch
        /// still sees the old one.
        /// </summary>
        void ComponentAnimationToControlSelected(OrthogonalAnimationComponent component)
        {
            ClearAnimationRowList();

            if (component != null)
            {
                _listControlsPage.SetActive(false);
                _individualControlsPage.SetActive(true);

                if (_selectedAnimationRow == null)
                {
                    _selectedAnimationRow = Instantiate(_rowPrefab);
                }

                _selectedAnimationRow.Intialise(component, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.ViewOnlyRow);
                _selectedAnimationRow.transform.SetParent(_individialRowContainer, false);
                _selectedAnimationRow.gameObject.SetActive(true);

                _loopToggle.SetIsOnWithoutNotify(component.ShouldLoop);

                component.OnTimeElapsedUpdated += SetSliderValue;
                component.UpdateSlider();
            }
            else
            {
                if (_selectedAnimationRow != null)
                {
                    _selectedAnimationRow.gameObject.SetActive(false);
                }

                if (_controlledComponent != null)
                {
                    _controlledComponent.OnTimeElapsedUpdated -= SetSliderValue;
                }

            }
            _controlledComponent = component;
        }

        void SetSliderValue(float value)
        {
            _animationControlBar.SetValueWithoutNotify(value);
        }

        /// <summary>
        /// Also unsubscribes and forgets the controlled component directly, so it is released even
        /// when the manager had no target and raised no event.
        /// </summary>
        void ClearComponents()
        {
            _manager.ClearComponent();
            if (_selectedAnimationRow != null)
            {
                _selectedAnimationRow.gameObject.SetActive(false);
            }

            if (_controlledComponent != null)
            {
                _controlledComponent.OnTimeElapsedUpdated -= SetSliderValue;
            }

            _controlledComponent = null;
        }
        #endregion
    }
}

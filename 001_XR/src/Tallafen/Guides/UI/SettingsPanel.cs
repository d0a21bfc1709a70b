/*
 * Settings panel, one per scene. It shows or hides author-only sections, edits the pass rate, and
 * asks for confirmation before switching guide protection on or off. In transition mode it also
 * drives the inner and outer transition sphere radii. Slider values are divided by
 * SLIDER_INCREMENT to get metres, and the inner radius is kept no larger than the outer. The guide
 * data manager is picked up once a guide read succeeds, through a subscription made in Start and
 * removed in OnDestroy.
 */
using XR.RoomTransition;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class SettingsPanel : GuidesBasePanel
    {
        [Header("Settings Panel")]
        [SerializeField] private RectTransform[] _rectsToUpdate;


        [Header("Guides Settings")]
        [SerializeField] private GameObject _settingsPanelButton;

        [Header("Protect Guide")]
        [SerializeField] private GameObject _protectGuideArea;
        [SerializeField] private Toggle _protectGuideToggle;
        [SerializeField] private GameObject _protectGuidePopup;
        [SerializeField] private TextMeshProUGUI _protectGuidePopupText;
        [SerializeField] private Button _yesButton;
        [SerializeField] private Button _noButton;

        [Header("Hidden Objects")]
        [SerializeField] private GameObject _hiddenObjectsArea;
        [SerializeField] private Toggle _hiddenObjectsToggle;

        [Header("Transitioning Settings")]
        [SerializeField] private GameObject _transitioningArea;
        [SerializeField] private GameObject _transitioningSettingsArea;
        [SerializeField] private Toggle _transitioningToggle;
        [SerializeField] private Slider _innerTransitioningRadiusSlider;
        [SerializeField] private Slider _outerTransitioningRadiusSlider;
        [SerializeField] private TextMeshProUGUI _innerRadiusText;
        [SerializeField] private TextMeshProUGUI _outerRadiusText;

        [Header("Pass Level Settings")]
        [SerializeField] private GameObject _passLevelArea;
        [SerializeField] private Slider _passLevelSlider;
        [SerializeField] private TextMeshProUGUI _passLevelText;

        private GuideDataManager _dataManager;
        private TransitionManager _transitionManager;
        private GuidesSettings _settings;
        /// <summary>
        /// Radii in metres, derived from slider values.
        /// </summary>
        private float _innerSphereRadius;
        private float _outerSphereRadius;
        private float _currentOuterLimit = 20;
        /// <summary>
        /// Slider units per metre. A slider value of 100 gives 10.0 m.
        /// </summary>
        private static float SLIDER_INCREMENT = 10;

        private const string PROTECT_GUIDE_ON = "This will save the guide in its current state and prevent any further overwriting, unless toggled off again.\n Are you sure?";
        private const string PROTECT_GUIDE_OFF = "This will enable overwriting of the guide. Are you sure?";

        public static SettingsPanel Instance { get; private set; }

        /// <summary>
        /// The settings button is shown only while in author mode.
        /// </summary>
        public bool ShouldShowSettingsPanelButton => GuidesManager.Instance.IsAuthorMode;

        #region Public Functions

        public override void ShowPanel()
        {
            // The hidden-object, protection and pass-level sections appear only in author mode.
            var isAuthorMode = GuidesManager.Instance.CurrentMode == GuidesManager.Mode.Author;

            _hiddenObjectsArea.SetActive(isAuthorMode);
            _protectGuideArea.SetActive(isAuthorMode);
            _passLevelArea.SetActive(isAuthorMode);

            // Reloads the pass rate from the guide data on every open, dropping any display left
            // from before.
            _passLevelSlider.value = GuidesManager.Instance.DataManager.PassRate;
            _passLevelText.text = $"{_passLevelSlider.value} %";

            // _dataManager stays null until the first successful guide read, so the toggle keeps
            // its previous state until then.
            if (_dataManager != null)
            {
                // Without notify, so syncing the toggle does not raise its event and open the
                // confirmation popup.
                _protectGuideToggle.SetIsOnWithoutNotify(_dataManager.GuideProtected);
            }

            // Opening the panel always clears a pending confirmation and unlocks the toggle.
            _protectGuideToggle.interactable = true;
            _protectGuidePopup.SetActive(false);

            base.ShowPanel();

            if (PlatformHandler.IsVR)
            {
                // In VR the panel moves to the UI's spawn point each time it opens.
                transform.position = GuidesUI.Instance.PanelSpawnPosition;
            }

            // Rebuilt after the sections are switched and the panel is active, so the layout
            // matches what is now visible.
            RebuildLayout();
        }

        public void HiddenObjectsToggled(bool isOn)
        {
            GuidesSettings.Instance.ShowHiddenObjects(isOn, true);
        }

        public void TextAlignmentOptionsToggled(bool isOn)
        {
            GuidesSettings.Instance.SetTextAlignmentOptionsActive(isOn);
        }

        public void ProtectGuideToggled(bool protect)
        {
            // The toggle already shows the new value. The popup asks for confirmation, and its No
            // button puts the toggle back.
            ShowProtectGuidePopup(protect);
            RebuildLayout();
        }

        public void TransitioningToggled(bool isOn)
        {
            if (isOn)
            {
                if(_transitionManager != null)
                {
                    // Turning transitions on sends the stored slider radii to the transition
                    // manager.
                    _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
                }
            }
            else
            {   
                if(_transitionManager != null)
                {
                    // Turning transitions off sends 5000 for both radii instead of the slider
                    // values. The stored radii stay unchanged for when transitions are turned back
                    // on.
                    _transitionManager.UpdateSpheres(5000, 5000);
                }
            }

            // F1 gives one decimal place: a radius of 10 gives "Inner: 10.0m".
            _innerRadiusText.text = $"Inner: {_innerSphereRadius.ToString("F1")}m";
            _outerRadiusText.text = $"Outer: {_outerSphereRadius.ToString("F1")}m";
            _transitioningSettingsArea.SetActive(isOn);
            RebuildLayout();
        }

        public void OnInnerRadiusSliderValueChanged(float value)
        {
            // Example: with outer at 15.0 m, moving the inner slider to 180 gives inner 18.0 m.
            // Outer is raised to 18.0 m and its slider is set to 180 without notify, so the outer
            // handler does not run as well.
            _innerSphereRadius = value / SLIDER_INCREMENT;

            if (_innerSphereRadius > _outerSphereRadius)
            {
                _outerSphereRadius = _innerSphereRadius;
                _outerTransitioningRadiusSlider.SetValueWithoutNotify(value);
            }

            _innerRadiusText.text = $"Inner: {_innerSphereRadius.ToString("F1")}m";
            _outerRadiusText.text = $"Outer: {_outerSphereRadius.ToString("F1")}m";

            if(_transitionManager != null)
            {
                _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        public void OnOuterRadiusSliderValueChanged(float value)
        {
            // Mirror of the inner case: lowering outer below inner pulls inner down to match, so
            // inner never exceeds outer.
            _outerSphereRadius = value / SLIDER_INCREMENT;

            if (_outerSphereRadius < _innerSphereRadius)
            {
                _innerSphereRadius = _outerSphereRadius;
                _innerTransitioningRadiusSlider.SetValueWithoutNotify(value);
            }

            _innerRadiusText.text = $"Inner: {_innerSphereRadius.ToString("F1")}m";
            _outerRadiusText.text = $"Outer: {_outerSphereRadius.ToString("F1")}m";

            if(_transitionManager != null)
            {
                _transitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        public void OnPassLevelSliderValueChanged(float value)
        {
            // The label shows the raw slider value, while the stored pass rate is rounded. A value
            // of 72.6 shows "72.6 %" and stores 73.
            var roundedValue = Mathf.RoundToInt(value);

            _passLevelText.text = $"{value} %";
            GuidesManager.Instance.DataManager.SetPassRate(roundedValue);
        }
        #endregion

        #region Private Functions
        private void ShowProtectGuidePopup(bool protect)
        {
            // The toggle stays locked until Yes or No is pressed, so only one confirmation is
            // pending at a time.
            _protectGuideToggle.interactable = false;
            _protectGuidePopupText.text = protect ? PROTECT_GUIDE_ON : PROTECT_GUIDE_OFF;
            // Clears listeners from any earlier popup, so each press runs only this popup's
            // handlers.
            _yesButton.onClick.RemoveAllListeners();
            _noButton.onClick.RemoveAllListeners();

            if (protect)
            {
                _yesButton.onClick.AddListener(() => OnProtectGuideConfirmed());
                _noButton.onClick.AddListener(() => OnProtectGuideDenied());
                // Listeners run in the order they were added. OnProtectGuideDenied sets the toggle
                // on, and this line then sets it off, so after No the guide's toggle ends off.
                _noButton.onClick.AddListener(() => _protectGuideToggle.SetIsOnWithoutNotify(false));

            }
            else
            {
                _yesButton.onClick.AddListener(() => OnUnprotectGuideConfirmed());
                _noButton.onClick.AddListener(() => OnUnprotectGuideDenied());
                // Likewise, OnUnprotectGuideDenied sets the toggle off and this line then sets it
                // on, so after No the toggle ends on.
                _noButton.onClick.AddListener(() => _protectGuideToggle.SetIsOnWithoutNotify(true));
            }

            _protectGuidePopup.SetActive(true);
            RebuildLayout();
        }

        private void OnUnprotectGuideConfirmed()
        {
            _protectGuideToggle.interactable = true;

            // Clears the protected flag first, then writes the current step through the step
            // panel.
            _dataManager.SetGuideProtected(false);
            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);

            _protectGuidePopup.SetActive(false);
            RebuildLayout();
        }

        private void OnUnprotectGuideDenied()
        {
            _protectGuideToggle.interactable = true;
            _protectGuidePopup.SetActive(false);
            _protectGuideToggle.SetIsOnWithoutNotify(false);

            RebuildLayout();
        }

        /// <summary>
        /// async void: saving continues after the popup button's click handler returns.
        /// </summary>
        private async void OnProtectGuideConfirmed()
        {
            _protectGuideToggle.interactable = true;

            // With no guide data read yet, nothing can be protected, so the toggle goes back to
            // off and the popup closes.
            if (_dataManager == null)
            {
                _protectGuideToggle.SetIsOnWithoutNotify(false);
                _protectGuidePopup.SetActive(false);
                RebuildLayout();
                return;
            }

            _dataManager.SetGuideProtected(true);

            // The guide is saved in its protected state before the current step is written and the
            // popup closes.
            await GuidesUI.QuitPanel.SaveProtectedGuide();
            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
            _protectGuidePopup.SetActive(false);
            RebuildLayout();
        }

        private void OnProtectGuideDenied()
        {
            _protectGuideToggle.interactable = true;
            _protectGuideToggle.SetIsOnWithoutNotify(true);
            _protectGuidePopup.SetActive(false);

            RebuildLayout();
        }

        private void OnSuccessfulGuideRead()
        {
            // Runs on each successful guide read. It takes the new data manager and shows its
            // protection state without raising the toggle's event.
            _dataManager = GuidesManager.Instance.DataManager;
            _protectGuideToggle.SetIsOnWithoutNotify(_dataManager.GuideProtected);
        }

        private void RebuildLayout()
        {
            foreach (var rect in _rectsToUpdate)
            {
                // ForceRebuildLayoutImmediate recalculates each layout in this same frame, not at
                // the next canvas update.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            }
        }
        #endregion

        #region Monobehaviour Callbacks

        /// <summary>
        /// Extra copies are removed and skip the rest of Awake, so Instance keeps the first copy.
        /// </summary>
        protected override void Awake()
        {
            if (Instance != null)
            {
                // Destroy(this) removes only this component, not the GameObject it sits on.
                Destroy(this);
                return;
            }

            base.Awake();
            Instance = this;

            _settings = new GuidesSettings();
        }

        private void Start()
        {
            // The settings button and the transition section exist only in transition mode.
            _settingsPanelButton.SetActive(ApplicationManager.Instance.IsTransitionMode);

            if (ApplicationManager.Instance.IsTransitionMode)
            {
                _transitionManager = BaseTransitionManager.Instance;
                // Slider units: once the change handlers divide by SLIDER_INCREMENT, 100 and 200
                // give radii of 10.0 m and 20.0 m.
                _innerTransitioningRadiusSlider.value = 100;
                _outerTransitioningRadiusSlider.value = 200;
                // Calling the handler directly applies the off state, hiding the settings area and
                // sending 5000 radii. The toggle is then set to off without notify, so the handler
                // does not run a second time.
                TransitioningToggled(false);
                _transitioningToggle.SetIsOnWithoutNotify(false);
            }

            _transitioningArea.SetActive(ApplicationManager.Instance.IsTransitionMode);
            _protectGuidePopup.SetActive(false);

            // Removed in OnDestroy, so a destroyed panel gets no further guide-read events.
            GuidesManager.Instance.OnGuideReadSuccessful += OnSuccessfulGuideRead;

            Initialise();
            RebuildLayout();
            // Hidden objects start off every time the scene starts.
            HiddenObjectsToggled(false);
            // Initialise already hid the panel; this hides it again after the layout rebuild and
            // the hidden-object setting above.
            SetPanelIsShowing(false);
        }

        protected override void OnDestroy()
        {
            GuidesManager.Instance.OnGuideReadSuccessful -= OnSuccessfulGuideRead;
            base.OnDestroy();
        }
        #endregion
    }
}

/*
 * Lets the user pick a loaded model and a tree level, and reports the paging of the labels a label
 * manager generates for that choice. CreateModelButton adds one button per model to a dictionary
 * keyed by model, so ModelDeleted can destroy the matching button; picking a model rebuilds the
 * level buttons, and picking a level asks the manager to generate labels. RefreshUI reads the
 * manager's page, page size and label count to fill the status text and switch the paging, expand
 * and hide buttons. The maximum label count is taken from settings in Start and later from the
 * on-screen keyboard when it closes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Tallafen.Guides.Labels;
using XR.Keyboard;

namespace Tallafen.Guides.UI
{
    public class LabelsPanel : GuidesBasePanel
    {
        public Action OnHideLabels;

        [Header("Panel Object")]
        [SerializeField]
        private GameObject _panelObject;

        [Header("Button Prefabs")]
        [SerializeField]
        private GameObject _buttonPrefab;
        [SerializeField]
        private GameObject _levelButtonPrefab;

        [Header("Button Containers")]
        [SerializeField]
        private GameObject _modelButtonOverlayObject;
        [SerializeField]
        private GameObject _levelButtonOverlayObject;
        [SerializeField]
        private Transform _modelButtonContainer;
        [SerializeField]
        private Transform _levelButtonContainer;

        [Header("Dependent Elements")]
        [SerializeField]
        private TextMeshProUGUI _selectedModelText;
        [SerializeField]
        private Image _selectedModelThumbnail;
        [SerializeField]
        private TextMeshProUGUI _selectedLevelText;
        [SerializeField]
        private TextMeshProUGUI _labelsShowingText;
        [SerializeField]
        private GameObject _hideAllLabelsButton;
        [SerializeField]
        private GameObject _expandLabelsButton;
        [SerializeField]
        private GameObject _nextNodesButton;
        [SerializeField]
        private GameObject _previousNodesButton;

        [Header("Maximum Labels Input")]
        [SerializeField]
        private TMP_Text _maximumLabelsText;
        [SerializeField]
        private TMP_InputField _maximumLabelsInput;
        [SerializeField]
        private GameObject _maximumLabelsInputPanel;


        private LabelManager _labelManager;
        /// <summary>
        /// One button per model; CreateModelButton uses Add, so a second button for the same model
        /// throws.
        /// </summary>
        private Dictionary<GuidesObject, GameObject> modelButtons = new Dictionary<GuidesObject, GameObject>();
        private GuidesObject _modelSelected;
        private KeyboardViewModel _keyboard;

        private const string INFO_TEXT = "Select a model and tree level to view labels.";
        private const string UNSELECTED_TEXT = "Click to select";

        /// <summary>
        /// Set in Awake; if several panels exist, the last to wake is the one kept.
        /// </summary>
        public static LabelsPanel Instance { get; private set; }

        public bool ShowLabelPanelButton
        {
            get
            {
                // True while at least one model button exists.
                return modelButtons.Count > 0;
            }
        }

        /// <summary>
        /// Called when the labels panel is shown or hidden.
        /// </summary>
        /// <param name="active"></param>
        public void SetLabelsPanelActive(bool active)
        {
            // The UI is refreshed before showing; the panel is moved one unit along the main
            // camera's forward vector on every call, including when hiding.
            if (active)
                RefreshUI();

            _panelObject.transform.position = Camera.main.transform.position + Camera.main.transform.forward;
            _panelObject.SetActive(active);
        }

        /// <summary>
        /// Called when the settings panel is shown or hidden
        /// </summary>
        /// <param name="active"></param>
        public void SetSettingsPanelActive(bool active)
        {
            _maximumLabelsInputPanel.SetActive(active);
        }

        public void ExpandAllLabels()
        {
            _labelManager.ExpandLabels();
        }

        public void DestroyLabels(bool byUser = true)
        {
            _labelManager.DestroyLabels();
            // Only the labels and the level text are reset; the selected model stays.
            _selectedLevelText.text = UNSELECTED_TEXT;
        }

        public void CreateModelButton(GuidesObject model)
        {
            //create a button for each model that is loaded into the scene and link to its meta data
            GameObject button = Instantiate(_buttonPrefab, _modelButtonContainer);
            // The prefab must hold a TextMeshProUGUI child and, under its first child, an object
            // named Thumbnail with an Image.
            button.GetComponentInChildren<TextMeshProUGUI>().text = model.Name;
            button.transform.GetChild(0)
                .Find("Thumbnail").GetComponent<Image>().sprite = model.Thumbnail;
            // The listener captures this button and model, so each button passes its own pair.
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                ModelButtonClicked(button, model);
            });
            modelButtons.Add(model, button);
            // The current step is rewritten in the step panel whenever the set of model buttons
            // changes, here and in ModelDeleted.
            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
        }

        /// <summary>
        /// Called when a model is deleted  .
        /// </summary>
        /// <param name="model"></param>
        public void ModelDeleted(GuidesObject model)
        {
            // A model without a button is skipped, and the other steps still run.
            if (modelButtons.ContainsKey(model))
            {
                Destroy(modelButtons[model]);
                modelButtons.Remove(model);
            }

            // Deleting the selected model clears the level buttons; _modelSelected itself is not
            // changed here.
            if (_modelSelected == model)
            {
                ClearLevelPanel();
            }

            if (modelButtons.Count == 0)
            {
                // Once the last model button is gone the panel is hidden.
                SetLabelsPanelActive(false);
            }

            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
        }

        /// <summary>
        /// Called when the next labels button is clicked.
        /// </summary>
        public void NextButtonClicked()
        {
            // Paging is kept by the label manager; this panel only refreshes its text afterwards.
            _labelManager.NextPage();
            RefreshUI();
        }

        /// <summary>
        /// Called when the previous labels button is clicked.
        /// </summary>
        public void PreviousButtonClicked()
        {
            _labelManager.PreviousPage();
            RefreshUI();
        }

        /// <summary>
        /// Called when the maximum labels text is clicked.
        /// </summary>
        public void OnLabelTextClicked()
        {
            // The keyboard is fetched on demand; OnKeyboardClosed removes itself after one close.
            if (!_keyboard)
                _keyboard = ApplicationManager.Instance.KeyboardVM;
            _keyboard.KeyboardClosed += OnKeyboardClosed;
        }

        /// <summary>
        /// Call to refresh the UI.
        /// </summary>
        public void RefreshUI()
        {
            // Fetched lazily so RefreshUI works even when SetLabelsPanelActive calls it before
            // Start.
            if (_labelManager == null)
                _labelManager = LabelManager.Instance;

            _maximumLabelsText.text = string.Format("Maximum Labels: {0}",
                Tallafen.Guides.Labels.LabelManager.Instance.MaximumLabels.ToString());

            _expandLabelsButton.gameObject.SetActive(_labelManager.ModelLabelsShowing);
            _hideAllLabelsButton.gameObject.SetActive(_labelManager.ModelLabelsShowing);

            if (_labelManager.ModelLabelsShowing)
            {
                // Example: page 2 with a maximum of 10 and 25 labels gives first 20 and last 30,
                // clamped to 25, shown as "20 - 25 / 25"; first is a zero-based offset.
                int first = _labelManager.CurrentPage * _labelManager.MaximumLabels;
                int last = first + _labelManager.MaximumLabels;
                last = last > _labelManager.LabelsThisLevel.Count ? _labelManager.LabelsThisLevel.Count : last;
                _labelsShowingText.text = string.Format("Showing labels \n {0} - {1} / {2}",
                    first, last, _labelManager.LabelsThisLevel.Count);
            }
            else
            {
                _labelsShowingText.text = INFO_TEXT;
            }


            // The paging buttons are shown only when the manager reports more than one page.
            _previousNodesButton.SetActive(_labelManager.MaxPages > 1);
            _nextNodesButton.SetActive(_labelManager.MaxPages > 1);
        }


        private void ModelButtonClicked(GameObject button, GuidesObject model)
        {
            // Existing labels are destroyed before the level buttons are rebuilt for the new
            // model, and the level text goes back to unselected.
            LabelManager.Instance.DestroyLabels();
            PopulateLevelPanel(model.MaxTreeLevel);
            _modelSelected = model;
            _selectedModelText.text = model.Name;
            _selectedModelThumbnail.sprite = model.Thumbnail;
            _selectedLevelText.text = UNSELECTED_TEXT;
            _modelButtonOverlayObject.SetActive(false);
            RefreshUI();
        }

        private void SetMaximumLabels(string keyboardInput)
        {
            int labels;
            // Input that is not a number leaves the maximum as it was, but the settings panel is
            // still closed and the UI refreshed.
            if (int.TryParse(keyboardInput, out labels))
            {
                _labelManager.SetMaximumLabels(labels);
            }

            _maximumLabelsInputPanel.SetActive(false);

            if (_labelManager.ModelLabelsShowing)
            {
                // Page boundaries move with the maximum, so shown labels restart from the first
                // page and are reactivated.
                _labelManager.GoToFirstPage();
                _labelManager.SetLabelsActiveState(true);
            }

            RefreshUI();
        }

        private void OnKeyboardClosed(KeyboardViewModel keyboardVM)
        {
            // The keyboard's field text is applied first, then the handler unsubscribes so it runs
            // once per click on the label text.
            SetMaximumLabels(_keyboard.InputField.text);
            _keyboard.KeyboardClosed -= OnKeyboardClosed;
        }

        /// <summary>
        /// Called when a level number button is clicked, or all leaf nodes is clicked.
        /// </summary>
        /// <param name="allLeafNodes"></param>
        /// <param name="levelButton"></param>
        private void LevelButtonClicked(bool allLeafNodes, GameObject levelButton)
        {
            // Buttons are created as Level 1 to N and then All Leaf Nodes, so sibling index 0
            // gives level 1 and the All Leaf Nodes button, at index N, gives level N + 1.
            int level = levelButton.transform.GetSiblingIndex() + 1;

            LabelManager.Instance.GenerateLabelsForGuidesObject(_modelSelected, level);

            _selectedLevelText.text = $"Level {level}";
            _levelButtonOverlayObject.SetActive(false);
            RefreshUI();
        }

        private void PopulateLevelPanel(int numberOfLevels)
        {
            foreach (Transform child in _levelButtonContainer)
            {
                // Destroy takes effect at the end of the frame, so the old buttons are still
                // children until then.
                Destroy(child.gameObject);
            }
            // A MaxTreeLevel of 3 gives Level 1, Level 2, Level 3 and All Leaf Nodes; 0 gives only
            // All Leaf Nodes.
            for (int i = 1; i <= numberOfLevels; i++)
            {
                GameObject levelButton =
                    Instantiate(_levelButtonPrefab, _levelButtonContainer);
                levelButton.GetComponentInChildren<TextMeshProUGUI>().text =
                    string.Format("Level {0}", i.ToString());
                // levelButton is declared inside the loop, so each listener captures its own
                // button.
                levelButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    LevelButtonClicked(false, levelButton);
                });
            }
            GameObject allLeafNodes =
                Instantiate(_levelButtonPrefab, _levelButtonContainer);
            allLeafNodes.GetComponentInChildren<TextMeshProUGUI>().text =
                string.Format("All Leaf Nodes");
            allLeafNodes.GetComponent<Button>().onClick.AddListener(() =>
            {
                LevelButtonClicked(true, allLeafNodes);
            });
        }

        private void ClearLevelPanel()
        {
            foreach (Transform child in _levelButtonContainer)
            {
                Destroy(child.gameObject);
            }
            // RefreshUI afterwards sets these two buttons again from ModelLabelsShowing, so they
            // reappear if labels are still showing.
            _hideAllLabelsButton.SetActive(false);
            _expandLabelsButton.SetActive(false);
            RefreshUI();
        }

        private void ClearPanel()
        {
            // Runs on return to the title screen: the model buttons are destroyed, then the level
            // panel, selection texts and thumbnail are reset.
            foreach (Transform child in _modelButtonContainer)
            {
                Destroy(child.gameObject);
            }
            ClearLevelPanel();
            _modelSelected = null;
            _selectedModelText.text = UNSELECTED_TEXT;
            _selectedLevelText.text = UNSELECTED_TEXT;
            _selectedModelThumbnail.gameObject.SetActive(false);
            RefreshUI();
        }

        private void Awake()
        {
            // The panel and the settings input start hidden until SetLabelsPanelActive or
            // SetSettingsPanelActive is called.
            Instance = this;
            _panelObject.SetActive(false);
            SetSettingsPanelActive(false);
        }

        private void Start()
        {
            _labelManager = LabelManager.Instance;

            GuidesManager.Instance.OnReturnToTitle += ClearPanel;

            // The settings value is turned into a string and passed through the same path as
            // keyboard input, which also closes the settings panel and refreshes the UI.
            SetMaximumLabels(GuidesSettings.Instance.MaximumLabels.ToString());

            _selectedModelText.text = UNSELECTED_TEXT;
            _selectedLevelText.text = UNSELECTED_TEXT;
            _selectedModelThumbnail.gameObject.SetActive(false);

            // Cached here; OnLabelTextClicked fetches it again if it is still missing.
            _keyboard = ApplicationManager.Instance.KeyboardVM;
        }

        private void OnDestroy()
        {
            // Unsubscribes the handler added in Start.
            GuidesManager.Instance.OnReturnToTitle -= ClearPanel;
        }
    }
}

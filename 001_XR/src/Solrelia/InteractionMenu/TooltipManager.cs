/*
 * Shows one tooltip panel, filled by one of three ShowTooltip entry points that all pass through
 * SetTooltip, and times it with two deadlines that Update checks each frame. A show request
 * schedules the panel to appear after a delay, or pushes back the hide deadline if the panel is
 * already showing. Once shown, the panel hides when that deadline passes or its menu selectable
 * stops being interactable. While the panel is active, LateUpdate keeps it pinned to the target
 * rectangle. HideTooltip clears the content and disables the component until the next show
 * request.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.InteractionMenu
{
    public class TooltipManager : MonoBehaviour, ITooltipManager
    {
        /// <summary>
        /// Set in Initialise, so it refers to the last instance to run Initialise and stays null
        /// until one has.
        /// </summary>
        public static TooltipManager Instance { get; private set; }

        [Header("Tooltip")]
        [SerializeField] private GameObject _tooltipPanel;
        [SerializeField] private TextMeshProUGUI _tooltipNameText;
        [SerializeField] private TextMeshProUGUI _tooltipDescriptionText;
        [SerializeField] private float _waitToTurnTooltipOn = 0.5f;
        [SerializeField] private float _waitToTurnTooltipOff = 5f;
        [SerializeField] private Color _tooltipBackgroundColor = Color.grey;
        [SerializeField] private Color _tooltipFontColor = Color.white;

        public UITooltipBehaviour CurrentTooltipBehaviour => _currentTooltipBehaviour;

        /// <summary>
        /// HideTooltip restores these sizes after a caller-supplied font size has overridden both
        /// texts.
        /// </summary>
        private int _defaultNameSize = 24;
        private int _defaultDescriptionSize = 16;
        private InteractionMenuSelectable _currentTargetSelectable;
        private RectTransform _currentTargetRectTransform;
        private bool _matchTargetZRotation = true;

        private bool _hasInitialised = false;
        private CanvasGroup _canvasGroup;
        private Image _tooltipBackgroundImage;
        /// <summary>
        /// Time.time deadlines, where zero means nothing is pending; that is why Update checks each
        /// one for being greater than zero.
        /// </summary>
        private float _timeToTurnTooltipOn = 0;
        private float _timeToTurnTooltipOff = 0;

        private UITooltipBehaviour _currentTooltipBehaviour;

        private void Awake() => Initialise();

        /// <summary>
        /// Guarded by _hasInitialised, so calling it before or after Awake fetches the panel's
        /// Image and CanvasGroup and claims Instance only once.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised == false)
            {
                Instance = this;
                _tooltipBackgroundImage = _tooltipPanel.GetComponent<Image>();
                _canvasGroup = _tooltipPanel.GetComponent<CanvasGroup>();

                _hasInitialised = true;
            }
        }

        private void Update()
        {
            // Example with the default delays: a request at Time.time 10 sets the show deadline to
            // 10.5, and here the panel turns on at 10.5 with a hide deadline of 15.5. The panel is
            // activated at alpha 0, and the coroutine makes it opaque later.
            if (_timeToTurnTooltipOn > 0 && Time.time > _timeToTurnTooltipOn)
            {
                _timeToTurnTooltipOn = 0;
                _timeToTurnTooltipOff = Time.time + _waitToTurnTooltipOff;
                _canvasGroup.alpha = 0;
                _tooltipPanel.SetActive(true);

                StartCoroutine(ShowTooltipPanelNextFrame());
            }

            if (_timeToTurnTooltipOff > 0)
            {
                if (Time.time > _timeToTurnTooltipOff)
                {
                    _timeToTurnTooltipOff = 0;
                    _tooltipPanel.SetActive(false);
                }

                // Only ShowTooltipOnSelectable sets this target. Tooltips from the other overloads
                // close only on the deadline or through HideTooltip.
                if (_currentTargetSelectable != null && _currentTargetSelectable.IsInteractable == false)
                {
                    _timeToTurnTooltipOff = 0;
                    _tooltipPanel.SetActive(false);
                }
            }
        }

        private void LateUpdate()
        {
            // Repositioning every frame keeps the tooltip on a moving target. After HideTooltip
            // clears the target, UpdateTooltipPosition returns at once.
            if (_tooltipPanel.activeInHierarchy == true)
                UpdateTooltipPosition();
        }

        //Show tooltip on non-InteractionMenu UGUI element
        public void ShowTooltip(string name, string description, RectTransform targetRect)
        {
            _currentTargetSelectable = null;
            _currentTooltipBehaviour = null;

            SetTooltip(name, description, targetRect);
        }

        //Show a tooltip that can be manipulated by the Menu
        public void ShowTooltip(UITooltipBehaviour tooltip, int fontSize = 0)
        {
            _currentTargetSelectable = null;
            // Only this overload keeps a behaviour for CurrentTooltipBehaviour and passes a font
            // size and its own Z-rotation choice. The other overloads use the defaults.
            _currentTooltipBehaviour = tooltip;

            SetTooltip(tooltip.Name, tooltip.Description, tooltip.Rect, fontSize, tooltip.TooltipMatchesZRotation);
        }

        //Show a tooltip on another InteractionMenu UI element
        public void ShowTooltipOnSelectable(InteractionMenuSelectable targetSelectable)
        {
            _currentTargetSelectable = targetSelectable;
            _currentTooltipBehaviour = null;

            SetTooltip(targetSelectable.TooltipName, targetSelectable.TooltipDescription, targetSelectable.SelectableRect);
        }

        /// <summary>
        /// A fontSize of 0 leaves the current text sizes unchanged. Each text object is hidden when
        /// its string is null or empty.
        /// </summary>
        private void SetTooltip(string name, string description, RectTransform targetTransform, int fontSize = 0, bool matchTargetZRotation = true)
        {
            //Set values
            _tooltipNameText.text = name;
            _tooltipDescriptionText.text = description;

            //Check if we are using a font size at runtime
            if (fontSize != 0)
            {
                _tooltipDescriptionText.fontSize = fontSize;
                _tooltipNameText.fontSize = fontSize;
            }

            //Store value
            _matchTargetZRotation = matchTargetZRotation;

            //Set active values
            _tooltipNameText.gameObject.SetActive(!string.IsNullOrEmpty(name));
            _tooltipDescriptionText.gameObject.SetActive(!string.IsNullOrEmpty(description));

            //Store transform value;
            _currentTargetRectTransform = targetTransform;

            //Position and rotation
            UpdateTooltipColors();
            UpdateTooltipPosition();

            //Reset the timer if we are already on
            if (_tooltipPanel.activeInHierarchy == true)
            {
                // When the panel is already visible, only the hide deadline moves out again; the
                // show delay is not restarted.
                _timeToTurnTooltipOff = Time.time + _waitToTurnTooltipOff;
            }
            else
            {
                _timeToTurnTooltipOn = Time.time + _waitToTurnTooltipOn;
            }
            // Turns Update and LateUpdate back on after HideTooltip has disabled them.
            enabled = true;
        }

        public void HideTooltip()
        {
            _currentTargetSelectable = null;

            _tooltipDescriptionText.fontSize = _defaultDescriptionSize;
            _tooltipNameText.fontSize = _defaultNameSize;

            _tooltipNameText.text = "";
            _tooltipDescriptionText.text = "";
            _tooltipNameText.gameObject.SetActive(false);
            _tooltipDescriptionText.gameObject.SetActive(false);
            _currentTargetRectTransform = null;

            // Text and font sizes are reset on every call, but the timers and the panel are reset
            // only while the component is enabled. Disabling it also runs OnDisable, which
            // deactivates the panel.
            if (enabled == false)
                return;

            _timeToTurnTooltipOn = 0;
            _timeToTurnTooltipOff = 0;

            _tooltipPanel.SetActive(false);

            enabled = false;
        }

        private void OnDisable() => _tooltipPanel.SetActive(false);

        private void UpdateTooltipColors()
        {
            _tooltipNameText.color = _tooltipFontColor;
            _tooltipDescriptionText.color = _tooltipFontColor;
            _tooltipBackgroundImage.color = _tooltipBackgroundColor;
        }

        private IEnumerator ShowTooltipPanelNextFrame()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = _tooltipPanel.GetComponent<CanvasGroup>();
            }

            // Two end-of-frame waits keep the newly activated panel transparent for those frames,
            // during which LateUpdate positions it. Afterwards alpha returns to 1 and the canvases
            // are rebuilt.
            yield return new WaitForEndOfFrame();

            yield return new WaitForEndOfFrame();

            _canvasGroup.alpha = 1;
            Canvas.ForceUpdateCanvases();
        }

        private void UpdateTooltipPosition()
        {
            if (_currentTargetRectTransform == null)
                return;

            // Takes the bottom-left corner of the target rect in its local space and converts it
            // to world space; the tooltip's own pivot is placed there.
            Vector3 pos = new Vector3(_currentTargetRectTransform.rect.xMin, _currentTargetRectTransform.rect.yMin, 0);
            Vector3 parentPos = _currentTargetRectTransform.TransformPoint(pos);

            //Match target rotation
            transform.rotation = _currentTargetRectTransform.transform.rotation;
            if (_matchTargetZRotation == false)
            {
                //Only match X and Y to keep tooltip upright
                transform.eulerAngles = new Vector3(transform.eulerAngles.x, transform.eulerAngles.y, 0);
            }

            //Set position
            transform.position = parentPos;
        }
    }
}

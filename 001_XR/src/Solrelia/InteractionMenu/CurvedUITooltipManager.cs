/*
 * Shows one shared tooltip panel beside a target UI rect, on a timer, and keeps it inside the
 * target's canvas. Each Show method passes its text and target to SetTooltip. SetTooltip fills the
 * texts, moves the panel onto the target's CurvedUI canvas, positions it, sets a show or hide
 * deadline and enables the component. Update then reveals the panel after _waitToTurnTooltipOn
 * seconds and hides it after _waitToTurnTooltipOff, while LateUpdate keeps it on the target.
 * HideTooltip clears the texts, parents the panel back under this object and disables the
 * component until the next Show call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CurvedUI;
using XR.External;
using XR.UI;
using Solrelia.GraphicsSettings;

namespace Solrelia.InteractionMenu
{
    public class CurvedUITooltipManager : MonoBehaviour {
        #region Singleton Holder
        /// <summary>
        /// Set in Initialise and cleared in OnDestroy; if several instances initialise, Instance
        /// holds the last one.
        /// </summary>
        public static CurvedUITooltipManager Instance { get; private set; }
        #endregion Singleton Holder
        [Header("Tooltip")]
        [SerializeField] private GameObject _tooltipPanel = null;
        [SerializeField] private TextMeshProUGUI _tooltipNameText = null;
        [SerializeField] private TextMeshProUGUI _tooltipDescriptionText = null;
        private RectTransform _tooltipRectTransform = null;
        /// <summary>
        /// While this is set, Update hides the panel as soon as this selectable stops being
        /// interactable.
        /// </summary>
        private InteractionMenuSelectable _currentTargetSelectable = null;
        /// <summary>
        /// Its sizeDelta bounds the panel in UpdateTooltipPosition; when it is null that clamping
        /// is skipped.
        /// </summary>
        private RectTransform _currentTargetCanvasRectTransform = null;
        private RectTransform _currentTargetRectTransform = null;
        [SerializeField] private float _waitToTurnTooltipOn = 0.5f;
        [SerializeField] private float _waitToTurnTooltipOff = 5.0f;
        private bool _hasInitialised = false;
        [SerializeField] private Color _tooltipBackgroundColor = Color.grey;
        [SerializeField] private Color _tooltipFontColor = Color.white;
        private CanvasGroup _canvasGroup = null;
        private Image _tooltipBackgroundImage = null;
        /// <summary>
        /// Time.time deadlines, where 0 means none is pending; Update tests them with &gt; 0.
        /// </summary>
        private float _timeToTurnTooltipOn = 0.0f;
        private float _timeToTurnTooltipOff = 0.0f;
        [SerializeField] private float _canvasEdgePadding = 50.0f;
        /// <summary>
        /// HideTooltip restores these sizes, so a font size passed to one ShowTooltip call does not
        /// carry into the next.
        /// </summary>
        private int _defaultNameSize = 24;
        private int _defaultDescriptionSize = 16;
        private bool _matchTargetZRotation = true;
        /// <summary>
        /// The _hasInitialised guard makes repeated calls harmless. It must run before any Show
        /// call, because SetTooltip and Update use the Image, CanvasGroup and RectTransform cached
        /// here.
        /// </summary>
        public void Initialise() {
            if(!_hasInitialised) {
                Instance = this;
                _tooltipBackgroundImage = _tooltipPanel.GetComponent<Image>();
                _canvasGroup = _tooltipPanel.GetComponent<CanvasGroup>();
                _tooltipRectTransform = _tooltipPanel.GetComponent<RectTransform>();
                HideTooltip();
                _hasInitialised = true;
            }
        }
        private UITooltipBehaviour _currentTooltipBehaviour = null;
        public UITooltipBehaviour CurrentTooltipBehaviour { get { return _currentTooltipBehaviour; } }

        public void ShowTooltip(string name, string description, RectTransform targetRect) {
            _currentTargetSelectable = null;
            _currentTooltipBehaviour = null;
            SetTooltip(name, description, targetRect);
        }
        /// <summary>
        /// A fontSize of 0 keeps the current text size; any other value applies to both name and
        /// description until HideTooltip.
        /// </summary>
        public void ShowTooltip(UITooltipBehaviour tooltip, int fontSize = 0) {
            _currentTargetSelectable = null;
            _currentTooltipBehaviour = tooltip;
            SetTooltip(tooltip.Name, tooltip.Description, tooltip.Rect, fontSize, tooltip.TooltipMatchesZRotation);
        }
        public void ShowTooltipOnSelectable(InteractionMenuSelectable targetSelectable) {
            _currentTargetSelectable = targetSelectable;
            _currentTooltipBehaviour = null;
            SetTooltip(targetSelectable.TooltipName, targetSelectable.TooltipDescription, targetSelectable.SelectableRect);
        }
        public void ShowTooltipTooltip(GraphicsSettingsTooltip tooltip) {
            _currentTooltipBehaviour = null;
            SetTooltip(tooltip.TooltipName, tooltip.TooltipDescription, tooltip.TooltipRectTransform);
        }
        public void HideTooltip() {
            _currentTargetSelectable = null;
            _tooltipDescriptionText.fontSize = _defaultDescriptionSize;
            _tooltipNameText.fontSize = _defaultNameSize;
            _tooltipNameText.text = "";
            _tooltipDescriptionText.text = "";
            _tooltipNameText.gameObject.SetActive(false);
            _tooltipDescriptionText.gameObject.SetActive(false);
            _currentTargetRectTransform = null;
            // Reparenting with worldPositionStays false moves the panel off the target's canvas
            // and back under this object.
            _tooltipPanel.transform.SetParent(this.transform, false);
            // While the component is disabled, OnDisable has already deactivated the panel, so
            // this early return skips the timer reset and the deactivation.
            if(!enabled) { return; }
            _timeToTurnTooltipOn = 0.0f;
            _timeToTurnTooltipOff = 0.0f;
            _tooltipPanel.SetActive(false);
            enabled = false;
        }
        private void SetTooltip(string name, string description, RectTransform targetTransform, int fontSize = 0, bool matchTargetZRotation = true) {
            _tooltipNameText.text = name;
            _tooltipDescriptionText.text = description;
            if(fontSize != 0) {
                _tooltipDescriptionText.fontSize = fontSize;
                _tooltipNameText.fontSize = fontSize;
            }
            _matchTargetZRotation = matchTargetZRotation;
            // An empty or null string hides that text object; for example, a name with an empty
            // description shows only the name line.
            _tooltipNameText.gameObject.SetActive(!string.IsNullOrEmpty(name));
            _tooltipDescriptionText.gameObject.SetActive(!string.IsNullOrEmpty(description));
            _currentTargetRectTransform = targetTransform;
            // The panel is reparented onto the target's CurvedUI canvas so it curves with it.
            // Without a CurvedUISettings parent, the target's root canvas rect is used for bounds.
            CurvedUISettings curved = _currentTargetRectTransform.GetComponentInParent<CurvedUISettings>();
            if(curved != null) {
                _currentTargetCanvasRectTransform = curved.GetComponent<RectTransform>();
                Transform parentCanvasTransform = curved.transform;
                _tooltipPanel.transform.SetParent(parentCanvasTransform, false);
            } else {
                // In this branch the panel keeps its current parent. With no Canvas above the
                // target at all, the canvas rect is null and the panel is anchored without
                // clamping.
                Canvas targetCanvas = _currentTargetRectTransform.GetComponentInParent<Canvas>();
                _currentTargetCanvasRectTransform = targetCanvas != null ? targetCanvas.rootCanvas.GetComponent<RectTransform>() : null;
            }
            UpdateTooltipColors();
            UpdateTooltipPosition();
            // An already visible panel shows the new text at once and only has its hide deadline
            // pushed back; a hidden one starts the show delay. With the defaults at Time.time 10,
            // a hidden panel appears after 10.5 and a visible one hides after 15.
            if(_tooltipPanel.activeInHierarchy) {
                _timeToTurnTooltipOff = Time.time + _waitToTurnTooltipOff;
            } else {
                _timeToTurnTooltipOn = Time.time + _waitToTurnTooltipOn;
            }
            enabled = true;
        }
        private void UpdateTooltipColors() {
            _tooltipNameText.color = _tooltipFontColor;
            _tooltipDescriptionText.color = _tooltipFontColor;
            _tooltipBackgroundImage.color = _tooltipBackgroundColor;
        }
        /// <summary>
        /// Update activates the panel at alpha 0 before starting this. Waiting two frame ends gives
        /// LateUpdate time to reposition the active panel, so the first visible frame uses the
        /// updated position.
        /// </summary>
        private IEnumerator ShowTooltipPanelNextFrame() {
            if(_canvasGroup == null) { _canvasGroup = _tooltipPanel.GetComponent<CanvasGroup>(); }
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            _canvasGroup.alpha = 1.0f;
            Canvas.ForceUpdateCanvases();
        }
        /// <summary>
        /// Puts the panel's pivot on the target rect's bottom-left corner in world space. When
        /// canvas bounds are known, it then shifts the panel left and up by however far its offsets
        /// pass the canvas size minus _canvasEdgePadding.
        /// </summary>
        private void UpdateTooltipPosition() {
            Vector3 localPos = new Vector3(_currentTargetRectTransform.rect.xMin, _currentTargetRectTransform.rect.yMin, 0.0f);
            Vector3 worldPos = _currentTargetRectTransform.TransformPoint(localPos);
            _tooltipPanel.transform.position = worldPos;
            if(_currentTargetCanvasRectTransform == null) { return; }
            Vector2 canvasSize = _currentTargetCanvasRectTransform.sizeDelta;
            // The offsets are read after the first placement, so they describe the panel at the
            // target corner. Example: a 1000x600 canvas with padding 50 gives limits of 950 and
            // 550. With offsetMax.x 1010 and offsetMin.y -500, xExtend is 60 and yExtend is -50,
            // which is clamped to 0, so the panel moves 60 units left and not vertically.
            if(_tooltipRectTransform.offsetMax.x > (canvasSize.x - _canvasEdgePadding) ||
                Mathf.Abs(_tooltipRectTransform.offsetMin.y) > (canvasSize.y - _canvasEdgePadding)) {
                float xExtend = _tooltipRectTransform.offsetMax.x - (canvasSize.x - _canvasEdgePadding);
                float yExtend = Mathf.Abs(_tooltipRectTransform.offsetMin.y) - (canvasSize.y - _canvasEdgePadding);
                // An axis within its limit gives a negative overshoot; clamping it to zero stops
                // that axis moving the panel the other way.
                xExtend = Mathf.Max(0.0f, xExtend);
                yExtend = Mathf.Max(0.0f, yExtend);
                localPos = new Vector3(_currentTargetRectTransform.rect.xMin - xExtend, 
                    _currentTargetRectTransform.rect.yMin + yExtend, 0.0f);
                worldPos = _currentTargetRectTransform.TransformPoint(localPos);
                _tooltipPanel.transform.position = worldPos;
            }
        }
        #region Monobehaviour Methods
        private void Awake() {
            Initialise();
        }
        private void OnDisable() {
            _tooltipPanel.SetActive(false);
        }
        private void Update() {
            // Once the show deadline passes, the hide deadline is set from now and the panel is
            // activated while transparent; the coroutine then reveals it.
            if(_timeToTurnTooltipOn > 0.0f) {
                if(Time.time > _timeToTurnTooltipOn) {
                    _timeToTurnTooltipOn = 0.0f;
                    _timeToTurnTooltipOff = Time.time + _waitToTurnTooltipOff;
                    _canvasGroup.alpha = 0.0f;
                    _tooltipPanel.SetActive(true);
                    StartCoroutine(ShowTooltipPanelNextFrame());
                }
            }
            if(_timeToTurnTooltipOff > 0.0f) {
                if(Time.time > _timeToTurnTooltipOff) {
                    _timeToTurnTooltipOff = 0.0f;
                    _tooltipPanel.SetActive(false);
                }
                // This check runs every frame while a hide deadline is pending, so a selectable
                // that becomes non-interactable loses its tooltip at once instead of after the
                // wait.
                if(_currentTargetSelectable != null && !_currentTargetSelectable.IsInteractable) {
                    _timeToTurnTooltipOff = 0.0f;
                    _tooltipPanel.SetActive(false);
                }
            }
        }
        /// <summary>
        /// Repositioning every frame keeps the panel on its target when the target or its curved
        /// canvas moves.
        /// </summary>
        private void LateUpdate() {
            if(_tooltipPanel.activeInHierarchy) {
                UpdateTooltipPosition();
            }
        }
        private void OnDestroy() {
            HideTooltip();
            Instance = null;
        }
        #endregion Monobehaviour Methods
    }
}

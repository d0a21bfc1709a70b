/*
 * Abstract base for hand-held layout tools. It holds the inspector-set name, icon, description and
 * list of preset widths, and tracks which of three width modes (preset, slider, typed text) is
 * current, keeping a cached value for each mode. When a tool is equipped or unequipped, it parents
 * the tool object under the tool manager's slot or back under its container. Initialise is guarded
 * so it runs its body once, and SetEquippedState and SetValues call it themselves. Subclasses call
 * base Initialise and then SetValues to supply their fallback equip offsets.
 */
using System;
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;


namespace XR.ProductionLayout
{
    public abstract class LayoutTool : MonoBehaviour
    {
        public enum WidthType
        {
            Preset, Slider, Text
        }

        [Header("Layout Tool Fields")]
        [SerializeField]
        protected string _toolName = "";
        [SerializeField]
        private Sprite _toolIcon = null;
        [SerializeField]
        [TextArea(0, 5)]
        private string _toolDescription;
        [SerializeField]
        private int _widthIndex;
        [SerializeField]
        private List<float> _availableWidths;

        [Tooltip("The physical object.")]
        [SerializeField]
        private GameObject _toolObject = null;

        [Tooltip("The position and direction for the CUIRaycaster to emit from.")]
        [SerializeField]
        private Transform _rayOrigin;

        [Header("Tool Grip Locator")]
        [SerializeField]
        private Transform _toolGripLocator;
        
        public string Name => _toolName;
        public Transform RayOrigin => _rayOrigin;
        public Vector3 PositionOffset { get; private set; }
        public Vector3 RotationOffset { get; private set; }
        public Sprite IconSprite => _toolIcon;
        public string Description => _toolDescription;
        public List<float> AvailableWidths => _availableWidths;

        public int CurrentWidthIndex => _widthIndex;
        //When changing width either in preset or slider mode, cache the value for easier switching in the future
        private float _currentWidthPreset;
        private float _currentWidthSlider;
        private float _currentWidthText;

        /// <summary>
        /// Picks the cached value for the current width mode; Preset and any other value fall
        /// through to the preset cache.
        /// </summary>
        public float CurrentWidth
        {
            get
            {
                switch (ToolWidthType)
                {
                    case WidthType.Slider:
                        return _currentWidthSlider;
                    case WidthType.Text:
                        return _currentWidthText;
                    case WidthType.Preset:
                    default:
                        return _currentWidthPreset;
                }
            }
        }

        public float CurrentSliderWidth => _currentWidthSlider;
        public float CurrentTextWidth => _currentWidthText;

        public WidthType ToolWidthType { get; private set; }

        /// <summary>
        /// Protected so subclass Initialise overrides can skip their own setup once the base has
        /// run.
        /// </summary>
        protected bool _hasInitialised;
        protected GameObject ToolObject => _toolObject;

        private ToolManager _toolManager;
        private float _currentWidth;

        /// <summary>
        /// Initialise runs first, so _toolManager is set before its slot and container are read.
        /// </summary>
        public virtual void SetEquippedState(bool equipped)
        {
            Initialise();
            ToolObject.transform.parent = equipped ? _toolManager.ToolSlot : _toolManager.ToolContainer;
            if (equipped)
            {
                if (_toolGripLocator != null && ToolObject.transform != null && _toolManager.ToolAnchorTransform != null)
                {
                    // Inverse(tool) * grip is the grip locator's rotation relative to the tool;
                    // multiplying the anchor rotation by its inverse makes the grip's world
                    // rotation equal the anchor's.
                    ToolObject.transform.rotation = _toolManager.ToolAnchorTransform.rotation * Quaternion.Inverse(Quaternion.Inverse(ToolObject.transform.rotation) * _toolGripLocator.rotation);
                    // Keeps the tool's offset from the grip but measures it from the anchor:
                    // anchor (0,1,0), tool (0,0,0) and grip (0,0.1,0) put the tool at (0,0.9,0).
                    ToolObject.transform.position = _toolManager.ToolAnchorTransform.position + (ToolObject.transform.position - _toolGripLocator.position);
                }
                else
                {
                    // Fallback when a transform is missing: the offsets given to SetValues, or
                    // zero if a subclass never set them.
                    ToolObject.transform.localPosition = PositionOffset;
                    ToolObject.transform.localEulerAngles = RotationOffset;
                }
            }
            SetToolActiveState(equipped);
        }

        public virtual void SetToolActiveState(bool active)
        {
            _toolObject.SetActive(active);
        }

        public void SetCurrentWidthIndex(int widthIndex)
        {
            // Rejects indices outside the list, e.g. 3 for three widths, leaving the index, cache
            // and mode unchanged.
            if (widthIndex < 0 || widthIndex >= AvailableWidths.Count)
            {
                Debug.LogError("Width Index out of bounds for tool " + name);
                return;
            }
            _widthIndex = widthIndex;
            _currentWidthPreset = _availableWidths[_widthIndex];
            ToolWidthType = WidthType.Preset;
        }

        public void SetWidth(float width, WidthType type)
        {
            // Preset has no case, so passing it only switches back to the cached preset width and
            // drops the width argument.
            switch (type)
            {
                case WidthType.Slider:
                    _currentWidthSlider = width;
                    break;
                case WidthType.Text:
                    _currentWidthText = width;
                    break;
            }
            ToolWidthType = type;
        }

        protected void SetValues(Vector3 positionOffset, Vector3 rotationOffset)
        {
            // When called from a subclass Initialise after the base has set the flag, this call
            // returns at once.
            Initialise();
            PositionOffset = positionOffset;
            RotationOffset = rotationOffset;
        }

        /// <summary>
        /// Initialise subscribes this to the manager's colour event, so overrides receive every
        /// colour change.
        /// </summary>
        protected virtual void OnToolColorChanged(Color newToolColor)
        {

        }

        public virtual void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            // _widthIndex comes from the inspector and must be valid for a non-empty list; an
            // empty list gives a preset width of 0.
            if (AvailableWidths.Count > 0)
            {
                _currentWidthPreset = AvailableWidths[_widthIndex];
            }
            else
            {
                _currentWidthPreset = 0f;
            }

            // Set default width of text-based width variable to something not insignificant
            _currentWidthText = 0.01f;

            // ToolManager.Instance must already be set; the manager assigns it before initialising
            // its tool list.
            _toolManager = ToolManager.Instance;
            _toolManager.ToolColorChanged += OnToolColorChanged;
            SetToolActiveState(false);

            ToolWidthType = WidthType.Preset;
            _hasInitialised = true;
        }

        private void OnDestroy()
        {
            if (_toolManager != null)
            {
                _toolManager.ToolColorChanged -= OnToolColorChanged;
            }
        }
    }
}

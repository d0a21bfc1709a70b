/*
 * Represents one row of the product structure tree view, bound to a CADNode. Show places the row
 * in the hierarchy with indentation, an expand button and a striped background, ShowAsSearchNode
 * places it flat in search results, and Hide unbinds and deactivates it so the row can be reused.
 * While bound, the row listens for outline changes on its node. Expand, collapse, selection and
 * colour picking are sent to the ProductStructureOverlay, while outline toggling is applied to the
 * node, recorded for undo and sent over the network. Subclasses supply show and hide, the expand
 * visuals and the highlight rules.
 */
using System;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;
using XR.UI;
using XR.UndoRedo;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.ProductStructure
{
    public abstract class BaseProductStructurePanelNode : Solrelia.UI.ScrollViewElementActiveStateHandler, IPointerEnterHandler, IPointerExitHandler
    {
        #region INSPECTOR FIELDS
        [Header("Node Name")]
        [SerializeField]
        private TMP_Text _nodeNameText = null;

        [Header("Background Image")]
        [SerializeField]
        protected Image _backgroundImage = null;
        [SerializeField]
        private Color _defaultColour = Color.white;
        [SerializeField]
        private Color _alternateColour = Color.white;

        [Header("Layout Group for Indentation")]
        [SerializeField]
        private HorizontalLayoutGroup _layoutGroup = null;
        [SerializeField]
        private int _maxIndentWidth = 250;

        [Header("Hide/Show Toggle")]
        [SerializeField]
        protected ThreeStateToggleHandler _hideShowToggle = null;

        [Header("Outline Toggle")]
        [SerializeField]
        protected BaseTSButton _outlineToggle = null;
        [SerializeField]
        protected GameObject _editColourButton = null;
        [SerializeField]
        protected Image _toggleOnImage = null;

        [Header("Horizontal Text Scroller")]
        [SerializeField]
        protected HorizontalTextScroller _textScroller = null;
        #endregion


        #region FIELDS
        private ProductStructureOverlay _panel = null;
        protected CADNode _pairedNode = null;
        protected bool _isExpanded = false;
        protected bool _isHidden = false;
        protected bool _isHost = false;
        protected bool _isSearchNode = false;

        /// <summary>
        /// Whether UpdateHighlightState is currently attached to the outline event of _pairedNode.
        /// It keeps a reused row from staying attached to an old node.
        /// </summary>
        private bool _outlineStateBound = false;
        #endregion

        #region PROPERTIES
        public CADNode PairedNode { get { return _pairedNode; } }
        public bool IsExpanded { get { return _isExpanded; } }
        public int ToggleState { get { return _hideShowToggle.ToggleState; } }
        protected virtual bool CanShowExpandButton { get { return PreferenceManager.Instance.ShowDetailedProductStructure; } }
        /// <summary>
        /// With no node or no children, the button is hidden. If any child is a Leaf, visibility
        /// follows CanShowExpandButton, which by default is the detailed-structure preference.
        /// Otherwise the button is shown.
        /// </summary>
        private bool ShowExpandButton
        {
            get
            {
                if (PairedNode == null)
                {
                    return false;
                }
                if (PairedNode.Children.Length == 0)
                {
                    return false;
                }
                foreach (CADNode child in PairedNode.Children)
                {
                    if (child.Type == NodeType.Leaf)
                    {
                        return CanShowExpandButton;
                    }
                }
                return true;
            }
        }
        #endregion

        #region PUBLIC FUNCTIONS

        #region INITIALISATION
        public void Show(ProductStructureOverlay panel, CADNode node, int siblingIndex)
        {
            _panel = panel;
            _isSearchNode = false;
            // The old node is detached before the new one is bound, so outline changes on other
            // nodes don't repaint this row.
            if (_outlineStateBound && _pairedNode != null)
            {
                _pairedNode.OnOutlineStateChanged -= UpdateHighlightState;
                _outlineStateBound = false;
            }

            _pairedNode = node;
            _pairedNode.OnOutlineStateChanged += UpdateHighlightState;
            _outlineStateBound = true;

            _nodeNameText.text = node.DisplayName;

            // The indent comes from the panel and is capped. For example, a computed 300 with the
            // default cap of 250 gives 250 pixels of left padding.
            int indent = Mathf.Min(_panel.GetIndentValue(node), _maxIndentWidth);
            _layoutGroup.padding.left = indent;
            // Gives the node a reference to this row.
            node.SetNavigatorPanelNode(this as ProductStructurePanelNode);
            SetExpandButtonGroupState(ShowExpandButton);
            // Visibility can only be toggled on Part nodes that have a Transform. VisibilityState
            // is cast to the toggle's integer state.
            _hideShowToggle.gameObject.SetActive(node.Type == NodeType.Part && node.Transform != null);
            _hideShowToggle.SetToggleVisuals((int)PairedNode.VisibilityState);
            UpdateHighlightState();
            // Even sibling indices get the default colour and odd ones the alternate colour, which
            // gives striped rows. The index is applied to the transform next, so later recolouring
            // from GetSiblingIndex gives the same stripe.
            _backgroundImage.color = siblingIndex % 2 == 0 ? _defaultColour : _alternateColour;
            transform.SetSiblingIndex(siblingIndex);
            _isHidden = false;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Binds the node the same way as Show, but for flat search results: there is no indent and
        /// no expand button, whatever the node's children are.
        /// </summary>
        public void ShowAsSearchNode(ProductStructureOverlay panel, CADNode node, int siblingIndex)
        {
            _panel = panel;
            _isSearchNode = true;
            if (_outlineStateBound && _pairedNode != null)
            {
                _pairedNode.OnOutlineStateChanged -= UpdateHighlightState;
                _outlineStateBound = false;
            }

            _pairedNode = node;
            _pairedNode.OnOutlineStateChanged += UpdateHighlightState;
            _outlineStateBound = true;

            _nodeNameText.text = node.DisplayName;

            _layoutGroup.padding.left = 0;
            SetExpandButtonGroupState(false);
            _hideShowToggle.gameObject.SetActive(node.Type == NodeType.Part && node.Transform != null);
            _hideShowToggle.SetToggleVisuals((int)PairedNode.VisibilityState);
            UpdateHighlightState();
            _backgroundImage.color = siblingIndex % 2 == 0 ? _defaultColour : _alternateColour;
            transform.SetSiblingIndex(siblingIndex);
            _isHidden = false;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Unbinds and deactivates the row for reuse, and resets the expanded state so that the
        /// next Show starts collapsed.
        /// </summary>
        public void Hide()
        {
            if (_outlineStateBound && _pairedNode != null)
            {
                _pairedNode.OnOutlineStateChanged -= UpdateHighlightState;
            }
            _outlineStateBound = false;

            _pairedNode = null;
            _nodeNameText.text = "NO NODE SET - this shouldn't be visible";
            gameObject.SetActive(false);
            _isHidden = true;
            SetExpandedState(false);
        }
        #endregion

        #region SELECTION
        public void OnNodeSelected()
        {
            SetSelectedVisuals();
            _panel.SelectNode(this as ProductStructurePanelNode);
        }
        public virtual void SetSelectedVisuals()
        {

        }

        /// <summary>
        /// Restores the stripe colour from the current sibling index, replacing whatever
        /// SetSelectedVisuals applied.
        /// </summary>
        public void UnselectNode()
        {
            _backgroundImage.color = (transform.GetSiblingIndex() % 2 == 0) ? _defaultColour : _alternateColour;
        }
        #endregion

        #region EXPANDING
        public void OnExpandButtonPressed()
        {
        _panel.ExpandNode(this as ProductStructurePanelNode, true);
        }

        public void OnCollapseButtonPressed()
        {
            _panel.CollapseNode(this as ProductStructurePanelNode);
        }

        public void SetExpandedState(bool isExpanded)
        {
            _isExpanded = isExpanded;
            SetExpandedStateVisuals();
        }

        /// <summary>
        /// Chooses by _isExpanded, and that flag itself only changes through SetExpandedState.
        /// </summary>
        public void ToggleExpandedState()
        {
            if (_isExpanded)
            {
                _panel.CollapseNode(this as ProductStructurePanelNode);
            }
            else
            {
                _panel.ExpandNode(this as ProductStructurePanelNode, true);
            }
        }
        #endregion

        /// <summary>
        /// Goes by the node's current VisibilityState, not by the argument. A hidden or partly
        /// visible node is shown in full, a visible node is hidden, and any other state does
        /// nothing.
        /// </summary>
        public void OnHideToggled(bool isVisible)
        {
            switch (PairedNode.VisibilityState)
            {
                case VisualState.SomeChildrenVisible:
                case VisualState.Hidden:
                    ShowNode(PairedNode.Transform.gameObject);
                    break;
                case VisualState.Visible:
                    HideNode(PairedNode.Transform.gameObject);
                    break;
            }
        }

        protected abstract void ShowNode(GameObject node);
        protected abstract void HideNode(GameObject node);

        #region OUTLINE
        /// <summary>
        /// In order, this applies the outline locally, records an undo action carrying the instance
        /// id, node reference and name, marks the undo state, sends the change over the network and
        /// informs the optional undo listener.
        /// </summary>
        public void OnOutlineToggled(bool showOutline)
        {
            _pairedNode.SetOutlineEffectActive(showOutline);
            UndoManager UndoManager = UndoManager.Instance;
            UndoManager.Add(new OutlineToggleAction(_pairedNode.Assembly.InstanceId, _pairedNode.NodeRefString, showOutline, _pairedNode.DisplayName));
            UndoManager.SetState(true);
            BaseProductStructureManager.Instance.NetworkOutlineStateChange(_pairedNode, showOutline);
            ApplicationManager.Instance.UndoActionListener?.OutlineToggle(_pairedNode.Assembly.InstanceId, _pairedNode.NodeRefString, showOutline, _pairedNode.DisplayName);
        }


        /// <summary>
        /// The toggle is set without notification, so this refresh doesn't run OnOutlineToggled
        /// again. The colour image only changes when the outline is on.
        /// </summary>
        public virtual void SetOutlineToggleVisuals(bool showOutline)
        {
            _editColourButton.SetActive(showOutline);
            _outlineToggle.SetIsOnWithoutNotify(showOutline);
            if (showOutline)
            {
                _toggleOnImage.color = _pairedNode.GetOutlineEffectColour(true);
            }
        }

        /// <summary>
        /// Changes the node's outline colour and shows the same colour in the row's toggle image.
        /// </summary>
        public virtual void SetOutlineEffectColour(Color colour)
        {
            _pairedNode.SetOutlineEffectColour(colour, true);
            _toggleOnImage.color = colour;
        }

        public void OnEditColourButtonPressed()
        {
            _panel.ShowColourPicker(this as ProductStructurePanelNode);
        }
        #endregion

        #region VISIBILITY
        public void SetToggleVisuals(int state)
        {
            _hideShowToggle.SetToggleVisuals(state);
        }

        public virtual void UpdateNodeColour()
        {
            _backgroundImage.color = (transform.GetSiblingIndex() % 2 == 0) ? _defaultColour : _alternateColour;
        }
        #endregion


        #region HOVER STATE
        public void OnPointerEnter(PointerEventData eventData)
        {
            OnHoverStateChanged(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            OnHoverStateChanged(false);
        }

        #endregion

        #region HOST STATE
        public virtual void HostStateChanged(bool isHost)
        {
            _isHost = isHost;
        }
        #endregion

        /// <summary>
        /// Metadata is looked up by the assembly's CAD file id together with the node's CAD name.
        /// </summary>
        public void OnMetaDataButtonPressed()
        {
            ApplicationManager.Instance.ShowMetaData(_pairedNode.Assembly.CADFile.Id, _pairedNode.CADName);
        }

        #endregion

        #region PROTECTED FUNCTIONS

        /// <summary>
        /// The name text scrolls only while the pointer is over the row.
        /// </summary>
        public void OnHoverStateChanged(bool isHovering)
        {
            _textScroller.SetTextScrollingActive(isHovering);
        }

        protected virtual void SetExpandButtonGroupState(bool state)
        {

        }

        protected abstract void SetExpandedStateVisuals();

        protected abstract void UpdateHighlightState();
        protected virtual void UpdateHighlightState(bool canOutline, bool canEditColour)
        {
            _outlineToggle.gameObject.SetActive(canOutline);
            _outlineToggle.SetIsOnWithoutNotify(_pairedNode.IsHighlighted);
            _editColourButton.SetActive(canEditColour);
            // Nodes that are not highlighted show cyan, which matches the colour picker's starting
            // default colours.
            _toggleOnImage.color = _pairedNode.IsHighlighted ? _pairedNode.GetOutlineEffectColour(true) : Color.cyan;
        }
        #endregion

        #region MONOBEHAVIOUR FUNCTIONS
        /// <summary>
        /// Reads the highlight state again when the row is activated, but only if a node is bound.
        /// </summary>
        protected virtual void OnEnable()
        {
            if(_pairedNode != null)
            {
                UpdateHighlightState();
            }
        }
        #endregion
    }
}

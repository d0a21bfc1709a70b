/*
 * Handles one product structure row in VR. In guides mode the expand button is always shown, and
 * highlighting is turned off. A row set to its selected colour keeps that colour through later
 * colour updates. Host state dims the hide/show and outline controls and blocks their input for
 * non-hosts. A confirmed outline colour is applied here and then sent through the structure
 * manager. The text scroller is sized one frame after start.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;
using XR.Utility;
using XR.Visibility;
using Tallafen.Guides;

namespace XR.ProductStructure
{
    /// <summary>
    /// Creates and maintains each individual model tree node, which represents the CAD heiarchy belonging to the parent model in the assembly, in VR mode. It provides all the methods necessary for the VR ProductStructurePanelNode, which inherits from BaseProductStructurePanelNode.<br/>
    /// There will be multiple instances of this at any one time, for each model and its corresponding links.
    /// </summary>
    public class ProductStructurePanelNode : BaseProductStructurePanelNode
    {
        [Header("VR Settings")]
        [SerializeField] private Color _selectedColour = Color.white;
        [SerializeField] private CanvasGroup _hideShowCanvasGroup = null;
        [SerializeField] private CanvasGroup _outlineCanvasGroup = null;
        [SerializeField] private RectTransform _remainingSpace = null;
        [SerializeField] private CanvasGroup _expandCollapseCanvasGroup = null;
        [SerializeField] private Image _expandCollapseImage = null;
        [SerializeField] private Sprite _collapsedImage;
        [SerializeField] private Sprite _expandedImage;

        #region Overrides
        /// <summary>
        /// Whenever a guides manager exists, the expand button may show whatever the base rule
        /// says.
        /// </summary>
        protected override bool CanShowExpandButton => GuidesManager.Instance != null || base.CanShowExpandButton;

        public override void SetSelectedVisuals()
        {
            // Set before the base call, so UpdateNodeColour below sees the selected colour and
            // leaves it alone.
            _backgroundImage.color = _selectedColour;
            base.SetSelectedVisuals();
        }
        #endregion

        #region Show / Hide
        protected override void ShowNode(GameObject node)
        {
            BaseHideShowManager.Instance.Show(node, true, true);
        }

        protected override void HideNode(GameObject node)
        {
            BaseHideShowManager.Instance.Hide(node, true, true);
        }
        #endregion

        #region Callback Receipt
        public void OnConfirmColourChange(Color colour)
        {
            SetOutlineEffectColour(colour);
            BaseProductStructureManager.Instance.NetworkOutlineColourChange(_pairedNode, colour);
        }
        #endregion

        public override void UpdateNodeColour()
        {
            // Skips recolouring while the background holds the selected colour, so routine updates
            // do not remove the selection look.
            if (_backgroundImage.color != _selectedColour)
            {
                base.UpdateNodeColour();
            }
        }

        #region Management
        public override void HostStateChanged(bool isHost)
        {
            base.HostStateChanged(isHost);
            // Non-hosts see the hide/show controls at 0.4 alpha, and both groups stop interaction
            // and raycasts.
            _hideShowCanvasGroup.alpha = isHost ? 1f : .4f;
            SetCanvasGroupHostState(_hideShowCanvasGroup, isHost);
            SetCanvasGroupHostState(_outlineCanvasGroup, isHost);
        }

        protected override void UpdateHighlightState()
        {
            var isInGuidesMode = GuidesManager.Instance != null;
            // Highlighting is offered only for Part nodes, and only outside guides mode.
            UpdateHighlightState(_pairedNode.Type == NodeType.Part && !isInGuidesMode, _pairedNode.IsHighlighted && !isInGuidesMode);
        }
        #endregion

        #region Helper Methods
        private void SetCanvasGroupHostState(CanvasGroup canvasGroup, bool isHost)
        {
            canvasGroup.interactable = isHost;
            canvasGroup.blocksRaycasts = isHost;
        }

        protected override void SetExpandedStateVisuals()
        {
            _expandCollapseImage.sprite = (_isExpanded ? _expandedImage : _collapsedImage);
        }

        protected override void SetExpandButtonGroupState(bool state)
        {
            // False makes the expand button invisible and not interactable; true restores both.
            _expandCollapseCanvasGroup.alpha = state ? 1 : 0;
            _expandCollapseCanvasGroup.interactable = state ? true : false;
        }
        #endregion

        private IEnumerator Start()
        {
            // Reads the width one frame after Start begins, after a layout pass has had a chance
            // to size _remainingSpace.
            yield return null;
            _textScroller.SetMinSizeToScroll(_remainingSpace.rect.width);
        }
    }
}

/*
 * A model listing panel that also owns a shared colour picker for editing the outline colour of
 * one model button at a time. ShowColourPicker positions the picker beside a button, previews each
 * picked colour on that button, and records an undo action when the picker closes after a change.
 * HideColorPicker commits the colour to the target when this client is host, then clears the
 * target and the listeners. Changes of display type close the picker first. Manipulation-box
 * requests switch layout manipulation into component selection and show any returned error.
 */
using System.Collections.Generic;
using XR.Assembly;
using XR.General;
using XR.ProductionLayout;
using XR.UndoRedo;
using XR.Utility;
using UnityEngine;

namespace XR.ProductStructure
{
    public class ModelListingOverlay : BaseModelListingOverlay
    {
        #region INSPECTOR FIELDS
        [SerializeField]
        private ErrorPanelViewModel _errorPanelVM = null;

        [Header("Colour Panel")]
        [SerializeField]
        private ProductStructureColorPicker _colorPicker = null;
        [SerializeField]
        private RectTransform _colorPickerRect = null;
        #endregion

        #region FIELDS
        private ProductStructurePanelModelButton _currentColourPickerTarget = null;
        #endregion

        /// <summary>
        /// The grouped header is restored when the panel is shown in grouped-collection mode, and
        /// becoming visible takes back the picker's close handler.
        /// </summary>
        public override void SetVisibility(bool visibility, bool forceShow = true)
        {
            gameObject.SetActive(visibility);
            if (_currentDisplayType == DisplayType.GroupedCollection)
            {
                SetGroupedModelHeaderState(true);
            }
            SetColourPickerControl(visibility);
        }

        #region MODEL ENTRIES
        public void RemoveAllEntries()
        {
            // Loops over a copy of the keys, so the loop is unaffected if the removals change
            // _modelButtons.
            foreach (CADAssembly assembly in new List<CADAssembly>(_modelButtons.Keys))
            {
                RemoveModelEntry(assembly);
                RemoveModelGroupingEntry(assembly);
            }
        }
        #endregion


        #region PUBLIC FUNCTIONS

        #region DISPLAY TYPE HANDLING
        public override void ShowInfoForGroupedModels(CADAssembly assembly)
        {
            HideColorPicker();
            base.ShowInfoForGroupedModels(assembly);
        }

        public override void OnGroupModelsChanged(bool active)
        {
            HideColorPicker();
            base.OnGroupModelsChanged(active);
        }

        public override void OnShowGroupedModelsButtonPressed()
        {
            HideColorPicker();
            base.OnShowGroupedModelsButtonPressed();
        }
        #endregion

        public override void ShowColourPicker(ProductStructurePanelModelButton node)
        {
            // Closing first fires whatever close handler was set, so an earlier target is finished
            // before this one takes over. The handler and listeners are then reset for the new
            // target.
            _colorPicker.CloseColorPicker(false);
            _colorPicker.OnColorPickerClosed = HideColorPickerClosedHandler;
            _colorPicker.OnValueChanged.RemoveAllListeners();

            _currentColourPickerTarget = node;
            // The picker is placed at the button, then moved right by its own width in anchored
            // space and shifted 2 units along local z.
            _colorPickerRect.position = node.transform.position;
            _colorPickerRect.anchoredPosition = new Vector2(_colorPickerRect.rect.width, _colorPickerRect.anchoredPosition.y);
            _colorPickerRect.localPosition -= new Vector3(0,0,2);

            // The colour before editing is kept as the previous value for the undo action.
            Color originalColour = GetHighlightColour(node.Assembly);
            _colorPicker.SetColorPicker(originalColour, true);
            // Runs when the picker is disabled after a change. Grouped listings record one action
            // keyed by CAD file id, and every other mode records one for this instance's top node.
            _colorPicker.ShowColorPicker(false, (colour) =>
            {
                if (_currentDisplayType == DisplayType.GroupedListing)
                {
                    UndoManager.Instance.Add(new OutlineGroupColourAction(node.Assembly.CADFile.Id, colour.ToRGBString(), originalColour.ToRGBString(), node.Assembly.CADFile.Name));
                    ApplicationManager.Instance.UndoActionListener?.OutlineGroupColour(node.Assembly.CADFile.Id, colour.ToRGBString(), originalColour.ToRGBString(), node.Assembly.CADFile.Name);
                }
                else
                {
                    UndoManager.Instance.Add(new OutlineColourAction(node.Assembly.InstanceId, node.Assembly.TopNode.NodeRefString, colour.ToRGBString(), originalColour.ToRGBString(), node.Assembly.CADFile.Name));
                    ApplicationManager.Instance.UndoActionListener?.OutlineColour(node.Assembly.InstanceId, node.Assembly.TopNode.NodeRefString, colour.ToRGBString(), originalColour.ToRGBString(), node.Assembly.CADFile.Name);
                }
                UndoManager.Instance.SetState(true);
            });

            // Each change is previewed on the button straight away. The listener is removed again
            // in HideColorPicker or in the next ShowColourPicker.
            _colorPicker.OnValueChanged.AddListener((color) => {
                node.SetOutlineEffectColour(color);
            });
        }

        public void HideColorPicker()
        {
            _colorPickerRect.gameObject.SetActive(false);
            // The change is confirmed on the target only when the colour changed, a target is set
            // and this client is host.
            if (_colorPicker.ColorChanged && _currentColourPickerTarget != null && _isHost)
            {
                _currentColourPickerTarget.OnConfirmColourChange(_colorPicker.CurrentColor);
            }

            _colorPicker.OnValueChanged.RemoveAllListeners();

            _currentColourPickerTarget = null;
        }



        #endregion
        #region PROTECTED FUNCTIONS
        protected override void ManipulationBoxEncapsulateModel(ComponentInstance componentInstance, bool isScenery)
        {
            LayoutBehaviour layoutBehaviour = LayoutBehaviour.Instance;
            // Component selection mode is switched on only when manipulation is off.
            if (!layoutBehaviour.ManipulationManager.ManipulationOn)
            {
                layoutBehaviour.ManipulationBoxComponentSelectionMode(true);
            }

            InteractionMenuLayoutManager.Instance.SetComponentManipulationModeToggleActive();

            // Scenery is passed as the negated last argument, and a non-null errorPair is shown in
            // the error panel.
            layoutBehaviour.ManipulationManager.ManipulateSpecifiedModel(componentInstance, componentInstance, out var errorPair, !isScenery);
            if(errorPair != null)
            {
                _errorPanelVM.ShowError(errorPair.Item1, errorPair.Item2, true);
            }
        }

        protected override void SetColourPickerControl(bool inControl)
        {
            if (inControl)
            {
                _colorPicker.OnColorPickerClosed = HideColorPickerClosedHandler;
            }
        }

        /// <summary>
        /// Adapts the picker's Action&lt;bool&gt; close event to HideColorPicker, ignoring the
        /// flag.
        /// </summary>
        private void HideColorPickerClosedHandler(bool panelCloseButtonPressed)
        {
            HideColorPicker();
        }
        #endregion
    }
}

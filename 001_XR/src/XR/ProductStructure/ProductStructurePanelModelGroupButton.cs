using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace XR.ProductStructure
{
    /// <summary>
    /// Creates and maintains each individual model group button, which represents a model group in the assembly, in VR mode. It provides all the methods necessary for the VR ProductStructurePanelModelGroupButton, which inherits from BaseProductStructurePanelModelGroupButton.<br/>
    /// There will be multiple instances of this at any one time, depending on the number of model groups and their loaded models.
    /// </summary>
    public class ProductStructurePanelModelGroupButton : BaseProductStructurePanelModelGroupButton
    {
        [SerializeField] private RectTransform _textArea = null;

        private const string AVAILABLE_TOOLTIP_MESSAGE = "Lock/Unlock the group of Components";
        private const string UNAVAILABLE_TOOLTIP_MESSAGE = "This group consists only of Scenery. Scenery cannot be locked";
        
        #region Update Button
        /// <inheritdoc/>
        public override void UpdateButton(List<XR.Assembly.CADAssembly> assemblyGroup)
        {
            base.UpdateButton(assemblyGroup);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_textArea);
        }
        #endregion

        protected override void UpdateLockToggle()
        {
            base.UpdateLockToggle();
            if (_compManager != null)
            {
                // When every model in the group is scenery, the toggle is shown off. Its
                // interactable state is left to the base.
                if (_numberOfSceneryComponents == _assemblyGroup.Count)
                {
                    _lockToggle.SetIsOnWithoutNotify(false);
                    _lockToggleTooltip.Description = UNAVAILABLE_TOOLTIP_MESSAGE;
                }
                else
                {
                    // Interaction is turned on here only when at least one model is not scenery.
                    _lockToggle.interactable = true;
                    _lockToggleTooltip.Description = AVAILABLE_TOOLTIP_MESSAGE;
                }
            }
        }
    }
}

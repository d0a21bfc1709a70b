/*
 * VR toolbox that claims the shared Toolbox.Instance, builds the tool slot under the primary
 * controller's gesture handler and equips a serialized tool by its GuidesTool value. While the
 * overlay menu is open it removes the equipped tool and remembers it, then re-equips the same tool
 * type when the menu closes.
 */
using Solrelia.OpenXR;
using UnityEngine;
namespace Tallafen.Guides {
    public class ToolboxVR : Toolbox {
        /// <summary>
        /// Holds the tool stashed while the overlay menu is open. It is separate from EquippedTool,
        /// which is null during that time.
        /// </summary>
        private Tool _equippedTool;
        public override void UseToolForAutoPlayback(ToolActivator activator) {
        }
        public override void UseTool(GuidesTool tool, ToolActivator activator) {
        }
        /// <summary>
        /// SetEquippedState runs before EquippedTool is reassigned, so inside that call the
        /// previous tool is still EquippedTool and gets unequipped. Re-equipping the same tool
        /// skips that step and fades it in again. An unlisted value changes nothing but still
        /// raises EquipStateChanged.
        /// </summary>
        public override void EquipTool(GuidesTool tool) {
            switch(tool) {
                case GuidesTool.FlatScrewdriver:
                    _flatScrewdriver.SetEquippedState(true);
                    EquippedTool = _flatScrewdriver;
                    break;
                case GuidesTool.PhillipsScrewdriver:
                    _phillipsScrewdriver.SetEquippedState(true);
                    EquippedTool = _phillipsScrewdriver;
                    break;
                case GuidesTool.Combiwrench:
                    _combiWrench.SetEquippedState(true);
                    EquippedTool = _combiWrench;
                    break;
                case GuidesTool.Cloth:
                    _cloth.SetEquippedState(true);
                    EquippedTool = _cloth;
                    break;
                case GuidesTool.Pliers:
                    _pliers.SetEquippedState(true);
                    EquippedTool = _pliers;
                    break;
                case GuidesTool.PistolGun:
                    _pistolGun.SetEquippedState(true);
                    EquippedTool = _pistolGun;
                    break;
                case GuidesTool.AdjustableWrench:
                    _adjustableWrench.SetEquippedState(true);
                    EquippedTool = _adjustableWrench;
                    break;
            }
            EquipStateChanged?.Invoke();
        }
        /// <summary>
        /// SetParent keeps the world pose, so the local position and rotation are zeroed afterwards
        /// to place the slot exactly on the handler's origin.
        /// </summary>
        private void CreateToolSlot() {
            // Create Tool Slot as a child of the PrimaryHandController
            var go = new GameObject("ToolSlot");
            ToolSlot = go.transform;
            ToolSlot.SetParent(GestureManager.Instance.PrimaryControllerGestureHandler.transform);
            ToolSlot.localPosition = Vector3.zero;
            ToolSlot.localEulerAngles = Vector3.zero;
        }
        /// <summary>
        /// If no tool is equipped when the menu opens, nothing is stashed, and closing the menu
        /// then re-equips nothing.
        /// </summary>
        private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive) {
            if (overlayMenuActive) {
                if (ToolEquipped) {
                    _equippedTool = EquippedTool;
                    RemoveEquippedTool();
                }
            } else {
                if (_equippedTool != null) {
                    EquipTool(_equippedTool.ToolType);
                    _equippedTool = null;
                }
            }
        }
        /// <summary>
        /// Overwrites Instance unconditionally, so the last ToolboxVR to wake is the one that holds
        /// it.
        /// </summary>
        protected void Awake() {
            Instance = this;
        }
        /// <summary>
        /// ToolSlot stays null until CreateToolSlot runs here.
        /// </summary>
        protected override void Start() {
            base.Start();
            CreateToolSlot();
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
        }
    }
}

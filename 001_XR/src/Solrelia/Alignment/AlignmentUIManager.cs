/*
 * Connects UI toggles and buttons to the alignment manager. The face-mode toggle shows or hides
 * its group of controls and begins or ends alignment. The two nomination toggles switch the
 * manager's selection mode and set the right controller's trigger tooltip. Confirm runs the
 * manager's coroutine and then turns the primary nomination toggle back on. Any presenter state
 * change from the network client ends alignment.
 */
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.UI;
using XR.MultiUserClient;

namespace Solrelia.Alignment
{
    public class AlignmentUIManager : MonoBehaviour
    {
        [Tooltip("The Alignment Manager (Used for the new Alignment method \"Auto\"")]
        [SerializeField] private AlignmentManager alignmentManager;

        [Header("Toggle Groups")]
        [SerializeField] private ToggleGroup alignmentToggleGroup;

        [Header("Groups of managed UI Elements")]
        [SerializeField] private GameObject[] faceModeSelectablesToManage;

        [Header("Toggles to force on")]
        [SerializeField] private InteractionMenuToggle faceNominatePrimaryToggle;

        [Header("Controller Tooltip Messages")] 
        [SerializeField] private ControllerTooltipMessage _alignmentPrimaryTooltipMessage;

        [SerializeField] private ControllerTooltipMessage _alignmentSecondaryTooltipMessage;

        /// <summary>
        /// Turning alignment off switches every toggle in the group off. Turning it on changes
        /// nothing here.
        /// </summary>
        public void ToggleAlignment(bool isOn)
        {
            if (!isOn)
            {
                alignmentToggleGroup.SetAllTogglesOff();
            }
        }

        public void AutomaticAlignmentMode(bool isOn)
        {
            SetMenuToggleGroupVisibility(faceModeSelectablesToManage, isOn);

            //If turning face alignment mode on, begin alignment and switch on the primary nominate toggle
            if (isOn)
            {
                // BeginAlignment runs before the primary nomination toggle is forced on, so the
                // filler objects exist when selection starts.
                alignmentManager.BeginAlignment();
                faceNominatePrimaryToggle.SetToggleState(true, false);
            }

            //Otherwise, clear all alignment surfaces.
            else
            {
                alignmentManager.EndAlignment();
            }
        }

        public void AlignmentSurfaceMode(bool isOn)
        {
            if (isOn)
            {
                alignmentManager.ToggleNominateAlignmentSurface();
                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _alignmentPrimaryTooltipMessage, false);
            }
            else
            {
                // Leaving either nomination mode sets the manager's mode to None and restores the
                // default trigger tooltip.
                alignmentManager.ToggleOffAlignmentSurfacesMode();
                ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger);
            }
        }
        
        public void AlignableSurfaceMode(bool isOn)
        {
            if (isOn)
            {
                alignmentManager.ToggleNominateAlignableSurface();
                ControllerTooltipsManager.Instance.SetControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger, _alignmentSecondaryTooltipMessage, false);
            }
            else
            {
                alignmentManager.ToggleOffAlignmentSurfacesMode();
                ControllerTooltipsManager.Instance.RestoreDefaultControllerTooltipMessage(ControllerHandedness.Right, ControllerTooltipsManager.ControllerTooltipType.Trigger);
            }
        }

        public void ClearAlignment()
        {
            alignmentManager.ClearAlignment();
        }

        public void ConfirmAlignment()
        {
            // The coroutine runs on this component. When it finishes, the primary nomination
            // toggle is turned back on for the next alignment.
            StartCoroutine(alignmentManager.ConfirmAlignment(() =>
            {
                faceNominatePrimaryToggle.SetToggleState(true, false);
            }));
        }
        
        /// <summary>
        /// The new presenter state is ignored, so any change ends alignment.
        /// </summary>
        private void DisableAlignment(bool value) => AutomaticAlignmentMode(false);

        #region Private Methods
        
        //Hide toggle menu group when it has been manipulated to be On/Off
        private void SetMenuToggleGroupVisibility(GameObject[] menuGroup, bool state)
        {
            foreach (var group in menuGroup)
            {
                group.SetActive(state);
            }
        }
        
        #endregion
        #region Application Lifecycle
        
        private void Awake()
        {
            // The face-mode controls start hidden. The presenter event is subscribed only if the
            // client exists at Awake, and OnDestroy unsubscribes under the same check.
            SetMenuToggleGroupVisibility(faceModeSelectablesToManage, false);
            
            if (BaseNetworkClientMain.Instance != null)
                BaseNetworkClientMain.Instance.OnPresenterStateChange += DisableAlignment;
        }

        private void OnDestroy()
        {
            if(BaseNetworkClientMain.Instance != null)
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= DisableAlignment;
        }

        #endregion
    }
}

/*
 * Row hover handler with an on/off toggle. Hovering shows the linked row as in the base class, but
 * the row's selectables are enabled only while the toggle is on. Each toggle change updates the
 * row's canvas group and is reported through InteractionMenuManager's ExclusiveMenuRowStateChanged
 * event along with the row's type.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using XR.External;
using XR.UI;
using TMPro;

namespace Solrelia.InteractionMenu
{
    public class ExclusiveMenuRowBehaviour : HoverMenuRowBehaviour
    {
        [SerializeField] private bool _exclusiveToggleIsOn = false;
        public void OnExclusiveRowToggleValueChanged(bool exclusiveToggleIsOn) {
            _exclusiveToggleIsOn = exclusiveToggleIsOn;
            InteractionMenuManager.Instance.ExclusiveMenuRowStateChanged.Invoke(_linkedMenuRow.ExclusiveMenuRowType, exclusiveToggleIsOn);
            _linkedMenuRow.SetSelectablesCanvasGroupEnabled(exclusiveToggleIsOn);
        }
        public override void OnPointerEnter(PointerEventData eventData) {
            _isHoveredOver = true;
            if(!_isMuted) {
                _linkedMenuRow.ShowMenuRow();
                // Re-applied on each enter so the row always opens with its selectables matching
                // the toggle.
                _linkedMenuRow.SetSelectablesCanvasGroupEnabled(_exclusiveToggleIsOn);
            }
        }
        public override void OnPointerExit(PointerEventData eventData) {
            _isHoveredOver = false;
            if(!_isMuted) {
                _linkedMenuRow.HideMenuRow();
            }
        }
    }
}

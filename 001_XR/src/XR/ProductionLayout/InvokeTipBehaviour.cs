/*
 * Forwards pointer enter and exit on this UI object to a serialized TextTipBehaviour, which shows
 * and hides the tip. A missing tip logs an error naming the parent and object on enter, and is
 * silently skipped on exit.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.ProductionLayout
{
    public class InvokeTipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private TextTipBehaviour textTip;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if(textTip == null)
            {
                Debug.LogError("InvokeTipBehaviour missing tip on "+(transform.parent!=null?transform.parent.name:"")+"."+name);
                return;
            }
            textTip.ShowTip(eventData);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if(textTip != null)
            {
                textTip.HideTip(eventData);
            }
        }
    }
}

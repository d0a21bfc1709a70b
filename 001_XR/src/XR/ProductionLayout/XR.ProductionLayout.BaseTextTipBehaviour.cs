/*
 * Base for hover tips. Pointer enter and exit events from the UI event system are passed to the
 * subclass's ShowTip and HideTip. Awake stores the first TMP_Text found under this object, even an
 * inactive one, in _text for subclasses to fill.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.ProductionLayout
{
    public abstract class BaseTextTipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        protected TMP_Text _text;

        public void OnPointerEnter(PointerEventData eventData)
        {
            ShowTip(eventData);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HideTip(eventData);
        }

        private void Awake()
        {
            // Get the descendant component (including children that are inactive)
            _text = GetComponentInChildren<TMP_Text>(true);
        }


        public abstract void ShowTip(PointerEventData eventData);
        public abstract void  HideTip(PointerEventData eventData);
    }
}

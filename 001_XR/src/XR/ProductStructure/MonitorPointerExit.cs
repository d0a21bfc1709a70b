/*
 * Calls an assigned callback whenever the pointer leaves this object, by adding a PointerExit
 * entry to the required EventTrigger in Start.
 */
using UnityEngine.EventSystems;
using UnityEngine;

namespace XR.ProductStructure
{
    [RequireComponent(typeof(EventTrigger))]
    public class MonitorPointerExit : MonoBehaviour
    {
        private PointerExitAction _exitAction;

        public void AssignPointerExitAction(PointerExitAction pointerExitAction)
        {
            _exitAction = pointerExitAction;
        }

        /// <summary>
        /// There is no null check here, so AssignPointerExitAction must be called before the first
        /// pointer exit.
        /// </summary>
        public void OnPointerExit()
        {
            _exitAction();
        }

        private void Start()
        {
            EventTrigger trigger = GetComponent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.PointerExit;
            entry.callback.AddListener((e) => OnPointerExit());
            trigger.triggers.Add(entry);
        }

        public delegate void PointerExitAction();
    }
}

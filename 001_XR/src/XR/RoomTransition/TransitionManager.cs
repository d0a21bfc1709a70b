/*
 * Links itself to the transition interface as soon as it wakes, and on destruction unlinks only
 * while it is still the current Instance.
 */
using UnityEngine;

namespace XR.RoomTransition
{
    public class TransitionManager : BaseTransitionManager
    {
        protected override void Awake()
        {
            base.Awake();
            TransitionInterfaceManager.Instance.SetLinkedTransitionManager(this);
        }

        protected override void OnDestroy()
        {
            if (Instance == this)
            {
                TransitionInterfaceManager.Instance.ClearLinkedTransitionManager();
            }

            base.OnDestroy();
        }
    }
}

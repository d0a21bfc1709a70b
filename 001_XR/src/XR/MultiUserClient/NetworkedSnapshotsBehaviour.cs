/*
 * Relays snapshot-sequence commands between users. Local calls such as Home, ShowStage or ShowAll
 * become bool or int server RPCs tagged as snapshot actions. Incoming bool and int actions are
 * decoded back into calls on the registered snapshot handler. Awake registers the object with
 * ApplicationManager, and SetActionHandler hands the handler any active state that arrived before
 * it.
 */
using UnityEngine;
using XR.SnapshotSequence;
using XRServer;

namespace XR.MultiUserClient
{
    [DefaultExecutionOrder(110)]
    public class NetworkedSnapshotsBehaviour : XRServer.BaseNetworkedBehaviour, ISnapshotActionListener
    {
        /// <summary>
        /// Enum ordinals are the action ids on the wire (ToggleAnnotations 0 through ShowStage 3),
        /// so sending and receiving both depend on this order.
        /// </summary>
        private enum SnapshotAction
        {
            ToggleAnnotations,
            ToggleShowAll,
            ToggleHideAll,
            ShowStage
        }
        
        private ISnapshotActionHandler _actionHandler;
        private XRServer.NetworkedBehaviourManager _networkedBehaviourManager;
        
        /// <summary>
        /// Active state received before a handler is set; SetActionHandler forwards it.
        /// </summary>
        private bool _isActive = true;

        public override void SetActiveState(bool isActive)
        {
            if (_actionHandler != null)
                _actionHandler.SetActiveState(isActive, false);

            else
                _isActive = isActive;
        }
        
        public override void PerformBoolAction(int modelRef, int actionId, bool value)
        {
            if (_actionHandler == null)
                return;

            // The int id is cast to the enum, and ids other than the three toggles fall through
            // with no effect.
            switch ((SnapshotAction)actionId)
            {
                case SnapshotAction.ToggleAnnotations:
                    _actionHandler.HandleActionAnnotations(value);
                    break;
                
                case SnapshotAction.ToggleShowAll:
                    _actionHandler.HandleActionShowAll(value);
                    break;
                
                case SnapshotAction.ToggleHideAll:
                    _actionHandler.HandleActionHideAll(value);
                    break;
            }
        }
        
        public override void PerformIntAction(int modelRef, int actionId, int value)
        {
            if (_actionHandler == null)
                return;

            switch (actionId)
            {
                case (int)SnapshotAction.ShowStage:
                    // Value 0 goes to HandleActionHome; every other value, negatives included,
                    // goes to HandleActionShowStage.
                    if(value == 0)
                        _actionHandler.HandleActionHome();
                    else
                        _actionHandler.HandleActionShowStage(value);
                    break;
            }
        }

        /// <summary>
        /// Null is accepted and then nothing is notified; the false second argument matches what
        /// SetActiveState passes.
        /// </summary>
        public void SetActionHandler(ISnapshotActionHandler handler)
        {
            _actionHandler = handler;

            _actionHandler?.SetActiveState(_isActive, false);
        }

        /// <summary>
        /// Home, Next, Back and ShowStage all send the same
        /// ShowStage action, with home encoded as stage 0.
        /// </summary>
        public void Home() => _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Snapshot, 0, (int)SnapshotAction.ShowStage, 0);
        
        public void Next(int stage) => _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Snapshot, 0, (int)SnapshotAction.ShowStage, stage);

        public void Back(int stage) => _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Snapshot, 0, (int)SnapshotAction.ShowStage, stage);

        public void ShowStage(int stage) => _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Snapshot, 0, (int)SnapshotAction.ShowStage, stage);

        /// <summary>
        /// The toggles, like the stage calls, always send model reference 0, which the receiving
        /// Perform methods ignore.
        /// </summary>
        public void Annotations(bool isOn) => _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Snapshot, 0, (int)SnapshotAction.ToggleAnnotations, isOn);

        public void ShowAll(bool isOn) => _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Snapshot, 0, (int)SnapshotAction.ToggleShowAll, isOn);

        public void HideAll(bool isOn) => _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Snapshot, 0, (int)SnapshotAction.ToggleHideAll, isOn);

        /// <summary>
        /// Caches the manager from this GameObject and registers this object as
        /// ApplicationManager's snapshot listener.
        /// </summary>
        private void Awake()
        {
            _networkedBehaviourManager = GetComponent<XRServer.NetworkedBehaviourManager>();
            ApplicationManager.Instance.SnapshotActionListener = this;
        }

        private void OnDestroy()
        {
            // Clears the registration only while it still refers to this object.
            if (ApplicationManager.Instance.SnapshotActionListener == this) 
                ApplicationManager.Instance.SnapshotActionListener = null;
        }
    }
}

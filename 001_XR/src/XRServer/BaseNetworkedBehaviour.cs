using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// Base of the controllers that carry out one type of networked action (layout, undo,
    /// measurements, hide/show ...). The action manager hands each action to the controller of its
    /// type without the type number; a controller overrides the kinds of action it handles, and an
    /// action of a kind it does not handle is reported and dropped. The state of the session
    /// reaches a controller whole (SetState) or as an announced number of chunks
    /// (ReceiveStateAlert, then ReceiveChunk for each).
    /// </summary>
    public abstract class BaseNetworkedBehaviour : MonoBehaviour
    {
        /// <summary>
        /// The action type numbers that the waypoints and swap material controllers send under.
        /// </summary>
        public enum NetworkedBehaviourType
        {
            SwapMaterial = (int)NetworkedActionType.SwapMaterial
        }

        public enum BoolActionType
        {
            NotifyWaypointsSave = (int)NetworkedActionType.Waypoints
        }

        public enum IntStringActionType
        {
            SetWaypointsXMLString = (int)NetworkedActionType.Waypoints
        }

        /// <summary>
        /// The tags of the records in a layout state: each record starts with one of these as a
        /// byte, followed by its data. A record has the number of the layout action it replays.
        /// </summary>
        public enum LayoutStateType : byte
        {
            TableView = 0,
            ComponentAdd = 1,
            ComponentRemove = 2,
            ComponentTransform = (byte)LayoutAction.TransformComponent,
            AddSceneryComponent = (byte)LayoutAction.AddSceneryComponent,
            ControlsLock = (byte)LayoutAction.LockComponent,
            ControlsUnlock = (byte)LayoutAction.UnlockComponent,
            AddSubComponent = (byte)LayoutAction.AddSubComponent,
            LayoutSaveInfo = (byte)LayoutAction.LayoutSaveInfo,
            MissingComponentBounds = 10,
            UngroupComponent = (byte)LayoutAction.UngroupComponent,
            AddPoseableComponent = (byte)LayoutAction.AddPoseableComponent,
            PoseChangePoseableComponent = (byte)LayoutAction.PoseChangePoseableComponent,
            ChecklistLoad = (byte)LayoutAction.ChecklistLoad,
            ChecklistCurrentStepChange = (byte)LayoutAction.ChecklistStepChange,
            ChecklistStepModify = (byte)LayoutAction.ChecklistStepModify,
            GroupComponent = (byte)LayoutAction.GroupComponent,
            SealerGunLine = (byte)LayoutAction.SealerGunLine,
            AddSliceComponent = (byte)LayoutAction.AddSliceComponent,
            AddPointCloudComponent = (byte)LayoutAction.AddPointCloud,
            ChangeCintooProject = (byte)LayoutAction.CintooComponent,
            ComponentContainerTransform = 26
        }

        /// <summary>
        /// Whether the local user may act (the presenter) or only follows; true until set.
        /// </summary>
        public bool IsActive { get; private set; } = true;

        public virtual void SetActiveState(bool isActive)
        {
            IsActive = isActive;
        }

        public virtual void SetState(byte[] state)
        {
            Debug.LogWarning($"[{GetType().Name}] keeps no session state: a state of {state?.Length ?? 0} bytes is dropped");
        }

        public virtual void ReceiveStateAlert(int numberSegments)
        {
            Debug.LogWarning($"[{GetType().Name}] keeps no session state: {numberSegments} state segments will be dropped");
        }

        public virtual void ReceiveChunk(byte[] chunk)
        {
            Debug.LogWarning($"[{GetType().Name}] keeps no session state: a state segment of {chunk?.Length ?? 0} bytes is dropped");
        }

        public virtual void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s) => NotHandled("Any", actionId);

        public virtual void PerformIntAction(int modelRef, int actionId, int value) => NotHandled("Int", actionId);

        public virtual void PerformBoolAction(int modelRef, int actionId, bool value) => NotHandled("Bool", actionId);

        public virtual void PerformByteArrayAction(int modelRef, int actionId, byte[] byteArray) => NotHandled("ByteArray", actionId);

        public virtual void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue) => NotHandled("IntBool", actionId);

        public virtual void PerformIntBoolStringAction(int modelRef, int actionId, int iValue, bool bValue, string sValue) => NotHandled("IntBoolString", actionId);

        public virtual void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string sValue, string[] sValues) => NotHandled("IntBoolStringStringArray", actionId);

        public virtual void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string sValue) => NotHandled("IntIntString", actionId);

        public virtual void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors) => NotHandled("IntVectorArray", actionId);

        public virtual void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue) => NotHandled("IntVector", actionId);

        public virtual void PerformIntStringAction(int modelRef, int actionId, int value, string sValue) => NotHandled("IntString", actionId);

        public virtual void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2) => NotHandled("IntInt", actionId);

        public virtual void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue) => NotHandled("IntIntVector", actionId);

        public virtual void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue) => NotHandled("BoolString", actionId);

        public virtual void PerformIntStringVector3StructArrayAction(int modelRef, int actionId, int value, StringVector3Struct[] structs) => NotHandled("IntStringVector3StructArray", actionId);

        public virtual void PerformStringStringBoolAction(int modelRef, int actionId, string sValue1, string sValue2, bool bValue) => NotHandled("StringStringBool", actionId);

        public virtual void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2) => NotHandled("StringIntString", actionId);

        private void NotHandled(string kind, int actionId)
        {
            Debug.LogWarning($"[{GetType().Name}] does not handle {kind} action {actionId}: dropped");
        }
    }
}

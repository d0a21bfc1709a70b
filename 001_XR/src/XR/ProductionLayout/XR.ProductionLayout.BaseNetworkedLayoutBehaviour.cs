/*
 * Connects the local layout editor to the networked session. Outgoing edits are sent as server
 * RPCs through the NetworkedBehaviourManager on the same GameObject. Incoming RPCs are decoded in
 * the Perform* overrides and passed to an ILayoutActionHandler. A joining player gets the session
 * state either whole through SetState, or as a chunk count followed by the chunks, which are
 * joined and replayed record by record in the LoadState coroutine. Until SetActionHandler supplies
 * a handler, the active flag and any received state are held and applied once it arrives. Live
 * component adds are tracked as tasks, so missing-bounds data that arrives early waits until the
 * add finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TS_Ungroup;
using Solrelia.Checklists;
using UnityEngine;
using XR.Utility;
using XRServer;
using BinaryReaderExtensions = XR.Utility.BinaryReaderExtensions;

namespace XR.ProductionLayout
{
    public class BaseNetworkedLayoutBehaviour : BaseNetworkedBehaviour
    {
        // The network instance of the behaviour
        protected ILayoutActionHandler _actionHandler;
        /// <summary>
        /// Looked up in Awake from the same GameObject; every outgoing command in this class goes
        /// through it.
        /// </summary>
        protected NetworkedBehaviourManager _networkedBehaviourManager;

        #region Action Handling

        /// <summary>
        /// Used only while no handler is set. It defaults to true, so a handler attached later is
        /// activated unless SetActiveState(false) arrived first.
        /// </summary>
        private bool _isActive = true;
        /// <summary>
        /// A complete state received before a handler existed. SetActionHandler replays it once and
        /// then clears it.
        /// </summary>
        private byte[] _state;
        /// <summary>
        /// Chunks received in arrival order between a state alert and the end of WaitForSegments. A
        /// new list is created for each alert.
        /// </summary>
        private List<byte[]> _stateChunks;
        /// <summary>
        /// Node names to ungroup, keyed by component instance id. They are gathered while replaying
        /// state and applied when the matching scenery component record is replayed. The dictionary
        /// is rebuilt empty at the start of each LoadState.
        /// </summary>
        private Dictionary<int, List<string>> _ungroupRequests;
        /// <summary>
        /// Missing-bounds vectors that arrived while an add for the same instance id was still
        /// running. PerformAddComponentLogicAsync applies and removes each one when its add
        /// finishes.
        /// </summary>
        private readonly Dictionary<int, Vector3> _pendingMissingComponentBoundsRequests = new Dictionary<int, Vector3>();
        /// <summary>
        /// Add tasks started by live RPCs, keyed by instance id. An entry exists only from the
        /// start of the add until its awaited task completes.
        /// </summary>
        private readonly Dictionary<int, Task<bool>> _outstandingComponentAddTasks = new Dictionary<int, Task<bool>>();
        /// <summary>
        /// Set when a chunked state transfer begins and cleared at the end of LoadState; read
        /// through IsProcessingState.
        /// </summary>
        private bool _processingState;

        /// <summary>
        /// Common actions
        /// </summary>
        /// <param name="isActive"></param>
        public override void SetActiveState(bool isActive)
        {
            // Forwarded at once when a handler exists; otherwise remembered so that
            // SetActionHandler can apply it later.
            if (_actionHandler != null)
                _actionHandler.SetActiveState(isActive);
            else
                _isActive = isActive;
        }

        public override void SetState(byte[] state)
        {
            // State can only be applied through the handler, so without one it is held for
            // SetActionHandler. A second call before a handler arrives replaces the held state.
            if (_actionHandler != null)
                StartCoroutine(LoadState(state));
            else
                _state = state;
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            // The chunks themselves arrive through ReceiveChunk. The coroutine creates a fresh
            // chunk list and waits until exactly numberSegments chunks are present.
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            // Adds to the list created by WaitForSegments; that coroutine finishes once the count
            // equals the announced number.
            _stateChunks.Add(chunk);
        }

        /// <summary>
        /// Generic 'Any' RPC function.  See BaseNetworkedBehaviour
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="bools"></param>
        /// <param name="integers"></param>
        /// <param name="strings"></param>
        /// <param name="vector3s"></param>
        public override void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] integers, string[] strings, Vector3[] vector3s)
        {
            // Process the action item
            var action = (LayoutAction) actionId;
            // Like every Perform* override here, this dispatches on actionId alone; modelRef is
            // not read.
            switch (action)
            {
                // Decodes the payload packed by UpdateLayoutSaveInfo: strings hold the name, id
                // and modified date in that order, and bools[0] is the saved flag. Unlike the
                // replay in LoadState, this path does not need a handler and does not skip the
                // presenter.
                case LayoutAction.LayoutSaveInfo:
                    var expNameStr = strings[0];
                    var expIDStr = strings[1];
                    var dateModifiedString = strings[2];
                    var hasBeenSaved = bools[0];
                    StoreLayoutSaveInfoFromNetwork(expNameStr, expIDStr, dateModifiedString, hasBeenSaved);
                    break;

                case LayoutAction.AddSliceComponent:
                    // Payload as packed by SliceComponentAdd: integers[0] is the instance id,
                    // bools[0] is isComponent, strings[0] is the output GUID and strings[1] is the
                    // base model GUID. The action is dropped when no handler is set.
                    if (_actionHandler != null)
                    {
                        var id = integers[0];
                        var isComponent = bools[0];
                        var outputGuid = new Guid(strings[0]);
                        var baseModelGuid = new Guid(strings[1]);

                        _actionHandler.SliceComponentAdd(id, outputGuid, baseModelGuid, isComponent);
                    }
                    break;
            }

        }

        /// <summary>
        /// Generic "bool" RPC functions.  See BaseNetworkedBehaviour
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="value"></param>
        public override void PerformBoolAction(int modelRef, int actionId, bool value)
        {
            switch (actionId)
            {
                // TableView sends action id 0 with its bool.
                case 0:
                    _actionHandler?.HandleActionTableMode(value);
                    break;
            }
        }

        /// <summary>
        /// Generic "int" RPC function.  See BaseNetworkedBehaviour
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="value"></param>
        public override void PerformIntAction(int modelRef, int actionId, int value)
        {
            // Process the action item
            switch ((LayoutAction) actionId)
            {
                case LayoutAction.LockComponent:
                    _actionHandler.ComponentLock(value);
                    break;

                case LayoutAction.UnlockComponent:
                    _actionHandler.ComponentUnlock(value);
                    break;
                case LayoutAction.EraseSealerLines:
                    _actionHandler.EraseSealerLines();
                    break;
                case LayoutAction.EraseSealerLine:
                    _actionHandler.EraseSealerLine(value);
                    break;
                // Checklist actions go to the ChecklistsManager singleton rather than to the
                // handler, and are dropped when no instance exists.
                case LayoutAction.ChecklistStepChange:
                    if (ChecklistsManager.Instance != null)
                    {
                        ChecklistsManager.Instance.NetworkReceiveChecklistStepChange(value);
                    }
                    break;
            }
        }

        /// <summary>
        /// Generic "int, bool" RPC function.  See BaseNetworkedBehaviour
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="iValue"></param>
        /// <param name="bValue"></param>
        public override void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue)
        {
            switch (actionId)
            {
                // ComponentRemove sends action id 2 with the instance id and the isComponent flag.
                case 2:
                    _actionHandler.ComponentRemove(iValue, bValue);
                    break;
            }
        }

        /// <summary>
        /// Generic "int, bool, string, string[]" RPC Function
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="iValue"></param>
        /// <param name="bValue"></param>
        /// <param name="sValue"></param>
        /// <param name="sValues"></param>
        public override void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string sValue, string[] sValues)
        {
            switch (actionId)
            {
                // ComponentAdd sends action id 1. The returned task is discarded rather than
                // awaited, because it registers itself in _outstandingComponentAddTasks so that
                // bounds data for the same id can wait on it.
                case 1:
                    _ = PerformAddComponentLogicAsync(iValue, bValue, sValue, sValues);
                    break;
            }
        }

        /// <summary>
        /// Generic "int, int, string" RPC Function 
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="iValue1"></param>
        /// <param name="iValue2"></param>
        /// <param name="text"></param>
        public override void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string text)
        {
            switch ((LayoutAction) actionId)
            {
                case LayoutAction.AddSceneryComponent:
                    _actionHandler?.SceneryComponentAdd(iValue1, iValue2, text);
                    break;

                case LayoutAction.AddSubComponent:
                    _actionHandler?.SubComponentAdd(iValue1, iValue2, text);
                    break;

                case LayoutAction.ChecklistStepModify:
                    // Step index, modification type and content arrive as iValue1, iValue2 and
                    // text, the order in which ChecklistStepModify sends them.
                    if (ChecklistsManager.Instance != null)
                    {
                        ChecklistsManager.Instance.NetworkReceiveChecklistStepModify(iValue1, iValue2, text);
                    }
                    break;
            }
        }

        /// <summary>
        /// Generic Int/Vector3 action
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="value"></param>
        /// <param name="vectors"></param>
        public override void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors)
        {
            // Both the vector array and a handler are required. If either is null, the action is
            // only logged with its instance id and then dropped.
            if (vectors != null && _actionHandler != null)
            {
                switch ((LayoutAction) actionId)
                {
                    case LayoutAction.TransformComponent:
                        // Expects exactly position and then rotation, as ComponentTransform packs
                        // them; any other count is ignored. This live path passes true as the last
                        // argument, while the state replay passes false.
                        if (vectors.Length == 2)
                            _actionHandler.ComponentTransform(value, vectors[0], vectors[1],true);
                        break;

                    case LayoutAction.SealerGunLine:
                        _actionHandler.SealerGunLine(value, vectors);
                        break;
                }
            }
            else
            {
                Debug.Log($"[Network] null vector data for action: {(LayoutAction)actionId}, instance id={value}");
            }
        }

        /// <summary>
        /// Generic "int, Vector3" RPC function.  See BaseNetworkedBehaviour
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="value"></param>
        /// <param name="vectorValue"></param>
        public override void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue)
        {
            switch (actionId)
            {
                // MissingComponentBounds sends action id 10 with the component id and the bounds
                // vector.
                case 10:
                    var processImmediately = true;

                    // If an add for this instance id is still running, the component may not exist
                    // yet, so the bounds are stored and applied when that add finishes. A task
                    // that has completed but is not yet removed does not hold the bounds back.
                    foreach (var kvp in _outstandingComponentAddTasks)
                    {
                        if (kvp.Key == value && !kvp.Value.IsCompleted)
                        {
                            _pendingMissingComponentBoundsRequests.Add(value, vectorValue);
                            processImmediately = false;
                            break;
                        }
                    }

                    // Bounds that are not deferred are also dropped when no handler is set.
                    if (_actionHandler != null && processImmediately)
                        _actionHandler.MissingComponentBounds(value, vectorValue);

                    break;
            }
        }

        /// <summary>
        /// Generic "int, string" RPC Function.  See BaseNetworkedBehaviour
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="value"></param>
        /// <param name="text"></param>
        public override void PerformIntStringAction(int modelRef, int actionId, int value, string text)
        {
            switch ((LayoutAction) actionId)
            {
                case LayoutAction.UngroupComponent:
                    _actionHandler.UngroupComponent(value, text);
                    break;

                case LayoutAction.UngroupComponentUndo:
                    _actionHandler.UngroupComponentUndo(value, text);
                    break;

                case LayoutAction.AddPoseableComponent:
                    _actionHandler.PoseableComponentAdd(value, text);
                    break;
            }
        }

        public override void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2)
        {
            switch ((LayoutAction) actionId)
            {
                case LayoutAction.PoseChangePoseableComponent:
                    _actionHandler.PoseablePoseChange(iValue1, iValue2);
                    break;
            }
        }

        public override async void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
        {
            switch ((LayoutAction) actionId)
            {
                case LayoutAction.ChecklistLoad:
                    if (ChecklistsManager.Instance != null)
                    {
                        // Because the method is async void, it returns to its caller at this
                        // await, before the checklist has finished loading.
                        await ChecklistsManager.Instance.NetworkReceiveChecklistLoadAsync(bValue, sValue);
                    }
                    break;
            }
        }

        public override void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue)
        {
            switch ((LayoutAction) actionId)
            {
                case LayoutAction.GroupComponent:
                    _actionHandler.GroupingComponent(iValue1, iValue2, vectorValue);
                    break;
            }
        }

        #endregion

        /// <summary>
        /// True from the start of a chunked transfer until LoadState finishes. A state delivered
        /// whole through SetState never sets it, but LoadState still clears it at the end.
        /// </summary>
        public bool IsProcessingState => _processingState;

        /// <summary>
        /// Set the handler for the action to be performed
        /// </summary>
        /// <param name="handler"></param>
        public void SetActionHandler(ILayoutActionHandler handler)
        {
            // Replaces any previous handler. A non-null handler first receives the held active
            // flag, then replays any held state once. _state is cleared right after starting the
            // coroutine, so the same state cannot be loaded twice. Passing null changes nothing
            // else, and later state is held again.
            _actionHandler = handler;
            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(_isActive);

                if (_state != null)
                {
                    StartCoroutine(LoadState(_state));
                    _state = null;
                }
            }
        }

        #region Remote Calls

        /// <summary>
        /// TableView Command
        /// </summary>
        /// <param name="isOn"></param>
        /// <remarks>Sends RPC request to the server</remarks>
        public void TableView(bool isOn)
        {
            // Every layout RPC sends modelRef 0. The third number is the action that
            // the matching Perform* switch dispatches on.
            _networkedBehaviourManager.BoolActionServerRpc((int)NetworkedActionType.Layout, 0, 0, isOn);
        }

        /// <summary>
        /// Component Add/Remove Command
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="id"></param>
        /// <param name="isComponent"></param>
        public void ComponentAdd(int instanceId, Guid id, bool isComponent, List<Guid> additiveExperiences = null)
        {
            // Sent only when the manager exists and this instance is a client; otherwise the call
            // does nothing.
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.isClient)
            {
                var additiveExpsStringList = new List<string>();
                // Additive experience GUIDs travel as strings, and a null list sends an empty
                // array. PerformAddComponentLogicAsync parses them back into GUIDs on the
                // receiving side.
                if (additiveExperiences != null)
                {
                    for (var i = 0; i < additiveExperiences.Count; i++)
                    {
                        additiveExpsStringList.Add(additiveExperiences[i].ToString());
                    }
                }

                _networkedBehaviourManager.IntBoolTextTextArrayActionServerRpc
                (
                    actionType: 2,
                    modelRef: 0,
                    actionId: 1,
                    intValue: instanceId,
                    boolValue: isComponent,
                    text: id.ToString(),
                    texts: additiveExpsStringList.ToArray().ToNGOArray()
                );
            }
        }

        public void SliceComponentAdd(int instanceId, Guid outputId, Guid baseModelId, bool isComponent)
        {
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.isClient)
            {
                // Same client guard as ComponentAdd. Each array holds values in the positions the
                // AddSliceComponent case reads, and an empty vector array is sent because none are
                // needed.
                var bools = new[] { isComponent };
                var ints = new[] { instanceId };
                var strings = new[] { outputId.ToString(), baseModelId.ToString() };
                var vectors = Array.Empty<Vector3>();

                _networkedBehaviourManager.AnyActionServerRpc
                (
                    actionType: 2,
                    modelRef: 0,
                    actionId: (int)LayoutAction.AddSliceComponent,
                    bools: bools,
                    ints: ints,
                    strings: strings.ToNGOArray(),
                    vector3s: vectors
                );
            }
        }

        /// <summary>
        /// Scenery Component AddCommand
        /// </summary>
        /// <param name="sceneryInstance"></param>
        /// <param name="componentInstance"></param>
        /// <param name="path"></param>
        public void SceneryComponentAdd(int sceneryInstance, int componentInstance, string path)
        {
            _networkedBehaviourManager.IntIntTextActionServerRpc(
                actionType: 2,
                modelRef: 0,
                actionId: 4,
                intValue1: sceneryInstance,
                intValue2: componentInstance,
                text: path);
        }

        /// <summary>
        /// Sub Component AddCommand
        /// </summary>
        /// <param name="rootInstance"></param>
        /// <param name="componentInstance"></param>
        /// <param name="path"></param>
        public void SubComponentAdd(int rootInstance, int componentInstance, string path)
        {
            _networkedBehaviourManager.IntIntTextActionServerRpc(
                actionType: 2,
                modelRef: 0,
                actionId: (int)LayoutAction.AddSubComponent,
                intValue1: rootInstance,
                intValue2: componentInstance,
                text: path);
        }

        public void ComponentRemove(int instanceId, bool isComponent)
        {
            // The isComponent flag travels with the id and is passed straight to the handler's
            // ComponentRemove on receipt.
            _networkedBehaviourManager.IntBoolActionServerRpc((int)NetworkedActionType.Layout, 0, 2, instanceId, isComponent);
        }

        /// <summary>
        /// Lock Command
        /// </summary>
        /// <param name="instanceId"></param>
        public void ComponentLock(int instanceId)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, 5, instanceId);
        }

        /// <summary>
        /// Unlock Command
        /// </summary>
        /// <param name="instanceId"></param>
        public void ComponentUnlock(int instanceId)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, 6, instanceId);
        }

        /// <summary>
        /// Transform instruction
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        public void ComponentTransform(int instanceId, Vector3 position, Vector3 rotation)
        {
            if (_networkedBehaviourManager != null && _networkedBehaviourManager.isClient)
            {
                // Position goes first and rotation second; the receiving TransformComponent case
                // ignores any array that does not hold exactly two vectors.
                var vectors = new Vector3[] { position, rotation };
                _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, 3, instanceId, vectors);
            }
        }

        /// <summary>
        /// Sealer gun drawLine instruction
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="points"></param>
        public void SealerGunLine(int instanceId, Vector3[] points)
        {
            _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, 19, instanceId, points);
        }

        /// <summary>
        /// EraseSealerLines instruction
        /// </summary>
        public void EraseSealerLines()
        {
            // Erasing every line needs no id, so 0 fills the int slot; the receiving
            // EraseSealerLines case never reads it.
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, 20, 0);
        }

        /// <summary>
        /// EraseSealerLine instruction
        /// </summary>
        /// <param name="id"></param>
        public void EraseSealerLine(int id)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, 22, id);
        }

        /// <summary>
        /// AutoDimension instruction
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="index"></param>
        /// <param name="isOn"></param>
        /// <param name="pointA"></param>
        /// <param name="pointB"></param>
        public void AutoDimension(int instanceId, int index, bool isOn, Vector3 pointA, Vector3 pointB)
        {
            // The index and the on/off flag travel in the first vector as x = index, y = 1 for on
            // or 0 for off, z = 0, followed by the two points. For example, index 3 switched on
            // gives {(3,1,0), pointA, pointB}.
            var vectors = new[] { new Vector3(index, isOn ? 1 : 0, 0), pointA, pointB };
            _networkedBehaviourManager.IntVectorArrayActionServerRpc((int)NetworkedActionType.Layout, 0, 9, instanceId, vectors);
        }

        /// <summary>
        /// MissingComponentBounds
        /// </summary>
        /// <param name="componentId"></param>
        /// <param name="bounds"></param>
        public void MissingComponentBounds(int componentId, Vector3 bounds)
        {
            // Receivers hold these bounds back while an add for the same id is still running; see
            // PerformIntVectorAction.
            _networkedBehaviourManager.IntVectorActionServerRpc((int)NetworkedActionType.Layout, 0, 10, componentId, bounds);
        }

        /// <summary>
        /// Ungroup Component
        /// </summary>
        /// <param name="componentId"></param>
        /// <param name="nodeName"></param>
        public void UngroupComponent(int componentId, string nodeName)
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, 11, componentId, nodeName);
        }

        /// <summary>
        /// Ungroup Component
        /// </summary>
        /// <param name="componentId"></param>
        /// <param name="nodeName"></param>
        public void UngroupComponentUndo(int componentId, string nodeName)
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, 12, componentId, nodeName);
        }

        /// <summary>
        /// Posed Component Add
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="posedModelName"></param>
        public void PosedComponentAdd(int instanceId, string posedModelName)
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)NetworkedActionType.Layout, 0, 13, instanceId, posedModelName);
        }

        /// <summary>
        /// Poseable Component Change Pose
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="poseIndex"></param>
        public void PoseablePoseChange(int instanceId, int poseIndex)
        {
            _networkedBehaviourManager.IntIntActionServerRpc((int)NetworkedActionType.Layout, 0, 14, instanceId, poseIndex);
        }

        /// <summary>
        /// Checklist Transform instruction
        /// </summary>
        /// <param name="isInstanceLoad"></param>
        /// <param name="checklistID"></param>
        public void ChecklistLoad(bool isInstanceLoad, string checklistID)
        {
            _networkedBehaviourManager.BoolStringActionServerRpc((int)NetworkedActionType.Layout, 0, 15, isInstanceLoad, checklistID);
        }

        /// <summary>
        /// Checklist Step changed instruction
        /// </summary>
        /// <param name="stepIndex"></param>
        public void ChecklistStepChanged(int stepIndex)
        {
            _networkedBehaviourManager.IntActionServerRpc((int)NetworkedActionType.Layout, 0, 16, stepIndex);
        }

        /// <summary>
        /// Checklist Step Modification Instruction
        /// </summary>
        /// <param name="stepIndex"></param>
        /// <param name="modificationType"></param>
        /// <param name="modificationContent"></param>
        public void ChecklistStepModify(int stepIndex, int modificationType, string modificationContent)
        {
            _networkedBehaviourManager.IntIntTextActionServerRpc((int)NetworkedActionType.Layout, 0, 17, stepIndex, modificationType, modificationContent);
        }

        /// <summary>
        /// Group the given Component with the given id
        /// </summary>
        /// <param name="componentId"></param>
        /// <param name="groupId"></param>
        /// <param name="colour"></param>
        public void GroupComponent(int componentId, int groupId, Vector3 colour)
        {
            _networkedBehaviourManager.IntIntVectorActionServerRpc((int)NetworkedActionType.Layout, 0, 18, componentId, groupId, colour);
        }

        /// <summary>
        /// Update the layout save name
        /// </summary>
        /// <param name="experienceName"></param>
        /// <param name="experienceID"></param>
        /// <param name="lastModifiedDateTime"></param>
        /// <param name="hasBeenSaved"></param>
        public void UpdateLayoutSaveInfo(string experienceName, string experienceID, string lastModifiedDateTime, bool hasBeenSaved)
        {
            // The int and Vector3 arrays are passed as null because the LayoutSaveInfo decoder in
            // PerformAnyAction reads only bools and strings.
            _networkedBehaviourManager.AnyActionServerRpc(
                2,
                0,
                (int)LayoutAction.LayoutSaveInfo,
                new bool[] { hasBeenSaved },
                null,
                new string[] { experienceName, experienceID, lastModifiedDateTime }.ToNGOArray(),
                null);
        }

        #endregion

        #region Coroutines

        /// <summary>
        /// Marks state processing as started, then polls every frame until exactly the announced
        /// number of chunks has arrived. The chunk list is recreated here, so any chunks received
        /// before the alert are discarded.
        /// </summary>
        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log($"[Layouts] Waiting for {segmentsToReceive} state segments...");
            _processingState = true;
            // Wait for all the segments sent to the player joining mid-session
            _stateChunks = new List<byte[]>();
            yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);

            // Load the state from the players local state container
            var state = GetStateFromChunks();
            // Without a handler, the state is kept in _state until SetActionHandler replays it.
            if (_actionHandler != null)
                StartCoroutine(LoadState(state));
            else
                _state = state;
            // The assembled state is a separate array, so clearing the chunk list does not affect
            // the state being loaded.
            _stateChunks.Clear();
        }

        /// <summary>
        /// Joins the chunks in arrival order. The first pass adds up the lengths to size the
        /// result; the second copies each chunk at the running offset. For chunks of 4 and 3 bytes,
        /// the result is 7 bytes and the second chunk starts at offset 4. With no chunks, the
        /// result is an empty array, which LoadState replays as no records.
        /// </summary>
        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}");
            var sumLengthOfChunks = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                sumLengthOfChunks += _stateChunks[i].Length;
            }
            VerboseDebug.Log($"Total length of sum of chunks: {sumLengthOfChunks}");
            var state = new byte[sumLengthOfChunks];
            var lengthAchievedSoFar = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, state, lengthAchievedSoFar, _stateChunks[i].Length);
                lengthAchievedSoFar += _stateChunks[i].Length;
            }
            VerboseDebug.Log($"Total length of assembled state: {state.Length}");
            return state;
        }

        /// <summary>
        /// Replicate all the actions to process the networked state
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        protected virtual IEnumerator LoadState(byte[] state)
        {
            // Reset obtained data
            var checklistsManager = ChecklistsManager.Instance;

            // Ungroup requests belong to a single replay, so they are reset each time.
            // compInstanceID is shared by several record types, and each case that uses it assigns
            // it first.
            _ungroupRequests = new Dictionary<int, List<string>>();
            var compInstanceID = 0;
            using (var dataStream = new MemoryStream(state))
            using (var reader = new BinaryReader(dataStream))
            {
                // The state is a sequence of records. Each is a one-byte LayoutStateType tag
                // followed by that type's fields: Int16 for ids and small numbers, 16 raw bytes
                // for GUIDs, BinaryReader length-prefixed strings, and ReadVector3 for vectors.
                // The loop runs until the stream is used up, and a record that ends early makes
                // the reader throw EndOfStreamException.
                while (dataStream.Position < dataStream.Length)
                {
                    var type = (LayoutStateType)reader.ReadByte();

                    switch (type)
                    {
                        case LayoutStateType.TableView:
                            _actionHandler.HandleActionTableMode(reader.ReadBoolean());
                            break;

                        case LayoutStateType.ComponentRemove:
                            // C# evaluates arguments from left to right, so the stream holds the
                            // Int16 id before the bool.
                            _actionHandler.ComponentRemove(reader.ReadInt16(), reader.ReadBoolean());
                            break;

                        case LayoutStateType.ComponentAdd:
                            // Fields in order: Int16 instance, 16-byte GUID, bool isComponent,
                            // Int16 count, then that many 16-byte additive GUIDs. A count of zero
                            // or less gives an empty list.
                            var instance = (int)reader.ReadInt16();
                            var guid = new Guid(reader.ReadBytes(16));
                            var isComponent = reader.ReadBoolean();
                            var numAdditiveExperiences = (int)reader.ReadInt16();
                            var additiveExperiences = new List<Guid>();
                            if (numAdditiveExperiences > 0)
                            {
                                for (int i = 0; i < numAdditiveExperiences; i++)
                                {
                                    additiveExperiences.Add(new Guid(reader.ReadBytes(16)));
                                }
                            }
                            // The handler's add runs through Task.Run, and the coroutine yields
                            // each frame until it completes. As a result, no later record is read
                            // before this add has finished.
                            var addComponentTask = Task.Run(() => _actionHandler.ComponentAdd(
                                instance,
                                guid,
                                isComponent,
                                additiveExperiences
                            ));
                            yield return new WaitUntil(() => addComponentTask.IsCompleted);
                            // A false result skips the settling wait and moves straight on to the
                            // next record.
                            if (addComponentTask.Result)
                            {
                                // Settling wait. It ends early once no ungroup is processing and
                                // the instance exists. Otherwise it runs for at least two seconds,
                                // and beyond that for as long as the layout manager is loading or
                                // an ungroup is processing. For example, if the instance appears
                                // on the third frame and no ungroup is running, the wait ends
                                // there.
                                var timeout = Time.time + 2;
                                while (Time.time < timeout || ProductionLayoutManager.Instance.IsLoading || UngroupManager.Instance.IsProcessing)
                                {
                                    if (UngroupManager.Instance.IsProcessing)
                                    {
                                        VerboseDebug.Log("Halting LoadState loop to wait for Ungroup Processing");
                                    }
                                    yield return null;
                                    if (!UngroupManager.Instance.IsProcessing && BaseComponentManagerBase.Instance.HasInstance(instance))
                                    {
                                        break;
                                    }
                                    // else continue to add all children to the component/scenery before moving on
                                }
                                // Checked again after the wait; an instance that is still absent
                                // is only logged, and the replay continues.
                                if (!BaseComponentManagerBase.Instance.HasInstance(instance))
                                {
                                    VerboseDebug.Log($"Failed to load component: id={instance}");
                                }
                            }
                            break;

                        // Need to Wait to ensure the scenery component is added before adding components
                        case LayoutStateType.AddSceneryComponent:
                            // Fields in order: Int16 scenery instance, Int16 component instance,
                            // then the path string.
                            var sceneryInstance = (int)reader.ReadInt16();
                            compInstanceID = reader.ReadInt16();
                            _actionHandler.SceneryComponentAdd(sceneryInstance, compInstanceID, reader.ReadString());
                            // Only ungroup records that appeared earlier in this stream for this
                            // component id are applied here. An UngroupComponent record must
                            // therefore come before its scenery record to take effect during this
                            // replay.
                            if (_ungroupRequests.ContainsKey(compInstanceID))
                            {
                                // Process any ungroup requests for the component, once added.
                                foreach (var nodeName in _ungroupRequests[compInstanceID])
                                {
                                    _actionHandler.UngroupComponent(compInstanceID, nodeName);
                                    // Unlike the component-add wait, this loop has no early exit.
                                    // Each node name holds the replay for at least two seconds,
                                    // and longer while an ungroup is processing, so three names
                                    // hold it for six seconds or more.
                                    var timeout = Time.time + 2;
                                    while (Time.time < timeout || UngroupManager.Instance.IsProcessing)
                                    {
                                        if (UngroupManager.Instance.IsProcessing)
                                        {
                                            VerboseDebug.Log("Halting LoadState loop to wait for Ungroup Actions to be completed");
                                        }
                                        yield return null;
                                    }
                                }
                            }
                            break;

                        case LayoutStateType.AddSubComponent:
                            // Arguments are read from left to right, so the stream order is root
                            // instance, component instance, then path.
                            _actionHandler.SubComponentAdd(reader.ReadInt16(), reader.ReadInt16(), reader.ReadString());
                            break;

                        case LayoutStateType.ComponentTransform:
                            // Stream order is instance, position, then rotation. False is passed
                            // here, where the live RPC passes true.
                            _actionHandler.ComponentTransform(reader.ReadInt16(), reader.ReadVector3(), reader.ReadVector3(), false);
                            break;

                        case LayoutStateType.ControlsLock:
                            _actionHandler.ComponentLock(reader.ReadInt16());
                            break;
                            
                        case LayoutStateType.ControlsUnlock:
                            _actionHandler.ComponentUnlock(reader.ReadInt16());
                            break;
                            
                        case LayoutStateType.MissingComponentBounds:
                            _actionHandler.MissingComponentBounds(reader.ReadInt16(), reader.ReadVector3());
                            break;
                        
                        case LayoutStateType.UngroupComponent:
                            // Fields in order: Int16 component id, Int16 count, then that many
                            // node-name strings. The names are added to any already stored for
                            // that id. A count of zero stores nothing and creates no entry.
                            compInstanceID = reader.ReadInt16();
                            var length = reader.ReadInt16();
                            for (int i = 0; i < length; i++)
                            {
                                if (!_ungroupRequests.ContainsKey(compInstanceID))
                                {
                                    _ungroupRequests.Add(compInstanceID, new List<string>());
                                }
                                _ungroupRequests[compInstanceID].Add(reader.ReadString());
                            }
                            break;
                        
                        case LayoutStateType.AddPoseableComponent:
                            compInstanceID = reader.ReadInt16();
                            var modelString = reader.ReadString();
                            _actionHandler.PoseableComponentAdd(compInstanceID, modelString);
                            break;
                        
                        case LayoutStateType.PoseChangePoseableComponent:
                            compInstanceID = reader.ReadInt16();
                            var poseableIndex = reader.ReadInt16();
                            _actionHandler.PoseablePoseChange(compInstanceID, poseableIndex);
                            break;
                        
                        case LayoutStateType.ChecklistLoad:
                            // Both fields are read before the manager check, so the stream stays
                            // aligned even when no ChecklistsManager exists. The same applies to
                            // the two step records below.
                            bool isInstanceLoad = reader.ReadBoolean();
                            string checklistID = reader.ReadString();

                            if (checklistsManager != null)
                            {
                                // Waits for the async load to finish, using the same Task.Run
                                // pattern as component adds, before the next record is read.
                                Task checklistLoadTask = Task.Run(() => checklistsManager.NetworkReceiveChecklistLoadAsync(isInstanceLoad, checklistID));
                                yield return new WaitUntil(() => checklistLoadTask.IsCompleted);
                            }
                            break;

                        case LayoutStateType.ChecklistCurrentStepChange:
                            var stepIndex = reader.ReadInt16();
                            // Step changes and modifications are only stored here. The manager is
                            // sent NotifyLateUserJoinComplete once the whole stream has been
                            // replayed.
                            if (checklistsManager != null)
                            {
                                checklistsManager.StoreLateUserJoinChecklistStep(stepIndex);
                            }
                            break;

                        case LayoutStateType.ChecklistStepModify:
                            var modifyStepIndex = reader.ReadInt16();
                            var modificationType = reader.ReadInt16();
                            var modificationContent = reader.ReadString();
                            if (checklistsManager != null)
                            {
                                checklistsManager.StoreLateUserJoinChecklistModification(modifyStepIndex, modificationType, modificationContent);
                            }
                            break;

                        case LayoutStateType.GroupComponent:
                            var componentId = reader.ReadInt16();
                            var groupId = reader.ReadInt16();
                            var colour = XR.Utility.BinaryReaderExtensions.ReadVector3(reader);
                            _actionHandler.GroupingComponent(componentId, groupId, colour);
                            break;

                        case LayoutStateType.SealerGunLine:
                            // The first vector doubles as a header whose x holds the number of
                            // further points. The array keeps that header at index 0 and reads
                            // pointsLength + 1 more vectors, so x = 3 gives a 5-element array and
                            // 4 more reads. The points are read only when the count is positive
                            // and no larger than the bytes left in the stream; otherwise nothing
                            // more is read and no line is drawn.
                            var instanceID = reader.ReadInt16();
                            var firstPointData = reader.ReadVector3();
                            var pointsLength = (int)firstPointData.x;
                            if (pointsLength > 0 && pointsLength <= dataStream.Length - dataStream.Position)
                            {
                                var pointArray = new Vector3[pointsLength + 2];
                                pointArray[0] = firstPointData;
                                for (int i = 1; i < pointsLength + 2; i++)
                                {
                                    pointArray[i] = reader.ReadVector3();
                                }
                                _actionHandler.SealerGunLine(instanceID, pointArray);
                            }
                            break;

                        case LayoutStateType.LayoutSaveInfo:
                            var expNameStr = reader.ReadString();
                            var expIDStr = reader.ReadString();
                            var dateModifiedString = reader.ReadString();
                            var hasBeenSaved = reader.ReadBoolean();
                            // All four fields are read first, then the info is skipped when the
                            // name is empty or the local user is the presenter.
                            if (!string.IsNullOrEmpty(expNameStr) && !MultiUserManager.Instance.IsPresenter)
                            {
                                StoreLayoutSaveInfoFromNetwork(expNameStr, expIDStr, dateModifiedString, hasBeenSaved);
                            }
                            break;

                        case LayoutStateType.ComponentContainerTransform:
                            _actionHandler.ComponentContainerTransform(reader.ReadVector3(), reader.ReadVector3(), reader.ReadVector3());
                            break;

                        case LayoutStateType.AddPointCloudComponent:
                            // Stream order is Int16 instance, 16-byte GUID, then an Int16 that is
                            // cast to uint.
                            _actionHandler.PointCloudAdd(reader.ReadInt16(), new Guid(reader.ReadBytes(16)), (uint)reader.ReadInt16());
                            break;

                        case LayoutStateType.AddSliceComponent:
                            // The stream holds instance, bool, output GUID and base GUID, an order
                            // that differs from the handler's argument order.
                            var sliceInstanceId = reader.ReadInt16();
                            var sliceIsComponent = reader.ReadBoolean();
                            var sliceOutputId = new Guid(reader.ReadBytes(16));
                            var sliceBaseModeLGuid = new Guid(reader.ReadBytes(16));
                            _actionHandler.SliceComponentAdd(sliceInstanceId, sliceOutputId, sliceBaseModeLGuid, sliceIsComponent);
                            break;

                        case LayoutStateType.ChangeCintooProject:
                            _actionHandler.SetCintooProject(reader.ReadString());
                            break;

                        // An unknown tag reads no payload, so the next byte is treated as the
                        // following record's tag.
                        default:
                            break;
                    }
                }
            }

            // Cleared only after every record has been replayed, including all of the waits above.
            _processingState = false;

            if (checklistsManager != null)
            {
                // Tells the checklist manager that the replay has finished, after all stored step
                // changes and modifications have been handed to it.
                checklistsManager.NotifyLateUserJoinComplete();
            }
        }

        #endregion
        
        private void Awake()
        {
            // The manager must be on the same GameObject, since every outgoing command uses it.
            // This object also registers itself as the application's layout action listener.
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            ApplicationManager.Instance.LayoutActionListener = this as ILayoutActionListener;
        }

        private void OnDestroy()
        {
            // Clears the registration only if it still points at this object, so a listener
            // registered later by another instance is left in place.
            if (ApplicationManager.Instance.LayoutActionListener == this as ILayoutActionListener)
            {
                ApplicationManager.Instance.LayoutActionListener = null;
            }
        }

        private void StoreLayoutSaveInfoFromNetwork(string expNameString, string experienceIDString, string dateModifiedString, bool hasBeenSaved)
        {
            // A date that fails to parse is logged, but the info is still stored, with
            // DateTime.MinValue as the modified time.
            var result = DateTime.TryParse(dateModifiedString, out var lastModifiedTime);
            if (!result)
            {
                Debug.Log("Failed to parse data: " + dateModifiedString);
            }
            // Without a ProductionLayoutManager, the info is dropped and only logged.
            if (ProductionLayoutManager.Instance != null)
            {
                ProductionLayoutManager.Instance.StoreLayoutSavedInfo(expNameString, new Guid(experienceIDString), lastModifiedTime, hasBeenSaved, false);
            }
            else
            {
                VerboseDebug.Log("Attempting to Save Layout Info to ProductionLayoutManager when it is not available, should be resolved by late join logic");
            }
        }

        // inner async workings for ComponentAdd - so I can hold on to a task for it and if that component gets missingbounds data processed in the meantime, I can store it
        private async Task PerformAddComponentLogicAsync(int instanceID, bool isComponent, string modelGuid, string[] additiveExperienceStrings)
        {
            // Parses each additive experience string back into a GUID, reversing ComponentAdd's
            // packing; an empty array gives an empty list.
            var additiveExperiences = new List<Guid>();
            foreach (var expString in additiveExperienceStrings)
            {
                additiveExperiences.Add(new Guid(expString));
            }
            var addComponentTask = _actionHandler.ComponentAdd(instanceID, new Guid(modelGuid), isComponent, additiveExperiences);
            // Registered before the await, so missing-bounds RPCs that arrive during the add are
            // held back by PerformIntVectorAction.
            _outstandingComponentAddTasks.Add(instanceID, addComponentTask);
            await addComponentTask;
            // Removed as soon as the add completes, whatever its result, and only then are held
            // bounds applied. Bounds that arrive after removal go straight to the handler.
            _outstandingComponentAddTasks.Remove(instanceID);
            if (_pendingMissingComponentBoundsRequests.ContainsKey(instanceID))
            {
                _actionHandler?.MissingComponentBounds(instanceID, _pendingMissingComponentBoundsRequests[instanceID]);
                _pendingMissingComponentBoundsRequests.Remove(instanceID);
            }
        }
    }
}

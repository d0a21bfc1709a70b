using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.UndoRedo;
using XRServer;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Networked edits in a session: the action relay, networked undo, the state sent to late joiners.</summary>
    public class NetworkedActionTests : MultiUserSceneTest
    {
        public NetworkedActionTests(ITestOutputHelper output) : base(output) { }

        ushort _port;
        NetworkedBehaviourManager _relay;

        /// <summary>A session that "ann" created, with its action relay, joined by this process's user ("bob").</summary>
        void JoinSessionWithRelay()
        {
            _port = FreePort();
            BuildStartup(_port, "bob");
            StartSessionServer(_port);
            BuildMultiUserScene();
            SetStatic(typeof(BaseComponentManagerBase), "Instance", Wired<ComponentManager>(null));
            Assert.True(RunUntil(() => Client.IsConnected && Client.LocalUserBehaviour != null, 5));
            _relay = UnityEngine.Object.FindObjectOfType<NetworkedBehaviourManager>();
            FrameLoop.Step();
            UndoManager.Instance.Clear();
            OnDispose(() => UndoManager.Instance.Clear());
        }

        static List<IUndoAction> History(string stack) => GetField<Stack<IUndoAction>>(UndoManager.Instance, stack).ToList();

        /// <summary>
        /// The presenter's move goes out as the undo listener's bytes through the relay (sent here as the presenter's
        /// program sends it) and reaches this user's undo history as the same move; a networked undo moves it to the
        /// redo side.
        /// </summary>
        [Fact]
        public void NetworkedUndo_APresentersMoveReachesTheSessionsUndoHistory()
        {
            JoinSessionWithRelay();
            JoinAnotherUser(_port, "ann");
            Assert.True(RunUntil(() => _relay.OwnerClientId != NetworkManager.ServerClientId && !_relay.IsOwner, 5));
            var listener = ApplicationManager.Instance.UndoActionListener;
            Assert.IsType<NetworkedUndoBehaviour>(listener);

            var move = new MoveAction(7, new Vector3(1, 0, 2), Quaternion.Euler(0, 90, 0), new Vector3(3, 0, 2), Quaternion.identity);
            move.NetworkUndoAction(listener);

            var received = Assert.IsType<MoveAction>(Assert.Single(History("_undoActions")));
            Assert.NotSame(move, received);
            Assert.Equal(7, GetField<int>(received, "_instanceId"));
            Assert.Equal(new Vector3(1, 0, 2), GetField<Vector3>(received, "_undoPosition"));
            Assert.Equal(new Vector3(3, 0, 2), GetField<Vector3>(received, "_redoPosition"));
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), GetField<Quaternion>(received, "_undoRotation")) < 0.01f);

            ((NetworkedUndoBehaviour)listener).Undo();
            Assert.Empty(History("_undoActions"));
            Assert.Same(received, Assert.Single(History("_redoActions")));
        }

        /// <summary>
        /// A peer's undo that arrives while this user's late-join history is loading is applied after it, and the
        /// presenter's later edits still reach the history.
        /// </summary>
        [Fact]
        public void NetworkedUndo_AnUndoDuringTheLateJoinLoad_DoesNotHoldBackLaterEdits()
        {
            JoinSessionWithRelay();
            JoinAnotherUser(_port, "ann");
            Assert.True(RunUntil(() => _relay.OwnerClientId != NetworkManager.ServerClientId && !_relay.IsOwner, 5));
            var listener = (NetworkedUndoBehaviour)ApplicationManager.Instance.UndoActionListener;
            ApplicationManager.Instance.SetEverythingLoaded(true);

            // The history announced as one chunk, a peer's undo (no payload) queued, then the empty history.
            listener.ReceiveStateAlert(1);
            listener.PerformByteArrayAction(0, (int)UndoActionType.Undo, null);
            listener.ReceiveChunk(new byte[4]);
            FrameLoop.Run(10);

            new MoveAction(7, new Vector3(1, 0, 2), Quaternion.identity, new Vector3(3, 0, 2), Quaternion.identity).NetworkUndoAction(listener);
            Assert.True(RunUntil(() => History("_undoActions").Count == 1, 2));
            Assert.IsType<MoveAction>(History("_undoActions").Single());
        }

        /// <summary>
        /// The session's state of an action type reaches a user who joins late whole when it is small, and in
        /// 1300-byte chunks announced first and sent one a frame after a second when it is larger; either way the
        /// user's action manager ends with the same bytes.
        /// </summary>
        [Theory]
        [InlineData(1340, 0)]
        [InlineData(3000, 3)]
        public void LateJoin_TheSessionStateArrivesWholeOrInChunks(int size, int chunks)
        {
            JoinSessionWithRelay();
            const int actionType = 42;
            var actions = _relay.GetComponent<NetworkedActionManager>();
            var state = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
            actions.SetState(actionType, state);
            var incoming = GetField<IDictionary>(actions, "_incomingStates");

            _relay.SetStatesForUser(Client.LocalUserBehaviour.OwnerClientId);

            Assert.Equal(chunks > 0, incoming.Contains(actionType));
            if (chunks > 0)
            {
                Assert.Equal(chunks, ((ValueTuple<int, List<byte[]>>)incoming[actionType]).Item1);
                FrameLoop.Run(30);
                Assert.True(incoming.Contains(actionType));
                Assert.True(RunUntil(() => !incoming.Contains(actionType), 5));
            }
            Assert.Equal(state, actions.GetStatesOfSession()[actionType]);
        }
    }
}

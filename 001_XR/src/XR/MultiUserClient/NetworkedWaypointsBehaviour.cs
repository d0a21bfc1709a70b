using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
    /// <summary>
    /// A network controller for the waypoints feature. Sends state and player
    /// actions when the local player observes them, and handles reciving actions
    /// and state from remote players.
    /// </summary>
    public class NetworkedWaypointsBehaviour : BaseNetworkedBehaviour, IWaypointsActionListener
    {
        private IWaypointsActionHandler _actionHandler;
        private NetworkedBehaviourManager _networkedBehaviourManager;
        /// <summary>
        /// Holds the requested active state until a handler exists; SetActionHandler applies it
        /// then.
        /// </summary>
        private bool _isActive = true;
        
        /// <summary>
        /// Stays null until the first state alert, so a chunk arriving before ReceiveStateAlert
        /// throws on Add.
        /// </summary>
        private List<byte[]> _stateChunks;

        /// <summary>
        /// Runs once after the next LoadState finishes reading all notes, then is cleared.
        /// </summary>
        private readonly List<Action> _additionalDelayedCommands = new List<Action>();

        public override void SetActiveState(bool isActive)
        {
            if (_actionHandler != null)
            {
                _actionHandler.SetActiveState(isActive);
            }
            else
            {
                _isActive = isActive;
            }
        }

        public override void SetState(byte[] state)
        {
            // With no handler yet, the incoming state is dropped rather than queued.
            if (_actionHandler != null)
            {
                StartCoroutine(LoadState(state));
            }
        }

        public override void PerformBoolAction(int modelRef, int actionId, bool value)
        {
            // Handle saved notification
            _actionHandler?.RecieveWaypointsSavedNotification();
        }

        public override void PerformIntStringAction(int modelRef, int totalSegments, int segmentIndex, string waypointsXMLString)
        {
            _actionHandler?.RecieveWaypointsXMLStringSegment(totalSegments, segmentIndex, waypointsXMLString);
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            // Each alert starts its own wait and replaces the chunk list, so overlapping alerts
            // share the newest list.
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            _stateChunks.Add(chunk);
        }

        /// <summary>
        /// Sets the action handler and hooks up to receive the actions from the
        /// local player. The action handler in the waypoints behaviour is also refered
        /// to as the "actor".
        /// </summary>
        /// <param name="handler">The action handler.</param>
        public void SetActionHandler(IWaypointsActionHandler handler)
        {
            _actionHandler = handler;
            // Pushes any active state set before the handler was attached.
            _actionHandler?.SetActiveState(_isActive);
        }

        /// <summary>
        /// Notifies listeners (in this case other remote players) to save their waypoints.
        /// </summary>
        public void NotifySave()
        {
            if (_networkedBehaviourManager != null)
            {
                // The trailing true is the only payload; receivers read no part of it.
                _networkedBehaviourManager.BoolActionServerRpc((int)BoolActionType.NotifyWaypointsSave, 0, 0, true);
            }
        }

        /// <summary>
        /// Sends the waypoints string to the server, in segments.
        /// </summary>
        /// <param name="totalSegments">Total number of segments, so the server knows how many to expect.</param>
        /// <param name="segmentIndex">Index of the current segment.</param>
        /// <param name="waypointsXMLString">The current segment of the waypoints state.</param>
        public void SetWaypointsXMLString(int totalSegments, int segmentIndex, string waypointsXMLString)
        {
            if (_networkedBehaviourManager != null)
            {
                _networkedBehaviourManager.IntStringActionServerRpc((int)IntStringActionType.SetWaypointsXMLString, 0,
                    totalSegments, segmentIndex, waypointsXMLString);
            }
        }

        /// <summary>
        /// Waits for the correct amount of state segment messages to be received.
        /// After that, the state is assembled into a binary state. The content
        /// of the binary state is then loaded (where a list of XML strings is expected).
        /// </summary>
        /// <param name="segmentsToReceive">The number of state segments to expect.</param>
        /// <returns></returns>
        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log($"[Waypoints] Waiting for {segmentsToReceive} state segments.", LogType.Log);
            // A fresh list is made here so chunks from an earlier transfer are not mixed in.
            _stateChunks = new List<byte[]>();
            // Waits for an exact count; if more chunks arrive than announced, or fewer, this never
            // completes. Zero segments completes at once with an empty state.
            yield return new WaitUntil(() => _stateChunks.Count == segmentsToReceive);
            
            var state = GetStateFromChunks();
            // LoadState runs as its own coroutine, so the chunk list is cleared before loading
            // finishes; it works on the assembled copy.
            StartCoroutine(LoadState(state));

            _stateChunks.Clear();
        }

        /// <summary>
        /// Concatenates all chunks into a byte[].
        /// </summary>
        /// <returns>The byte[] containing the state.</returns>
        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log($"Assembling state from chunks. Number of chunks: {_stateChunks.Count}", LogType.Log);
            
            // find total length
            var length = 0;
            for(int i = 0; i < _stateChunks.Count; i++)
            {
                length += _stateChunks[i].Length;
            }
            VerboseDebug.Log($"Total length of sum of chunks: {length}", LogType.Log);
            
            // create empty byte array with length pre-allocated
            var state = new byte[length];
            
            // copy chunks into state
            var bytesArrayPlace = 0;
            for (int i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, state, bytesArrayPlace, _stateChunks[i].Length);
                bytesArrayPlace += _stateChunks[i].Length;
            }

            VerboseDebug.Log($"Total length of assembled state: {state.Length}", LogType.Log);
            return state;
        }

        /// <summary>
        /// Loads the state of the waypoints. The expected state is a list of
        /// XML waypoints notes. Each note is loaded individually, waiting one
        /// frame between notes. Coroutine wating here help prevent duplication of notes.
        /// </summary>
        /// <param name="state">The byte[] containing state data.</param>
        /// <returns>A coroutine.</returns>
        private IEnumerator LoadState(byte[] state)
        {
            using (var dataStream = new MemoryStream(state))
            using (var reader = new BinaryReader(dataStream))
            {
                // Each entry is a length-prefixed string from BinaryReader; a truncated last entry
                // throws EndOfStreamException.
                while (dataStream.Position < dataStream.Length)
                {
                    var xmlString = reader.ReadString();
                    _actionHandler?.RecieveWaypointsXMLString(xmlString);
                    // One note per frame; the handler relies on this spacing to avoid duplicate
                    // notes.
                    yield return null;
                }
            }

            // Delayed commands run only after every note has been handed over, so they see the
            // full loaded set.
            if (_additionalDelayedCommands.Count > 0)
            {
                for (int i = 0; i < _additionalDelayedCommands.Count; i++)
                {
                    _additionalDelayedCommands[i].Invoke();
                }
                _additionalDelayedCommands.Clear();
            }
        }

        private void Awake()
        {
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();

            // The most recently woken instance takes over as the global listener.
            ApplicationManager.Instance.WaypointsActionListener = this;
        }

        private void OnDestroy()
        {
            // Only clears the listener if it is still this instance, so a newer one is not
            // unhooked.
            if (ApplicationManager.Instance.WaypointsActionListener == this)
            {
                ApplicationManager.Instance.WaypointsActionListener = null;
            }

            // The handler is left inactive once its network side is gone.
            _actionHandler?.SetActiveState(false);
        }
    }
}

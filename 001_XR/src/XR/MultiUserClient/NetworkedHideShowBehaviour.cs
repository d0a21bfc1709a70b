/*
 * Keeps which model instances are hidden or shown in step across clients. Local requests go to the
 * server through the NetworkedBehaviourManager, and incoming bool-string actions are passed to the
 * registered IHideShowActionHandler. A state snapshot, sent whole or as a counted run of chunks,
 * is decoded into visibility requests. After the snapshot is applied, LoadState starts the
 * component manager's request processing. Unlike the animation behaviour, this one does not keep a
 * snapshot that arrives with no handler set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
    public class NetworkedHideShowBehaviour : BaseNetworkedBehaviour, IHideShowActionListener
    {
        private IHideShowActionHandler _actionHandler;
        private NetworkedBehaviourManager _networkedBehaviourManager;
        private List<byte[]> _stateChunks;

        public override void SetActiveState(bool isActive)
        {
            _actionHandler?.SetActiveState(isActive);
        }

        public override void SetState(byte[] state)
        {
            // Without a handler the snapshot is dropped, and SetActionHandler does not replay
            // anything.
            if (_actionHandler != null) StartCoroutine(LoadState(state));
        }

        public override void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue)
        {
            if (_actionHandler == null) return;
            // actionId 0 sets one instance's visibility from bValue and sValue, and 1 shows every
            // instance; any other id is ignored.
            switch (actionId)
            {
                case 0:
                    _actionHandler.SetInstanceVisibility(bValue, sValue);
                    break;
                case 1:
                    _actionHandler.ShowAllInstances();
                    break;
            }
        }

        public override void ReceiveStateAlert(int numberSegments)
        {
            StartCoroutine(WaitForSegments(numberSegments));
        }

        public override void ReceiveChunk(byte[] chunk)
        {
            _stateChunks.Add(chunk);
        }

        public void SetActionHandler(IHideShowActionHandler handler)
        {
            _actionHandler = handler;
        }

        public void SetInstanceVisibility(bool visibility, string instanceName)
        {
            // The 0 in the third argument here and the 1 in ShowAllInstances match the two
            // actionId cases handled in PerformBoolStringAction.
            _networkedBehaviourManager.BoolStringActionServerRpc((int)NetworkedActionType.HideShow, 0, 0, visibility, instanceName);
        }

        public void ShowAllInstances()
        {
            // A visibility of true and an empty name are sent with it, though the show-all case in
            // PerformBoolStringAction reads neither.
            _networkedBehaviourManager.BoolStringActionServerRpc((int)NetworkedActionType.HideShow, 0, 1, true, string.Empty);
        }

        /// <summary>
        /// These listener callbacks have empty bodies, so local component hide and show events are
        /// not sent from here.
        /// </summary>
        public void OnComponentHidden(string a)
        {
        }

        public void OnComponentShown(string a)
        {
        }

        public void OnComponentAllShown()
        {
        }

        private IEnumerator WaitForSegments(int segmentsToReceive)
        {
            VerboseDebug.Log(string.Format("[HideShow] Waiting for {0} state segments.", segmentsToReceive),
                LogType.Log);
            // A new list is made per alert; the wait below compares its count with the expected
            // number each frame.
            _stateChunks = new List<byte[]>();
            yield return new WaitUntil((() => _stateChunks.Count == segmentsToReceive));
            var state = GetStateFromChunks();
            StartCoroutine(LoadState(state));
            _stateChunks.Clear();
        }

        private byte[] GetStateFromChunks()
        {
            VerboseDebug.Log(string.Format("Assembling state from chunks. Number of chunks: {0}", _stateChunks.Count),
                LogType.Log);
            // Chunk lengths are summed first to size the array, then the chunks are copied end to
            // end in arrival order.
            var totalLength = 0;
            for (var i = 0; i < _stateChunks.Count; i++)
                totalLength += _stateChunks[i].Length;
            VerboseDebug.Log(string.Format("Total length of sum of chunks: {0}", totalLength), LogType.Log);
            var instance = new byte[totalLength];
            var offset = 0;
            for (var i = 0; i < _stateChunks.Count; i++)
            {
                Array.Copy(_stateChunks[i], 0, instance, offset, _stateChunks[i].Length);
                offset += _stateChunks[i].Length;
            }
            VerboseDebug.Log(string.Format("Total length of assembled state: {0}", instance.Length), LogType.Log);
            return instance;
        }

        private IEnumerator LoadState(byte[] state)
        {
            // Each stored string is length-prefixed and read with BinaryReader.ReadString, one per
            // frame. The strings are appended with no separator, so a request may be split across
            // them: "a|b" followed by "|c" joins to "a|b|c".
            var hiddenInstancesString = new StringBuilder();
            using (var dataStream = new MemoryStream(state))
            {
                using (var reader = new BinaryReader(dataStream))
                {
                    while (dataStream.Position < dataStream.Length)
                    {
                        hiddenInstancesString.Append(reader.ReadString());
                        yield return null;
                    }
                }
            }
            // Entries for which GetRequestFromNetworkString returns null are skipped; each
            // accepted entry sets one instance's visibility by part name.
            var hiddenInstances = hiddenInstancesString.ToString().Split('|');
            foreach (var request in hiddenInstances)
            {
                var networkHideShowRequest = NetworkedHideShowRequest.GetRequestFromNetworkString(request);
                if (networkHideShowRequest == null)
                    continue;
                _actionHandler.SetInstanceVisibility(networkHideShowRequest.Show, networkHideShowRequest.PartName);
            }
            // This runs as a separate coroutine on this object, after every parsed request has
            // been passed to the handler.
            StartCoroutine(MultiUserManager.Instance.GetComponentManager.ProcessRequests());
        }

        private void Awake()
        {
            _networkedBehaviourManager = GetComponent<NetworkedBehaviourManager>();
            ApplicationManager.Instance.HideShowActionListener = this;
        }

        private void OnDestroy()
        {
            // The registration is cleared only if it still points here; no handler is deactivated
            // on destroy.
            if (ApplicationManager.Instance.HideShowActionListener == this)
                ApplicationManager.Instance.HideShowActionListener = null;
        }
    }
}

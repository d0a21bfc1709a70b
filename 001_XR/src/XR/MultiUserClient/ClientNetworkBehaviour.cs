/*
 * Represents one connected user on this client, linked to its UserNetworkBehaviour. It tags the
 * remote avatar with the owner's client id and registers the default anchor id for the local
 * player. Host-view requests and responses are forwarded only when the user is remote. It supplies
 * the local gaze ray as pointer data and sends controller transforms, converted to XR space, to
 * the server through a server RPC.
 */
using System.Collections;
using Solrelia.OpenXR;
using Unity.Netcode;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
	public class ClientNetworkBehaviour : BaseClientNetworkBehaviour
	{
		private SolreliaControllerManager _controllerManager;

		public ulong NetworkID
		{
			get
			{
				// Reads through the linked network behaviour, so LinkNetworkBehaviour must run
				// before this is used.
				return _userNetworkBehaviour.OwnerClientId;
			}
		}
		public void LinkNetworkBehaviour(UserNetworkBehaviour userNetworkBehaviour)
		{
			_userNetworkBehaviour = userNetworkBehaviour;
		}

		public override void StartClient()
		{
			base.StartClient();
			_remoteUser.SetNetworkID(_userNetworkBehaviour.OwnerClientId);
		}

		public override void StartLocalPlayer()
		{
			base.StartLocalPlayer();
			// Every local player starts with the default anchor id, which SharedAnchorManager
			// reports as NoAnchor.
			_userNetworkBehaviour.SetAnchorIdServerRpc(SharedAnchorManager.DefaultAnchorId);
		}

		public override void HostViewRequest(ulong clientId)
		{
			if (!_isLocalPlayer)
			{
				PresenterViewManager.Instance.IncomingHostViewRequest(clientId);
			}
		}

		public override void HostViewResponse(ulong clientId, bool connectionReady, string connectionString, int width, int height)
		{
			if (!_isLocalPlayer)
			{
				PresenterViewManager.Instance.ConnectToWebRTC(connectionReady, connectionString, width, height);
			}
		}

		protected override IEnumerator WaitForUserData()
		{
			yield return StartCoroutine(base.WaitForUserData());

			// Only HoloLens 2 avatars wait for a shared anchor; the anchor id is copied to the
			// remote avatar once the network behaviour reports one.
			if (_remoteUser != null && _userNetworkBehaviour.AvatarData.devicePlatform == DevicePlatform.HoloLens2)
			{
				yield return new WaitUntil(() => _userNetworkBehaviour.HasSharedAnchor);
				_remoteUser.SetAnchorId(_userNetworkBehaviour.AnchorId);
			}
		}

		protected override bool GetPointerData(out Vector3 origin, out Vector3 orientation, out float length)
		{
			var gaze = GazeManager.Instance.PointerRay;

			origin = gaze.Origin.ToXRSpace();
			orientation = gaze.GazeOrientation.RotationToXRSpace();
			length = gaze.Distance;
			
			return true;
		}

		protected override void PerformAdditionalProcessing()
		{
			UpdateController();
		}

		private void UpdateController()
		{
			// The controller manager singleton is looked up on first use and cached.
			if (_controllerManager == null)
			{
				_controllerManager = SolreliaControllerManager.Instance;
			}

			// An untracked controller sends Vector3.down as its position and a zero rotation
			// instead of its transform.
			var rightPosition = _controllerManager.ControllerTracked(ControllerHandedness.Right) ? _controllerManager.ControllerTransform(ControllerHandedness.Right).position : Vector3.down;
			var rightRotation = _controllerManager.ControllerTracked(ControllerHandedness.Right) ? _controllerManager.ControllerTransform(ControllerHandedness.Right).eulerAngles : Vector3.zero;
			
			var leftPosition = _controllerManager.ControllerTracked(ControllerHandedness.Left) ? _controllerManager.ControllerTransform(ControllerHandedness.Left).position : Vector3.down;
			var leftRotation = _controllerManager.ControllerTracked(ControllerHandedness.Left) ? _controllerManager.ControllerTransform(ControllerHandedness.Left).eulerAngles : Vector3.zero;

			_userNetworkBehaviour.SetClientControllerTransformServerRpc(rightPosition.ToXRSpace(), rightRotation.RotationToXRSpace(), leftPosition.ToXRSpace(), leftRotation.RotationToXRSpace());
		}
	}
}

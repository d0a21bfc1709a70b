/*
 * Avatar for another user in the session. Clicking it asks to make that user the host, its minimap
 * element offers a teleport to the user, and pointer pins it receives are scaled to the model
 * root. SetNetworkID stores the id used both for host changes and as its NetworkId.
 */
using Solrelia.Minimap;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.EventSystems;
using XR.General;
using XRServer;

namespace XR.MultiUserClient
{
	public class RemoteUserBehaviour : BaseRemoteUserBehaviour, IPointerClickHandler, IRemoteUser
	{
		private ulong _networkID;

		public void OnPointerClick(PointerEventData eventData)
		{
			PromoteUserToHost();
		}

		public void SetNetworkID(ulong id)
		{
			_networkID = id;
		}

		/// <summary>
		/// async void, so the click handler starts the host change without awaiting it.
		/// </summary>
		public async override void PromoteUserToHost()
		{
			if (ApplicationManager.Instance.CanChangeHost)
			{
				// Hosts don't use 'IsActiveHost' so remove remote grabs before changeing hosts
				var grabManager = GrabManager.Instance;
				if (grabManager != null)
				{
					grabManager.TerminateAllGrabs(true);
				}

				// Active Host doesn't have remote users
				if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
				{
					await BaseNetworkClientMain.Instance.ChangeHostAsync(_networkID);
				}
			}
		}

		public override void SetUserData(AvatarData data)
		{
			base.SetUserData(data);

			// set Minmap Element properties
			if (TryGetComponent(out MinimapElement minimapElement))
			{
				minimapElement.SetElementTooltip(UserName, "Select to Teleport to User");
				minimapElement.SetOnSelectedAction(() => TeleportToThisUser());
				minimapElement.SetSecondaryColor(data.colour);
			}

			// The avatar follows the application's current show-avatars setting as soon as user
			// data arrives.
			SetAvatarState(ApplicationManager.Instance.IsShowingAvatars);
		}

		public override void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID)
		{
			base.CreatePointerPin(meshName, index, position, rotation, componentInstanceID);

			// No pin is added when its part is not found.
			if (!_pointerPinDictionary.TryGetValue(index, out var newPointerPin))
				return;
			// Multiplies the pin's scale by the root's x scale, so a root scaled to 0.5 halves the
			// pin.
			newPointerPin.transform.localScale *= newPointerPin.transform.root.localScale.x;
		}
		public override void TeleportToThisUser()
		{
			if(NavigationBehaviour.Instance != null && transform !=null )
			NavigationBehaviour.Instance.TeleportToPoint(PlayerPositioningType.HeadPosition, transform.position, transform.rotation, 0.2f, 0.5f, false);
		}

		protected override void InitialisePointerPin(GameObject newPointerPin, Vector3 position, Vector3 rotation)
		{
			newPointerPin.transform.position = position;
			// The rotation argument is applied as the pin's up direction, not as Euler angles.
			newPointerPin.transform.up = rotation;
		}

		protected override ulong NetworkId
		{
			get
			{
				return _networkID;
			}
		}

		protected override void Start()
		{
			base.Start();
			// The name badge rect is taken from the backing panel image after the base start-up.
			_nameBadgeRectTransform = backingPanelImage.GetComponent<RectTransform>();
		}
	}
}

/*
 * Builds the local model, pointer and user behaviours for networked objects on the client. When an
 * XR origin transform exists, pointers and user behaviours are parented under it and linked to
 * their network behaviour. Otherwise pointers are parented to the owning network object, and user
 * creation falls back to the base class.
 */
using Solrelia.OpenXR;
using Unity.Netcode;
using UnityEngine;
using XR.General;
using XRServer;

namespace XR.MultiUserClient
{
	public class ClientManager : BaseClientManager
	{
		[Header("Section Box Updater")]
		[SerializeField]
		private SectionBoxUpdater _sectionBoxUpdater;

		protected override CadModelBehaviour CreateModelBehaviour(NetworkBehaviour owner)
		{
			var newModelBehaviour = base.CreateModelBehaviour(owner);
			newModelBehaviour.Initialise(modelContainer, _sectionBoxUpdater);
			return newModelBehaviour;
		}

		protected override PointerBehaviour GetPointerBehaviour(NetworkBehaviour owner, GameObject localPointerPrefab)
		{
			// Without an XR origin the pointer is attached to the owner and is not linked to its
			// network behaviour.
			if (XROriginManager.Transform == null)
			{
				return Instantiate(localPointerPrefab, owner.transform, false).GetComponent<PointerBehaviour>();
			}

			PointerBehaviour pointerBehaviour = Instantiate(localPointerPrefab, XROriginManager.Transform, false).GetComponent<PointerBehaviour>();

			pointerBehaviour.LinkNetworkBehaviour(owner as PointerNetworkBehaviour);
			return pointerBehaviour;
		}

		protected override bool IsPointerForcedVisible
		{
			get
			{
				return ApplicationManager.Instance.CurrentlyInTwoHandedGrabMode;
			}
		}

		protected override IUserBehaviour CreateUserBehaviour(NetworkBehaviour owner)
		{
			if (XROriginManager.Transform == null)
			{
				return base.CreateUserBehaviour(owner);
			}

			// The object is named after the owner's client id, e.g. Client_3 for client 3, and
			// placed under the XR origin.
			var ClientBehaviour = new GameObject(string.Format("Client_{0}", owner.OwnerClientId)) { transform = { parent = XROriginManager.Transform } }.AddComponent<ClientNetworkBehaviour>();
			ClientBehaviour.LinkNetworkBehaviour(owner as UserNetworkBehaviour);
			return ClientBehaviour;
		}
	}
}

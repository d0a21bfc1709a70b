/*
 * Uses the base networked material-swap behaviour unchanged for this client.
 */
using UnityEngine;

namespace XR.MultiUserClient
{
	public class NetworkedSwapMaterialBehaviour : BaseNetworkedSwapMaterialBehaviour
	{
	}
}

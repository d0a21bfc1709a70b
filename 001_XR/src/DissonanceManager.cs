/*
 * Keeps the Dissonance setup object inactive until Netcode reports this client connected, then
 * activates it once. The coroutine checks the connection flag every frame.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

public class DissonanceManager : MonoBehaviour
{
    [SerializeField] private GameObject dissonanceSetup;

    private IEnumerator Start()
    {
        Debug.Log($"[DissonanceManager] waiting for client to connect... ({NetworkManager.Singleton.IsClient}, {NetworkManager.Singleton.IsConnectedClient})");
        yield return new WaitUntil(() => NetworkManager.Singleton.IsConnectedClient);

        Debug.Log("[DissonanceManager] activating dissonance");
        dissonanceSetup.SetActive(true);
    }
}

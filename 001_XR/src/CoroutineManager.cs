using System.Collections;
using UnityEngine;

/// <summary>
/// This class is used to run coroutines from a static context. Use 'CoroutineManager.Start()' to invoke a coroutine.
/// Should be attached to a GameObject which stays alive during coroutine execution and garbage collection should be disabled for this game object to avoid erroring coroutines.
/// </summary>
public class CoroutineManager : MonoBehaviour
{
    static CoroutineManager _instance;

    //starts a coroutine and returns a handle to the Coroutine object.
    public static Coroutine Start(IEnumerator coroutine)
    {
        if (_instance == null)
        {
            Debug.LogError("Error: can't run coroutine: missing Coroutine Manager");
            return null;
        }
        return _instance.StartCoroutine(coroutine);
    }

    void Awake()
    {
        _instance = this;
    }

    void OnDestroy()
    {
        // Cleared only if this object is the registered instance, so destroying an older manager
        // leaves a newer one in place.
        if (_instance == this)
        {
            _instance = null;
        }
    }
}

/*
 * Logs a timestamped line on Awake and another when destroyed.
 */
using UnityEngine;

public class MessageLogDuplicator : MonoBehaviour
{
    private void Awake()
    {
        Debug.Log(string.Format("[Log] STARTED: {0}", System.DateTime.Now));
    }

    private void OnDestroy()
    {
        Debug.Log(string.Format("[Log] ENDED: {0}", System.DateTime.Now));
    }
}

/*
 * A MonoBehaviour whose Start and Update callbacks do nothing when Unity calls them.
 */
using UnityEngine;

public class CMAComponentSelected : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}

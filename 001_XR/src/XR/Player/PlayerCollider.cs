/*
 * Publishes the most recently awakened player object and its own Collider through a static
 * Instance.
 */
using UnityEngine;

namespace XR.Player
{
    public class PlayerCollider : MonoBehaviour
    {
        public static PlayerCollider Instance { get; private set; }

        public Collider Collider { get; private set; }

        private void Awake()
        {
            Instance = this;
            Collider = GetComponent<Collider>();
        }
    }
}

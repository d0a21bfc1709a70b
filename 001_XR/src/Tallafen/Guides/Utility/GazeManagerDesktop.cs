/*
 * Desktop counterparts of the gaze and gesture managers that TetherSphere reads when
 * PlatformHandler.IsVR is false. Every getter and method shown logs an error through
 * Debug.LogError. The getters then return null, zero, false or a default RaycastHit instead of
 * live data.
 */
using Tallafen.Guides.UI;
using System;
using UnityEngine;

namespace Tallafen.Guides.Utility
{
    #region " GazeManagerDesktop"

    public class GazeManagerDesktop
    {
        /// <summary>
        /// Nothing is created or cached, so each access logs again and returns null.
        /// </summary>
        public static GazeManagerDesktop Instance
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                return null;
            }
        }
        /// <summary>
        /// On desktop, GrabTether measures the held distance from this value. A zero origin makes
        /// that the sphere's distance from the world origin.
        /// </summary>
        public Vector3 Origin
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                return Vector3.zero;
            }
        }
        public Transform FPSPointerManagerTransform
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                return null;
            }
        }
        public bool IsHit
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                return false;
            }
        }
        public RaycastHit Hit
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                // A default RaycastHit has no collider, so TetherSphere's tag check finds no
                // tether.
                return new RaycastHit();
            }
        }
        public void SetFadeCanvasState(bool active)
        {
            Debug.LogError("RE scripts being called - this shouldn't happen.");
        }
        public GameObject FadeCanvas
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                return null;
            }
        }
    }

    #endregion

    #region " GestureManagerDesktop"

    public class GestureManagerDesktop
    {
        public static GestureManagerDesktop Instance
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                return null;
            }
        }
        /// <summary>
        /// TetherSphere subscribes on desktop in Start and unsubscribes in OnDestroy, and raised
        /// values set its trigger-held flag.
        /// </summary>
        public event Action<bool> PointerTriggerDownStateChanged;
        public Vector2 ArrowPadValue
        {
            get
            {
                Debug.LogError("RE scripts being called - this shouldn't happen.");
                // A zero pad value makes MoveGrabbedTether leave the tether distance unchanged.
                return Vector2.zero;
            }
        }
    }

    #endregion
}

using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.General
{
    /// <summary>
    /// A pointing ray (a controller laser, or the proximity ray of a grabbing hand) as the handlers
    /// of gaze enter, exit and select see it: what it focuses and where, whether it is on UI, and
    /// the controls of its pointer visual. GazeRayHandler implements it for each controller.
    /// </summary>
    public interface IGazeRay
    {
        /// <summary>Euler angles of the ray origin this frame.</summary>
        Vector3 GazeOrientation { get; }

        /// <summary>The physics hit of the laser this frame; a default hit when it missed.</summary>
        RaycastHit Hit { get; }

        /// <summary>True when the laser hit a transform this frame.</summary>
        bool IsHit { get; }

        /// <summary>Layer of the collider hit, or -1 when nothing was hit.</summary>
        int HitLayer { get; }

        /// <summary>Set while the ray hovers UI that overrides the gestures without being interactable.</summary>
        bool IsHoveredOverInactiveGestureUIOverride { get; set; }

        /// <summary>Position and forward of the pointer visual's origin.</summary>
        Vector3 RayOriginPosition { get; }
        Vector3 RayOriginForward { get; }

        /// <summary>True when the closest thing the laser hit is UI.</summary>
        bool IsOnUI { get; }

        /// <summary>True when the ray focuses an object.</summary>
        bool IsOnHologram { get; }

        /// <summary>The focus point and its normal; without a focus, a point along the ray.</summary>
        Vector3 Position { get; }
        Vector3 Normal { get; }

        /// <summary>The object focused, or null.</summary>
        GameObject FocusedObject { get; }

        /// <summary>Where the ray starts, its direction and the distance to the focus point.</summary>
        Vector3 Origin { get; }
        Vector3 GazeDirection { get; }
        float Distance { get; }

        void SetPointerMat(Material mat);

        /// <summary>Sets the ray length; zero restores the default length.</summary>
        void SetPointerLength(float length);

        void SetPointerVisible(bool isVisible);

        /// <summary>Feeds the laser's cast of this frame and raises gaze enter and exit.</summary>
        void OnUpdatePointerFocus(Vector3 origin, Vector3 direction, bool isHit, RaycastResult? raycastResult, bool isOnUI);

        /// <summary>Feeds the proximity cast of this frame and raises gaze and pointer enter and exit.</summary>
        void OnUpdateProximityFocus(Vector3 origin, bool isHit, Transform hitTransform, Vector3 hitPosition, float hitDistance);

        /// <summary>The transform the ray is cast from.</summary>
        Transform GetRaycasterTransform();
    }
}

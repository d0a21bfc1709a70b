/*
 * Places the tool model at local offsets chosen by VR SDK, starts Cast with a 0.02 radius while
 * equipped, and plays a turning animation at an activator. ManageAnimation detaches the tool and
 * steps it toward the activator each frame. It then snaps the tool to the activator pose captured
 * at the start and swings it about a serialized pivot. Finally it fades the tool out, reparents
 * it, restores its saved local pose and fades it back in.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class AdjustableWrench : Tool
    {
        #region Serialized Variables

        [SerializeField]
        private Transform _rotateAroundPoint;

        #endregion

        #region Constants

        private readonly float CAST_RADIUS = 0.02f;

        // all values of the below mentioned constants represent local values, i.e. position relative to tool parent

        private readonly Vector3 OCULUS_POSITION_OFFSET = new Vector3(0.012f, 0.001f, -0.010f);
        private readonly Vector3 OCULUS_ROTATION_OFFSET = new Vector3(-2.86f, 102.5f, 30.547f);

        private readonly Vector3 STEAM_POSITION_OFFSET = new Vector3(0.005f, 0.009f, -0.079f);
        private readonly Vector3 STEAM_ROTATION_OFFSET = new Vector3(-4.377f, 92.267f, 75.52f);

        #endregion

        #region OffsetProperties

        /// <summary>
        /// Returns the used position offset based on the current SDK
        /// </summary>
        private Vector3 PositionOffset
        {
            get
            {
                // Any SDK other than OculusQuest gets the Steam values.
                if (IRManager.Instance.CurrentVRSDK == VRSDK.OculusQuest)
                {
                    return OCULUS_POSITION_OFFSET;
                }

                return STEAM_POSITION_OFFSET;
            }
        }

        /// <summary>
        /// Returns the used rotation offset based on the current SDK
        /// </summary>
        private Vector3 RotationOffset
        {
            get
            {
                if (IRManager.Instance.CurrentVRSDK == VRSDK.OculusQuest)
                {
                    return OCULUS_ROTATION_OFFSET;
                }

                return STEAM_ROTATION_OFFSET;
            }
        }

        #endregion

        #region Abstract Overrides

        protected override void ApplyOffset()
        {
            if (!Equipped)
                return;

            ToolObj.transform.localPosition = PositionOffset;
            ToolObj.transform.localEulerAngles = RotationOffset;
        }

        protected override void StartCasting()
        {
            if (Equipped)
            {
                StartCoroutine(Cast(CAST_RADIUS));
            }
        }

        protected override IEnumerator ManageAnimation(ToolActivator activator)
        {
            var originalParent = ToolObj.transform.parent;
            var originalLocalPos = ToolObj.transform.localPosition;
            var originalLocalRot = ToolObj.transform.localEulerAngles;

            // Unparenting keeps the world pose, so later moves are in world space and stop
            // following the old parent.
            ToolObj.transform.parent = null;

            activator.SetActiveState(false);

            // Starting position and rotation
            var startPosition = activator.ActiveTransform.position;
            // Captured once before the approach; the tool is snapped back to this pose after the
            // loop.
            var startRotation = activator.ActiveTransform.eulerAngles;

            // Move to the activator
            while ((ToolObj.transform.position - activator.ActiveTransform.position).magnitude > 0.01f ||
                   !Approximately(
                       ToolObj.transform.rotation,
                       activator.ActiveTransform.rotation,
                       0.01f
                   ))
            {
                // Runs every frame until the tool is within 0.01 units and Approximately accepts
                // the rotation; there is no other exit.
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, 0.3f, 2f);

                yield return null;
            }

            ToolObj.transform.position = startPosition;
            ToolObj.transform.eulerAngles = startRotation;
            var t = 0f;
            const float lerpDuration = 1.5f;

            while (t < lerpDuration)
            {
                // Turning about its own forward axis leaves that axis fixed, so each frame turns
                // about the same line through the pivot; 25 degrees per second over 1.5 s is about
                // 37.5 degrees.
                ToolObj.transform.RotateAround(_rotateAroundPoint.transform.position,  ToolObj.transform.forward, 25f * Time.deltaTime);
                t += Time.deltaTime;
                yield return null;
            }

            yield return StartCoroutine(FadeToolOut(false));

            // Parent is set first because the local values below are relative to it.
            ToolObj.transform.parent = originalParent;
            ToolObj.transform.localPosition = originalLocalPos;
            ToolObj.transform.localEulerAngles = originalLocalRot;

            AnimationPlaying = false;

            // Not awaited, so this coroutine ends right after clearing AnimationPlaying.
            StartCoroutine(FadeToolIn());
        }

        #endregion
    }
}

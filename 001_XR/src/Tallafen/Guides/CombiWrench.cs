/*
 * Places the tool model at local offsets chosen by VR SDK, starts Cast with a 0.1 radius while
 * equipped, and plays a two-stroke turn at an activator. ManageAnimation detaches the tool and
 * steps it toward the activator each frame. It then snaps the tool to the activator pose taken at
 * the start and turns it about RayOrigin. Next it fades out, snaps back to that start pose, fades
 * in and repeats the turn. After a final fade-out it reparents the tool with its saved local pose
 * and fades it in.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class CombiWrench : Tool
    {
        #region Constants

        private const float ROTATE_TIME = 0.5f;

        private const float MOVE_SPEED = 0.3f;
        private const float ROTATE_SPEED = 2f;

        private readonly float CAST_RADIUS = 0.1f;

        // all values of the below mentioned constants represent local values, i.e. position relative to tool parent

        private readonly Vector3 OCULUS_POSITION_OFFSET = new Vector3(0.0203f, -0.0215f, -0.0272f);
        private readonly Vector3 OCULUS_ROTATION_OFFSET = new Vector3(18.655f, 82.01701f, 38.446f);

        private readonly Vector3 STEAM_POSITION_OFFSET = new Vector3(0.009f, -0.007f, -0.113f);
        private readonly Vector3 STEAM_ROTATION_OFFSET = new Vector3(-1.205f, 104.74f, 59.241f);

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

            // Unparenting keeps the world pose, so later moves are in world space and no longer
            // follow the old parent.
            ToolObj.transform.parent = null;

            activator.SetActiveState(false);

            // Starting position and rotation
            var startPosition = activator.ActiveTransform.position;
            // Kept as a quaternion so each stroke can restart from this pose.
            var startRotation = activator.ActiveTransform.rotation;

            // Move to the activator
            while ((ToolObj.transform.position - activator.ActiveTransform.position).magnitude > 0.01f ||
                   !Approximately(
                       ToolObj.transform.rotation,
                       activator.ActiveTransform.rotation,
                       0.01f
                   ))
            {
                // Runs every frame until within 0.01 units and Approximately accepts the rotation;
                // there is no other exit.
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            ToolObj.transform.position = startPosition;
            ToolObj.transform.rotation = startRotation;

            var time = 0f;
            while (time < ROTATE_TIME)
            {
                // The 2 degrees are applied per frame, not scaled by Time.deltaTime, so the stroke
                // angle follows the frame rate: 0.5 s at 72 frames per second is about 36 frames,
                // roughly 72 degrees.
                ToolObj.transform.RotateAround(RayOrigin.transform.position, ToolObj.transform.forward, 2f);
                time += Time.deltaTime;
                yield return null;
            }

            yield return StartCoroutine(FadeToolOut(false));

            // Reset only after the fade-out coroutine completes, so the second stroke begins from
            // the same start pose as the first.
            ToolObj.transform.position = startPosition;
            ToolObj.transform.rotation = startRotation;

            // Awaited here, unlike the final fade-in, so the second stroke starts only after the
            // fade-in completes.
            yield return StartCoroutine(FadeToolIn());

            time = 0f;
            while (time < ROTATE_TIME)
            {
                ToolObj.transform.RotateAround(RayOrigin.transform.position, ToolObj.transform.forward, 2f);
                time += Time.deltaTime;
                yield return null;
            }

            yield return new WaitForSeconds(0.2f);

            yield return StartCoroutine(FadeToolOut(true));

            // Parent is set first because the local values below are relative to it.
            ToolObj.transform.parent = originalParent;
            ToolObj.transform.localPosition = originalLocalPos;
            ToolObj.transform.localEulerAngles = originalLocalRot;

            AnimationPlaying = false;

            StartCoroutine(FadeToolIn());
        }

        #endregion
    }
}

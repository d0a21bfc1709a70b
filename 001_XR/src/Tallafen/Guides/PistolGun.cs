/*
 * Places the tool model at local offsets chosen by VR SDK, starts Cast with a 0.02 radius while
 * equipped, and plays a short press-and-return at an activator. ManageAnimation detaches the tool,
 * steps it toward the activator each frame and snaps it onto the activator pose. It slides the
 * tool 0.01 units along its negative right axis over 0.25 s and back over another 0.25 s. Then it
 * fades the tool out, reparents it with its saved local pose, fades it in and calls
 * ResetMaterialTransparency.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class PistolGun : Tool
    {
        #region Constants

        private const float MOVE_SPEED = 0.3f;
        private const float ROTATE_SPEED = 2f;

        private readonly float CAST_RADIUS = 0.02f;

        // all values of the below mentioned constants represent local values, i.e. position relative to tool parent

        private readonly Vector3 OCULUS_POSITION_OFFSET = new Vector3(0.013f, -0.032f, -0.036f);
        private readonly Vector3 OCULUS_ROTATION_OFFSET = new Vector3(-114.200f, 171.800f, -89.000f);

        private readonly Vector3 STEAM_POSITION_OFFSET = new Vector3(0.006f, 0.002f, -0.102f);
        private readonly Vector3 STEAM_ROTATION_OFFSET = new Vector3(-22.90f, 3.07f, 89.000f);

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

            // Unparenting keeps the world pose, so later moves are in world space.
            ToolObj.transform.parent = null;

            activator.SetActiveState(false);

            // Move to the activator
            while ((ToolObj.transform.position - activator.ActiveTransform.position).magnitude > 0.01f ||
                   !Approximately(
                       ToolObj.transform.rotation,
                       activator.ActiveTransform.rotation,
                       0.01f
                   ))
            {
                // Runs every frame until within 0.01 units and Approximately accepts the rotation;
                // the tool is then snapped exactly onto the activator pose.
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            ToolObj.transform.position = activator.ActiveTransform.position;
            ToolObj.transform.eulerAngles = activator.ActiveTransform.eulerAngles;

            yield return new WaitForSeconds(0.1f);

            // Play release animation
            var t = 0f;
            const float lerpDuration = 0.25f;
            var startPos = ToolObj.transform.position;
            // The compound assignment moves the tool at once and endPos receives that moved
            // position; on the first loop frame t is 0, so Lerp puts the tool back at startPos
            // before sliding it out.
            var endPos = ToolObj.transform.position -= ToolObj.transform.right * 0.01f;
            while (t < lerpDuration)
            {
                // Fraction t / 0.25 runs from 0 toward 1: at t = 0.125 the tool is 0.005 units
                // along the slide.
                ToolObj.transform.position = Vector3.Lerp(startPos, endPos, t / lerpDuration);
                t += Time.deltaTime;
                yield return null;
            }

            // The loop exits before t reaches 0.25, so the end point is set explicitly.
            ToolObj.transform.position = endPos;

            // Play retract Animation
            t = 0f;
            while (t < lerpDuration)
            {
                // The return slide has no final snap, so the tool stops just short of startPos
                // before the fade.
                ToolObj.transform.position = Vector3.Lerp(endPos, startPos, t / lerpDuration);
                t += Time.deltaTime;
                yield return null;
            }

            yield return new WaitForSeconds(0.1f);

            yield return StartCoroutine(FadeToolOut(true));

            // Reset tool position to its original one
            ToolObj.transform.parent = originalParent;
            // These local values are relative to the parent restored just above.
            ToolObj.transform.localPosition = originalLocalPos;
            ToolObj.transform.localEulerAngles = originalLocalRot;

            AnimationPlaying = false;

            StartCoroutine(FadeToolIn());
            // Called right after FadeToolIn is started, not after it completes.
            ResetMaterialTransparency();
        }

        #endregion
    }
}

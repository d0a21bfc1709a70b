/*
 * Places the tool model at local offsets chosen by VR SDK, starts Cast with a 0.02 radius while
 * equipped, and plays a twisting animation at an activator. ManageAnimation detaches the tool and
 * moves it toward the activator pose each frame. It then spins the tool about its local z axis,
 * with the direction taken from the activator type. Finally it fades the tool out, reparents it
 * with its saved local pose and fades it back in.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class PhillipsScrewdriver : Tool
    {
        #region Constants

        private const float ROTATE_TIME = 1f;

        private const float MOVE_SPEED = 0.2f;
        private const float ROTATE_SPEED = 3f;

        private readonly float CAST_RADIUS = 0.02f;

        // all values of the below mentioned constants represent local values, i.e. position relative to tool parent

        private readonly Vector3 OCULUS_POSITION_OFFSET = new Vector3(0.014f, -0.029f, -0.0323f);
        private readonly Vector3 OCULUS_ROTATION_OFFSET = new Vector3(-44.864f, 1.81f, 2.393f);

        private readonly Vector3 STEAM_POSITION_OFFSET = new Vector3(0.004f, 0.008f, -0.096f);
        private readonly Vector3 STEAM_ROTATION_OFFSET = new Vector3(-8.496f, 3.4f, -3.633f);

        public readonly Vector3 ACTIVATOR_OFFSET = new Vector3(0f, 0f, -0.145500001f);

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

        protected override void StartCasting()
        {
            if (Equipped)
            {
                StartCoroutine(Cast(CAST_RADIUS));
            }
        }

        protected override void ApplyOffset()
        {
            if (!Equipped)
                return;

            ToolObj.transform.localPosition = PositionOffset;
            ToolObj.transform.localEulerAngles = RotationOffset;
        }

        protected override IEnumerator ManageAnimation(ToolActivator activator)
        {
            var originalParent = ToolObj.transform.parent;
            var originalLocalPos = ToolObj.transform.localPosition;
            var originalLocalRot = ToolObj.transform.localEulerAngles;

            // Unparenting keeps the world pose, so the approach and twist work in world space.
            ToolObj.transform.parent = null;

            activator.SetActiveState(false);

            // Move to the activator
            while ((ToolObj.transform.position - activator.ActiveTransform.position).magnitude > 0.005f ||
                   Quaternion.Angle(
                       ToolObj.transform.rotation,
                       activator.ActiveTransform.rotation
                   ) >= 0.01f)
            {
                // Repeats every frame until within 0.005 units and under 0.01 degrees of the
                // activator rotation; no snap follows, so the twist begins wherever the loop
                // stopped.
                MoveTo(
                    ToolObj.transform,
                    activator.ActiveTransform.position,
                    activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            // Tool screwdriving animation
            var time = 0f;
            // PhillipsScrewdriverClockwise gives -3 degrees per frame; any other activator type
            // gives +3.
            var rotateSpeed = (activator.Type == ActivatorType.PhillipsScrewdriverClockwise)? -ROTATE_SPEED : ROTATE_SPEED;

            while (time < ROTATE_TIME)
            {
                // Right-multiplication turns about the tool's own z axis. The step is per frame,
                // so 1 s at 90 frames per second is about 90 steps, roughly 270 degrees.
                ToolObj.transform.rotation *= Quaternion.Euler(0, 0, rotateSpeed);
                time += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(0.1f);

             yield return StartCoroutine(FadeToolOut(true));

             // Reset tool position to its original one
            ToolObj.transform.parent = originalParent;
            // Parent is restored just above because these local values are relative to it.
            ToolObj.transform.localPosition = originalLocalPos;
            ToolObj.transform.localEulerAngles = originalLocalRot;
            AnimationPlaying = false;

            // Not awaited, so this coroutine finishes right after clearing AnimationPlaying.
            StartCoroutine(FadeToolIn());
        }

        #endregion

    }
}

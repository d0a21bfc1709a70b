/*
 * Places the tool model at local offsets chosen by VR SDK, starts Cast with a 0.02 radius while
 * equipped, and plays a grip-and-pull at an activator. ManageAnimation detaches the tool, steps it
 * toward the activator pose and snaps onto it. It enables the serialized Animator and fires its
 * Open then Close triggers with fixed waits. It then pulls the tool 0.03 units along its negative
 * up axis and fades it out. Last, it reparents the tool with its saved local pose, fades it in and
 * disables the Animator again.
 */
using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    public class Pliers : Tool
    {
        #region Serialized Variables

        /// <summary>
        /// Enabled only during ManageAnimation and disabled at its end; it must be assigned, as the
        /// animation uses it without a check.
        /// </summary>
        [SerializeField] private Animator _animator;

        #endregion


        #region Constants

        private const float ROTATE_TIME = 3f;

        private const float MOVE_SPEED = 0.1f;
        private const float ROTATE_SPEED = 1f;

        private readonly float CAST_RADIUS = 0.02f;

        // all values of the below mentioned constants represent local values, i.e. position relative to tool parent

        private readonly Vector3 OCULUS_POSITION_OFFSET = new Vector3(0.011f, -0.003f, -0.008f);
        private readonly Vector3 OCULUS_ROTATION_OFFSET = new Vector3(-4.747f, 97.062f, 43.862f);

        private readonly Vector3 STEAM_POSITION_OFFSET = new Vector3(0.009f, 0.01f, -0.073f);
        private readonly Vector3 STEAM_ROTATION_OFFSET = new Vector3(-15.57f, 101f, 75f);

        #endregion

        #region OffsetProperties

        /// <summary>
        /// Returns the used position offset based on the current SDK
        /// </summary>
        protected Vector3 PositionOffset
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
        protected Vector3 RotationOffset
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

            // Unparenting keeps the world pose, so later moves are in world space; the activator
            // is switched off before the approach starts.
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
                // Runs each frame until within 0.01 units and Approximately accepts the rotation,
                // then the pose is snapped to the activator.
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            ToolObj.transform.position = activator.ActiveTransform.position;
            ToolObj.transform.eulerAngles = activator.ActiveTransform.eulerAngles;

            // Play animation
            _animator.enabled = true;
            // Trigger names must match trigger parameters in the assigned Animator controller.
            _animator.SetTrigger("Open");

            // Fixed waits: 0.633 s after Open, 0.25 s of hold, then 0.56 s after Close, about 1.44
            // s in all before the pull.
            yield return new WaitForSeconds(0.633F);

            // Wait for some time
            yield return new WaitForSeconds(0.25f);

            _animator.SetTrigger("Close");

            yield return new WaitForSeconds(0.56F);

            // Pull out
            var pulledPosition = ToolObj.transform.position - ToolObj.transform.up * 0.03f;

            // The target was fixed from the tool's up axis at that moment. The do-while calls
            // MoveTo at least once, with the current rotation and rotate speed 0, and stops within
            // 0.01 units of the target, so the tool has moved at least 0.02 of the 0.03 units.
            do
            {
                MoveTo(
                    ToolObj.transform, pulledPosition,
                    ToolObj.transform.rotation, 0.05f, 0f
                );
                yield return null;
            } while (
                (ToolObj.transform.position - pulledPosition)
                .magnitude >
                0.01f
            );

            yield return StartCoroutine(FadeToolOut(true));

            // Reset tool position to its original one
            ToolObj.transform.parent = originalParent;
            // Local values are relative to the parent restored just above.
            ToolObj.transform.localPosition = originalLocalPos;
            ToolObj.transform.localEulerAngles = originalLocalRot;
            AnimationPlaying = false;

            StartCoroutine(FadeToolIn());
            // Runs right after FadeToolIn is started, not after it finishes.
            _animator.enabled = false;
        }

        #endregion
    }
}

using System.Collections;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// Cloth that moves to the activator and wipes in a small path around it for
    /// CLOTH_ANIMATION_TIME seconds.
    /// </summary>
    public class Cloth : Tool
    {
        #region Constants

        /// <summary>
        /// Length of the wiping motion, in seconds.
        /// </summary>
        private const float CLOTH_ANIMATION_TIME = 3f;

        /// <summary>
        /// Wipe offset from the centre, in metres (2 cm).
        /// </summary>
        private const float CLOTH_ANIMATION_RADIUS = 0.02F;

        private const float MOVE_SPEED = 0.2f;
        /// <summary>
        /// Passed to MoveTo during the approach and also used as the wipe angular speed, in radians
        /// per second.
        /// </summary>
        private const float ROTATE_SPEED = 5f;

        private readonly float CAST_RADIUS = 0.1f;

        // all values of the below mentioned constants represent local values, i.e. position relative to tool parent

        private readonly Vector3 POSITION_OFFSET = new Vector3(-0.021f, -0.038f, -0.103f);
        /// <summary>
        /// The cloth's hand-local rotation is the same for every SDK.
        /// </summary>
        private readonly Vector3 ROTATION_OFFSET = new Vector3(0f, 90f, 0f);

        public readonly Vector3 ACTIVATOR_OFFSET = new Vector3(0f, 0, 0);

        #endregion

        #region Abstract Overrides

        public override void SetEquippedState(bool equipped, bool disableHand = false)
        {
            // The disableHand argument is ignored: the hand is always disabled while the cloth is
            // equipped.
            base.SetEquippedState(equipped, true);
        }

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

            ToolObj.transform.localPosition = POSITION_OFFSET;
            ToolObj.transform.localEulerAngles = ROTATION_OFFSET;
        }

        protected override IEnumerator ManageAnimation(ToolActivator activator)
        {
            var originalParent = ToolObj.transform.parent;
            var originalLocalPos = ToolObj.transform.localPosition;
            var originalLocalRot = ToolObj.transform.localEulerAngles;

            ToolObj.transform.parent = null;

            activator.SetActiveState(false);

            // Move to the activator
            while ((ToolObj.transform.position - activator.ActiveTransform.position).magnitude > 0.005f ||
                   !Approximately(
                       ToolObj.transform.rotation,
                       activator.ActiveTransform.rotation,
                       0.01f
                   ))
            {
                // This approach uses a tighter 5 mm position tolerance than most tools.
                MoveTo(ToolObj.transform, activator.ActiveTransform.position, activator.ActiveTransform.rotation, MOVE_SPEED, ROTATE_SPEED);
                yield return null;
            }

            // Reset position and rotation
            ToolObj.transform.position = activator.ActiveTransform.position;
            // Snaps exactly onto the activator so the wipe starts from its pose, with no residual
            // lerp error.
            ToolObj.transform.eulerAngles = activator.ActiveTransform.eulerAngles;

            yield return new WaitForSeconds(0.1f);

            var time = 0f;
            var angle = 0f; // Current angle for the circular motion

            // hack: use the position of the activator, not the cloth; 
            // position of the cloth may be off due to Hand-Tool-Positioning animations still taking place,
            // thus the circle center isn't correct
            var circleCentre = activator.ActiveTransform.position;

            // At 5 rad/s over 3 s the angle advances by about 15 radians, roughly 2.4 turns.
            while (time < CLOTH_ANIMATION_TIME)
            {
                var angularVelocity = ROTATE_SPEED;

                angle += angularVelocity * Time.deltaTime;

                // Calculate the new position along the circular path
                var offsetX = Mathf.Cos(angle) * CLOTH_ANIMATION_RADIUS;
                var offsetY = Mathf.Sin(angle) * CLOTH_ANIMATION_RADIUS;

                // use the right and up vectors of activator instead of cloth to ensure that the motion is
                // performed in the same predictable plane relative to activator
                var newPosition = circleCentre + activator.ActiveTransform.right * offsetX + activator.ActiveTransform.up * offsetY;

                ToolObj.transform.position = newPosition;

                time += Time.deltaTime;
                yield return null;
            }

            // MOVE_SPEED is reused here as a pause length of 0.2 s.
            yield return new WaitForSeconds(MOVE_SPEED);

            // Not awaited. The re-parenting below happens in the same frame the fade starts.
            StartCoroutine(FadeToolOut(true));

            // Reset tool position to its original one
            ToolObj.transform.parent = originalParent;
            ToolObj.transform.localPosition = originalLocalPos;
            ToolObj.transform.localEulerAngles = originalLocalRot;
            AnimationPlaying = false;

            StartCoroutine(FadeToolIn());
        }

        #endregion
    }
}

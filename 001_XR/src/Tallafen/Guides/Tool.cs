/*
 * Base behaviour for a hand-held guide tool. Equipping it moves its model onto the toolbox's slot,
 * fades it in, swaps the right-hand controller visuals for hand visuals and starts the subclass's
 * casting loop. The Cast coroutine probes a sphere around the ray origin each frame for objects
 * tagged ToolActivator and passes matching ones to Activate. Activate starts the subclass's
 * ManageAnimation and activates the target once AnimationPlaying is false again. Activator and
 * AnimationPlaying are the state shared by casting, activation and the subclass animation, and
 * Start must run before the tool is equipped because it fetches the toolbox.
 */
using System.Collections;
using System.Threading.Tasks;
using Solrelia.OpenXR;
using UnityEngine;
using Tallafen.Guides.UI;
namespace Tallafen.Guides {
    [System.Serializable]
    public abstract class Tool : MonoBehaviour {
        [Header("Base Attributes")]
        [SerializeField] private GuidesTool _toolType;
        [SerializeField] private Sprite _toolSprite;
        [SerializeField] private GameObject _toolObj;
        [SerializeField] private Transform _rayOrigin;
        [SerializeField] private Material _toolMat;
        /// <summary>
        /// Holds the last activator touched: Cast overwrites it for every tagged hit and Activate
        /// for each accepted one.
        /// </summary>
        protected ToolActivator Activator = null;
        /// <summary>
        /// Guards against overlapping activations: Activate sets it true, and StartAnimation waits
        /// until it is false again before it activates the target.
        /// </summary>
        protected bool AnimationPlaying = false;
        public GuidesTool ToolType { get { return _toolType; } }
        public Sprite ToolSprite { get { return _toolSprite; } }
        /// <summary>
        /// Cast's loop condition reads this, so setting it false ends casting after the current
        /// frame.
        /// </summary>
        protected bool Equipped { get; private set; }
        protected Toolbox ToolBox { get; private set; }
        protected GameObject ToolObj { get { return _toolObj; } }
        protected Transform RayOrigin { get { return _rayOrigin; } }
        protected abstract void StartCasting();
        protected abstract void ApplyOffset();
        protected abstract IEnumerator ManageAnimation(ToolActivator activator);
        private const string INCORRECT_TOOL_TEXT = "Wrong tool! Try again.";
        /// <summary>
        /// Accepts only when no animation is running, the activator is the currently active one and
        /// it accepts this tool type. While idle, a wrong tool shows the incorrect-tool panel even
        /// if the activator is not current, and a right tool on an inactive activator does nothing.
        /// </summary>
        public void Activate(ToolActivator activator) {
            if (!AnimationPlaying && activator.IsCurrentlyActive && activator.CanBeActivatedBy(ToolType)) {
                AnimationPlaying = true;
                Activator = activator;
                // Play ad hoc animation
                StartAnimation(activator);
            } else if(!AnimationPlaying && !activator.CanBeActivatedBy(ToolType)) {
                // Tell user they dont have the correct tool
                GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_TOOL_TEXT);
            }
        }
        /// <summary>
        /// Equipping first unequips any other equipped tool so that only one model shows. It sets
        /// Equipped before StartCasting so that a Cast loop sees it true, and it parents with
        /// worldPositionStays false so the tool takes the slot's local pose. Unequipping returns
        /// the tool under the toolbox, which is where Toolbox.ToolSprite looks for it. ToolBox is
        /// only assigned in Start.
        /// </summary>
        public virtual void SetEquippedState(bool equipped, bool disableHand = false) {
            if (equipped) {
                if (ToolBox.EquippedTool && ToolBox.EquippedTool != this) {
                    ToolBox.EquippedTool.SetEquippedState(false);
                }
                Equipped = true;
                StartCoroutine(FadeToolIn());
                transform.SetParent(ToolBox.ToolSlot, false);
                SetControllerVisualsActiveState(false, disableHand);
                ToolObj.SetActive(true);
                StartCasting();
            } else {
                _toolObj.SetActive(false);
                this.transform.SetParent(ToolBox.transform, false);
                SetControllerVisualsActiveState(true);
                Equipped = false;
            }
        }
        /// <summary>
        /// Runs on Unity's main thread as async void and polls every 100 ms. The loop ends only
        /// when AnimationPlaying is cleared, which nothing in this class does, so that must happen
        /// elsewhere before the activator is activated with true.
        /// </summary>
        protected async void StartAnimation(ToolActivator activator) {
            StartCoroutine(ManageAnimation(activator));
            while(AnimationPlaying) {
                await Task.Delay(100);
            }
            activator.Activate(true);
        }
        /// <summary>
        /// The do-while runs at least one frame even if the tool is not equipped. Each frame it
        /// checks a sphere of the given radius around RayOrigin. A wrong-tool activator that is not
        /// yet activated re-shows the incorrect-tool panel on every frame in which it overlaps.
        /// </summary>
        protected IEnumerator Cast(float radius) {
            do {
                Collider[] hitColliders = Physics.OverlapSphere(RayOrigin.position, radius);
                for(int i = 0; i < hitColliders.Length; i++) {
                    if(hitColliders[i] && hitColliders[i].tag == "ToolActivator") {
                        Activator = hitColliders[i].GetComponentInParent<ToolActivator>();
                        if(!Activator.HasBeenActivated && Activator.CanBeActivatedBy(ToolType)) {
                            Activate(Activator);
                        }else if(!Activator.HasBeenActivated && !Activator.CanBeActivatedBy(ToolType)) {
                            // Tell user they dont have the correct tool
                            GuidesUI.StepPanel.ShowIncorrectActionPanel(INCORRECT_TOOL_TEXT);
                        }
                    }
                }
                yield return null;
            }
            while(Equipped);
        }
        /// <summary>
        /// Position advances at moveSpeed units per second, scaled by Time.deltaTime and without
        /// overshooting. Rotation turns by at most rotateSpeed degrees per call.
        /// </summary>
        protected void MoveTo(Transform transformToMove, Vector3 desiredPosition, Quaternion desiredRotation, float moveSpeed, float rotateSpeed) {
            transformToMove.position = Vector3.MoveTowards(transformToMove.position, desiredPosition, Time.deltaTime * moveSpeed);
            transformToMove.rotation = Quaternion.RotateTowards(transformToMove.rotation, desiredRotation, rotateSpeed);
        }
        /// <summary>
        /// For unit quaternions, |dot| is 1 when both describe the same rotation, and the absolute
        /// value treats q and -q alike. For example, identical rotations give 1 - 1 = 0, which
        /// passes any positive acceptableRange.
        /// </summary>
        protected static bool Approximately(Quaternion quatA, Quaternion value, float acceptableRange) {
            return 1 - Mathf.Abs(Quaternion.Dot(quatA, value)) < acceptableRange;
        }
        /// <summary>
        /// Passing true restores the touchpad and grip overlays, the controller visuals, the
        /// default ray origin and the gaze pointer. Passing false switches the right hand to hand
        /// visuals, moves the pointer's ray origin onto this tool's _rayOrigin and hides the
        /// pointer.
        /// </summary>
        private void SetControllerVisualsActiveState(bool active, bool disableHand = false) {
            ControllerOverlayManager.PointerController.SetTouchpadState(active);
            ControllerOverlayManager.PointerController.SetGripState(active);
            var currentVRSDK = IRManager.Instance.CurrentVRSDK;
            var handedController = SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Right);
            handedController.SetHandVisualsMode(active ? HandVisualsDisplay.Controller : HandVisualsDisplay.Hand);
            if (active) {
                handedController.SmoothPointerHandler.ResetRayOrigin();
            } else {
                handedController.SmoothPointerHandler.MoveRayOrigin(_rayOrigin);
            }
            GazeManager.Instance.PointerRay.SetPointerVisible(active);
        }

        /// <summary>
        /// elapsedTime grows 1.5 times faster than real time, so the fade lasts about 1/1.5 ≈ 0.67
        /// s, which is roughly 40 frames at 60 fps. The last step can pass 1, so after the loop the
        /// value is set to exactly 1, the same value ResetMaterialTransparency uses.
        /// </summary>
        protected IEnumerator FadeToolIn() {
            _toolMat.SetFloat("_Transparency", 0);
            ToolObj.SetActive(true);
            float elapsedTime = 0f;
            float maxTime = 1f;
            var curve = AnimationCurves.Instance.Exp;
            while(elapsedTime < maxTime) {
                elapsedTime += Time.deltaTime * 1.5f;
                _toolMat.SetFloat("_Transparency", Mathf.Lerp(0, 1, curve.Evaluate(elapsedTime / maxTime)));
                yield return null;
            }
            _toolMat.SetFloat("_Transparency", 1);
        }
        /// <summary>
        /// Mirrors FadeToolIn with the same ≈0.67 s duration, but it is driven by the reverse-log
        /// curve, runs from 1 down to 0 and ends at exactly 0.
        /// </summary>
        protected IEnumerator FadeToolOut(bool onEnd = true) {
            float elapsedTime = 0f;
            float maxTime = 1f;
            var curve = AnimationCurves.Instance.ReverseLogCurve;
            while(elapsedTime < maxTime) {
                elapsedTime += Time.deltaTime * 1.5f;
                _toolMat.SetFloat("_Transparency", Mathf.Lerp(1, 0, curve.Evaluate(elapsedTime / maxTime)));
                yield return null;
            }
            _toolMat.SetFloat("_Transparency", 0);
        }
        protected void ResetMaterialTransparency() {
            _toolMat.SetFloat("_Transparency", 1);
        }
        /// <summary>
        /// Start runs after every Awake in the scene, so the Toolbox.Instance set in
        /// ToolboxVR.Awake is already available. The model starts hidden and unequipped.
        /// </summary>
        private void Start() {
            ToolBox = Toolbox.Instance;
            Equipped = false;
            ToolObj.SetActive(false);
        }
    }
}

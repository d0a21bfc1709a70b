using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Point with the controller ray, select with the trigger, and get the controller model and feedback.</summary>
    public class PointingTests : EngineTest
    {
        readonly XRRig _rig;

        public PointingTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        [Fact]
        public void TheDetectedControllerGetsItsModelItsRayFocusesAButtonAndTheTriggerSelectsItWithASound()
        {
            var touch = ScriptableObject.CreateInstance<ControllerTypeDefinition>();
            touch.DevicePlatform = XRServer.DevicePlatform.Oculus;
            touch.ControllerNames = new[] { "OculusTouchController" };
            touch.RightControllerModel = new GameObject("Touch Right Model");
            touch.LeftControllerModel = new GameObject("Touch Left Model");
            _rig.AddPointers().AddControllers(touch);

            var select = AudioClip.Create("select", 44100, 1, 44100, false);
            var audio = new GameObject("Audio Feedback");
            audio.transform.SetParent(_rig.Root.transform, false);
            var source = audio.AddComponent<AudioSource>();
            SetField(audio.AddComponent<AudioFeedbackManager>(), "_selectClip", select);

            // A button floating two metres in front of the right controller.
            var button = new GameObject("Button");
            button.transform.SetParent(_rig.Root.transform, false);
            button.transform.position = _rig.Right.Object.transform.position + new Vector3(0, 0, 2);
            button.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.05f);
            button.AddComponent<Button>();
            button.AddComponent<InputFeedbackBehaviour>();
            _rig.Wake();
            FrameLoop.Run(2);

            // The right controller was found: its Touch model sits in its model holder.
            Assert.True(_rig.Controllers.ControllerHandler(ControllerHandedness.Right).ControllerTrackingHandler.ControllerFound);
            Assert.Same(touch, _rig.Right.Handler.ControllerTypeDefinition);
            Assert.Equal("Touch Right Model(Clone)", _rig.Right.Handler.ControllerHolderTransform.GetChild(0).name);

            // The pointer ray rests on the button.
            var pointer = _rig.Gaze.PointerRay;
            Assert.True(pointer.IsOnHologram);
            Assert.Same(button, pointer.FocusedObject);

            // The trigger selects it: the select sound plays where the button is.
            _rig.Right.Press(_rig.Right.Trigger);
            FrameLoop.Step();
            _rig.Right.Release(_rig.Right.Trigger);
            Assert.True(source.isPlaying);
            Assert.Same(select, source.clip);
            Assert.Equal(button.transform.position, audio.transform.localPosition);
            // The haptic pulse goes to the OpenXR runtime, and none runs here: nothing reaches the device.
            Assert.Equal(0f, _rig.Right.Device.lastImpulseAmplitude);
        }
    
        void PullRightTrigger()
        {
            _rig.Right.Press(_rig.Right.Trigger);
            FrameLoop.Step();
            _rig.Right.Release(_rig.Right.Trigger);
            FrameLoop.Step();
        }

        [Fact]
        public void ATriggerSelectsThroughAChildMeshToItsParentButNotWhileTheTriggerIsBlocked()
        {
            _rig.AddPointers().AddControllers();
            var audio = ScenePieces.Child(_rig.Root, "Audio Feedback");
            var source = audio.AddComponent<AudioSource>();
            SetField(audio.AddComponent<AudioFeedbackManager>(), "_selectClip", AudioClip.Create("select", 44100, 1, 44100, false));

            // A part whose handler sits on the part and whose collider is on its mesh, one level down.
            var part = ScenePieces.Child(_rig.Root, "Lever");
            part.transform.position = _rig.Right.Object.transform.position + new Vector3(0, 0, 3);
            part.AddComponent<Button>();
            part.AddComponent<InputFeedbackBehaviour>();
            ScenePieces.Child(part, "Lever Mesh").AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            _rig.Wake();
            FrameLoop.Run(2);

            // Blocked (another tool owns the trigger): nothing is selected.
            _rig.Right.Gesture.BlockTrigger = true;
            PullRightTrigger();
            Assert.False(source.isPlaying);
            _rig.Right.Gesture.BlockTrigger = false;

            // Unblocked: the mesh is hit and the part's own handler answers.
            Assert.Equal("Lever Mesh", _rig.Gaze.PointerRay.FocusedObject.name);
            PullRightTrigger();
            Assert.True(source.isPlaying);
        }
    }
}

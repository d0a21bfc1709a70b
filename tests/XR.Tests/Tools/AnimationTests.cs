using System;
using System.Collections.Generic;
using System.Linq;
using Tallafen.Guides.UI;
using UnityEngine;
using XR.Animation;
using XR.Assembly;
using XR.External;
using Xunit;
using static XR.Tests.Tools.ToolsScene;

namespace XR.Tests.Tools
{
    /// <summary>Play the animation of an animation experience from the animations panel.</summary>
    public class AnimationTests : ToolsTest
    {
        /// <summary>One frame of an instance: up (0,1,0), forward (0,0,1), at the position in millimetres.</summary>
        static string Frame(int number, float x, float y, float z) =>
            $"<Frame num=\"{number}\" location=\"1 0 0 0 1 0 0 0 1 {x} {y} {z}\" />";

        internal static string LiftCover =>
            "<Framesets count=\"1\" type=\"relative\">" +
            "<Frameset name=\"Lift cover\" frame_count=\"3\" num_instances=\"1\">" +
            "<Instance Name=\"Cover\">" + Frame(0, 0, 1000, 0) + Frame(1, 0, 1250, 0) + Frame(2, 0, 1500, 0) + "</Instance>" +
            "</Frameset></Framesets>";

        FakeWebService _service;
        AnimationManager _manager;
        AnimationInterfacePanel _overview;
        LoadedModel _model;
        Experience _experience;

        /// <summary>
        /// The CoreUI animation manager and panel, a loaded model, and its animation experience handed to the manager
        /// as VRStart.MonitorModelLoad does. The service holds the given package. The player starts working offline
        /// (until a licence check on the start-up screens passes), and offline an experience is fetched only when the
        /// cache does not hold it.
        /// </summary>
        AnimationController LoadScene(byte[] package)
        {
            _service = new FakeWebService();
            _experience = new Experience(Guid.NewGuid(), "Lift cover", "Animation", DateTime.UtcNow, "LiftCover.exp");
            _service.On("GET", $"Experiences/{_experience.Id}", _ => FakeWebService.Response.Bytes(package));
            Services(_service);
            Make<AssemblyDictionary>().gameObject.SetActive(true);

            // The CoreUI animation manager with its animations panel, and the animation controller prefab.
            _manager = Make<AnimationManager>();
            _overview = Make<AnimationInterfacePanel>();
            SetField(_overview, "_animationPreviewRowPrefab", Prefab<AnimationPreviewRow>("AnimationPreviewRow"));
            Widgets(_overview);
            var controllerPrefab = PrefabObject("AnimationController");
            SetField(controllerPrefab.AddComponent<AnimationController>(), "_animationViewModel", controllerPrefab.AddComponent<AnimationViewModel>());
            SetField(_manager, "_animationExperienceManagerPrefab", controllerPrefab.GetComponent<AnimationController>());
            SetField(_manager, "_animationOverview", _overview);
            Widgets(_manager);
            _manager.gameObject.SetActive(true);
            _overview.gameObject.SetActive(true);
            _manager.Initialise();

            _model = LoadModel(WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);
            _model.File.Experiences = new[] { _experience };
            // VRStart.MonitorModelLoad: the file's animation experiences go to the animation manager.
            BaseAnimationManager.Instance.ManageNewAnimationExperience(-1, AssemblyManager.Instance.Root.transform, _model.File,
                _model.File.Experiences.Where(e => e.ExperienceType == EExperienceType.Animation).ToList());
            return _manager.GetComponentInChildren<AnimationController>();
        }

        public override void Dispose()
        {
            _service?.Dispose();
            base.Dispose();
        }

        [Fact]
        public void TheAnimationOfTheModelsExperienceLoadsFromTheServiceAndPlaysToItsLastFrame()
        {
            var controller = LoadScene(Zip(("animation.xml", LiftCover)));
            var (service, experience, model, manager, overview) = (_service, _experience, _model, _manager, _overview);
            Assert.True(RunUntil(() => controller.AnimationVM.PlaybackReady), "the animation did not load");
            Assert.Contains(service.Requests, r => r.Path == $"Experiences/{experience.Id}");
            Assert.True(ApplicationManager.Instance.AnimationAvailable);
            Assert.Equal("Lift cover", controller.AnimationVM.CurrentFramesetName);
            Assert.Equal(2, controller.AnimationVM.FrameCount);

            // The animations button opens the panel; the row's button plays the animation, which runs to its last
            // frame and stops there.
            manager.SetOverviewVisible(true);
            var row = overview.GetComponentInChildren<AnimationPreviewRow>();
            var cover = model.Node("0:Cover:").transform;
            row.OnSelectButtonPressed();
            Assert.Equal(AnimationPlaybackMode.Play, controller.AnimationVM.CurrentPlaybackMode);
            Assert.True(RunUntil(() => controller.AnimationVM.CurrentPlaybackMode == AnimationPlaybackMode.None, 5));
            Assert.Equal(2, controller.AnimationVM.CurrentFrame);
            Assert.Equal(new Vector3(0f, 1.5f, 0f), cover.localPosition);
            Assert.True(model.Part("MESH_Cover").GetComponent<MeshCollider>().enabled);

            // Back to the beginning.
            controller.AnimationVM.Beginning();
            Assert.True(RunUntil(() => controller.AnimationVM.CurrentFrame == 0, 5));
            FrameLoop.Run(3);
            Assert.Equal(new Vector3(0f, 1f, 0f), cover.localPosition);
            AssertNoExceptions();
        }
    
        [Fact]
        public void WithLoopOnPlayWrapsToTheFirstFrameAndFastRewindAtTheStartWithoutLoopDoesNothing()
        {
            var controller = LoadScene(Zip(("animation.xml", LiftCover)));
            Assert.True(RunUntil(() => controller.AnimationVM.PlaybackReady));
            var vm = controller.AnimationVM;

            vm.FastRewind();
            Assert.Equal(AnimationPlaybackMode.None, vm.CurrentPlaybackMode);

            vm.SetLoopEnabled(true);
            vm.Play();
            var seen = new System.Collections.Generic.List<int>();
            RunUntil(() => { seen.Add(vm.CurrentFrame); return seen.Count > 40; }, 5);
            Assert.Equal(AnimationPlaybackMode.Play, vm.CurrentPlaybackMode);
            Assert.True(seen.SkipWhile(f => f != 2).Skip(1).Contains(0), "played past the last frame back to the first");
            vm.Pause();
            Assert.Equal(AnimationPlaybackMode.Pause, vm.CurrentPlaybackMode);
            AssertNoExceptions();
        }

        /// <summary>A package that cannot be had or read is reported, and nothing is offered to play.</summary>
        [Theory]
        [InlineData("no animation.xml", "The animation data could not be found!")]
        [InlineData("no framesets", "The animation data holds no framesets.")]
        public void APackageThatCannotBeReadIsReportedAndNothingPlays(string package, string error)
        {
            var controller = package switch
            {
                "no animation.xml" => LoadScene(Zip(("readme.txt", "no animation"))),
                _ => LoadScene(Zip(("animation.xml", "<Framesets count=\"0\" type=\"relative\" />"))),
            };
            Assert.True(RunUntil(() => Errors.Any(e => e.StartsWith("Animation Load Error: "))));
            Assert.StartsWith("Animation Load Error: " + error, Errors.Single(e => e.StartsWith("Animation Load Error: ")));
            Assert.False(controller.AnimationVM.PlaybackReady);
            AssertNoExceptions();
        }
}
}

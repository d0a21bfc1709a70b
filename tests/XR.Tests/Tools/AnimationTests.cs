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
    /// <summary>J5: play the animation of an animation experience from the animations panel.</summary>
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

        [Fact]
        public void TheAnimationOfTheModelsExperienceLoadsFromTheServiceAndPlaysToItsLastFrame()
        {
            using var service = new FakeWebService();
            var experience = new Experience(Guid.NewGuid(), "Lift cover", "Animation", DateTime.UtcNow, "LiftCover.exp");
            service.On("GET", $"Experiences/{experience.Id}", _ => FakeWebService.Response.Bytes(Zip(("animation.xml", LiftCover))));
            var cache = Services(service);
            // The player starts working offline (until a licence check on the start-up screens passes), and offline
            // an experience is fetched only when an earlier session left it in the cache: one is there, out of date.
            System.IO.File.WriteAllText(System.IO.Path.Combine(cache.CachePath, experience.Id + experience.File), "out of date");
            Make<AssemblyDictionary>().gameObject.SetActive(true);

            // The CoreUI animation manager with its animations panel, and the animation controller prefab.
            var manager = Make<AnimationManager>();
            var overview = Make<AnimationInterfacePanel>();
            SetField(overview, "_animationPreviewRowPrefab", Prefab<AnimationPreviewRow>("AnimationPreviewRow"));
            Widgets(overview);
            var controllerPrefab = PrefabObject("AnimationController");
            SetField(controllerPrefab.AddComponent<AnimationController>(), "_animationViewModel", controllerPrefab.AddComponent<AnimationViewModel>());
            SetField(manager, "_animationExperienceManagerPrefab", controllerPrefab.GetComponent<AnimationController>());
            SetField(manager, "_animationOverview", overview);
            Widgets(manager);
            manager.gameObject.SetActive(true);
            overview.gameObject.SetActive(true);
            manager.Initialise();

            var model = LoadModel(WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);
            model.File.Experiences = new[] { experience };
            // VRStart.MonitorModelLoad: the file's animation experiences go to the animation manager.
            BaseAnimationManager.Instance.ManageNewAnimationExperience(-1, AssemblyManager.Instance.Root.transform, model.File,
                model.File.Experiences.Where(e => e.ExperienceType == EExperienceType.Animation).ToList());

            var controller = manager.GetComponentInChildren<AnimationController>();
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
    }
}

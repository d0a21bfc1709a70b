/*
 * Checks, in one xUnit test on the SceneTest base, that a remote user's avatar takes its look from
 * the AvatarData given to SetUserData. The test wires the multi-user and device managers and gives
 * the RemoteUserBehaviour one set of avatar options for both genders, one capsule renderer, one
 * Oculus and one Vive controller object and two controller placeholders. It parents the avatar
 * under a "Remote user" transform. It runs one frame after activating the avatar and one after
 * setting the data, and only then reads the name badge, models, controllers, colours and icon.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using XR.General;
using XR.MultiUserClient;
using XRServer;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Other users' avatars in a session.</summary>
    public class AvatarTests : SceneTest
    {
        public AvatarTests(ITestOutputHelper output) : base(output) { }

        /// <summary>
        /// A remote user's avatar is built from the data the user sent: the name badge, the headset model of
        /// the user's device, that device's controllers (the generic capsules hidden), the user's colour on the
        /// body and the pointer, and the device's icon.
        /// </summary>
        [Fact]
        public void RemoteAvatar_ShowsTheUsersNameDeviceAndColour()
        {
            BuildRig();
            // The manager's pointer pin material is filled in by hand with a material on a null
            // shader.
            SetField(StandbyWired<MultiUserManager>(), "pointerPinMaterial", new Material((Shader)null));
            StandbyWired<XR.General.DeviceManager>();
            var options = AvatarOptions();
            var capsule = Child<MeshRenderer>();
            // The Oculus controller starts inactive and the Vive one active, the opposite of what
            // an Oculus user should show, so the asserts below prove that SetUserData switched
            // both.
            var oculusController = Go("Oculus controller", false);
            var viveController = Go("Vive controller");
            var networkTransform = Go("Remote user").transform;
            // Both genders get the same options, so the test does not depend on which set isMale
            // picks.
            var avatar = Wired<RemoteUserBehaviour>(networkTransform, ("maleOptions", options), ("femaleOptions", options),
                ("_capsuleControllers", new[] { capsule }), ("_oculusControllers", new[] { oculusController }), ("_viveControllers", new[] { viveController }),
                ("_controllerPlaceholders", new[] { Go("Primary controller").transform, Go("Secondary controller").transform }));
            avatar.gameObject.SetActive(true);
            // A frame runs with the avatar active before any data arrives, so the data is applied
            // to an avatar that has already started.
            FrameLoop.Step();

            // Oculus with HMD eyewear: the asserts expect the Oculus headset model and controllers
            // shown and the Vive ones hidden.
            avatar.SetUserData(new AvatarData { userName = "bob", colour = Color.red, isMale = true, devicePlatform = DevicePlatform.Oculus, eyewear = AvatarEyewear.HMD });
            FrameLoop.Step();

            Assert.Equal("bob", GetField<TMP_Text>(avatar, "avatarName").text);
            var tracking = avatar.GetComponentInChildren<XR.Avatar.AvatarNeckTracking>(true);
            Assert.True(tracking.OculusModel.activeSelf);
            Assert.False(tracking.ViveModel.activeSelf);
            // The neck tracking must follow the transform the avatar was built under.
            Assert.Same(networkTransform, GetField<Transform>(tracking, "_avatarParentTransform"));
            Assert.False(capsule.enabled);
            Assert.True(oculusController.activeSelf);
            Assert.False(viveController.activeSelf);
            // Red must reach both the first material of the body's skinned mesh and the pointer's
            // material.
            Assert.Equal(Color.red, tracking.GetComponentInChildren<SkinnedMeshRenderer>().materials[0].color);
            Assert.Equal(Color.red, GetField<Renderer>(avatar, "pointerRenderer").material.color);
            Assert.True(GetField<Image>(avatar, "devicePlatformImage").gameObject.activeSelf);
        }
    }
}

/*
 * Runs the Bootstrap start chain with a SplashViewModel and a BootstrapManager wired by hand, and
 * collects scene loads through SceneManager.sceneLoaded. The handler is removed in finally so
 * later tests record no loads. At 60 frames nothing has loaded yet; the test then runs until a
 * load happens and expects only CoreUI, with the splash hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.StartUp;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>The Bootstrap scene: the splash plays, then BootstrapManager loads CoreUI.</summary>
    public class StartChainTests : StartUpTest
    {
        [Fact]
        public void Bootstrap_loads_CoreUI_once_the_splash_has_faded_out()
        {
            var loads = new List<string>();
            void OnLoaded(Scene scene, LoadSceneMode mode) => loads.Add(scene.name);
            SceneManager.sceneLoaded += OnLoaded;
            try
            {
                var splash = Make<SplashViewModel>("Splash");
                // The CanvasGroup is added before activation, so it is already on the splash when
                // the splash starts.
                splash.gameObject.AddComponent<CanvasGroup>();
                var bootstrap = Make<BootstrapManager>();
                SetField(bootstrap, "splashVM", splash);
                bootstrap.gameObject.SetActive(true);
                splash.gameObject.SetActive(true);

                FrameLoop.Run(60); // one second: still fading in
                Assert.Empty(loads);
                Assert.True(splash.gameObject.activeSelf);

                Assert.True(RunUntil(() => loads.Count > 0));
                Assert.Equal(new[] { "CoreUI" }, loads);
                Assert.False(splash.gameObject.activeSelf);
                // The expected time is 0.5 + 0.5 + 1 + 1 = 3 seconds; the range of 2.9 to 3.2
                // allows for frame steps.
                Assert.InRange(Time.time, 2.9f, 3.2f); // delay 0.5 + in 0.5 + pause 1 + out 1
            }
            finally
            {
                SceneManager.sceneLoaded -= OnLoaded;
            }
        }
    }
}

/*
 * Tests the Shrinkwrap experience, which reads a shrinkwrap.xml from the offline cache and hides
 * the model parts it lists. `OpenExperience` stores the XML under the model id plus the experience
 * file name, sets the current experience data, and then activates the manager. The first test
 * checks which objects are hidden and that the menu toggle shows them again. The second caches
 * nothing and expects the error panel, whose close action loads the ModelSelection scene.
 */
using System;
using System.Text;
using TS_Shrinkwrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.External;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>The Shrinkwrap experience hides the model's internal parts named in shrinkwrap.xml; the menu toggle shows them again.</summary>
    public class ShrinkwrapTests : EngineTest
    {
        readonly OfflineCache _cache;
        readonly GameObject _impeller, _shaft, _cover;
        readonly XR.General.ProgressPanelViewModel _progress;
        readonly XR.General.ErrorPanelViewModel _error;

        public ShrinkwrapTests()
        {
            // The cache is rooted at the test's data path and is disposed with the test.
            _cache = new OfflineCache(DataPath);
            _progress = Panels.Progress();
            _error = Panels.Error();
            // The loaded model.
            var pump = new GameObject("Pump");
            var housing = new GameObject("Housing");
            housing.transform.SetParent(pump.transform);
            _impeller = new GameObject("Impeller");
            _impeller.transform.SetParent(housing.transform);
            _shaft = new GameObject("Shaft");
            _shaft.transform.SetParent(_impeller.transform);
            _cover = new GameObject("Cover");
            _cover.transform.SetParent(pump.transform);
            // A part of another assembly with the same name must stay.
            new GameObject("Impeller").transform.SetParent(pump.transform);

            // The progress and error panels are registered, so the experience's loading and
            // failure show on the panels the tests inspect.
            ApplicationManager.Instance.SetProgressIndicator(_progress);
            ApplicationManager.Instance.SetErrorDisplay(_error);
        }

        public override void Dispose()
        {
            _cache.Dispose();
            base.Dispose();
        }

        ShrinkwrapExperienceManager OpenExperience(string shrinkwrapXml)
        {
            var modelId = Guid.NewGuid();
            var modified = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            var experience = new Experience(Guid.NewGuid(), "Shrinkwrap", "Shrinkwrap", modified, "Pump.exp");
            // With null XML nothing is cached, which makes the experience file unavailable for the
            // error test.
            if (shrinkwrapXml != null)
                _cache.AddExperience(modelId + experience.File, modified, ("shrinkwrap.xml", Encoding.UTF8.GetBytes(shrinkwrapXml)));
            XR.External.ExperienceData.ModelId = modelId;
            XR.External.ExperienceData.Experience = experience;

            // The ExperienceShrinkwrap scene.
            var manager = Make<ShrinkwrapExperienceManager>();
            SetField(manager, "shrinkwrapVM", new GameObject("ShrinkwrapVM").AddComponent<ShrinkwrapViewModel>());
            manager.gameObject.SetActive(true);
            return manager;
        }

        [Fact]
        public void OpeningTheExperience_HidesTheListedInternals_AndTheMenuToggleShowsThemAgain()
        {
            OpenExperience("<?xml version=\"1.0\"?><Shrinkwrap><ArrayOfInternalObject Root=\"Pump\">" +
                           "<InternalObject Parent=\"Housing\" Name=\"Impeller\" /><InternalObject Parent=\"Impeller\" Name=\"Shaft\" />" +
                           "</ArrayOfInternalObject></Shrinkwrap>");

            // Hiding happens over frames, so the test waits for it. The shaft is listed with
            // parent Impeller and is hidden too, the unlisted cover stays, and the progress panel
            // is closed afterwards.
            Assert.True(RunUntil(() => !_impeller.activeSelf));
            Assert.False(_shaft.activeSelf);
            Assert.True(_cover.activeSelf);
            Assert.True(GameObject.Find("Pump").transform.GetChild(2).gameObject.activeSelf);
            Assert.False(_progress.gameObject.activeSelf);

            var menuRow = new GameObject("MenuRowMiscellaneous").AddComponent<global::Solrelia.InteractionMenu.MenuRowMiscellaneous>();
            // Passing false shows the hidden parts again, and true hides them once more.
            menuRow.OnShrinkwrapValueChanged(false);
            Assert.True(_impeller.activeSelf);
            menuRow.OnShrinkwrapValueChanged(true);
            Assert.False(_impeller.activeSelf);
        }

        [Fact]
        public void AnExperienceThatCannotBeHad_ShowsTheError_AndClosingItReturnsToModelSelection()
        {
            string loaded = null;
            Action<Scene, LoadSceneMode> onLoaded = (scene, mode) => loaded = scene.name;
            // The handler records the next loaded scene's name; the finally block removes it so
            // later tests are not affected.
            SceneManager.sceneLoaded += onLoaded;
            try
            {
                OpenExperience(null);

                Assert.True(RunUntil(() => _error.gameObject.activeSelf));
                Assert.Equal("Shrinkwrap Experience", Panels.Title(_error));
                Assert.StartsWith("The experience file is not available at this time.", Panels.Text(_error));
                // Nothing is hidden when the file cannot be had.
                Assert.True(_impeller.activeSelf);

                _error.OnClose();
                RunUntil(() => loaded != null, 2);
                Assert.Equal("ModelSelection", loaded);
            }
            finally { SceneManager.sceneLoaded -= onLoaded; }
        }
    }
}

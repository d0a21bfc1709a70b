/*
 * Tests the scene selection panel with a single-user world scene view model. Scene builds the
 * panel with one wired button prefab and separate containers for colour and sky buttons.
 * Surroundings then makes a view model that marks and reports choices through those buttons. The
 * first test checks the default choice, that presses reach the callbacks and move the selection
 * mark, and that a new view model starts with the last choice. The second test checks that
 * out-of-range saved choices fall back to the first entry.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using XR.External;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>
    /// Choosing the surroundings of the model in the scene selection panel: a colour scheme and a sky (the
    /// world scenes are asset bundles, which the engine stand-in cannot load).
    /// </summary>
    public class WorldSceneTests : ToolPanelsTest
    {
        SceneSelectionPanel _selection;
        /// <summary>
        /// The colour and sky containers are kept so the helpers below can read back the buttons
        /// the panel puts in them.
        /// </summary>
        Transform _colourButtons, _skyButtons;

        void Scene()
        {
            Player(Vector3.zero);
            new GameObject("MixedReality").AddComponent<Solrelia.MixedReality.MixedRealityManager>();
            // start-up builds the colour schemes and skies
            SceneColoursManager.Instance.Initialise();

            _selection = Make<SceneSelectionPanel>("SceneSelection");
            // One button, with its name text, two swatches and selection indicator set through
            // private fields, is handed to the panel as its button prefab.
            var button = Make<SceneSelectionButton>("SceneButton");
            SetField(button, "_nameText", Ui.Text(button, "Name"));
            SetField(button, "_primarySwatch", Ui.Image(button, "Primary"));
            SetField(button, "_secondarySwatch", Ui.Image(button, "Secondary"));
            SetField(button, "_selectedIndicator", Ui.Child(button, "Selected"));
            _colourButtons = Ui.Child(_selection, "Colours").transform;
            _skyButtons = Ui.Child(_selection, "Skies").transform;
            SetField(_selection, "_buttonPrefab", button);
            SetField(_selection, "_worldScenesContainer", Ui.Child(_selection, "WorldScenes").transform);
            SetField(_selection, "_sceneColoursContainer", _colourButtons);
            SetField(_selection, "_skyboxesContainer", _skyButtons);
            _selection.gameObject.SetActive(true);
            // the overlay menu sets its panels up
            _selection.Initialise();
            FrameLoop.Step();
        }

        static WorldSceneViewModel Surroundings()
        {
            var vm = Make<WorldSceneViewModel>("WorldScene");
            // The mode is set before the object is activated, so it is already in place when
            // activation and the following frame run the view model's setup.
            SetField(vm, "_mode", WorldSceneMode.SingleUser);
            vm.gameObject.SetActive(true);
            FrameLoop.Step();
            return vm;
        }

        /// <summary>
        /// Single fails the test if no button or more than one has the name, and the null check
        /// skips children without the component.
        /// </summary>
        static SceneSelectionButton Button(Transform container, string name) =>
            container.Cast<Transform>().Select(t => t.GetComponent<SceneSelectionButton>()).Single(b => b != null && b.name == name);

        /// <summary>
        /// Selected returns the marked buttons' names in child order, so a one-name array asserts
        /// that exactly that button is marked.
        /// </summary>
        static string[] Selected(Transform container) =>
            container.Cast<Transform>().Select(t => t.GetComponent<SceneSelectionButton>()).Where(b => b != null && b.IsSelected).Select(b => b.name).ToArray();

        [Fact]
        public void TheChosenColoursAndSkyAreMarkedAndComeBackNextTime()
        {
            Scene();
            var vm = Surroundings();
            // nothing chosen before: the first colour scheme and sky
            Assert.Equal("Light Grey", vm.CurrentSceneColours.Name);
            Assert.Equal("Day", vm.CurrentSceneSkybox.Name);
            Assert.Equal(new[] { "Light Grey" }, Selected(_colourButtons));
            Assert.Equal(new[] { "Day" }, Selected(_skyButtons));
            // The button label shows the scheme's name.
            Assert.Equal("Blue", Button(_colourButtons, "Blue").GetComponentInChildren<TextMeshProUGUI>().text);

            SceneColoursDefinition appliedColours = null;
            SceneSkyboxDefinition appliedSky = null;
            // the grid scenery applies what is chosen
            vm.SceneColourSelectedCallback = c => appliedColours = c;
            vm.SceneSkyboxSelectedCallback = s => appliedSky = s;

            Button(_colourButtons, "Blue").OnButtonPressed();
            Button(_skyButtons, "Night").OnButtonPressed();
            Assert.Equal("Blue", appliedColours.Name);
            Assert.Equal("Night", appliedSky.Name);
            Assert.Equal("Night Skybox", appliedSky.SkyboxMaterial.name);
            Assert.Equal(new[] { "Blue" }, Selected(_colourButtons));
            Assert.Equal(new[] { "Night" }, Selected(_skyButtons));
            // Choosing colours and a sky does not activate any world scene.
            Assert.Null(vm.ActiveWorldScene);

            // the next session starts with the same surroundings
            Object.DestroyImmediate(vm.gameObject);
            var next = Surroundings();
            Assert.Equal("Blue", next.CurrentSceneColours.Name);
            Assert.Equal("Night", next.CurrentSceneSkybox.Name);
            Assert.Equal(new[] { "Blue" }, Selected(_colourButtons));
        }

        [Fact]
        public void ASavedChoiceThatNoLongerExistsFallsBackToTheFirst()
        {
            // These saved indices point at no existing scheme or sky, one past the end and one
            // negative, so both choices should fall back to the first.
            PlayerPrefs.SetInt("SceneColour", 42);
            PlayerPrefs.SetInt("SceneSkybox", -1);
            Scene();
            var vm = Surroundings();
            Assert.Equal("Light Grey", vm.CurrentSceneColours.Name);
            Assert.Equal("Day", vm.CurrentSceneSkybox.Name);
        }
    }
}

/*
 * Places a poseable figure into a layout through the component manager. It checks that the
 * figure's pose controller, its pose dropdown and the pose stored in the layout record stay in
 * step. Layout builds the navigation, library and component managers the placement needs. Manikin
 * builds a model whose rig holds the controller and its menu, wired while the rig is inactive. The
 * test initialises the controller, changes the pose from the menu and then from the controller,
 * and tries a second initialise.
 */
using System;
using TMPro;
using UnityEngine;
using XR.CharactersPosed;
using XR.External;
using XR.ProductionLayout;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Posing a character (manikin) placed in a layout.</summary>
    public class PoseTests : ToolPanelsTest
    {
        /// <summary>The layout's component manager, its library of files, and the navigation mesh that placed components join.</summary>
        static ComponentManager Layout()
        {
            var gestures = Gestures();
            var navigation = Make<Solrelia.OpenXR.NavigationBehaviour>();
            // The navigation behaviour gets the gesture manager and a mixed reality manager before
            // it is activated.
            SetField(navigation, "_gestureManager", gestures);
            SetField(navigation, "_mixedRealityManager", new GameObject("MixedReality").AddComponent<Solrelia.MixedReality.MixedRealityManager>());
            navigation.gameObject.SetActive(true);
            var navMesh = Make<NavigationManager>();
            // A child of the navigation manager, given an empty mesh filter and mesh collider.
            var navObject = new GameObject("NavigationMesh");
            navObject.transform.SetParent(navMesh.transform, false);
            navObject.AddComponent<MeshFilter>();
            navObject.AddComponent<MeshCollider>();
            navMesh.gameObject.SetActive(true);

            // Only created; nothing here keeps a reference to it.
            new GameObject("Library").AddComponent<LibraryManager>();
            var manager = Make<ComponentManager>();
            // The reset manager is added on the same object before it is activated.
            SetField(manager, "_resetManager", manager.gameObject.AddComponent<ResetComponentManager>());
            manager.gameObject.SetActive(true);
            return manager;
        }

        /// <summary>The posed model prefab: the figure's mesh, and its rig with the pose controller and pose menu.</summary>
        static GameObject Manikin(out TMP_Dropdown poses, out GameObject poseUI)
        {
            var model = new GameObject("Manikin");
            new GameObject("Mesh").transform.SetParent(model.transform, false);
            var rig = new GameObject("Rig");
            rig.transform.SetParent(model.transform, false);
            // Inactive, so the controller and the menu do not wake until their fields are set; it
            // is activated again before returning.
            rig.SetActive(false);
            var controller = rig.AddComponent<PoseController>();
            var ui = Ui.Child(rig, "PoseMenu").AddComponent<PoseableUIManager>();
            poses = Ui.Child(ui, "Poses").AddComponent<TMP_Dropdown>();
            // Indices 0, 1 and 2; the listener passes every value change, including ones set in
            // code, to the menu manager.
            poses.AddOptions(new System.Collections.Generic.List<string> { "Standing", "Kneeling", "Reaching" });
            poses.onValueChanged.AddListener(ui.OnPoseDropdownValueChanged);
            poseUI = Ui.Child(ui, "Controls");
            // Hidden at first; the test expects the controls to show once the controller is
            // initialised.
            poseUI.SetActive(false);
            SetField(ui, "_posesDropdown", poses);
            SetField(ui, "_poseableUI", poseUI);
            SetField(ui, "_maximizedPoseableUI", Ui.Child(poseUI, "Maximised"));
            SetField(ui, "_minimizedPoseableUI", Ui.Child(poseUI, "Minimised"));
            SetField(controller, "_uiManager", ui);
            SetField(controller, "animator", rig.AddComponent<Animator>());
            rig.SetActive(true);
            return model;
        }

        [Fact]
        public void ChoosingAPoseInTheMenuPosesTheFigureAndIsKeptInTheLayout()
        {
            var manager = Layout();
            var model = Manikin(out var poses, out var poseUI);
            var file = new CADFile { Id = Guid.NewGuid(), Name = "Manikin" };
            // The pose is stored as text; "1" matches Initialise(1) below and dropdown index 1,
            // "Kneeling".
            var layout = new LayoutComponentPoseable { Name = "Manikin", Type = ComponentType.Movable, Status = ComponentStatus.New, PoseableType = PoseableType.Solrelia, Pose = "1" };
            // Id 12 is the key later used to read the record back with GetLayoutDataById.
            manager.Add(model, file, layout, 12, false);
            // the layout manager finishes the posed model: its controller starts in the stored pose
            var controller = model.GetComponentInChildren<PoseController>();
            controller.Initialise(1);
            Assert.Same(model.GetComponent<ComponentInstance>(), controller.ComponentInstance);
            Assert.True(poseUI.activeSelf);
            Assert.Equal(1, poses.value);

            poses.value = 2;
            // Setting the value fires onValueChanged, and the stored record's pose becomes "2".
            Assert.Equal("2", ((LayoutComponentPoseable)manager.GetLayoutDataById(12)).Pose);

            // a pose set from the session shows in the menu without being sent back
            controller.SetPose(0);
            // The dropdown follows to index 0, and the layout record shows "0".
            Assert.Equal(0, poses.value);
            Assert.Equal("0", layout.Pose);

            // initialising twice is refused
            controller.Initialise(2);
            // The dropdown stays at 0 rather than moving to 2.
            Assert.Equal(0, poses.value);
        }
    }
}

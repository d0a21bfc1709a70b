using Solrelia.OpenXR;
using UnityEngine;

namespace XR.Tests.GuidesLayoutMultiUser
{
    public abstract partial class SceneTest
    {
        /// <summary>
        /// The headset rig that stays across scenes, as far as the experiences reach it: the main camera, the
        /// gesture and gaze managers (with the pointer rays, idle: no controller is tracked), the controller
        /// handlers and overlays, the manipulation manager and its box, the grab manager; the menus that the
        /// experiences only move or switch stand by.
        /// </summary>
        protected static void BuildRig()
        {
            MainCamera();
            // The controllers' gesture handlers: there, but reading no input (no controller is tracked).
            var primary = Child<GestureHandler>();
            var secondary = Child<GestureHandler>();
            primary.enabled = secondary.enabled = false;
            Add<GestureManager>(("_primaryControllerGestureHandler", primary), ("_secondaryControllerGestureHandler", secondary));
            var gaze = Make<GazeManager>();
            SetField(gaze, "_pointerRay", Wired<GazeRayHandler>(null, ("_gazeManager", gaze)));
            SetField(gaze, "_menuRay", Wired<GazeRayHandler>(null, ("_gazeManager", gaze)));
            Wire(gaze);
            gaze.gameObject.SetActive(true);

            var controllers = Standby<SolreliaControllerManager>();
            SetField(controllers, "_rightController", Wired<SolreliaControllerHandler>(null));
            SetField(controllers, "_leftController", Wired<SolreliaControllerHandler>(null));
            StandbyWired<IRManager>();
            var overlays = Make<ControllerOverlayManager>();
            Wire(overlays);
            SetStatic(typeof(ControllerOverlayManager), "_instance", overlays);
            Add<GrabManager>(("_floorIndicator", Go("Floor indicator")));
            AddWired<ManipulationManager>(("_manipulationHandler", AddWired<Solrelia.ModelManipulation.ManipulationHandler>()));

            // The interaction menu stands by; it faces the user's camera (what its wake-up takes).
            SetField(StandbyWired<InteractionMenuManager>(), "_cameraTransform", Camera.main.transform);
            Standby<AddComponentPanel>();
            Standby<VRStart>();
            Standby<OverlayMenuManager>();
            StandbyWired<ControllerTooltipsManager>();
            AddWired<CameraFadeManager>();
            Add<CoroutineManager>();
            StandbyWired<XR.Animation.AnimationManager>();
            StandbyWired<Solrelia.InteractionMenu.MenuRowMeasure>();
            StandbyWired<XR.CADLoad.LoadManager>();
            // The panels manager and its list of panels.
            var panelsInterface = Wired<Solrelia.Panels.PanelsManagerInterface>(null,
                ("_panelRowPrefab", WiredPrefab<Solrelia.Panels.PanelInterfaceListRow>("Panel row")));
            AddWired<Solrelia.Panels.PanelsManager>(("_interface", panelsInterface));
            panelsInterface.Initialise();
            SetField(Standby<Solrelia.Minimap.MinimapManager>(), "_minimapPanel", Child<Solrelia.Minimap.MinimapPanel>(null, false));
            ApplicationManager.Instance.SetMetaDataPanel(StandbyWired<XR.MetaData.MetaDataPanelViewModel>());
        }

        /// <summary>
        /// An avatar's body parts (a remote user's avatar options): a body prefab with neck tracking, its headset and
        /// glasses models, and a skinned body.
        /// </summary>
        protected static object AvatarOptions()
        {
            var torso = Prefab("Torso", typeof(XR.Avatar.AvatarNeckTracking));
            Wire(torso.GetComponent<XR.Avatar.AvatarNeckTracking>());
            var body = new GameObject("Body");
            body.transform.SetParent(torso.transform, false);
            body.AddComponent<SkinnedMeshRenderer>().material = new Material((Shader)null);
            var options = System.Activator.CreateInstance(typeof(XR.MultiUserClient.BaseRemoteUserBehaviour).GetNestedType("AvatarOptions", System.Reflection.BindingFlags.NonPublic));
            options.GetType().GetField("torso").SetValue(options, torso);
            return options;
        }
    }
}

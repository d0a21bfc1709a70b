using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// The menus of the player scene beside the XR rig: the overlay menu (its scene, microphone and graphics
    /// panels), the controller canvas with its diagnostics panel, and the hand-held interaction menu with its
    /// canvas, row grid and single-panel area. Each is its own root object, woken after the rig.
    /// </summary>
    public sealed class HandMenuRig
    {
        public readonly OverlayMenuManager Overlay;
        public readonly InteractionMenuManager Menu;
        public readonly GameObject MenuCanvas;
        public readonly Transform Grid;
        readonly GameObject _canvasRoot;

        public HandMenuRig(XRRig rig)
        {
            // Each hand holds a grab behaviour, which the overlay menu links.
            foreach (var hand in new[] { rig.Right, rig.Left })
            {
                var grab = hand.Object.AddComponent<XR.ProductionLayout.GrabBehaviour>();
                XRRig.EngineTest_SetField(grab, "_attachedControllerHandler", hand.Handler);
                XRRig.EngineTest_SetField(hand.Handler, "_grabBehaviour", grab);
            }

            var overlayRoot = new GameObject("Overlay Menu");
            overlayRoot.SetActive(false);
            Overlay = overlayRoot.AddComponent<OverlayMenuManager>();
            var scenes = Child(overlayRoot, "Scene Selection").AddComponent<SceneSelectionPanel>();
            var mics = Child(overlayRoot, "Microphones").AddComponent<DissonanceMicrophonePickerPanel>();
            XRRig.EngineTest_SetField(mics, "_devicesDropdown", Child(mics.gameObject, "Devices").AddComponent<TMP_Dropdown>());
            var graphics = Child(overlayRoot, "Graphics Settings").AddComponent<global::Solrelia.GraphicsSettings.VRGraphicsSettingsPanel>();
            XRRig.EngineTest_SetField(Overlay, "_sceneSelectionPanel", scenes);
            XRRig.EngineTest_SetField(Overlay, "_microphonePickerPanel", mics);
            XRRig.EngineTest_SetField(Overlay, "_graphicsSettings", graphics);
            XRRig.EngineTest_SetField(Overlay, "_overlayContent", Child(overlayRoot, "Content"));

            var canvasRoot = _canvasRoot = new GameObject("Controller Canvas");
            canvasRoot.SetActive(false);
            var canvasManager = canvasRoot.AddComponent<ControllerCanvasManager>();
            XRRig.EngineTest_SetField(canvasManager, "_debugPanel", Child(canvasRoot, "Diagnostics").AddComponent<XR.Diagnostics.FPSViewModel>());

            var menuRoot = new GameObject("Interaction Menu");
            menuRoot.SetActive(false);
            Menu = menuRoot.AddComponent<InteractionMenuManager>();
            MenuCanvas = Child(menuRoot, "Canvas");
            MenuCanvas.AddComponent<CanvasGroup>().alpha = 0f;
            // A UI layout group turns the object's transform into a RectTransform, so the reference is taken after.
            Grid = Child(MenuCanvas, "Grid").AddComponent<VerticalLayoutGroup>().transform;
            var singlePanels = Child(MenuCanvas, "Single Panels").AddComponent<SinglePanelManager>();
            // The model selection panel, shown only in the SelectModel mode, starts hidden.
            var selectModel = Child(MenuCanvas, "Select Model");
            selectModel.SetActive(false);
            XRRig.EngineTest_SetField(Menu, "_selectModelVM", selectModel.AddComponent<XR.ModelSelect.SelectModelViewModel>());
            XRRig.EngineTest_SetField(Menu, "_interactionMenuCanvasGO", MenuCanvas);
            XRRig.EngineTest_SetField(Menu, "_gridContainer", Grid);
            XRRig.EngineTest_SetField(Menu, "_singlePanelManager", singlePanels);
            XRRig.EngineTest_SetField(Menu, "_singlePanelAnchor", Child(menuRoot, "Single Panel Anchor").transform);
            XRRig.EngineTest_SetField(Menu, "overlayPanelContainer", Child(MenuCanvas, "Overlay Panels").transform);
            XRRig.EngineTest_SetField(Menu, "_fadeInCurve", AnimationCurve.Linear(0, 0, 1, 1));
            XRRig.EngineTest_SetField(Menu, "_fadeOutCurve", AnimationCurve.Linear(0, 1, 1, 0));
        }

        /// <summary>Wakes the menus in scene order, after the rig.</summary>
        public HandMenuRig Wake()
        {
            Overlay.gameObject.SetActive(true);
            _canvasRoot.SetActive(true);
            Menu.gameObject.SetActive(true);
            return this;
        }

        internal static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}

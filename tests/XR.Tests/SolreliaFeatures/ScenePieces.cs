using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>The small UI pieces many of the program's panels hold: progress and error panels, labelled controls.</summary>
    public static class ScenePieces
    {
        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go;
        }

        public static T Add<T>(GameObject parent, string name) where T : Component => Child(parent, name).AddComponent<T>();

        /// <summary>
        /// The licensing manager of the program's first scenes (its instance is set when it starts, a frame after it
        /// wakes); the file cache and other managers link to it when they are made.
        /// </summary>
        public static LicensingManager StartLicensing()
        {
            var licensing = new GameObject("Licensing").AddComponent<LicensingManager>();
            FrameLoop.Step();
            return licensing;
        }

        /// <summary>
        /// The CoreUI scene's floating panels: the panels manager and its list interface with the row prefab. The
        /// interface is set up when it wakes, as the CoreUI scene manager does in its Awake.
        /// </summary>
        public static global::Solrelia.Panels.PanelsManager Panels(GameObject parent)
        {
            var go = Child(parent, "Panels Manager");
            var manager = go.AddComponent<global::Solrelia.Panels.PanelsManager>();
            var ui = Add<global::Solrelia.Panels.PanelsManagerInterface>(go, "Panels Interface");
            var panelsParent = Child(go, "Panels").transform;
            XRRig.EngineTest_SetField(manager, "_panelsParent", panelsParent);
            XRRig.EngineTest_SetField(ui, "_panelsParent", panelsParent);
            XRRig.EngineTest_SetField(ui, "_rowParent", Child(ui.gameObject, "Rows").transform);
            var row = Add<global::Solrelia.Panels.PanelInterfaceListRow>(null, "Panel Row");
            row.gameObject.SetActive(false);
            XRRig.EngineTest_SetField(row, "_panelNameText", Add<TextMeshProUGUI>(row.gameObject, "Name"));
            XRRig.EngineTest_SetField(row, "_panelIconImage", Add<Image>(row.gameObject, "Icon"));
            XRRig.EngineTest_SetField(row, "_closeButton", Add<Button>(row.gameObject, "Close"));
            XRRig.EngineTest_SetField(row, "_pinStateToggle", Add<Toggle>(row.gameObject, "Pin"));
            XRRig.EngineTest_SetField(row, "_showHideStateButtonImage", Add<Image>(row.gameObject, "Show Hide"));
            XRRig.EngineTest_SetField(ui, "_panelRowPrefab", row);
            go.AddComponent<PanelsInterfaceStarter>().Interface = ui;
            return manager;
        }

        /// <summary>Sets up the panel list interface when the panels wake, as CoreUISceneManager.Awake does.</summary>
        public sealed class PanelsInterfaceStarter : MonoBehaviour
        {
            public global::Solrelia.Panels.PanelsManagerInterface Interface;
            void Awake() => Interface.Initialise();
        }

        /// <summary>The title bar every floating panel carries (name, icon, close and lock).</summary>
        public static void TitleBar(BasePanelBehaviour panel)
        {
            var bar = Add<global::Solrelia.Panels.PanelTitleBar>(panel.gameObject, "Title Bar");
            XRRig.EngineTest_SetField(bar, "_panelRoot", panel.transform);
            XRRig.EngineTest_SetField(bar, "_titleText", Add<TextMeshProUGUI>(bar.gameObject, "Title"));
            XRRig.EngineTest_SetField(bar, "_iconImage", Add<Image>(bar.gameObject, "Icon"));
            XRRig.EngineTest_SetField(bar, "_closeButton", Add<Button>(bar.gameObject, "Close"));
            XRRig.EngineTest_SetField(bar, "_lockToggle", Add<Toggle>(bar.gameObject, "Lock"));
            XRRig.EngineTest_SetField(panel, "_panelTitleBar", bar);
        }

        /// <summary>
        /// Opens a model as the start scene leaves it for the tools: the CoreUI meta data panel registered with the
        /// application manager (which clears it on a new model), then the model as the current base CAD file.
        /// </summary>
        public static void SetCurrentModel(XR.External.CADFile file)
        {
            if (ApplicationManager.Instance.MetaDataDisplay == null)
            {
                var go = Child(null, "Meta Data Panel");
                go.SetActive(false);
                var panel = go.AddComponent<XR.MetaData.MetaDataPanelViewModel>();
                XRRig.EngineTest_SetField(panel, "_nameText", Add<TextMeshProUGUI>(go, "Name"));
                XRRig.EngineTest_SetField(panel, "_noMetaDataMessage", Add<TextMeshProUGUI>(go, "No Meta Data"));
                XRRig.EngineTest_SetField(panel, "_metaDataFilteringButton", Child(go, "Filtering Button"));
                XRRig.EngineTest_SetField(panel, "_metaDataFilteringPanel", Add<XR.MetaData.MetaDataFilteringPanel>(go, "Filtering"));
                ApplicationManager.Instance.SetMetaDataPanel(panel);
            }
            ApplicationManager.Instance.SetCurrentBaseCADFile(file);
        }

        /// <summary>The CoreUI scene's minimap: the manager with its camera high above the floor, and the minimap panel (needs Panels).</summary>
        public static global::Solrelia.Minimap.MinimapPanel Minimap(GameObject root, out Camera camera)
        {
            var manager = Add<global::Solrelia.Minimap.MinimapManager>(root, "Minimap Manager");
            camera = Add<Camera>(root, "Minimap Camera");
            camera.orthographic = true;
            camera.transform.position = new Vector3(0, 50, 0);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            XRRig.EngineTest_SetField(manager, "_minimapCamera", camera);
            XRRig.EngineTest_SetField(manager, "_cameraClippingPlaneVisualiser", Child(camera.gameObject, "Clipping Plane"));
            // Serialized lists, empty in the scene.
            XRRig.EngineTest_SetField(manager, "_collaborationUserElements", new System.Collections.Generic.List<global::Solrelia.Minimap.MinimapElement>());
            XRRig.EngineTest_SetField(manager, "_pinElements", new System.Collections.Generic.List<global::Solrelia.Minimap.MinimapElement>());
            XRRig.EngineTest_SetField(manager, "_waypointElements", new System.Collections.Generic.List<global::Solrelia.Minimap.MinimapElement>());

            var panel = Add<global::Solrelia.Minimap.MinimapPanel>(root, "Minimap Panel");
            panel.gameObject.AddComponent<RectTransform>();
            TitleBar(panel);
            XRRig.EngineTest_SetField(panel, "_mapImage", Add<RawImage>(panel.gameObject, "Map"));
            var elements = Add<RectTransform>(panel.gameObject, "Elements");
            elements.sizeDelta = new Vector2(400, 400);
            XRRig.EngineTest_SetField(panel, "_mapElementsRT", elements);
            XRRig.EngineTest_SetField(panel, "_elementIndicatorParent", elements.transform);
            XRRig.EngineTest_SetField(panel, "_layersButton", Add<Button>(panel.gameObject, "Layers"));
            XRRig.EngineTest_SetField(panel, "_mapControlButton", Add<Button>(panel.gameObject, "Map Control"));
            XRRig.EngineTest_SetField(panel, "_layersInterface", Child(panel.gameObject, "Layers Interface"));
            XRRig.EngineTest_SetField(panel, "_otherUsersLayerToggle", Child(panel.gameObject, "Users Layer"));
            XRRig.EngineTest_SetField(panel, "_markersLayerToggle", Child(panel.gameObject, "Markers Layer"));
            XRRig.EngineTest_SetField(panel, "_mapControlInterface", Child(panel.gameObject, "Map Control Interface"));
            XRRig.EngineTest_SetField(panel, "_mapZoomButtonIn", Add<ButtonBehaviour>(panel.gameObject, "Zoom In"));
            XRRig.EngineTest_SetField(panel, "_mapZoomButtonOut", Add<ButtonBehaviour>(panel.gameObject, "Zoom Out"));
            XRRig.EngineTest_SetField(panel, "_cameraDepthSlider", Add<Slider>(panel.gameObject, "Depth"));
            return panel;
        }

        /// <summary>A progress panel with its bar and message.</summary>
        public static ProgressPanelViewModel ProgressPanel(GameObject parent)
        {
            var panel = Add<ProgressPanelViewModel>(parent, "Progress Panel");
            XRRig.EngineTest_SetField(panel, "_progressBar", Add<Image>(panel.gameObject, "Bar"));
            XRRig.EngineTest_SetField(panel, "_progressMessage", Add<TextMeshProUGUI>(panel.gameObject, "Message"));
            XRRig.EngineTest_SetField(panel, "_isClosingParents", false);
            panel.gameObject.SetActive(false);
            return panel;
        }

        /// <summary>An error panel with its title and message.</summary>
        public static ErrorPanelViewModel ErrorPanel(GameObject parent)
        {
            var panel = Add<ErrorPanelViewModel>(parent, "Error Panel");
            XRRig.EngineTest_SetField(panel, "_titleText", Add<TextMeshProUGUI>(panel.gameObject, "Title"));
            XRRig.EngineTest_SetField(panel, "_errorText", Add<TextMeshProUGUI>(panel.gameObject, "Error"));
            panel.gameObject.SetActive(false);
            return panel;
        }

        public static string Title(ErrorPanelViewModel panel) => ((TMP_Text)Get(panel, "_titleText")).text;
        public static string Message(ErrorPanelViewModel panel) => ((TMP_Text)Get(panel, "_errorText")).text;

        static object Get(object target, string field)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
            }
            return null;
        }
    }
}

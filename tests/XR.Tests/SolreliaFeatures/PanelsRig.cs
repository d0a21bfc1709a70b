/*
 * Builds the CoreUI scene's floating-panel objects for tests and reads back private row fields by
 * reflection. The constructor puts the panels manager, PDF selector, transform manager and list
 * interface under one root that stays inactive, wiring private fields through Set. Their Unity
 * start-up code waits until Wake activates the root and calls Interface.Initialise. Panel<T>
 * builds a single panel outside that root, also inactive, for the test to finish and wake. The
 * static readers and the two icon sprites let tests check a row's name, pin toggle and show/hide
 * icon.
 */
using Solrelia.Panels;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// The floating panels of the CoreUI scene: the panels manager with its container, the panel list interface
    /// (a row prefab per panel) and the PDF selector its list refreshes. Panels are made as their prefabs hold them:
    /// a panel behaviour with a title bar (title, icon, close button, lock toggle) and a camera-facing billboard.
    /// </summary>
    sealed class PanelsRig
    {
        public readonly PanelsManager Manager;
        public readonly PanelsManagerInterface Interface;
        public readonly Transform Container;
        public readonly Transform Rows;
        /// <summary>
        /// Two distinct 1x1 sprites, from the white and black textures, so Assert.Same can tell
        /// which icon a row shows.
        /// </summary>
        public readonly Sprite ShowingIcon = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 1, 1), Vector2.zero);
        public readonly Sprite HiddenIcon = Sprite.Create(Texture2D.blackTexture, new Rect(0, 0, 1, 1), Vector2.zero);
        readonly GameObject _root;

        static void Set(object target, string field, object value) => XRRig.EngineTest_SetField(target, field, value);

        static GameObject Child(GameObject parent, string name) => HandMenuRig.Child(parent, name);

        public PanelsRig()
        {
            _root = new GameObject("Panels");
            // The root is made inactive before any component is added, so Awake on those
            // components waits until Wake.
            _root.SetActive(false);
            Manager = _root.AddComponent<PanelsManager>();
            Container = Child(_root, "Panels Container").transform;
            Set(Manager, "_panelsParent", Container);
            Child(_root, "PDF Selector").AddComponent<PDFSelector>();
            var panelTransforms = Child(_root, "Panel Transforms").AddComponent<PanelTransformManager>();
            // The transform manager and, below, the list interface use the manager's container as
            // their panels parent, so all three see the same panels.
            Set(panelTransforms, "_panels", Container);
            Set(panelTransforms, "_interactionMenuCanvasTransform", panelTransforms.transform);

            var interfaceObject = Child(_root, "Panel List");
            // The list is placed 2 m ahead, while PanelsTests expects a summoned panel one metre
            // in front of the head.
            interfaceObject.transform.localPosition = new Vector3(0, 1.2f, 2f);
            Interface = interfaceObject.AddComponent<PanelsManagerInterface>();
            Rows = Child(interfaceObject, "Rows").transform;
            // The row prefab is inactive and is never parented under the root, so it is never
            // shown itself. The interface gets it as its row prefab.
            var row = new GameObject("Panel Row");
            row.SetActive(false);
            var rowBehaviour = row.AddComponent<PanelInterfaceListRow>();
            Set(rowBehaviour, "_panelNameText", Child(row, "Name").AddComponent<TextMeshProUGUI>());
            Set(rowBehaviour, "_panelIconImage", Child(row, "Icon").AddComponent<Image>());
            Set(rowBehaviour, "_closeButton", Child(row, "Close").AddComponent<Button>());
            Set(rowBehaviour, "_pinStateToggle", Child(row, "Pin").AddComponent<Toggle>());
            Set(rowBehaviour, "_showHideStateButtonImage", Child(row, "Show Hide").AddComponent<Image>());
            Set(Interface, "_panelsParent", Container);
            Set(Interface, "_panelRowPrefab", rowBehaviour);
            Set(Interface, "_rowParent", Rows);
            Set(Interface, "_panelShowingIcon", ShowingIcon);
            Set(Interface, "_panelHiddenIcon", HiddenIcon);
        }

        /// <summary>Wakes the CoreUI scene's panels as its scene manager does (the list interface starts hidden).</summary>
        public PanelsRig Wake()
        {
            _root.SetActive(true);
            Interface.Initialise();
            return this;
        }

        /// <summary>A panel prefab's parts: T on the root, a title bar and a billboard; inactive, for the test to wire and wake.</summary>
        public static T Panel<T>(string displayName) where T : BasePanelBehaviour
        {
            // The panel is built inactive, so its components don't start before the test has set
            // their fields. The RectTransform is added before T and the title bar.
            var go = new GameObject(displayName + " Panel");
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            var panel = go.AddComponent<T>();
            var bar = Child(go, "Title Bar");
            var titleBar = bar.AddComponent<PanelTitleBar>();
            Set(titleBar, "_panelRoot", go.transform);
            Set(titleBar, "_titleText", Child(bar, "Title").AddComponent<TextMeshProUGUI>());
            Set(titleBar, "_iconImage", Child(bar, "Icon").AddComponent<Image>());
            Set(titleBar, "_closeButton", Child(bar, "Close").AddComponent<Button>());
            var lockToggle = Child(bar, "Lock").AddComponent<Toggle>();
            // The lock toggle's listener is added in code. PanelsTests flips isOn and expects the
            // panel to move to the menu's parent and its billboard to stop.
            lockToggle.onValueChanged.AddListener(titleBar.OnLockToggleValueChanged);
            Set(titleBar, "_lockToggle", lockToggle);
            Set(panel, "_panelTitleBar", titleBar);
            Set(panel, "_displayName", displayName);
            // The billboard sits on the panel root; PanelsTests checks that it is disabled while
            // locked and enabled again when unlocked.
            Set(panel, "_cameraFacingBillboard", go.AddComponent<XR.General.CameraFacingBillboard>());
            return panel;
        }

        public PanelInterfaceListRow RowOf(BasePanelBehaviour panel) => panel.LinkedInterfaceListRow;

        /// <summary>
        /// Each reader looks up a non-public instance field declared on PanelInterfaceListRow and
        /// returns its text, toggle or sprite.
        /// </summary>
        public static string Name(PanelInterfaceListRow row) => ((TMP_Text)typeof(PanelInterfaceListRow).GetField("_panelNameText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(row)).text;
        public static Toggle Pin(PanelInterfaceListRow row) => (Toggle)typeof(PanelInterfaceListRow).GetField("_pinStateToggle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(row);
        public static Sprite ShowHideIcon(PanelInterfaceListRow row) => ((Image)typeof(PanelInterfaceListRow).GetField("_showHideStateButtonImage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(row)).sprite;
    }
}

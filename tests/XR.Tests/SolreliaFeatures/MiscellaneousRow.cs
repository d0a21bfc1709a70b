/*
 * Builds the Miscellaneous row of the hand menu, under the grid of an existing HandMenuRig, before
 * that menu wakes. Every selectable is a child of one Selectables object and gets its own
 * CanvasGroup. Toggles start off and forward value changes first to their menu selectable and then
 * to the row's handler. The row, its quick-select slot, and the transition and point-cloud
 * managers are linked by reflection. Tests drive the row through the exposed row and toggle
 * fields.
 */
using Solrelia.InteractionMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// The hand menu's Miscellaneous row as its prefab holds it: its toggles and buttons (each toggle's value
    /// change wired to the selectable and to the row's handler, as the prefab's listeners are), the quick-select
    /// slot, and the transition and point-cloud controls it owns. Made under the menu's grid before the menu wakes.
    /// </summary>
    sealed class MiscellaneousRow
    {
        /// <summary>
        /// The row component itself, for tests that call its methods or read its state.
        /// </summary>
        public readonly MenuRowMiscellaneous Row;
        /// <summary>
        /// The three toggles a test flips directly; the other selectables are reachable only
        /// through the row's fields.
        /// </summary>
        public readonly InteractionMenuToggle Mic, Shrinkwrap, Panels;

        static void Set(object target, string field, object value) => XRRig.EngineTest_SetField(target, field, value);
        static GameObject Child(GameObject parent, string name) => HandMenuRig.Child(parent, name);

        /// <summary>
        /// Sets isOn to false before any listener is added, so the starting value calls no handler.
        /// The selectable's listener is added first and so runs before the row's handler on each
        /// change. Passing no handler gives a toggle that only updates its selectable.
        /// </summary>
        static InteractionMenuToggle Toggle(GameObject parent, string name, System.Action<bool> handler = null)
        {
            var go = Child(parent, name);
            go.AddComponent<CanvasGroup>();
            var toggle = go.AddComponent<Toggle>();
            toggle.isOn = false;
            var selectable = go.AddComponent<InteractionMenuToggle>();
            toggle.onValueChanged.AddListener(selectable.OnInteractionMenuToggleValueChanged);
            // The lambda adapts the plain delegate to the toggle's event listener.
            if (handler != null) toggle.onValueChanged.AddListener(v => handler(v));
            return selectable;
        }

        /// <summary>
        /// A button with a CanvasGroup, a Button and an InteractionMenuButton on the same object,
        /// which has no click handler wired here.
        /// </summary>
        static InteractionMenuButton Button(GameObject parent, string name)
        {
            var go = Child(parent, name);
            go.AddComponent<CanvasGroup>();
            go.AddComponent<Button>();
            return go.AddComponent<InteractionMenuButton>();
        }

        public MiscellaneousRow(HandMenuRig menus)
        {
            var go = Child(menus.Grid.gameObject, "Miscellaneous Row");
            go.AddComponent<CanvasGroup>();
            Row = go.AddComponent<MenuRowMiscellaneous>();
            var selectables = Child(go, "Selectables");
            selectables.AddComponent<CanvasGroup>();
            // Adding a RectTransform to a new object replaces its Transform, and the row is given
            // that RectTransform.
            Set(Row, "_selectablesParent", selectables.AddComponent<RectTransform>());

            var quick = Child(go, "Quick Select").AddComponent<QuickSelectableHandler>();
            quick.gameObject.AddComponent<CanvasGroup>();
            Set(quick, "_iconImage", Child(quick.gameObject, "Icon").AddComponent<Image>());
            Set(quick, "_nameText", Child(quick.gameObject, "Name").AddComponent<TextMeshProUGUI>());
            // The row holds the quick-select slot, whose icon and name are shown through the image
            // and text set just above.
            Set(Row, "_linkedQuickSelectable", quick);

            Shrinkwrap = Toggle(selectables, "Shrinkwrap", Row.OnShrinkwrapValueChanged);
            Panels = Toggle(selectables, "Panels", Row.OnPanelsDisplayValueChanged);
            Mic = Toggle(selectables, "Enable Mic", Row.OnEnableMicToggleValueChanged);
            Set(Row, "_shrinkwrapToggle", Shrinkwrap);
            Set(Row, "_panelsToggle", Panels);
            Set(Row, "_enableMicToggle", Mic);
            Set(Row, "_pointerToggle", Toggle(selectables, "Pointer", Row.OnPointerVisibilityValueChanged));
            // Wired as a toggle with no row handler, though the row field is named as a button.
            Set(Row, "_toggleAvatarsButton", Toggle(selectables, "Avatars"));
            Set(Row, "_chooseModelButton", Button(selectables, "Choose Model"));
            Set(Row, "_leaveMultiUserSessionButton", Button(selectables, "Leave Session"));

            // The transition and point-cloud managers keep their own objects under the row. Their
            // toggles still go under Selectables, beside the row's other controls.
            var transition = Child(go, "Transition").AddComponent<XR.RoomTransition.TransitionInterfaceManager>();
            Set(transition, "_transitionClippingToggle", Toggle(selectables, "Transition Clipping"));
            Set(Row, "_transitionInterfaceManager", transition);
            var pointCloud = Child(go, "Point Cloud Scaling").AddComponent<PointCloudScalingManager>();
            Set(pointCloud, "_pointCloudScalingToggle", Toggle(selectables, "Point Cloud Scaling"));
            Set(pointCloud, "_scalingInterface", Child(go, "Scaling Interface"));
            Set(pointCloud, "_pointSizeSlider", Child(go, "Point Size").AddComponent<Slider>());
            Set(Row, "_pointCloudScalingManager", pointCloud);
        }
    }
}

/*
 * A static Instance is set in Awake and cleared in OnDestroy only while it still points to this
 * menu. Awake records the root's authored scale, so SetScale multiplies that base instead of
 * compounding earlier scales. Start then, in VR, moves the menu onto the secondary controller and
 * applies the settings' UI scale. Buttons report an opened panel through PanelOpened, which closes
 * and deselects the other listed buttons, and hiding the menu closes every panel.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The author's handheld menu in VR: a row of buttons, each opening one author panel. It rides
    /// on the secondary controller, can be scaled, and keeps one panel open at a time.
    /// </summary>
    public class AuthorMenu : MonoBehaviour
    {
        public static AuthorMenu Instance { get; private set; }

        [SerializeField] private Transform _menuRoot;
        [SerializeField] private List<HandheldMenuPanelButton> _panelButtons = new List<HandheldMenuPanelButton>();
        /// <summary>
        /// Local position under the controller. It is applied in Start only when the menu is moved
        /// onto the controller.
        /// </summary>
        [SerializeField] private Vector3 _controllerOffset = new Vector3(0f, 0.05f, 0.1f);

        private Vector3 _baseScale = Vector3.one;

        public float Scale { get; private set; } = 1f;
        public bool IsMenuActive => MenuRoot.gameObject.activeSelf;

        private Transform MenuRoot => _menuRoot != null ? _menuRoot : transform;

        public void SetMenuActive(bool active)
        {
            MenuRoot.gameObject.SetActive(active);
            if (!active)
            {
                CloseAllPanels();
            }
        }

        public void SetScale(float scale)
        {
            Scale = scale;
            // With a base scale of (2, 2, 2), a scale of 1.5 gives (3, 3, 3), and a later call
            // with 1 returns to (2, 2, 2).
            MenuRoot.localScale = _baseScale * scale;
        }

        /// <summary>
        /// Called by a button when its panel opens: the other panels close.
        /// </summary>
        public void PanelOpened(HandheldMenuPanelButton openedButton)
        {
            foreach (var button in _panelButtons)
            {
                if (button == null) continue;
                if (button != openedButton)
                {
                    button.ClosePanel();
                }
                // This also runs for the opened button, so only that button ends up selected; if
                // it is not in the list, every listed button is deselected.
                button.SetSelected(button == openedButton);
            }
        }

        public void CloseAllPanels()
        {
            foreach (var button in _panelButtons)
            {
                if (button != null)
                {
                    button.ClosePanel();
                    button.SetSelected(false);
                }
            }
        }

        private void Awake()
        {
            Instance = this;
            _baseScale = MenuRoot.localScale;
        }

        private void Start()
        {
            var controller = Solrelia.OpenXR.GestureManager.Instance != null ? Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler : null;
            if (controller != null && PlatformHandler.IsVR)
            {
                // Passing false for worldPositionStays keeps the offset below relative to the
                // controller, not to the menu's former world pose.
                transform.SetParent(controller.transform, false);
                transform.localPosition = _controllerOffset;
                transform.localRotation = Quaternion.identity;
            }
            if (GuidesSettings.Instance != null)
            {
                SetScale(GuidesSettings.Instance.UIScale);
            }
        }

        private void OnDestroy()
        {
            // Another menu may have replaced Instance since; only this menu's own reference is
            // cleared.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}

/*
 * Builds a scene with a main camera, the menu, the panels, gestures, a PanelTransformManager and a
 * UwcManager, then opens a window list panel and a window capture panel. Window capture finds no
 * desktop windows here. So the list stays empty, and the capture panel's texture matches no
 * window, stays invalid, and leaves its screen at unit scale. Closing the capture panel destroys
 * it and takes it out of PanelsManager.
 */
using System.Linq;
using Solrelia.Panels;
using UnityEngine;
using uWindowCapture;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Showing a desktop window on a panel. Window capture finds no windows here.</summary>
    public class WindowCaptureTests : ToolPanelsTest
    {
        static void Scene()
        {
            MainCamera();
            var menu = Menu();
            Panels();
            Gestures();
            // The manager's panels container is where new panels are expected to be parented.
            var panelTransforms = Make<PanelTransformManager>();
            SetField(panelTransforms, "_interactionMenuCanvasTransform", menu.transform);
            SetField(panelTransforms, "_panels", new GameObject("PanelsContainer").transform);
            panelTransforms.gameObject.SetActive(true);
            new GameObject("WindowCapture").AddComponent<UwcManager>();
        }

        [Fact]
        public void TheWindowListIsEmptyAndAWindowPanelStaysBlank()
        {
            Scene();
            var list = MakeUi<WindowCaptureListPanel>("WindowList");
            TitleBar(list);
            var textures = Ui.Child(list, "Windows").AddComponent<UwcWindowTextureManager>();
            list.gameObject.SetActive(true);
            FrameLoop.Run(3);

            // the list panel joins the panels, hidden until the user opens it
            Assert.Same(list, WindowCaptureListPanel.Instance);
            Assert.Contains(list, PanelsManager.Instance.AllPanels);
            // The list panel is reparented under the shared panels container.
            Assert.Same(PanelTransformManager.Instance.PanelsContainer, list.transform.parent);
            Assert.False(list.IsShowing);
            list.ShowPanel();
            FrameLoop.Run(3);
            Assert.True(list.IsShowing);
            // No windows were found, so no window objects were created under the texture manager.
            Assert.Empty(textures.windows);
            Assert.Equal(0, textures.transform.childCount);

            // a window panel for a window that is not there opens, but nothing is captured onto its screen
            var panel = MakeUi<WindowCapturePanelBehaviour>("WindowPanel");
            TitleBar(panel);
            var screen = Ui.Child(panel, "Screen");
            var texture = screen.AddComponent<UwcWindowTexture>();
            // "Notepad" matches no window here, so the texture never gets one.
            texture.partialWindowTitle = "Notepad";
            SetField(panel, "_windowTexture", texture);
            SetField(panel, "_captureScreen", screen.transform);
            panel.gameObject.SetActive(true);
            // Sixty frames give the capture time to find a window before the checks below.
            FrameLoop.Run(60);
            Assert.True(panel.IsShowing);
            Assert.True(panel.CloseButtonActive);
            Assert.Null(texture.window);
            Assert.False(texture.isValid);
            // Nothing captured, so the screen keeps its unit scale.
            Assert.Equal(Vector3.one, screen.transform.localScale);

            panel.ClosePanel();
            FrameLoop.Step();
            // Unity's overloaded == treats a destroyed object as null, which is why this uses ==
            // rather than Assert.Null.
            Assert.True(panel == null);
            Assert.DoesNotContain(PanelsManager.Instance.AllPanels, p => p is WindowCapturePanelBehaviour);
        }
    }
}

using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace XR.Tests.Solrelia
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

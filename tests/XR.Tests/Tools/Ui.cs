using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Tests.Tools
{
    /// <summary>The UI pieces a panel prefab holds, made under a parent for the tests to wire.</summary>
    static class Ui
    {
        public static GameObject Child(Component parent, string name) => Child(parent.gameObject, name);

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go;
        }

        public static TextMeshProUGUI Text(Component parent, string name) => Child(parent, name).AddComponent<TextMeshProUGUI>();

        public static Image Image(Component parent, string name) => Child(parent, name).AddComponent<Image>();

        /// <summary>The project's button: a uGUI Button with its canvas group and ButtonBehaviour.</summary>
        public static ButtonBehaviour Button(Component parent, string name)
        {
            var go = Child(parent, name);
            go.AddComponent<Button>();
            go.AddComponent<CanvasGroup>();
            return go.AddComponent<ButtonBehaviour>();
        }
    }
}

// Stand-in for the uWindowCapture asset's core (uWindowCapture.UwcWindowTexture, UwcWindowTextureManager,
// UwcWindowListItem): a window texture looks its window up by title each frame and shows the window's
// texture on its renderer; the texture manager keeps one window texture per window that UwcManager reports;
// a list item stands for one window. No window is found (see UwcManager), so they show nothing.
using System.Collections.Generic;
using UnityEngine;

namespace uWindowCapture
{
    public class UwcWindowTexture : MonoBehaviour
    {
        [SerializeField] string partialWindowTitle_ = "";
        UwcWindow m_Window;

        public string partialWindowTitle { get => partialWindowTitle_; set => partialWindowTitle_ = value; }

        public UwcWindow window
        {
            get => m_Window;
            set
            {
                m_Window = value;
                UpdateTexture();
            }
        }

        public bool isValid => m_Window != null && m_Window.isAlive;

        void Update()
        {
            if (m_Window == null && !string.IsNullOrEmpty(partialWindowTitle_)) window = UwcManager.Find(partialWindowTitle_);
            UpdateTexture();
        }

        void UpdateTexture()
        {
            var renderer = GetComponent<Renderer>();
            if (renderer != null && m_Window != null && m_Window.texture != null) renderer.material.mainTexture = m_Window.texture;
        }
    }

    public class UwcWindowTextureManager : MonoBehaviour
    {
        [SerializeField] GameObject windowPrefab;
        readonly Dictionary<int, UwcWindowTexture> m_Windows = new Dictionary<int, UwcWindowTexture>();

        public Dictionary<int, UwcWindowTexture> windows => m_Windows;

        void Start()
        {
            UwcManager.onWindowAdded?.AddListener(AddWindowTexture);
            UwcManager.onWindowRemoved?.AddListener(RemoveWindowTexture);
            foreach (var w in UwcManager.windows.Values) AddWindowTexture(w);
        }

        void OnDestroy()
        {
            UwcManager.onWindowAdded?.RemoveListener(AddWindowTexture);
            UwcManager.onWindowRemoved?.RemoveListener(RemoveWindowTexture);
        }

        /// <summary>Makes a window texture (from the prefab when set) under this object for the window.</summary>
        public void AddWindowTexture(UwcWindow window)
        {
            if (window == null || m_Windows.ContainsKey(window.id)) return;
            var go = windowPrefab != null ? Instantiate(windowPrefab, transform) : new GameObject(window.title);
            go.transform.SetParent(transform, false);
            var texture = go.GetComponent<UwcWindowTexture>() ?? go.AddComponent<UwcWindowTexture>();
            texture.window = window;
            m_Windows.Add(window.id, texture);
        }

        public void RemoveWindowTexture(UwcWindow window)
        {
            if (window == null || !m_Windows.TryGetValue(window.id, out var texture)) return;
            m_Windows.Remove(window.id);
            if (texture != null) Destroy(texture.gameObject);
        }
    }

    public class UwcWindowListItem : MonoBehaviour
    {
    }
}

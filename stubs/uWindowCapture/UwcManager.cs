// Stand-in for the uWindowCapture asset's core (uWindowCapture.Lib, UwcManager, UwcWindow): window capture is a
// native desktop-capture device, which is not here: no window is found, so the window list stays empty, no
// window is under the cursor, and the window-added/removed events never fire.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace uWindowCapture
{
    public struct Point
    {
        public int x;
        public int y;
    }

    public static class Lib
    {
        /// <summary>The desktop cursor position; with no desktop capture it stays at the origin.</summary>
        public static Point GetCursorPosition() => new Point();
    }

    [Serializable] public class UwcWindowAddedEvent : UnityEvent<UwcWindow> { }
    [Serializable] public class UwcWindowRemovedEvent : UnityEvent<UwcWindow> { }

    /// <summary>A captured desktop window: its handle, title, position and size in desktop pixels, and its pixels once captured.</summary>
    public class UwcWindow
    {

        public int id { get; }
        public IntPtr handle { get; internal set; }
        public string title { get; internal set; } = "";
        public int x { get; internal set; }
        public int y { get; internal set; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public bool isAlive { get; internal set; }
        public Texture2D texture { get; internal set; }

        /// <summary>The panel that shows this window.</summary>
        public MonoBehaviour Panel { get; set; }

        /// <summary>The captured pixel at (x, y) from the window's top left; clear while nothing is captured.</summary>
        public Color32 GetPixel(int x, int y)
        {
            if (texture == null || x < 0 || y < 0 || x >= texture.width || y >= texture.height) return new Color32(0, 0, 0, 0);
            return texture.GetPixel(x, texture.height - 1 - y);
        }

        /// <summary>Copies a captured region (rows from the top) into colors; false while nothing is captured or outside it.</summary>
        public bool GetPixels(Color32[] colors, int x, int y, int width, int height)
        {
            if (texture == null || colors == null || colors.Length < width * height || x < 0 || y < 0
                || x + width > texture.width || y + height > texture.height) return false;
            for (int row = 0; row < height; row++)
                for (int col = 0; col < width; col++)
                    colors[row * width + col] = texture.GetPixel(x + col, texture.height - 1 - (y + row));
            return true;
        }
    }

    public class UwcManager : MonoBehaviour
    {
        static readonly Dictionary<int, UwcWindow> s_Windows = new Dictionary<int, UwcWindow>();
        static UwcManager s_Instance;
        public static Dictionary<int, UwcWindow> windows => s_Windows;
        public static UwcWindow cursorWindow => null;
        public static UwcWindowAddedEvent onWindowAdded => s_Instance != null ? s_Instance.m_OnWindowAdded : null;
        public static UwcWindowRemovedEvent onWindowRemoved => s_Instance != null ? s_Instance.m_OnWindowRemoved : null;

        UwcWindowAddedEvent m_OnWindowAdded = new UwcWindowAddedEvent();
        UwcWindowRemovedEvent m_OnWindowRemoved = new UwcWindowRemovedEvent();

        void Awake() => s_Instance = this;

        void OnDestroy()
        {
            if (s_Instance == this) s_Instance = null;
        }

        /// <summary>The first window whose title contains the given part; none is found.</summary>
        public static UwcWindow Find(string partialTitle)
        {
            foreach (var w in s_Windows.Values)
                if (!string.IsNullOrEmpty(partialTitle) && w.title.Contains(partialTitle)) return w;
            return null;
        }
    }
}

// Stand-in for the VR desktop mirror asset's manager (global namespace: VdmDesktopManager; the project holds
// VdmDesktop.cs): it keeps the desktops that connect to it, but no desktop is captured, so there are no
// screens (each screen's size is 0) and no desktop texture. Cursor moves, mouse buttons and key presses it is
// asked to simulate are recorded here; nothing is sent to the operating system.
using System.Collections.Generic;
using UnityEngine;

public class VdmDesktopManager : MonoBehaviour
{
    public static VdmDesktopManager Instance;

    /// <summary>Set by a desktop that acted this frame; cleared at the end of each frame.</summary>
    public static bool ActionInThisFrame;

    public FilterMode TextureFilterMode = FilterMode.Point;

    readonly List<MonoBehaviour> m_Desktops = new List<MonoBehaviour>();
    readonly List<string> m_KeyPresses = new List<string>();

    /// <summary>The desktops (VdmDesktop) connected to the manager.</summary>
    public IReadOnlyList<MonoBehaviour> Desktops => m_Desktops;
    /// <summary>The keys asked for by SimulateKeyPress, in order.</summary>
    public IReadOnlyList<string> KeyPresses => m_KeyPresses;
    public Vector2Int CursorPosition { get; private set; }
    public bool LeftButtonDown { get; private set; }
    public bool RightButtonDown { get; private set; }

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void LateUpdate() => ActionInThisFrame = false;

    public void Connect(MonoBehaviour desktop)
    {
        if (desktop != null && !m_Desktops.Contains(desktop)) m_Desktops.Add(desktop);
    }

    public void Disconnect(MonoBehaviour desktop) => m_Desktops.Remove(desktop);

    /// <summary>The width in pixels of a captured screen: 0, as no screen is captured.</summary>
    public int GetScreenWidth(int screen) => 0;

    /// <summary>The height in pixels of a captured screen: 0, as no screen is captured.</summary>
    public int GetScreenHeight(int screen) => 0;

    public void SetCursorPos(int x, int y) => CursorPosition = new Vector2Int(x, y);
    public void SimulateMouseLeftDown() => LeftButtonDown = true;
    public void SimulateMouseLeftUp() => LeftButtonDown = false;
    public void SimulateMouseRightDown() => RightButtonDown = true;
    public void SimulateMouseRightUp() => RightButtonDown = false;
    public void SimulateKeyPress(string key) => m_KeyPresses.Add(key);
}

// Stand-in for Unity's legacy input (UnityEngine.Input, KeyCode): no keyboard, mouse or joystick is
// connected, so no button is ever down.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Space = 32,
        Delete = 127,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304
    }

    public static class Input
    {
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
    }
}

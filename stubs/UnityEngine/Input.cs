// Stand-in for the Unity engine's input: keys, mouse and axes as the input device (the command
// lines FrameLoop reads) sets them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Space = 32,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        A = 97,
        D = 100,
        E = 101,
        F = 102,
        H = 104,
        I = 105,
        Q = 113,
        R = 114,
        S = 115,
        W = 119,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        RightShift = 303,
        LeftShift = 304,
        LeftControl = 306,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
    }

    public sealed class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> wentDown = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> wentUp = new HashSet<KeyCode>();
        internal static Vector3 s_MousePosition;

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return wentDown.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return wentUp.Contains(key); }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        /// <summary>Pixel position of the pointer, origin bottom-left.</summary>
        public static Vector3 mousePosition { get { return s_MousePosition; } }

        /// <summary>"Horizontal": right arrow or D minus left arrow or A; "Vertical": up arrow or W minus down arrow or S.</summary>
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return Axis(KeyCode.RightArrow, KeyCode.D, KeyCode.LeftArrow, KeyCode.A);
                case "Vertical":
                    return Axis(KeyCode.UpArrow, KeyCode.W, KeyCode.DownArrow, KeyCode.S);
                default:
                    throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float Axis(KeyCode plus, KeyCode plus2, KeyCode minus, KeyCode minus2)
        {
            float v = 0;
            if (GetKey(plus) || GetKey(plus2)) v += 1;
            if (GetKey(minus) || GetKey(minus2)) v -= 1;
            return v;
        }

        /// <summary>"Fire1" is left control or the left mouse button.</summary>
        public static bool GetButton(string buttonName)
        {
            if (buttonName == "Fire1") return GetKey(KeyCode.LeftControl) || GetKey(KeyCode.Mouse0);
            throw new System.ArgumentException("Input Button " + buttonName + " is not setup.");
        }
    }
}

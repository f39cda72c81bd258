// Stand-in for the engine's Input, Time, Screen, Debug, PlayerPrefs and KeyCode (UnityEngine): only what the plug-in uses, plus the setters the start and the tests drive input with.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Quote = 39,
        Minus = 45,
        Slash = 47,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        S = 115,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Insert = 277,
        F1 = 282,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F10 = 291,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly bool[] s_mouseHeld = new bool[3];
        static readonly bool[] s_mouseDown = new bool[3];
        static readonly bool[] s_mouseUp = new bool[3];

        // Pixels, origin at the bottom-left of the screen. Set by the start.
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        // For the start and the tests: press (true) or release (false) a key; GetKeyDown
        // is true during the next frame only.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_held.Add(key)) s_down.Add(key);
            }
            else
            {
                s_held.Remove(key);
            }
        }

        // For the start and the tests: press (true) or release (false) mouse button 0, 1 or 2; the UI's
        // EventSystem hands a press to the element under mousePosition in the frame that follows.
        public static void SetMouseButton(int button, bool down)
        {
            if (button < 0 || button >= s_mouseHeld.Length) return;
            if (down && !s_mouseHeld[button]) s_mouseDown[button] = true;
            if (!down && s_mouseHeld[button]) s_mouseUp[button] = true;
            s_mouseHeld[button] = down;
        }

        internal static bool GetMouseButtonDownInternal(int button)
        {
            return s_mouseDown[button];
        }

        internal static bool GetMouseButtonUpInternal(int button)
        {
            return s_mouseUp[button];
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            System.Array.Clear(s_mouseDown, 0, s_mouseDown.Length);
            System.Array.Clear(s_mouseUp, 0, s_mouseUp.Length);
        }

        internal static void ResetState()
        {
            s_held.Clear();
            s_down.Clear();
            System.Array.Clear(s_mouseHeld, 0, s_mouseHeld.Length);
            System.Array.Clear(s_mouseDown, 0, s_mouseDown.Length);
            System.Array.Clear(s_mouseUp, 0, s_mouseUp.Length);
            mousePosition = Vector3.zero;
        }
    }

    public static class Time
    {
        internal const double FrameTime = 1.0 / 60.0;
        static long s_frames;

        public static int frameCount
        {
            get { return (int)s_frames; }
        }

        public static float unscaledTime
        {
            get { return (float)(s_frames * FrameTime); }
        }

        public static float unscaledDeltaTime
        {
            get { return (float)FrameTime; }
        }

        internal static float realtimeSinceStartup
        {
            get { return (float)(s_frames * FrameTime); }
        }

        internal static void Advance()
        {
            s_frames++;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public static class PlayerPrefs
    {
        // Nothing here writes settings, so every key reads its default.
        public static string GetString(string key, string defaultValue)
        {
            return defaultValue;
        }
    }
}

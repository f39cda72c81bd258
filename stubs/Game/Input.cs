// Stand-in for the game's input layer ZInput (game assembly): named buttons, keys and sticks; only what the plug-in uses, plus the setters the start drives the named buttons with.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput : MonoBehaviour
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> s_upFrame = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> s_pressFrame = new Dictionary<string, int>();
    private static readonly HashSet<int> s_mouseHeld = new HashSet<int>();
    private static readonly Dictionary<int, int> s_mouseUpFrame = new Dictionary<int, int>();
    private static bool s_gamepadActive;

    public static ZInput instance { get; private set; }

    // A new input layer starts with nothing held and the keyboard active.
    private void Awake()
    {
        instance = this;
        s_held.Clear();
        s_downFrame.Clear();
        s_upFrame.Clear();
        s_pressFrame.Clear();
        s_gamepadActive = false;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // For the start and the tests: press (true) or release (false) a named button, e.g. "JoyButtonA".
    // Down and up read true during the frame the change was made in. A "Joy" button makes the gamepad active, any other the keyboard.
    public static void SetButton(string name, bool down)
    {
        if (down)
        {
            if (s_held.Add(name))
            {
                s_downFrame[name] = Time.frameCount;
                s_pressFrame[name] = Time.frameCount;
            }
        }
        else if (s_held.Remove(name))
        {
            s_upFrame[name] = Time.frameCount;
        }
        if (down)
        {
            s_gamepadActive = name.StartsWith("Joy");
        }
    }

    // For the start and the tests: press (true) or release (false) a mouse button.
    public static void SetMouseButton(int button, bool down)
    {
        if (down)
        {
            s_mouseHeld.Add(button);
            s_gamepadActive = false;
        }
        else if (s_mouseHeld.Remove(button))
        {
            s_mouseUpFrame[button] = Time.frameCount;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        return s_held.Contains(name);
    }

    // The game reads a press while the button is still held in the frame: a tap released within the frame is missed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return s_downFrame.TryGetValue(name, out int frame) && frame == Time.frameCount && s_held.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        return s_upFrame.TryGetValue(name, out int frame) && frame == Time.frameCount;
    }

    // The binding of a named button; its ButtonAction stands in for the input system's action on the device.
    public ButtonDef GetButtonDef(string name)
    {
        return new ButtonDef(name);
    }

    public class ButtonDef
    {
        public ButtonDef(string name)
        {
            ButtonAction = new DeviceAction(name);
        }

        public DeviceAction ButtonAction { get; private set; }
    }

    // The device's own record of the button: a press this frame counts even when released within the frame or spent by the game.
    public class DeviceAction
    {
        private readonly string m_name;

        public DeviceAction(string name)
        {
            m_name = name;
        }

        public bool WasPressedThisFrame()
        {
            return s_pressFrame.TryGetValue(m_name, out int frame) && frame == Time.frameCount;
        }
    }

    // The press and release of the button are spent for this frame.
    public static void ResetButtonStatus(string name)
    {
        s_downFrame.Remove(name);
        s_upFrame.Remove(name);
    }

    public static bool GetKey(KeyCode key, bool checkFocus = true)
    {
        return Input.GetKey(key);
    }

    public static bool GetKeyDown(KeyCode key, bool checkFocus = true)
    {
        return Input.GetKeyDown(key);
    }

    public static bool GetMouseButtonUp(int button)
    {
        return s_mouseUpFrame.TryGetValue(button, out int frame) && frame == Time.frameCount;
    }

    public static bool IsGamepadActive()
    {
        return s_gamepadActive;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyLeftStickX()
    {
        return Axis("JoyLStickLeft", "JoyLStickRight");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyLeftStickY()
    {
        return Axis("JoyLStickDown", "JoyLStickUp");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyRightStickX()
    {
        return Axis("JoyRStickLeft", "JoyRStickRight");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyRightStickY()
    {
        return Axis("JoyRStickDown", "JoyRStickUp");
    }

    private static float Axis(string negative, string positive)
    {
        float value = 0f;
        if (s_held.Contains(positive))
        {
            value += 1f;
        }
        if (s_held.Contains(negative))
        {
            value -= 1f;
        }
        return value;
    }
}

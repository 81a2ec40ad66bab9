// Stand-in for the engine's Input System (UnityEngine.InputSystem): devices that a test or the start
// sets up and presses; there is no hardware. Keyboard.current, Mouse.current and Gamepad.current
// stay null until set.
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key { Space, A, D, H, S, W }

public class ButtonControl
{
    private int pressedFrame = -1;
    public bool isPressed { get; private set; }

    /// <summary>True only in the frame that follows the press.</summary>
    public bool wasPressedThisFrame => isPressed && pressedFrame == Time.frameCount;

    public void Press() { isPressed = true; pressedFrame = Time.frameCount + 1; }
}

public class KeyControl : ButtonControl { }

public class Vector2Control
{
    public Vector2 value { get; set; }
    public Vector2 ReadValue() => value;
}

public class Keyboard
{
    public static Keyboard current { get; set; }
    private readonly Dictionary<Key, KeyControl> keys = [];
    public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();
    public KeyControl wKey => this[Key.W];
    public KeyControl aKey => this[Key.A];
    public KeyControl sKey => this[Key.S];
    public KeyControl dKey => this[Key.D];
    public KeyControl spaceKey => this[Key.Space];
}

public class Mouse
{
    public static Mouse current { get; set; }
    public Vector2Control delta { get; } = new();
}

public class Gamepad
{
    public static Gamepad current { get; set; }
    public Vector2Control leftStick { get; } = new();
    public Vector2Control rightStick { get; } = new();
    public ButtonControl buttonSouth { get; } = new();
}

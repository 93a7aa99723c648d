// Stand-in for UnityEngine.InputSystem (Unity Input System package): devices and controls. The desktop's
// keyboard and mouse are there (Keyboard.current / Mouse.current) but idle: no key or button is pressed and the
// pointer rests at (0,0). No XR controller is connected: InputSystem.GetDevice<XRController>(...) is null.
//
// Test/driver hook (not Unity API): ButtonControl.Simulate(pressed) presses or releases a key or button as the
// device would; as the Input System reads a device's events at the start of the next frame, wasPressedThisFrame/
// wasReleasedThisFrame hold in the frame after the one counted when it was simulated.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private int m_PressedFrame = -1, m_ReleasedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => m_PressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleasedFrame == Time.frameCount;

        /// <summary>Test/driver hook (see the top of this file).</summary>
        public void Simulate(bool pressed)
        {
            if (pressed == isPressed) return;
            isPressed = pressed;
            if (pressed) m_PressedFrame = Time.frameCount + 1; else m_ReleasedFrame = Time.frameCount + 1;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        public Vector2 ReadValue() => Vector2.zero;
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl { }

    public class InputDevice : InputControl { }

    public enum Key
    {
        None = 0, A = 15, B = 16, C = 17, F = 20, H = 22, J = 24, R = 32, U = 35,
        LeftShift = 51, LeftAlt = 53, LeftCtrl = 55, F1 = 94,
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out var k) ? k : m_Keys[key] = new KeyControl();
        public KeyControl bKey => this[Key.B];
        public KeyControl jKey => this[Key.J];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }

    public static class CommonUsages
    {
        public static readonly string LeftHand = "LeftHand";
        public static readonly string RightHand = "RightHand";
    }

    public static class InputSystem
    {
        // No device is connected that matches.
        public static TDevice GetDevice<TDevice>(string usage) where TDevice : InputDevice => null;
    }
}

namespace UnityEngine.InputSystem.XR
{
    public class TrackedDevice : InputDevice { }
    public class XRController : TrackedDevice { }

    // Drives a transform from a tracked device's pose; with no device connected it leaves the transform alone.
    public class TrackedPoseDriver : MonoBehaviour { }
}

// Stand-in for Unity's Input System (UnityEngine.InputSystem): one keyboard, gamepad and mouse whose
// controls the host and the tests set (Set, MoveTo); Engine.RunFrame rolls the state over at the
// end of each frame, so wasPressedThisFrame holds only in the frame a button went down, and the
// mouse's delta and scroll last one frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        internal static readonly List<ButtonControl> All = new();
        bool _down, _wasDown;

        public ButtonControl() { All.Add(this); }

        public bool isPressed => _down;
        public bool wasPressedThisFrame => _down && !_wasDown;
        public void Set(bool down) => _down = down;
        internal void EndFrame() => _wasDown = _down;
    }

    public class KeyControl : ButtonControl { }

    public class AxisControl
    {
        float _value;
        public float ReadValue() => _value;
        public void Set(float value) => _value = value;
    }

    public class Vector2Control
    {
        public readonly AxisControl x = new(), y = new();
        public Vector2 ReadValue() => new(x.ReadValue(), y.ReadValue());
    }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public readonly ButtonControl up = new(), down = new();
    }

    public class Keyboard
    {
        /// <summary>
        /// The current keyboard, gamepad and mouse always exist here. In the Input System, current
        /// is null when no such device is connected.
        /// </summary>
        public static Keyboard current { get; } = new();

        public readonly KeyControl upArrowKey = new(), downArrowKey = new(), wKey = new(), sKey = new(),
            escapeKey = new(), f9Key = new(),
            digit1Key = new(), digit2Key = new(), digit3Key = new(), digit4Key = new(),
            digit5Key = new(), digit6Key = new(), digit7Key = new(), digit8Key = new(),
            numpad1Key = new(), numpad2Key = new(), numpad3Key = new(), numpad4Key = new(),
            numpad5Key = new(), numpad6Key = new(), numpad7Key = new(), numpad8Key = new();
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new();

        public readonly ButtonControl startButton = new(), buttonEast = new(), buttonSouth = new();
        public readonly DpadControl dpad = new();
        public readonly StickControl leftStick = new();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new();

        public readonly Vector2Control delta = new(), position = new(), scroll = new();
        public readonly ButtonControl leftButton = new();

        public void MoveTo(Vector2 point)
        {
            delta.x.Set(point.x - position.x.ReadValue());
            delta.y.Set(point.y - position.y.ReadValue());
            position.x.Set(point.x);
            position.y.Set(point.y);
        }
    }

    internal static class InputState
    {
        internal static void EndFrame()
        {
            foreach (var button in ButtonControl.All) button.EndFrame();
            foreach (var axis in new[] { Mouse.current.delta.x, Mouse.current.delta.y, Mouse.current.scroll.y })
                axis.Set(0f);
        }
    }
}

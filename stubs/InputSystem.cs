// Stand-in for the Unity Input System: the keyboard keys and mouse controls the mod reads, and
// InputAction. A host presses and releases controls and moves the mouse; StandInHost clears the
// "this frame" edges and per-frame mouse motion at the end of every frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    internal static class InputStandIn
    {
        internal static readonly List<ButtonControl> buttons = [];
        internal static readonly List<Vector2Control> motions = [];

        internal static void EndFrame()
        {
            foreach (var b in buttons) b.wasPressedThisFrame = false;
            foreach (var m in motions) m.Set(default);
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();
        public ButtonControl digit1Key { get; } = new();
        public ButtonControl digit2Key { get; } = new();
        public ButtonControl digit3Key { get; } = new();
        public ButtonControl eKey { get; } = new();
        public ButtonControl fKey { get; } = new();
        public ButtonControl gKey { get; } = new();
        public ButtonControl qKey { get; } = new();
        public ButtonControl rKey { get; } = new();
        public ButtonControl tKey { get; } = new();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
        /// <summary>Motion since the last frame, in pixels.</summary>
        public Vector2Control delta { get; } = new();
        public Vector2Control scroll { get; } = new();
    }

    /// <summary>An action bound to one button.</summary>
    public sealed class InputAction
    {
        public ButtonControl binding { get; } = new();
        public bool WasPressedThisFrame() => binding.wasPressedThisFrame;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        public ButtonControl() => InputStandIn.buttons.Add(this);

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; internal set; }

        public void Press()
        {
            wasPressedThisFrame |= !isPressed;
            isPressed = true;
        }

        public void Release() => isPressed = false;
    }

    public sealed class Vector2Control
    {
        private Vector2 _value;
        public Vector2Control() => InputStandIn.motions.Add(this);
        public Vector2 ReadValue() => _value;
        /// <summary>Sets this frame's value; it returns to zero after the frame.</summary>
        public void Set(Vector2 value) => _value = value;
    }
}

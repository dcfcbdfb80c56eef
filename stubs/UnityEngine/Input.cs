// Engine stand-in: the input system's keyboard (UnityEngine.InputSystem). The host presses keys;
// scripts see a press during the next frame step.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftArrow, RightArrow, UpArrow, DownArrow,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _controls = new Dictionary<Key, KeyControl>();
        private readonly HashSet<Key> _pending = new HashSet<Key>();
        private readonly HashSet<Key> _thisFrame = new HashSet<Key>();

        // Null unless the host connects one.
        public static Keyboard current { get; set; }

        public KeyControl this[Key key] => _controls.TryGetValue(key, out var control) ? control : _controls[key] = new KeyControl(this, key);

        // Host: a press of the key (down and up again), seen during the next frame step only.
        public void Press(Key key) => _pending.Add(key);

        internal bool IsDownThisFrame(Key key) => _thisFrame.Contains(key);

        // Called by EngineHost.Step on the current keyboard at the start and end of each frame.
        internal void BeginFrame()
        {
            _thisFrame.UnionWith(_pending);
            _pending.Clear();
        }

        internal void EndFrame() => _thisFrame.Clear();
    }

    public class KeyControl
    {
        private readonly Keyboard _keyboard;

        internal KeyControl(Keyboard keyboard, Key key) => (_keyboard, keyCode) = (keyboard, key);

        public Key keyCode { get; }

        // A press lasts one frame here, so both are true during exactly that frame.
        public bool wasPressedThisFrame => _keyboard.IsDownThisFrame(keyCode);
    }
}

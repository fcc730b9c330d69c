// Stand-in for the Input System: a keyboard whose keys the example presses and releases, and button actions bound to a
// key that are performed when it goes down and canceled when it comes up.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        private bool wasDown;
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Update()
        {
            wasPressedThisFrame = isPressed && !wasDown;
            wasReleasedThisFrame = !isPressed && wasDown;
            wasDown = isPressed;
        }
    }

    public class Keyboard
    {
        private readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[string key] => keys.TryGetValue(key, out KeyControl control) ? control : keys[key] = new KeyControl();
        public KeyControl escapeKey => this["escape"];
        public KeyControl enterKey => this["enter"];
        public KeyControl numpadEnterKey => this["numpadEnter"];

        internal void Update()
        {
            foreach (KeyControl key in keys.Values) key.Update();
            foreach (InputAction action in InputAction.enabled.ToArray()) action.Update();
        }
    }

    public class InputAction
    {
        internal static readonly List<InputAction> enabled = new List<InputAction>();
        private readonly string key;

        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        // binding as "<Keyboard>/v"
        public InputAction(string name = null, string binding = null) => key = binding.Substring(binding.LastIndexOf('/') + 1);

        public void Enable() { if (!enabled.Contains(this)) enabled.Add(this); }
        public void Disable() => enabled.Remove(this);

        internal void Update()
        {
            KeyControl control = Keyboard.current[key];
            // Callbacks get an empty default context in this stub, unlike the Input System, whose
            // context carries the action, its control and its phase, so handlers can't read a
            // value from it.
            if (control.wasPressedThisFrame) performed?.Invoke(default);
            if (control.wasReleasedThisFrame) canceled?.Invoke(default);
        }

        public struct CallbackContext { }
    }
}

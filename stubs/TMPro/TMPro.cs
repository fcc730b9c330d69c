// Stand-in for TextMeshPro: a text with its colour, and an input field that raises its value-changed event on a change
// and its submit event on Enter while it has the focus.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        internal override string Shows => $"\"{text}\" {color}";
    }

    public class TMP_InputField : Selectable
    {
        private static TMP_InputField focused;
        private string current = "";

        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();

        public string text
        {
            get => current;
            set { if (current == (value ?? "")) return; current = value ?? ""; onValueChanged.Invoke(current); }
        }

        public void ActivateInputField() => focused = this;

        private void Update()
        {
            if (focused == this && Keyboard.current.enterKey.wasPressedThisFrame) onSubmit.Invoke(current);
        }

        internal override string Shows => $"[{current}]" + (interactable ? "" : " (not interactable)");
    }
}

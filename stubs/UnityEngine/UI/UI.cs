// Stand-in for Unity's UI: a button clicks only when active and interactable, a slider raises its value-changed event
// on a change, images have a colour or a texture, a scroll rect has its vertical position.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        internal override string Shows => color.ToString();
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture2D texture;
        public Rect uvRect;
        internal override string Shows => texture == null ? null : $"texture {texture.width}x{texture.height}";
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        internal override string Shows => interactable ? null : "(not interactable)";
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Selectable
    {
        private float current;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float value
        {
            get => current;
            set { if (current == value) return; current = value; onValueChanged.Invoke(value); }
        }
        internal override string Shows => current.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition = 1f;
        internal override string Shows => "scroll " + verticalNormalizedPosition.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

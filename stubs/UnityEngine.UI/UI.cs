// Stand-in for Unity's UI assembly: graphics, text, images, the raycaster and the slider.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite;
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; }
        public Font font { get; set; }
    }

    public sealed class GraphicRaycaster : Behaviour
    {
    }

    public sealed class Slider : Behaviour
    {
        private float current;
        public RectTransform handleRect;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        /// <summary>
        /// Setting the value clamps it and, when it changes, invokes onValueChanged.
        /// </summary>
        public float value
        {
            get { return current; }
            set
            {
                float next = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers)
                    next = Mathf.Round(next);
                if (next == current)
                    return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }
    }
}

// Stand-in for UnityEngine.UI (Unity engine): graphics and controls keep their values and fire their events; nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Stores UI values with no layout or rendering; only Toggle and Slider notify listeners of
    /// changes.
    /// </summary>
    public sealed class Sprite : Object { }

    public sealed class Canvas : Behaviour
    {
        public float planeDistance = 100f;
        public Camera worldCamera;
    }

    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f;
        public void SetAlpha(float alpha) { this.alpha = alpha; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text = "";
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    /// <summary>
    /// Unity's Button invokes onClick on a pointer click; here only an explicit Invoke fires it.
    /// </summary>
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool on;
        // Like Unity: a change fires onValueChanged.
        public bool isOn { get { return on; } set { if (on == value) return; on = value; onValueChanged.Invoke(on); } }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue, maxValue = 1f;
        float v;
        public float value { get { return v; } set { value = Mathf.Clamp(value, minValue, maxValue); if (v == value) return; v = value; onValueChanged.Invoke(v); } }
    }

    public class Scrollbar : Selectable
    {
        float v;
        /// <summary>
        /// Only clamps to 0..1, while Unity's setter also fires onValueChanged.
        /// </summary>
        public float value { get { return v; } set { v = Mathf.Clamp01(value); } }
    }

    public class InputField : Selectable
    {
        public string text = "";
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition;
        public void CalculateLayoutInputVertical() { }
    }
}

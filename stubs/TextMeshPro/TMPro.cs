// Stand-in for TextMesh Pro (TMPro, Unity): text components keep their text and style, the dropdown its options and value; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public void SetText(string format, float arg0) { text = string.Format(format, arg0); }
        public void SetText(string format, float arg0, float arg1) { text = string.Format(format, arg0, arg1); }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TextContainer : MonoBehaviour
    {
        public bool hasChanged;
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public Sprite image;
        }
        public class OptionDataList
        {
            public List<OptionData> options = new List<OptionData>();
        }
        public class DropdownEvent : UnityEvent<int> { }

        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        int selected;
        // Like Unity: the index is kept within the options, and a change fires onValueChanged.
        public int value { get { return selected; } set { value = Mathf.Clamp(value, 0, options.Count - 1); if (selected == value) return; selected = value; onValueChanged.Invoke(selected); } }
        public void AddOptions(List<OptionData> list) { options.AddRange(list); }
        public void ClearOptions() { options.Clear(); selected = 0; }
    }
}

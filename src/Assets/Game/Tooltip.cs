using UnityEngine;
using UnityEngine.UI;

// The tooltip box GameUI moves under the mouse and fills with the hovered TooltipHook's text.
public class Tooltip : MonoBehaviour
{
    /// <summary>
    /// Only holds the references; this class has no behaviour of its own.
    /// </summary>
    public RectTransform rt;
    public Text tipText;
}

using UnityEngine;

// Slides a panel between position A (out of view) and B (in view); the callers name the two directions in several ways.
public class SlideAnim : MonoBehaviour
{
    public enum PlayMode
    {
        TowardsA,
        TowardsB,
        OUT = TowardsA,
        BACKWARDS = TowardsA,
        out_ = TowardsA,
        SlideOut = TowardsA,
        IN = TowardsB,
        FORWARD = TowardsB,
        in_ = TowardsB,
        SlideIn = TowardsB
    }

    public Vector2 posA;
    public Vector2 posB;
    public float duration = 0.3f;

    PlayMode mode;

    public void Play(PlayMode mode)
    {
        this.mode = mode;
    }

    public void SetInstant(PlayMode mode)
    {
        this.mode = mode;
        GetComponent<RectTransform>().anchoredPosition = Target();
    }

    Vector2 Target()
    {
        return mode == PlayMode.TowardsA ? posA : posB;
    }

    void Update()
    {
        RectTransform rt = GetComponent<RectTransform>();
        rt.anchoredPosition = Vector3.MoveTowards(rt.anchoredPosition, Target(), (posB - posA).magnitude * Time.unscaledDeltaTime / duration);
    }
}

using UnityEngine;

// Opens a panel by scaling it in over its duration.
public class AnimatedTimeline : MonoBehaviour
{
    public float duration = 0.5f;
    float time;

    public void Open()
    {
        time = 0;
        transform.localScale = Vector3.zero;
    }

    void Update()
    {
        // Uses unscaled time so the panel still opens while the game is paused. The value stops at
        // 1.
        time = Mathf.Clamp01(time + Time.unscaledDeltaTime / duration);
        float s = GameUI.inst.scaleInCurve.Evaluate(time);
        transform.localScale = new Vector3(s, s, s);
    }
}

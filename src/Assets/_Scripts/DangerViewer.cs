/*
 * Shows a raid warning widget while RaiderSystem reports a raid in progress, and switches the
 * viking music on or off to match. Each frame it polls the raid state, scales the widget in with
 * GameUI's scale curve, and once the widget is almost full size it slides it from its starting
 * anchored position toward endPos along moveCurve. Both animations use unscaled time, so they play
 * even when the game clock is slowed. Clicking the widget points the camera at the raid.
 */
using UnityEngine;
using DG.Tweening;

public class DangerViewer : MonoBehaviour
{

    private RectTransform rectT;
    void Start()
    {
        inst = this;
        rectT = GetComponent<RectTransform>();
        startPos = rectT.anchoredPosition;
    }
    
    public static DangerViewer inst;
    bool visible;
    public void SetVisible(bool v)
    {
        // The timers restart only when visibility actually changes, because Update calls this
        // every frame; while hidden, time stays at 0, so the scale holds at the curve's value for
        // 0.
        if ((!visible && v) || (visible && !v))
        {
            time = 0;
            moveTime = 0;
        }
        visible = v;

        if (visible)
        {
            rectT.anchoredPosition = startPos;
        }
    }

    float time;
    float moveTime;
    public float scaleInDuration = 0.5f;
    public AnimationCurve moveCurve;
    public Vector3 endPos;
    private Vector3 startPos;
    void Update()
    {
        var isRaiding = RaiderSystem.inst.IsRaidInProgress();
        SetVisible(isRaiding);

        if (isRaiding)
        {
            MusicSystem.inst.StartVikingMusic();
        }
        else
        {
            MusicSystem.inst.StopVikingMusic();
        }

        if (visible)
        {
            time += Time.unscaledDeltaTime / scaleInDuration;
        }
        time = Mathf.Clamp01(time);

        float amount = GameUI.inst.scaleInCurve.Evaluate(time);            
        rectT.localScale = new Vector3(amount, amount, amount);

        // The slide waits until the scale has passed 0.95, so the widget grows in place before it
        // moves.
        if (amount > 0.95f)
        {
            moveTime += Time.unscaledDeltaTime;
            moveTime = Mathf.Clamp01(moveTime);
            rectT.anchoredPosition = Vector3.Lerp(startPos, endPos, moveCurve.Evaluate(moveTime));
        }
    }

    public void OnViewClicked()
    {
        Cam.inst.Track(RaiderSystem.inst);
    }
}

/*
 * Shows the dragon panel while any dragon is within five units of the grid, and for at least ten
 * seconds after the last one is seen. The first sighting after a quiet spell sets game speed to 1
 * and starts dragon music. The panel scales in along a shared curve over scaleInDuration real
 * seconds. It then slides from its starting anchor to endPos over one second.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using Assets.Code;

using Random = UnityEngine.Random;

public class DragonViewer : MonoBehaviour {
    private RectTransform rectT;

    public static DragonViewer inst;

    private bool visible;

    private float time;
    private float moveTime;

    public AnimationCurve moveCurve;
    public Vector3 endPos;
    private Vector3 startPos;

    public float scaleInDuration = 0.5f;

    /// <summary>
    /// Restarted on each frame a dragon is in range, so the 10 s counts from the last sighting.
    /// </summary>
    Timer minViewerActiveTimer = new Timer(10);

    void Start() {
        inst = this;
        rectT = GetComponent<RectTransform>();
        startPos = rectT.anchoredPosition;

        minViewerActiveTimer.Enabled = false;
    }

    public void SetVisible(bool v) {
        // The animation restarts only when visibility flips, not on each frame's repeated call.
        if ((!visible && v) || (visible && !v)) {
            this.time = 0.0f;
            this.moveTime = 0.0f;
        }

        visible = v;

        if (visible) {
            // Snapped back on each visible frame; Update then overrides it once the scale passes
            // 0.95.
            rectT.anchoredPosition = startPos;
        }
    }

    void Update() {
        bool any = false;
        for (int i = 0; i < DragonSpawn.inst.currentDragons.Count; i++) {
            var pos = DragonSpawn.inst.currentDragons[i].transform.position;
            if (pos.x >= -5 && pos.x <= World.inst.GridWidth + 5 && pos.z >= -5 && pos.z <= World.inst.GridHeight + 5) {
                any = true;
                if (!minViewerActiveTimer.Enabled) {
                    SpeedControlUI.inst.SetSpeed(1, true);
                    MusicSystem.inst.StartDragonMusic();
                }
                minViewerActiveTimer.Reset();
                minViewerActiveTimer.Enabled = true;
                break;
            }
        }
        if (minViewerActiveTimer.Update(Time.deltaTime)) {
            minViewerActiveTimer.Enabled = false;
        }

        SetVisible(any || minViewerActiveTimer.Enabled);

        if (visible) {
            time += Time.unscaledDeltaTime / scaleInDuration;
        }
        // Hidden frames keep the reset value, so the panel sits at the curve's starting scale.
        time = Mathf.Clamp01(time);
        float scale = GameUI.inst.scaleInCurve.Evaluate(time);
        rectT.localScale = new Vector3(scale, scale, scale);

        // The slide begins once the scale-in is nearly done. moveTime is clamped, so the slide
        // lasts one unscaled second.
        if (scale > 0.95f) {
            moveTime += Time.unscaledDeltaTime;
            moveTime = Mathf.Clamp01(moveTime);

            rectT.anchoredPosition = Vector3.Lerp(startPos, endPos, moveCurve.Evaluate(moveTime));
        }
    }

    public void OnViewClicked() {
        Cam.inst.Track(DragonSpawn.inst);
    }
}

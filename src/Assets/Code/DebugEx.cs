/*
 * Editor-only debug drawing helpers built on Debug.DrawLine: arrows, box lines, circles and
 * three-circle spheres. Every method returns at once outside the editor, so calls can stay in game
 * code and draw nothing in builds.
 */
using UnityEngine;

public static class DebugEx {

    public static void DrawArrow(Vector3 start, Vector3 end, Color color, float duration = -1) {
        if (!Application.isEditor) return;
        Debug.DrawLine(start, end, color, duration);


        // Head legs are a tenth of the shaft length, so a 5-unit arrow gets 0.5-unit legs pointing
        // back and sideways in the horizontal plane. For a vertical arrow the cross product is
        // zero, so both legs lie along the shaft.
        var arrowheadLength = (end - start).magnitude;
        Vector3 direction = (end - start).normalized;
        Vector3 norm = Vector3.Cross(direction, Vector3.up).normalized;

        var offset = arrowheadLength * 0.1f;

        Debug.DrawLine(end, end - direction * offset + norm * offset, color, duration);
        Debug.DrawLine(end, end - direction * offset - norm * offset, color, duration);
    }


    public static void DrawBox(Vector3 min, Vector3 max) {
        if (!Application.isEditor) return;
        // Six lines in all, three starting at each of the two given corners, drawn with the
        // default color and duration.
        Debug.DrawLine(min, min.xz() + max.yv());
        Debug.DrawLine(min, min.yz() + max.xv());
        Debug.DrawLine(min, min.xy() + max.zv());

        Debug.DrawLine(max, max.xz() + min.yv());
        Debug.DrawLine(max, max.yz() + min.xv());
        Debug.DrawLine(max, max.xy() + min.zv());
    }

    public static void DrawCircle(Vector3 Loc, float Radius, Color color, Vector3 up, Vector3 fwd, float segments = 16, float duration = -1) {
        if (!Application.isEditor) return;
        for (int i = 0; i < segments; i++) {
            // segments is a float, so this divides without truncation: with 16 segments each chord
            // spans 22.5 degrees. The points lie on a circle around up only when fwd is
            // perpendicular to it.
            float angel = (i / segments) * 360;
            float nexAngel = ((i + 1) / segments) * 360;

            Vector3 curDir = Quaternion.AngleAxis(angel, up) * fwd;
            Vector3 nextDir = Quaternion.AngleAxis(nexAngel, up) * fwd;
            Vector3 curLoc = Loc + curDir * Radius;
            Vector3 nextLoc = Loc + nextDir * Radius;
            Debug.DrawLine(curLoc, nextLoc, color, duration);
        }
    }

    public static void DrawSphere(Vector3 Loc, float Radius, Color color, float segments = 16, float duration = -1) {
        if (!Application.isEditor) return;
        // Three great circles, one around each world axis.
        DrawCircle(Loc, Radius, color, Vector3.up, Vector3.forward, segments, duration);
        DrawCircle(Loc, Radius, color, Vector3.forward, Vector3.right, segments, duration);
        DrawCircle(Loc, Radius, color, Vector3.right, Vector3.up, segments, duration);
    }
}

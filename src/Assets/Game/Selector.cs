/*
 * Each frame places the corner renderers at the corners of the target bounds, scaled by
 * cornerScaleIn. That scale eases to 1 at four units per second of unscaled time. The corners are
 * tinted opaque when selecting and at highlightAlpha when highlighting.
 */
using UnityEngine;

// Corner markers around a cell, building or army; they grow in from the centre and take the selection colour.
public class Selector : MonoBehaviour
{
    public enum Mode
    {
        Selecting,
        Highlighting
    }

    public Mode mode;
    public Renderer[] corners;
    public float cornerScaleIn = 1;
    public float highlightAlpha = 0.5f;

    Vector3 halfSize = new Vector3(0.5f, 0.5f, 0.5f);
    Color color = Color.white;

    public void SetTargetWorldBounds(Vector3 center, Vector3 size)
    {
        transform.position = center;
        halfSize = size * 0.5f;
    }

    public void SetColor(Color c)
    {
        color = c;
    }

    void Update()
    {
        cornerScaleIn = Mathf.MoveTowards(cornerScaleIn, 1, Time.unscaledDeltaTime * 4);
        for (int i = 0; i < corners.Length; i++)
        {
            // Bit 0 of the index picks the x side and bit 1 the z side, so corner 0 sits at
            // (-x,-z) and corner 3 at (+x,+z).
            corners[i].transform.localPosition = new Vector3((i & 1) == 0 ? -halfSize.x : halfSize.x, 0, (i & 2) == 0 ? -halfSize.z : halfSize.z) * cornerScaleIn;
            corners[i].material.color = new Color(color.r, color.g, color.b, mode == Mode.Selecting ? 1 : highlightAlpha);
        }
    }
}

/*
 * Stateless helpers. The XZ distances ignore height, so they compare positions on the ground
 * plane. The box helpers treat a Transform as the unit cube centred on its pivot. Extensions such
 * as Sqr and DistSqrdXZ can be called on the value itself.
 */
using UnityEngine;

// The game's own math helpers (floats, XZ-plane distances, matrices, rays, boxes) and small extension methods.
public static class Mathff
{
    public static float Sqr(this float f) { return f * f; }
    public static bool IsNull(this object o) { return o == null; }

    public static float Min(float a, float b) { return a < b ? a : b; }
    public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
    public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
    /// <summary>
    /// t is clamped first, so there is no extrapolation: Lerp(2, 6, 1.5) gives 6, not 8.
    /// </summary>
    public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

    public static float DistSqrd(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude; }
    /// <summary>
    /// Has no square root, which makes it cheap for comparing distances against a squared radius.
    /// </summary>
    public static float DistSqrdXZ(this Vector3 a, Vector3 b) { return (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z); }
    public static float DistXZ(Vector3 a, Vector3 b) { return Mathf.Sqrt(DistSqrdXZ(a, b)); }
    public static Vector3 MoveTowards(Vector3 from, Vector3 to, float maxDistance) { return Vector3.MoveTowards(from, to, maxDistance); }

    // the unit axis along v's largest component, with its sign
    public static Vector3 GetPrimaryAxis(Vector3 v)
    {
        // Ties go to x, then y. (2, -2, 1) gives (1, 0, 0) and (0, -3, 3) gives (0, -1, 0).
        // Mathf.Sign(0) is 1, so the zero vector gives (1, 0, 0).
        float ax = Mathf.Abs(v.x), ay = Mathf.Abs(v.y), az = Mathf.Abs(v.z);
        if (ax >= ay && ax >= az)
            return new Vector3(Mathf.Sign(v.x), 0f, 0f);
        return ay >= az ? new Vector3(0f, Mathf.Sign(v.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(v.z));
    }

    // a world point as an anchored position on a canvas centred on the screen
    public static Vector2 WorldPosToScreen(Vector3 pos, RectTransform canvas)
    {
        Vector3 s = Camera.main.WorldToScreenPoint(pos);
        // Screen pixels divided by the screen size give 0..1, and subtracting 0.5 centres them.
        // Scaling by the canvas rect follows. The screen centre maps to (0, 0), and the right edge
        // of an 800-wide canvas maps to x = 400.
        return new Vector2((s.x / Screen.width - 0.5f) * canvas.rect.width, (s.y / Screen.height - 0.5f) * canvas.rect.height);
    }

    public static void SetTR(ref Matrix4x4 m, Vector3 pos, Quaternion rot) { m = Matrix4x4.TRS(pos, rot, Vector3.one); }
    public static void SetTS(ref Matrix4x4 m, Vector3 pos, Vector3 scale) { m = Matrix4x4.TRS(pos, Quaternion.identity, scale); }
    /// <summary>
    /// This is the axis-angle form about Y, with half the angle in sin and cos. A value of π gives
    /// (0, 1, 0, 0), a half turn.
    /// </summary>
    public static void SetRotationY(ref Quaternion q, float radians) { q = new Quaternion(0f, Mathf.Sin(radians * 0.5f), 0f, Mathf.Cos(radians * 0.5f)); }

    public static Quaternion Normalized(Quaternion q)
    {
        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    // the rotation turning from into to: its axis and its angle in radians
    public static void ToAngleAxis(Vector3 from, Vector3 to, out float angle, out Vector3 axis)
    {
        Vector3 cross = Vector3.Cross(from, to);
        axis = cross.normalized;
        // The cross length is |a||b|sinθ and the dot is |a||b|cosθ, so Atan2 yields θ in 0..π
        // without normalizing either vector. For parallel vectors the cross is zero and axis
        // becomes the zero vector.
        angle = Mathf.Atan2(cross.magnitude, Vector3.Dot(from, to));
    }

    public static Vector3 HermiteSpline(Vector3 p0, Vector3 v0, Vector3 p1, Vector3 v1, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        // These are the cubic Hermite basis weights. t = 0 returns p0 and t = 1 returns p1, with
        // v0 and v1 as the end tangents.
        return (2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * v0 + (3f * t2 - 2f * t3) * p1 + (t3 - t2) * v1;
    }

    public static bool RaySphereIntersect(Ray ray, Vector3 center, float radius)
    {
        Vector3 oc = center - ray.origin;
        // Projects the centre onto the ray. It is clamped at 0, so a sphere behind the origin is
        // tested against the origin itself.
        float t = Mathf.Max(0f, Vector3.Dot(oc, ray.direction));
        return (oc - ray.direction * t).sqrMagnitude <= radius * radius;
    }

    // box: the unit cube placed, turned and scaled by the transform
    public static bool BoxContains(Transform box, Vector3 p)
    {
        Vector3 l = box.InverseTransformPoint(p);
        // In local space the unit cube spans -0.5..0.5 on each axis.
        return Mathf.Abs(l.x) <= 0.5f && Mathf.Abs(l.y) <= 0.5f && Mathf.Abs(l.z) <= 0.5f;
    }

    // the nearest point on the box's surface (from inside too: on the nearest face)
    public static Vector3 ClosestPointOnBox(Transform box, Vector3 p)
    {
        Vector3 l = box.InverseTransformPoint(p), s = box.lossyScale;
        if (BoxContains(box, p))
        {
            // Gives each face's distance in world units, using lossyScale, so a thin axis counts
            // as near. Local (0.4, 0, 0) with scale (2, 10, 10) gives dx 0.2 and dy 5, so x snaps
            // to 0.5.
            float dx = (0.5f - Mathf.Abs(l.x)) * Mathf.Abs(s.x), dy = (0.5f - Mathf.Abs(l.y)) * Mathf.Abs(s.y), dz = (0.5f - Mathf.Abs(l.z)) * Mathf.Abs(s.z);
            if (dx <= dy && dx <= dz)
                l.x = Mathf.Sign(l.x) * 0.5f;
            else if (dy <= dz)
                l.y = Mathf.Sign(l.y) * 0.5f;
            else
                l.z = Mathf.Sign(l.z) * 0.5f;
        }
        // The clamp moves outside points onto the surface. Inside points have already been pushed
        // to a face.
        return box.TransformPoint(new Vector3(Clamp(l.x, -0.5f, 0.5f), Clamp(l.y, -0.5f, 0.5f), Clamp(l.z, -0.5f, 0.5f)));
    }
}

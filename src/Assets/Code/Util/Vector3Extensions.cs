/*
 * Extension methods that project a Vector3 onto one or two axes by zeroing the other components,
 * plus a NaN check.
 */
using UnityEngine;

public static class Vector3Extensions
{
    public static Vector3 xy(this Vector3 input)
    {
        return new Vector3(input.x, input.y, 0);
    }

    public static Vector3 yz(this Vector3 input)
    {
        return new Vector3(0, input.y, input.z);
    }

    public static Vector3 xz(this Vector3 input)
    {
        return new Vector3(input.x, 0, input.z);
    }

    public static Vector3 xv(this Vector3 input)
    {
        return new Vector3(input.x, 0, 0);
    }

    public static Vector3 yv(this Vector3 input)
    {
        return new Vector3(0, input.y, 0);
    }

    public static Vector3 zv(this Vector3 input)
    {
        return new Vector3(0, 0, input.z);
    }

    /// <summary>
    /// True if any of the three components is NaN; infinities give false.
    /// </summary>
    public static bool IsNan(this Vector3 input)
    {
        return float.IsNaN(input.x) || float.IsNaN(input.y) || float.IsNaN(input.z);
    }
}

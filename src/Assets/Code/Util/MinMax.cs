/*
 * A thin wrapper: Rand uses Unity's random range, while Lerp and Clamp go through Mathff, so Lerp
 * clamps t.
 */
using System;

// A range set in the inspector.
[Serializable]
public class MinMax
{
    public float Min;
    public float Max;

    public MinMax(float min, float max)
    {
        Min = min;
        Max = max;
    }

    public float Rand() { return UnityEngine.Random.Range(Min, Max); }
    public float Lerp(float t) { return Mathff.Lerp(Min, Max, t); }
    public float Clamp(float value) { return Mathff.Clamp(value, Min, Max); }
}

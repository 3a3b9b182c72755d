using System;

// Counts time up to Duration; Update says true once each time it runs out, then starts again.
[Serializable]
public class Timer
{
    public float Duration;
    public float CurrTime;
    public bool Enabled = true;

    public Timer(float duration)
    {
        Duration = duration;
    }

    public bool Update(float dt)
    {
        if (!Enabled)
            return false;
        CurrTime += dt;
        if (CurrTime < Duration)
            return false;
        CurrTime = 0f;
        return true;
    }

    public void Reset()
    {
        CurrTime = 0f;
    }

    public void ForceExpire()
    {
        CurrTime = Duration;
    }
}

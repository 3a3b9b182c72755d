/*
 * Wraps a pooled object whose child particle systems start and stop together, and frees it once
 * none of them is alive. Create allocates and leaves it stopped, CreateAndPlay also starts it, and
 * Update applies color to every system each frame.
 */
using UnityEngine;

// an effect that automtically goes away when it is done
public class OneOffEffect : PooledObject
{
    public Color color;
    public bool AllowRelease = true;

    public OneOffEffect Create(Vector3 pos)
    {
        var eo = Alloc(pos) as OneOffEffect;
        eo.Init();
        // Stopped right after Init so a fresh effect stays idle until Play, which CreateAndPlay
        // calls next.
        eo.Stop();
        return eo;
    }
    public OneOffEffect CreateAndPlay(Vector3 pos)
    {
        var eo = Create(pos);
        eo.Play();
        return eo;
    }

    void Awake()
    {
        disableBuiltInTickable = true;  // we wanna drive release from custom ticker
    }


    void Start()
    {
    }

    void Update()
    {
        // determine when effects are done
        var psOff = GetComponentsInChildren<ParticleSystem>();
        bool someOn = false;

        for (int i = 0; i < psOff.Length; i++)
        {
            psOff[i].startColor = color;
            // IsAlive stays true while particles remain after emission stops, so release waits for
            // them to fade.
            someOn |= psOff[i].IsAlive();
        }

        // With no child particle systems someOn stays false, so the effect releases on its first
        // Update if allowed.
        if (!someOn && AllowRelease)
        {
            Release();
        }
    }

    public override void Init()
    {
        base.Init();
    }

    public void DoRelease()
    {
        Stop();
        AllowRelease = true;   // reset for the future
    }

    // start playing particle systems
    public void Play()
    {
        var psOff = GetComponentsInChildren<ParticleSystem>();

        for (int i = 0; i < psOff.Length; i++)
        {
            psOff[i].Play();
        }
    }


    // stop all particle systems
    public void Stop()
    {
        var psOff = GetComponentsInChildren<ParticleSystem>();

        for (int i = 0; i < psOff.Length; i++)
        {
            psOff[i].Stop();
        }
    }

    public void StopImmediately()
    {
        var psOff = GetComponentsInChildren<ParticleSystem>();

        for (int i = 0; i < psOff.Length; i++)
        {
            psOff[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}

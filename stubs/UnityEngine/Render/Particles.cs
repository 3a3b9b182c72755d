// Stand-in for UnityEngine (Unity engine): ParticleSystem: play state and settings kept; particles live startLifetime seconds after emitting stops.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        [NonSerialized] bool emitting;
        [NonSerialized] float stoppedAt = float.NegativeInfinity, playedAt;
        public Color startColor = Color.white;
        public float startSize = 1f, startLifetime = 5f, emissionRate = 10f, gravityModifier, duration = 5f;
        public bool loop = true;
        public int maxParticles = 1000;
        public bool enableEmission = true;

        // Like Unity: still playing after Stop until the last particles die (unless cleared).
        // A system that doesn't loop stops emitting by itself once its duration has passed.
        public bool isPlaying { get { return emitting && (loop || Time.time < playedAt + duration) || Time.time < EmitEnd + startLifetime; } }
        float EmitEnd { get { return emitting && !loop ? playedAt + duration : stoppedAt; } }
        public bool isStopped { get { return !isPlaying; } }

        public void Play(bool withChildren = true) { Each(withChildren, p => { if (!p.isPlaying) p.playedAt = Time.time; p.emitting = true; }); }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            Each(withChildren, p =>
            {
                if (p.emitting) p.stoppedAt = p.loop ? Time.time : Mathf.Min(Time.time, p.playedAt + p.duration);
                p.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.stoppedAt = float.NegativeInfinity;
            });
        }
        public void Clear(bool withChildren = true) { Each(withChildren, p => p.stoppedAt = float.NegativeInfinity); }
        public bool IsAlive(bool withChildren = true) { bool alive = false; Each(withChildren, p => alive |= p.isPlaying); return alive; }

        void Each(bool withChildren, Action<ParticleSystem> act)
        {
            if (withChildren) foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
            else act(this);
        }
    }
}

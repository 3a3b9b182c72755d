// Stand-in for DOTween (DG.Tweening, Demigiant): tweens and sequences that run in the frame loop, with eases and callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Each tween hooks its own Step onto the engine's TweenUpdate event when it is constructed.
    /// Each frame it advances its elapsed time by that frame's delta, or by the unscaled delta when
    /// set independent, and it is unhooked once it ends, throws or is killed. A Tweener reads its
    /// start value through its getter on its first step, then maps eased progress from 0 to 1 onto
    /// its setter. A Sequence unhooks every tween added to it and renders each one itself from that
    /// tween's start offset, so only the sequence listens to the frame loop. The settings calls
    /// each set one field and return the same tween, so they chain.
    /// </summary>
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T value);
    public enum Ease { Linear, InCirc, OutQuad }
    public enum UpdateType { Normal }

    public abstract class Tween
    {
        internal float duration, elapsed, start;
        internal Ease ease = Ease.OutQuad;
        internal bool independentUpdate, killed, done, nested;
        internal TweenCallback onUpdate, onComplete;

        // Each playing tween listens to the frame loop itself, so a reset of the engine (which drops the listeners) ends them.
        protected Tween() { Engine.TweenUpdate += Step; }
        // Safe mode (DOTween's default): a tween that throws (its target destroyed) is killed with a warning; the frame goes on.
        void Step(float dt)
        {
            try { if (!killed && !nested && Render(elapsed + (independentUpdate ? Time.unscaledDeltaTime : dt))) Kill(); }
            catch (Exception e) { Debug.LogWarning("DOTween safe mode: " + e.Message); Kill(); }
        }
        internal void Unhook() { Engine.TweenUpdate -= Step; }
        internal abstract void Goto(float t);

        // Moves to time t of this tween; true once it reached its end (then its completion callback ran).
        internal bool Render(float t)
        {
            elapsed = Math.Min(t, duration);
            Goto(elapsed);
            if (killed) return false;
            if (onUpdate != null) onUpdate();
            if (elapsed < duration) return false;
            done = true;
            if (onComplete != null) onComplete();
            return true;
        }

        public void Complete() { if (killed) return; Render(duration); Kill(); }
        public void Kill(bool complete = false)
        {
            if (complete) Complete();
            killed = true;
            Unhook();
        }
    }

    public class Tweener : Tween
    {
        readonly Func<Action<float>> begin;
        Action<float> apply;
        internal Tweener(float duration, Func<Action<float>> begin) { this.duration = duration; this.begin = begin; }

        internal override void Goto(float t)
        {
            if (apply == null) apply = begin(); // start value is taken when the tween first runs
            float x = duration > 0f ? t / duration : 1f;
            apply(ease == Ease.Linear ? x : ease == Ease.InCirc ? 1f - (float)Math.Sqrt(1f - x * x) : x * (2f - x));
        }
    }

    public sealed class Sequence : Tween
    {
        readonly List<Tween> children = new List<Tween>();
        float lastStart;

        internal override void Goto(float t)
        {
            foreach (Tween c in children)
            {
                if (killed) return;
                if (!c.done && t >= c.start) c.Render(t - c.start);
            }
        }

        Sequence Add(Tween t, float at)
        {
            t.Unhook();
            t.nested = true;
            t.start = lastStart = at;
            children.Add(t);
            duration = Math.Max(duration, at + t.duration);
            return this;
        }
        public Sequence Append(Tween t) { return Add(t, duration); }
        public Sequence Join(Tween t) { return Add(t, lastStart); }
        public Sequence AppendInterval(float interval) { lastStart = duration; duration += interval; return this; }
        public Sequence AppendCallback(TweenCallback callback) { return Add(new Tweener(0f, () => x => { }) { onComplete = callback }, duration); }
    }

    public static class DOTween
    {
        public static Sequence Sequence() { return new Sequence(); }

        internal static Tweener To<T>(DOGetter<T> getter, DOSetter<T> setter, T end, float duration, Func<T, T, float, T> lerp)
        {
            return new Tweener(duration, () => { T from = getter(); return x => setter(lerp(from, end, x)); });
        }
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float end, float duration) { return To(getter, setter, end, duration, Mathf.LerpUnclamped); }
        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color end, float duration) { return To(getter, setter, end, duration, Color.Lerp); }
        public static Tweener To(DOSetter<float> setter, float from, float to, float duration) { return To(() => from, setter, to, duration, Mathf.LerpUnclamped); }

        // Shakes a vector around its value: vibrato swings a second, each turned about by up to `randomness` degrees, fading to nothing.
        public static Tweener Shake(DOGetter<Vector3> getter, DOSetter<Vector3> setter, float duration, float strength, int vibrato, float randomness)
        {
            Tweener t = new Tweener(duration, () =>
            {
                Vector3 from = getter();
                int n = Math.Max(2, (int)(vibrato * duration));
                Vector3[] offsets = new Vector3[n + 1];
                float angle = UnityEngine.Random.Range(0f, 360f);
                for (int i = 1; i < n; i++)
                {
                    angle += 180f + UnityEngine.Random.Range(-randomness, randomness);
                    float r = strength * (1f - (float)i / n);
                    offsets[i] = new Vector3(r * Mathf.Cos(angle * Mathf.Deg2Rad), r * Mathf.Sin(angle * Mathf.Deg2Rad), 0f);
                }
                return x => { float p = x * n; int i = Math.Min((int)p, n - 1); setter(from + Vector3.LerpUnclamped(offsets[i], offsets[i + 1], p - i)); };
            });
            t.ease = Ease.Linear;
            return t;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.independentUpdate = isIndependentUpdate; return t; }
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate) where T : Tween { t.independentUpdate = isIndependentUpdate; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T Play<T>(this T t) where T : Tween { return t; } // tweens play from their creation
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 end, float duration) { return DOTween.To(() => target.position, v => target.position = v, end, duration, Vector3.LerpUnclamped); }
        public static Tweener DOScale(this Transform target, float end, float duration) { return DOTween.To(() => target.localScale, v => target.localScale = v, new Vector3(end, end, end), duration, Vector3.LerpUnclamped); }
        public static Tweener DOColor(this UnityEngine.UI.Graphic target, Color end, float duration) { return DOTween.To(() => target.color, c => target.color = c, end, duration); }
        public static Tweener DOFloat(this Material target, float end, string property, float duration) { return DOTween.To(() => target.GetFloat(property), v => target.SetFloat(property, v), end, duration); }
        public static Tweener DOVector(this Material target, Vector4 end, string property, float duration) { return DOTween.To(() => target.GetVector(property), v => target.SetVector(property, v), end, duration, (a, b, x) => a + (b - a) * x); }
    }
}

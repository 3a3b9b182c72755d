// Stand-in for UnityEngine (Unity engine): AudioSource, AudioClip and UnityEngine.Audio's mixer: settings kept, no sound.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// Always true, and any name is stored; Unity returns false when the mixer has no exposed
        /// parameter of that name.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
    }

    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // No sample data is kept and stream is ignored; only the name and the length in
            // seconds (samples over frequency) are set.
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    // Plays in unscaled time: with a clip, isPlaying until Stop, or until the clip's length has passed (at this pitch) unless looping.
    public class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        [NonSerialized] bool playing;
        [NonSerialized] float startedAt, offset;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        float vol = 1f;
        public float volume { get { return vol; } set { vol = Mathf.Clamp01(value); } } // kept to 0..1, as the engine does
        public float pitch = 1f, panStereo, spatialBlend, reverbZoneMix = 1f, dopplerLevel = 1f, spread, minDistance = 1f, maxDistance = 500f;
        public int priority = 128;
        public bool loop, mute, bypassEffects, bypassListenerEffects, bypassReverbZones, playOnAwake = true;

        public float time
        {
            get
            {
                if (!playing) return offset;
                float t = offset + Math.Max(0f, Time.unscaledTime - startedAt) * pitch;
                return loop && clip != null && clip.length > 0f ? t % clip.length : t;
            }
            set { offset = value; startedAt = Time.unscaledTime; }
        }
        public bool isPlaying { get { return playing && clip != null && (loop || time < clip.length); } }

        public void Play() { PlayDelayed(0f); }
        public void PlayDelayed(float delay) { playing = true; startedAt = Time.unscaledTime + delay; }
        public void Stop() { playing = false; offset = 0f; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { curves[type] = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) { AnimationCurve c; curves.TryGetValue(type, out c); return c; }
    }
}

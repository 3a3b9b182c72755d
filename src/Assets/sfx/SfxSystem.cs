/*
 * Plays sound effects through a pool of reusable AudioSources. Awake indexes sfxBank by group
 * name, and PlayFromBank picks a random clip from the named group. PlayClip reuses an idle channel
 * or creates one, copies the group's template settings, applies overrides, plays and returns an
 * SfxHandle stored in a static fixed-size array. Update pushes the master volume setting into the
 * mixer and drops handles whose sounds have finished.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using DG.Tweening;

public class SfxSystem : MonoBehaviour
{
    public static SfxSystem inst;
    public AudioMixer SfxMaster;
    public SfxGroup[] sfxBank;
    /// <summary>
    /// Only groups with a non-empty name are indexed; on a duplicate name the first group is kept
    /// and later ones are logged and skipped.
    /// </summary>
    private Dictionary<string, SfxGroup> sfxLookup = new Dictionary<string, SfxGroup>();
    private List<AudioSource> channels = new List<AudioSource>(10);
	private int activeHandleCount = 0;
	/// <summary>
	/// The check in PlayClip and AddHandleToUpdate refuses a new handle once 999 are stored, so at
	/// most 999 slots are ever used.
	/// </summary>
	private static int maxHandles = 1000;
	private static SfxHandle[] activeSoundHandles = new SfxHandle[maxHandles];
	/// <summary>
	/// Returned when the handle array is full; its null source makes it permanently inactive.
	/// </summary>
	private SfxHandle nullHandle = new SfxHandle (null, 0f);

    void Awake()
    {
        inst = this;

        foreach (SfxGroup group in sfxBank)
        {
            if (!string.IsNullOrEmpty(group.name))
            {
                if (sfxLookup.ContainsKey(group.name))
                {
                    Debug.LogError("Duplicate SFX Bank Item: " + group.name + ". Fix this.");
                }
                else
                {
                    sfxLookup.Add(group.name, group);
                }
            }
        }
    }

    public SfxHandle PlayFromBank (string groupName, Vector3 position, SfxParamsOverride sfxParamOverride = null)
    {
        return PlayFromBank(groupName, position, 0f, sfxParamOverride);
    }

    /// <summary>
    /// An unknown name or an empty group yields a fresh inactive handle, but PlayClip itself can
    /// return null.
    /// </summary>
    public SfxHandle PlayFromBank(string groupName, Vector3 position, float delay, SfxParamsOverride sfxParamOverride = null)
    {
        if (sfxLookup.ContainsKey(groupName))
        {
            SfxGroup sfxGroup = sfxLookup[groupName];
            if (sfxGroup.sfxGroup.Length > 0)
            {
                // Random.Range with int arguments excludes the upper bound, so a group of 3 clips
                // yields index 0, 1 or 2.
                AudioClip audioClip = sfxGroup.sfxGroup[Random.Range(0, sfxGroup.sfxGroup.Length)];
                return PlayClip(audioClip, sfxGroup.audioSourceTemplate, position, delay, sfxParamOverride);
            }
        }
        return new SfxHandle(null);
    }

    public AudioClip GetFromBank(string groupName)
    {
        if (sfxLookup.ContainsKey(groupName))
        {
            SfxGroup sfxGroup = sfxLookup[groupName];
            if (sfxGroup.sfxGroup.Length > 0)
            {
                return sfxGroup.sfxGroup[Random.Range(0, sfxGroup.sfxGroup.Length)];
            }
        }
        return null;
    }

    public SfxHandle PlayClip(AudioClip audioClip, AudioSource audioSourceTemplate, Vector3 position, float delay, SfxParamsOverride sfxParams = null)
    {
        if (!this.gameObject.activeInHierarchy)
            return null;

        AudioSource channel = null;

		for (int i=0;i<channels.Count;i++) 
		{
			// A null entry in the pool ends the search with null instead of skipping it.
			if (channels [i] == null)
				return null;
			
			if (!channels[i].isPlaying)
			{
				channel = channels [i];
				break;
			}
		}

		// Checked before a new channel is created, so a full handle array neither grows the pool
		// nor plays anything.
		if (activeHandleCount+1 >= maxHandles) {
			return nullHandle;
		}

        if (channel == null)
        {
            // The pool only grows; each channel created here is reused whenever it is idle.
            GameObject audioChannel = new GameObject();
            audioChannel.AddComponent<AudioSource>();
            channel = audioChannel.GetComponent<AudioSource>();
            channels.Add(channel);
        }
       
        // Template first, then overrides, so override values win.
        ApplyTemplate(ref channel, audioSourceTemplate);
        ProcessSfxOverrides(ref channel, sfxParams);

        channel.transform.position = position;
        channel.clip = audioClip;
        // A reused channel may still hold the previous clip's playback position.
        channel.time = 0f;

		// Read after overrides so the handle records the volume actually applied.
		float volume = channel.volume;

        if (delay > 0f)
        {
            channel.PlayDelayed(delay);
        }
        else
        {
            channel.Play();
        }

		SfxHandle handle = new SfxHandle (channel, volume);

		AddHandleToUpdate (handle);

		return handle; 
    }

    void Update()
    {
        // Maps the setting onto -80..0 dB on a log scale: 1 gives ln 1 = 0, t = 1, 0 dB; about
        // 0.082 gives ln ≈ -2.5, t = 0.5, -40 dB; 0 gives -Infinity, which InverseLerp clamps to t
        // = 0, -80 dB.
        float gain = Mathf.InverseLerp(-5f, 0f, Mathf.Log(Assets.Settings.inst.MasterSfxVolume));
        gain = Mathf.Lerp(-80f, 0f, gain);
        SfxMaster.SetFloat("MasterVolume", gain);

		for (int i = 0; i < activeHandleCount; i++) {
			activeSoundHandles [i].Update ();

			// Swap-remove: the last handle fills slot i and the count shrinks, so order is not
			// kept and the moved handle is not checked until the next frame.
			if (!activeSoundHandles [i].Active) {
				activeHandleCount--;
				activeSoundHandles [i] = activeSoundHandles [activeHandleCount];
				activeSoundHandles [activeHandleCount] = null;
			}
		}
    }

	private bool AddHandleToUpdate (SfxHandle handle)
	{
		if (activeHandleCount+1 >= maxHandles) {
			return false;
		}

		activeSoundHandles [activeHandleCount] = handle;
		activeHandleCount++;

		return true;
	}

    /// <summary>
    /// Copies the template's playback, spatial and mixer settings and its four custom curves onto a
    /// pooled channel; playOnAwake is forced off whatever the template says.
    /// </summary>
    void ApplyTemplate(ref AudioSource a, AudioSource t)
    {
        a.mute = t.mute;
        a.bypassEffects = t.bypassEffects;
        a.bypassListenerEffects = t.bypassListenerEffects;
        a.bypassReverbZones = t.bypassReverbZones;
        a.playOnAwake = false;
        a.loop = t.loop;
        a.priority = t.priority;
        a.volume = t.volume;
        a.pitch = t.pitch;
        a.panStereo = t.panStereo;
        a.spatialBlend = t.spatialBlend;
        a.reverbZoneMix = t.reverbZoneMix;
        a.dopplerLevel = t.dopplerLevel;
        a.spread = t.spread;
        a.rolloffMode = t.rolloffMode;
        a.minDistance = t.minDistance;
        a.maxDistance = t.maxDistance;
        a.outputAudioMixerGroup = t.outputAudioMixerGroup;

        a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, t.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        a.SetCustomCurve(AudioSourceCurveType.ReverbZoneMix, t.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix));
        a.SetCustomCurve(AudioSourceCurveType.SpatialBlend, t.GetCustomCurve(AudioSourceCurveType.SpatialBlend));
        a.SetCustomCurve(AudioSourceCurveType.Spread, t.GetCustomCurve(AudioSourceCurveType.Spread));
    }

    void ProcessSfxOverrides(ref AudioSource source, SfxParamsOverride sfxParamOverride)
    {
        if (sfxParamOverride == null)
        {
            return;
        }

        if (sfxParamOverride.volume != float.MinValue)
        {
            source.volume = sfxParamOverride.volume;
        }

        if (sfxParamOverride.pitch != float.MinValue)
        {
            source.pitch = sfxParamOverride.pitch;
        }
    }

    /// <summary>
    /// UI sounds play at the main camera so distance rolloff leaves them at full level.
    /// </summary>
    public static SfxHandle PlayUiSelect()
    {
        return inst.PlayFromBank("ui_select", Camera.main.transform.position);
    }

    public static SfxHandle PlayUiCancel()
    {
        return inst.PlayFromBank("ui_cancel", Camera.main.transform.position);
    } 
}

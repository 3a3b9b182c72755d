/*
 * Wraps one playing AudioSource so callers can adjust or stop a sound. Every accessor first checks
 * Active, so after playback ends getters return zero and setters do nothing; only Volume still
 * stores its value.
 */
using UnityEngine;

public class SfxHandle
{
	AudioSource source;
	float volume;

	public SfxHandle ()
	{
		this.source = null;
		this.volume = 1f;
	}

	public SfxHandle (AudioSource source, float volume = 1f)
	{
		this.source = source;
		this.volume = volume;
	}

	/// <summary>
	/// Dropping the reference once playback stops keeps this handle from reaching a pooled channel
	/// that SfxSystem later reuses for another clip.
	/// </summary>
	public void Update ()
	{
		if (!Active) {
			source = null;
		}
	}

	public float Volume {
		set {
			if (Active) {
				source.volume = value;
			}
			volume = value;
		}

		get {
			return volume;
		}
	}

	public float Pitch {
		get {
			if (Active)
				return source.pitch;
			else
				return 0f;
		}
		set {
			if (Active) {
				source.pitch = value;
			}
		}
	}

	public float Length {
		get {
			if (Active)
				return source.clip.length;
			else
				return 0f;
		}
	}

	public float Time {
		set {
			if (Active) {
				source.time = value;
			}
		}
		get {
			if (Active)
				return source.time;
			else
				return 0f;
		}
	}

	public Vector3 Position {
		get {
			if (Active)
				return source.transform.position;
			else
				return Vector3.zero;

		}
		set {
			if (Active) {
				source.transform.position = value;
			}
		}
	}

	public bool Active {
		get {
			// Unity's bool conversion of the source is false for null or destroyed objects.
			return source && source.isPlaying;
		}
	}

	public bool IsPlaying {
		get {
			return Active;
		}
	}

	public void Stop ()
	{
		if (Active) {
			source.Stop ();
		}
	}
}

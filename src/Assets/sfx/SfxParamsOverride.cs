/*
 * float.MinValue marks a field as unset, so SfxSystem keeps the template value.
 */
using UnityEngine;

public class SfxParamsOverride 
{
	public float volume = float.MinValue;
	public float pitch = float.MinValue;
}

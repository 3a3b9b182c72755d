using UnityEngine;

// A bank of interchangeable clips, named by its object, and the audio source whose settings they play with.
public class SfxGroup : MonoBehaviour
{
    public AudioClip[] sfxGroup;
    public AudioSource audioSourceTemplate;
}

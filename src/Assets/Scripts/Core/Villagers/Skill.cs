using System;

// How good a villager is (0..1) at the skill an employer names.
[Serializable]
public class Skill
{
    public string name;
    /// <summary>
    /// Lookups match by this hash rather than by name; Villager recomputes it on load.
    /// </summary>
    public int nameHash;
    public float value;
}

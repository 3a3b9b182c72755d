using System;
using UnityEngine;

// One level of an Upgradeable building: the model shown at that level and its description.
[Serializable]
public class Upgrade
{
    /// <summary>
    /// The model shown while the building is at this level.
    /// </summary>
    public GameObject model;
    public string description;
}

using System;
using UnityEngine;

// A Vector3 that BinaryFormatter can write into a save.
[Serializable]
public struct SerializableVector3
{
    public float x, y, z;

    public static implicit operator Vector3(SerializableVector3 v) { return new Vector3(v.x, v.y, v.z); }
    public static implicit operator SerializableVector3(Vector3 v) { return new SerializableVector3 { x = v.x, y = v.y, z = v.z }; }
}

using System;
using UnityEngine;

// A Quaternion that BinaryFormatter can write into a save.
[Serializable]
public struct SerializableQuaternion
{
    public float x, y, z, w;

    public static implicit operator Quaternion(SerializableQuaternion q) { return new Quaternion(q.x, q.y, q.z, q.w); }
    public static implicit operator SerializableQuaternion(Quaternion q) { return new SerializableQuaternion { x = q.x, y = q.y, z = q.z, w = q.w }; }
}

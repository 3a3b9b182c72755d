/*
 * Holds a static instance whose GetRay forwards to a replaceable IPointer, which is a MousePointer
 * from Awake onward.
 */
using UnityEngine;

public class PointingSystem : MonoBehaviour
{
    public static PointingSystem inst;
    private IPointer pointer;

    void Awake()
    {
        inst = this;
        pointer = new MousePointer();
    }

    public void ReplacePointer(IPointer pointer)
    {
        this.pointer = pointer;
    }

    public Ray GetRay()
    {
        return pointer.GetRay();
    }
}

using UnityEngine;

// Points with the mouse through the main camera.
public class MousePointer : IPointer
{
    public Ray GetRay()
    {
        return Camera.main.ScreenPointToRay(Input.mousePosition);
    }
}

using UnityEngine;

// Free-flying camera for the editor (GameState swaps it with Cam): W/S forward and back, A/D sideways, Q/E down and up.
public class DebugCam : MonoBehaviour
{
    public static DebugCam inst;
    public float speed = 10;

    void Awake()
    {
        inst = this;
    }

    void Update()
    {
        // Unscaled time, so the camera moves at the same speed while paused or sped up.
        float d = speed * Time.unscaledDeltaTime;
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += transform.forward;
        if (Input.GetKey(KeyCode.S)) move -= transform.forward;
        if (Input.GetKey(KeyCode.D)) move += transform.right;
        if (Input.GetKey(KeyCode.A)) move -= transform.right;
        // Q/E use world up rather than the camera's up, so they never follow the view's tilt.
        if (Input.GetKey(KeyCode.E)) move += Vector3.up;
        if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;
        transform.position += move * d;
    }
}

/*
 * Falls from its set velocity under gravity of 2.5 units/s², and destroys itself below height
 * zero.
 */
using UnityEngine;

public class Torch : MonoBehaviour {
    public Vector3 velocity;
    Vector3 gravity = new Vector3(0, -2.5f, 0);

    void Update() {
        velocity += gravity * Time.deltaTime;
        transform.position += velocity * Time.deltaTime;
        if (transform.position.y < 0) {
            Destroy(gameObject);
        }
    }
}

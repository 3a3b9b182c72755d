using UnityEngine;

// A state of the game (main menu, playing, ...) that GameState switches to and updates.
public class GameMode : MonoBehaviour {
    public virtual void Init() {
    }

    public virtual void Update(float dt) {
    }

    public virtual void Shutdown() {
    }
}

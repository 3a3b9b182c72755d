/*
 * Game mode that freezes the player's time scale and lifts the camera 1.5 units above the grid
 * centre on Init. On its first Update it switches GameState to the playing mode, and Shutdown
 * restores play speed and a time scale of 1.
 */
using UnityEngine;
using UnityEngine.UI;
using Assets;

public class VRMenuMode : GameMode {

    private void Start() {
    }

    private void Update() {
    }

    public override void Init() {
        Player.inst.timeScale = 0;

        Cam.inst.transform.position = World.inst.GridCenter() + Vector3.up * 1.5f;
        base.Init();
    }

    public override void Update(float dt) {
        GameState gs = GetComponent<GameState>();

        gs.SetNewMode(gs.playingMode);
        base.Update(dt);
    }

    public override void Shutdown() {
        TimeManager.inst.ReturnToPlaySpeed();
        Player.inst.timeScale = 1;

        base.Shutdown();
    }

    public void OnClickedQuit() {
        Application.Quit();
    }

}

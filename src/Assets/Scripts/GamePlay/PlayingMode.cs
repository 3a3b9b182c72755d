/*
 * Game mode for active play: Init sets cloud parameters and shows the playing UI, Update sends
 * left clicks not over UI to the camera, and Shutdown hides the UI.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class PlayingMode : GameMode
{
    public GameObject playingUI;

    void Start()
    {
    }

    void Update()
    {
    }

    public override void Init()
    {
        CloudSystem.inst.threshold1 = 0.55f;
        CloudSystem.inst.threshold2 = 0.675f;
        CloudSystem.inst.BaseFreq = 5;
        playingUI.SetActive(true);
        base.Init();

    }

    public override void Update(float dt)
    {
        if (!GameUI.inst.PointerOverUI() && Input.GetMouseButtonDown(0))
        {
            Cam.inst.TryHandleLeftMouseDown();
        }

        base.Update(dt);
    }

    public override void Shutdown()
    {
        playingUI.SetActive(false);
        base.Shutdown();
    }

    public void OnClickedMenu()
    {
        GameState gs = GetComponent<GameState>();
        // SetNewMode shuts this mode down, hiding the playing UI, before the pause menu opens.
        gs.SetNewMode(gs.mainMenuMode);
        gs.mainMenuMode.TransitionTo(MainMenuMode.State.PauseMenu);
        SfxSystem.PlayUiSelect();
    }
}

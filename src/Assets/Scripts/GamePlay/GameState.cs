/*
 * Holds the active GameMode and switches between modes. On the first Update it generates the world
 * and enters the main menu mode, then passes unscaled frame time to the current mode each frame.
 * It also finds building prefabs by unique name and handles a camera reset key and editor-only
 * debug keys.
 */
using Assets;
using System.Collections.Generic;
using UnityEngine;

public class GameState : MonoBehaviour
{
    public PlayingMode playingMode;
    public MainMenuMode mainMenuMode;
    public VRMenuMode VRMenuMode;
    internal GameMode CurrMode = null;
    public World world;

    public static GameState inst = null; // Static singleton property

    public List<Building> internalPrefabs = new List<Building>();
  
    public bool AlphaNumericHotkeysEnabled = true;

    /// <summary>
    /// Linear search returning the first match; logs a warning and returns null when none matches.
    /// </summary>
    public Building GetPlaceableByUniqueName(string uniqueName)
    {
        for (int i = 0; i < internalPrefabs.Count; i++)
        {
            if (internalPrefabs[i].UniqueName == uniqueName)
                return internalPrefabs[i];
        }
        Debug.LogWarning("GetPlaceableByTag() couldn't find unique name: " + uniqueName + ", this is probably an error");
        return null;
    }

    void Start()
    {
        // Both modes are shut down so that no mode is active until SetNewMode picks one.
        inst = this;
        playingMode.Shutdown();
        mainMenuMode.Shutdown();
    }

    /// <summary>
    /// Re-selecting the current mode does nothing; otherwise the old mode shuts down before the new
    /// one initialises.
    /// </summary>
    public void SetNewMode(GameMode NewMode)
    {
        if (NewMode != CurrMode)
        {
            if (CurrMode != null) CurrMode.Shutdown();
            CurrMode = NewMode;
            CurrMode.Init();
        }
    }

    bool firstUpdate = true;
    void Update()
    {
        // World generation waits for the first Update, after scene objects have run Start.
        if (firstUpdate)
        {
            world.Generate();
            SetNewMode(mainMenuMode);
            firstUpdate = false;
        }

        if (CurrMode)
        {
            // Unscaled time keeps modes updating regardless of Time.timeScale.
            CurrMode.Update(Time.unscaledDeltaTime);
        }
        // Backspace recentres the camera on the keep, or on the grid centre without one, at a
        // fixed distance and angle.
        if (AlphaNumericHotkeysEnabled && Input.GetKeyDown(KeyCode.Backspace))
        {
            if (Player.inst.keep)
            {
                Cam.inst.SetDesiredTrackingPos(Player.inst.keep.transform.position);
            }
            else
            {
                Cam.inst.SetDesiredTrackingPos(World.inst.GridCenter());
            }
            Cam.inst.desiredDist = 20f;
            Cam.inst.desiredPhi = 50f;
            Cam.inst.desiredTheta = 45f;
        }
        DebugActions();
    }

    private void DebugActions()
    {
        if (!Application.isEditor || !AlphaNumericHotkeysEnabled)
        {
            return;
        }

        // Alt+C swaps to the debug camera and hides the game UI, or back again.
        if (Input.GetKey(KeyCode.LeftAlt) &&
            Input.GetKeyDown(KeyCode.C))
        {
            if (Cam.inst.enabled)
            {
                Cam.inst.enabled = false;
                DebugCam.inst.enabled = true;
                GameUI.inst.gameObject.SetActive(false);
            }
            else
            {
                Cam.inst.enabled = true;
                DebugCam.inst.enabled = false;
                GameUI.inst.gameObject.SetActive(true);
            }
        }

        if (Input.GetKeyDown(KeyCode.K))
        {
            RaiderSystem.inst.SpawnDecider(1, 1);
        }
        if (Input.GetKeyDown(KeyCode.Alpha4))
        {
            TimeManager.inst.SetPlay4();
        }
    }

    public void OnClickedOpenWebpage(string url)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}

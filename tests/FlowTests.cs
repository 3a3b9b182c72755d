/*
 * Xunit facts play the game through Program.Act script lines, such as frames, key presses, button
 * presses, mouse moves and "show" dumps, and then check the GameState, Player, World and Cam
 * singletons. Each fact starts a run with StartTests.Play and continues it with Act, so state
 * carries from one step to the next within a fact. Map() turns the grid into a string that shows
 * whether a map was regenerated, and Saves() counts save folders. NewGame is the shared menu chain
 * that reaches the playing mode on Easy.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Group A: game flow, menus, speed and camera, played from the start as a player would.
public class FlowTests
{
    static MainMenuMode Menu { get { return GameState.inst.mainMenuMode; } }
    /// <summary>
    /// Runs each line in order and joins the returned texts, so the result holds every "show" dump
    /// made along the way, not just the last one.
    /// </summary>
    static string Act(params string[] lines) { return string.Concat(lines.Select(Program.Act)); }
    /// <summary>
    /// Writes each cell's type number in grid order; two maps compare equal only when these strings
    /// match.
    /// </summary>
    static string Map() { return string.Concat(World.inst.GetCellsData().Select(c => (int)c.Type)); }
    /// <summary>
    /// Counts folders, not files: each save is taken to be one directory. A missing Saves folder
    /// counts as zero instead of throwing.
    /// </summary>
    static int Saves() { string d = Application.persistentDataPath + "/Saves"; return Directory.Exists(d) ? Directory.GetDirectories(d).Length : 0; }

    // The menu chain up to a running game on Easy (no keep yet).
    static readonly string[] NewGame = { "frames 2", "press MainMenuMode.OnClickedNew", "press MainMenuMode.OnClickedEasyMode",
        "press MainMenuMode.OnClickedStartMap", "press MainMenuMode.OnClickedAcceptNameBanner", "frames 2" };

    [Fact]
    public void A1_TheFirstFramesMakeAMapAndShowTheMainMenuOrbitingItsMiddle()
    {
        string shown = StartTests.Play("seed 1", "frames 2", "show");
        // The middle cell comes from integer division, so on a 48-wide grid it is column 24.
        Vector3 mid = World.inst.GetCellData(World.inst.GridWidth / 2, World.inst.GridHeight / 2).Center;
        Assert.True(World.inst.GridWidth >= 48 && World.inst.GetCellsData().Any(c => c.Type != ResourceType.Water));
        Assert.Equal(Menu, GameState.inst.CurrMode);
        Assert.Equal(MainMenuMode.State.Menu, Menu.GetState());
        Assert.Contains("TopLevelUI/New Game/label: New Game", shown);
        // While the main menu shows, the player's time scale is zero, so the town does not advance
        // behind it.
        Assert.Equal(0f, Player.inst.timeScale);
        float theta = Cam.inst.desiredTheta;
        // With the menu up, thirty frames must raise the desired angle, so the camera keeps
        // orbiting, and the tracking point must stay within 0.1 of the middle cell's centre.
        Act("frames 30");
        Assert.True(Cam.inst.desiredTheta > theta);
        Assert.True((Cam.inst.TrackingPos - mid).magnitude < 0.1f);
    }

    [Fact]
    public void A2_TheNewGameChainGoesForwardAndBackAndStartsPlaying()
    {
        // Steps forward to the difficulty choice and back to the top level, which checks both
        // directions of the first menu step.
        Assert.Contains("ChooseDifficultyUI/Hard", StartTests.Play("seed 1", "frames 2", "press MainMenuMode.OnClickedNew", "show"));
        Assert.Contains("TopLevelUI/New Game", Act("press MainMenuMode.OnClickedBackToTopLevel", "show"));
        Act("press MainMenuMode.OnClickedNew", "press MainMenuMode.OnClickedHardMode");
        Assert.Equal(Player.Difficulty.Hard, Player.inst.difficulty);
        // Takes the map string before regenerating; after one frame it must differ, which shows
        // OnClickedRegenMap built a new map.
        string map = Map();
        Assert.Contains("NewMapUI/Regenerate", Act("press MainMenuMode.OnClickedRegenMap", "frames 1", "show"));
        Assert.NotEqual(map, Map());
        Assert.Contains("ChooseDifficultyUI/Easy", Act("press MainMenuMode.OnClickedBackToDifficultySelect", "show"));
        // The name is entered before going back to map select, and the banner must still show it
        // when the map is started again.
        Act("press MainMenuMode.OnClickedEasyMode", "press MainMenuMode.OnClickedStartMap", "press TownNameUI.OnNameChanged Camelot");
        Assert.Equal(Player.Difficulty.Easy, Player.inst.difficulty);
        Assert.Contains("NewMapUI/Start", Act("press MainMenuMode.OnClickedBackToMapSelect", "show"));
        Assert.Contains("NameBannerUI/nameText: Camelot", Act("press MainMenuMode.OnClickedStartMap", "show"));
        string shown = Act("press MainMenuMode.OnClickedAcceptNameBanner", "frames 5", "show");
        Assert.Equal(GameState.inst.playingMode, GameState.inst.CurrMode);
        Assert.Contains("PlayingUI/ResourceUI/woodTextUI", shown);
        Assert.DoesNotContain("MainMenuUI", shown);
        Assert.Equal("Camelot", TownNameUI.inst.townName);
        // A player time scale of 1 gives an engine Time.timeScale of 0.6 at normal speed.
        Assert.Equal(1f, Player.inst.timeScale);
        Assert.Equal(0.6f, Time.timeScale);
    }

    [Fact]
    public void A3_PauseStopsGameTimeAndResumeRestartsIt()
    {
        StartTests.Play(NewGame);
        // Escape while playing opens the pause menu and sets player time to zero; a second Escape
        // returns to playing at scale 1.
        Assert.Contains("PauseMenuUI/title: Paused", Act("key Escape", "show"));
        Assert.Equal(0f, Player.inst.timeScale);
        Act("key Escape");
        Assert.Equal(GameState.inst.playingMode, GameState.inst.CurrMode);
        Assert.Equal(1f, Player.inst.timeScale);
        // The HUD's menu button reaches the same pause state as Escape does.
        Act("press PlayingMode.OnClickedMenu");
        Assert.Equal(MainMenuMode.State.PauseMenu, Menu.GetState());
        Assert.Equal(0f, Player.inst.timeScale);
        Act("press MainMenuMode.OnClickedReturnToGame", "frames 1");
        Assert.Equal(GameState.inst.playingMode, GameState.inst.CurrMode);
        Assert.Equal(1f, Player.inst.timeScale);
    }

    [Fact]
    public void A4_LeavingWithOrWithoutSavingCreditsAndTheFailureScreen()
    {
        StartTests.Play(NewGame);
        // Save counts are measured against this starting number, so folders already on disk do not
        // matter.
        int saves = Saves();
        Assert.Contains("QuitConfirmation/title: Save before leaving?", Act("key Escape", "press MainMenuMode.OnClickedReturnToMainMenu", "show"));
        // Declining to save returns to the menu without adding a folder.
        Act("press MainMenuMode.QuitConfirmation.noButton", "frames 2");
        Assert.Equal(MainMenuMode.State.Menu, Menu.GetState());
        Assert.Equal(saves, Saves());
        Assert.Contains("CreditsUIBakedFinal(Clone)/title: Credits", Act("press MainMenuMode.OnClickedShowCredits", "show"));
        Assert.Contains("TopLevelUI/New Game", Act("press MainMenuMode.OnClickedClose", "show"));
        string map = Map();
        Act(NewGame);
        // Accepting the save adds exactly one folder, and the menu comes back on a new map.
        Act("key Escape", "press MainMenuMode.OnClickedReturnToMainMenu", "press MainMenuMode.QuitConfirmation.yesButton", "frames 2");
        Assert.Equal(MainMenuMode.State.Menu, Menu.GetState());
        Assert.Equal(saves + 1, Saves());
        Assert.NotEqual(map, Map());
        Act(NewGame);
        // Exiting from the game with a save requests application quit and brings the count to two
        // more than at the start.
        Act("key Escape", "press MainMenuMode.OnExitFromGame", "press MainMenuMode.QuitConfirmation.yesButton", "frames 2");
        Assert.True(Application.quitRequested);
        Assert.Equal(saves + 2, Saves());

        // Hard, the keep founded and nothing done: long unhappiness overthrows the player.
        StartTests.Play(StartTests.NewTownOnEasy.Select(l => l.Replace("EasyMode", "HardMode")).Concat(new[] { "key Alpha3" }).ToArray());
        // The old frame time is restored in finally, so a failing step does not leave later facts
        // running one-second frames.
        float frame = Engine.frameTime;
        Engine.frameTime = 1f; // a slow machine's frames, so that the ten minutes pass in few of them
        try { Act("frames 450"); }
        finally { Engine.frameTime = frame; }
        Assert.Contains("FailureUI/title: The peasants have overthrown you.", Act("show"));
        // The failure screen also pauses the time manager.
        Assert.True(Assets.TimeManager.inst.IsPaused());
        // The map string is taken before returning from failure; the menu must come back on a
        // different map.
        map = Map();
        Assert.Contains("TopLevelUI/New Game", Act("press MainMenuMode.OnClickedReturnToMainMenuFromFailure", "frames 1", "show"));
        Assert.NotEqual(map, Map());
    }

    [Fact]
    public void A5_SpeedTogglesAndKeysSetTheTimeScale()
    {
        StartTests.Play(NewGame);
        // The speeds traced here are normal 0.6, Alpha2 0.9, and the third button or Alpha3 1.8.
        // Space pauses, and BackQuote or a second Space resumes at the last chosen speed: Alpha3,
        // then pause, then Space ends at 1.8.
        Assert.Equal(0.6f, Time.timeScale);
        Act("press SpeedControlUI.playButton3");
        Assert.Equal(1.8f, Time.timeScale);
        Act("key Alpha2");
        Assert.Equal(0.9f, Time.timeScale);
        Act("key Space");
        Assert.True(Assets.TimeManager.inst.IsPaused() && SpeedControlUI.inst.pauseButton.isOn);
        Act("key BackQuote");
        Assert.Equal(0.9f, Time.timeScale);
        Act("key Alpha1");
        Assert.Equal(0.6f, Time.timeScale);
        Act("key Alpha3", "press SpeedControlUI.pauseButton");
        Assert.True(Assets.TimeManager.inst.IsPaused());
        Act("key Space");
        Assert.Equal(1.8f, Time.timeScale);
    }

    [Fact]
    public void A6_KeysAndMouseMoveRotateAndZoomTheCameraUHidesTheHudBackspaceFindsTheKeep()
    {
        StartTests.Play(StartTests.NewTownOnEasy);
        Cam cam = Cam.inst;
        float theta = cam.desiredTheta, dist = cam.desiredDist;
        Act("mouse 31 28", "hold Mouse0", "frames 1", "mouse 30 28", "frames 1", "mouse 29 28", "frames 1"); // a left-drag, past its threshold
        Vector3 pos = cam.DesiredTrackingPos;
        Act("mouse 27 28", "frames 1", "release Mouse0", "frames 1");
        Assert.Equal(pos.x + 2f, cam.DesiredTrackingPos.x, 3); // the ground under the pointer went with it
        Act("key E");
        // E turns the camera by 2.5 and Q turns it back by the same amount. V brings the camera
        // nearer, and F returns it to the starting distance.
        Assert.Equal(theta + 2.5f, cam.desiredTheta, 3);
        Act("key Q", "key V");
        Assert.Equal(theta, cam.desiredTheta, 3);
        Assert.True(cam.desiredDist < dist);
        Act("key F");
        Assert.Equal(dist, cam.desiredDist, 3);
        pos = cam.DesiredTrackingPos;
        Act("key W");
        Vector3 fwd = cam.DesiredTrackingPos - pos;
        Act("key D");
        Vector3 right = cam.DesiredTrackingPos - pos - fwd;
        // One W press moves the tracking point 25/30 units forward. D moves it at a right angle to
        // that, as the zero dot product checks.
        Assert.Equal(25f / 30f, fwd.magnitude, 3);
        Assert.Equal(0f, Vector3.Dot(fwd, right), 3);
        pos = cam.DesiredTrackingPos;
        Act("hold LeftShift", "key D", "release LeftShift");
        Assert.Equal(2 * right.magnitude, (cam.DesiredTrackingPos - pos).magnitude, 3); // Shift: twice as far
        // A right click on the map must change the camera's angle away from the starting theta.
        Act("mouse 20 24", "rightclick");
        Assert.NotEqual(theta, cam.desiredTheta);
        // U toggles the whole GameUI off, and a second U brings it back.
        Assert.DoesNotContain("GameUI/", Act("key U", "show"));
        Assert.Contains("GameUI/PlayingUI", Act("key U", "show"));
        // Backspace recentres the camera exactly on the keep at distance 20.
        Act("key Backspace");
        Assert.Equal(Player.inst.keep.transform.position, cam.DesiredTrackingPos);
        Assert.Equal(20f, cam.desiredDist);
        Act("wheel -1", "frames 1");
        Assert.True(cam.desiredDist < 20f); // the wheel brings it nearer
    }
}

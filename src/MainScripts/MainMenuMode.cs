/*
 * Drives the menus as a game mode: every menu button handler ends up in TransitionTo. TransitionTo
 * records the previous state, runs that state's one-off setup such as camera targets, dialogs or
 * music, and then activates only the UI panels tied to the new state. Init freezes the player's
 * time scale and, on first use, centers the camera on the middle cell and enters Menu; Shutdown
 * restores play speed and a time scale of one. Handlers that leave the menu switch GameState to
 * its playing mode instead of changing state.
 */
using UnityEngine;
using Assets.Code.UI;
using Assets;

public class MainMenuMode : GameMode {
	/// <summary>
	/// Uninitialized is the default value, which Init uses to detect its first run.
	/// </summary>
	internal enum State {
		Uninitialized,
		Menu,
		ChooseDifficulty,
		NewMap,
		NameAndBanner,
		PauseMenu,
		SettingsMenu,
		Save,
		Load,
		QuitConfirm,
		ExitConfirm,
		LoadError,
		SendSave,
		Credits,
		Failure
	};
	/// <summary>
	/// Holds only one level of history: OnClickedClose returns here, and closing twice swaps back
	/// and forth between two states.
	/// </summary>
	State prevState;
	State state;

	public GameObject mainMenuUI;
	public GameObject topLevelUI;
	public GameObject newMapUI;
	public GameObject nameBannerUI;
	public GameObject pauseMenuUI;
	public GameObject chooseDifficultyUI;
	public GameObject settingsUI;
	public Assets.Code.UI.SaveLoadUI saveLoadUI;
	public Assets.Code.UI.Confirmation QuitConfirmation;
	public Assets.Code.UI.Confirmation LoadErrorSendSave;
	public SendSave SendSaveUI;
	public GameObject creditsUI;
	public GameObject failureUI;

	// Use this for initialization
	void Start () {
		creditsUI.SetActive(false);
	}
	
	// Update is called once per frame
	void Update () {
	}

    internal State GetState()
    {
        return state;
    }

    public override void Init()
    {
        mainMenuUI.SetActive(true);
        Player.inst.timeScale = 0;

        if (state == State.Uninitialized)
        {
            // Picks the cell at half the grid width and height; on odd sizes integer division
            // rounds down, so 101 gives 50.
            var midPos = World.inst.GetCellData(World.inst.GridWidth / 2, World.inst.GridHeight / 2).Center;
            Cam.inst.SetTrackingPos(midPos);
            Cam.inst.dist = 35;
            TransitionTo(State.Menu);
        }

        // Outside the editor, every Init replaces creditsUI with a fresh, hidden instance of the
        // baked credits prefab under the same parent.
        if (!Application.isEditor)
        {
            //Swap credits out for baked one.
            var newCreds = GameObject.Instantiate(Resources.Load<GameObject>("CreditsUIBakedFinal"));
            newCreds.transform.SetParent(creditsUI.transform.parent, false);
			GameObject.Destroy(creditsUI);
            creditsUI = newCreds.gameObject;
			creditsUI.SetActive(false);
		}

        base.Init();
    }

    public override void Update(float dt)
    {
        // Editor-only hotkeys: S goes straight into play as if the name and banner were accepted,
        // and C regenerates the world and recenters the camera.
        if(Application.isEditor && GameState.inst.AlphaNumericHotkeysEnabled)
        {
            if(Input.GetKeyDown(KeyCode.S))
            {
                OnClickedAcceptNameBanner();
            }

            if(Input.GetKeyDown(KeyCode.C))
            {
                World.inst.Generate();
                var midPos = World.inst.GetCellData(World.inst.GridWidth / 2, World.inst.GridHeight / 2).Center;
                Cam.inst.SetDesiredTrackingPos(midPos);
            }
        }

		// Clicks reach the camera only when the pointer is not over UI.
		if(!GameUI.inst.PointerOverUI() && Input.GetMouseButtonDown(0))
			Cam.inst.TryHandleLeftMouseDown();
		
		// Spins the camera eight times faster on the name and banner screen.
		if(state == State.NameAndBanner)
			Cam.inst.Rotate(dt*4,0);
		else
			Cam.inst.Rotate(dt*0.5f,0);

        base.Update(dt);
    }

    internal State PreviousState {
    	get { return prevState; }
    }

    public override void Shutdown()
    {
		Assets.TimeManager.inst.ReturnToPlaySpeed();
		Player.inst.timeScale = 1.0f;
		mainMenuUI.SetActive(false);
        base.Shutdown();
    }

    internal void TransitionTo(State newState) {
	    // Runs on every transition, so credits or game over music ends when any state is entered;
	    // Credits and Failure start their own track again below.
	    MusicSystem.inst.StopPriorityTrack();

        prevState = state;
        state = newState;

        switch(state) {
            case State.Menu:
                var midPos = World.inst.GetCellData(World.inst.GridWidth/2, World.inst.GridHeight/2).Center;
                Cam.inst.SetDesiredTrackingPos(midPos);
				Cam.inst.desiredDist = 35;
				Cam.inst.desiredPhi = 40;

	            SpeedControlUI.inst.SetSpeed(1, true);

	            break;
            case State.NewMap:
				Cam.inst.desiredDist = 40;
				Cam.inst.desiredPhi = 45;
				CloudSystem.inst.threshold1 = 0.6f;
				CloudSystem.inst.threshold2 = 0.8f;
				CloudSystem.inst.BaseFreq = 4.5f;
				Weather.inst.SetSeason(Weather.Season.Summer);
                break;
            case State.ChooseDifficulty:
	            break;

            case State.PauseMenu:
                break;

            case State.Save:
                saveLoadUI.SetupSaveUI();
                break;
            case State.Load:
                saveLoadUI.SetupLoadUI();
                break;
            case State.QuitConfirm:
                // One Confirmation dialog serves both quit paths. In each pair of callbacks, the
                // first saves and then leaves, and the second leaves without saving.
                QuitConfirmation.ShowConfirmation(BackToMainMenuSave, BackToMainMenu);
                break;
            case State.ExitConfirm:
                QuitConfirmation.ShowConfirmation(ExitGameSave, ExitGame);
                break;
            case State.LoadError:
                // On a load error, the first choice opens the send-save screen and the second
                // returns to a regenerated main menu.
                LoadErrorSendSave.ShowConfirmation(OnClickedSendSaveToDev, BackToMainMenu);
                break;

            case State.SendSave:
                SendSaveUI.SetupSendSaveUI();
                break;

            case State.Credits:
				MusicSystem.inst.PlayPriorityTrack(SfxSystem.inst.PlayFromBank("CreditsMusic", Camera.main.transform.position));
				break;
            case State.Failure:
				MusicSystem.inst.PlayPriorityTrack(SfxSystem.inst.PlayFromBank("GameOver", Camera.main.transform.position));
				break;
		}            
	    
	    // Panels are switched after the setup above, and each is active only for its own state.
	    // Save and Load share saveLoadUI, and QuitConfirm and ExitConfirm share QuitConfirmation.
	    // States without a panel here, such as Uninitialized, hide all of them.
	    topLevelUI.SetActive(state==State.Menu);
	   
        newMapUI.SetActive(state==State.NewMap);
	    nameBannerUI.SetActive(state==State.NameAndBanner);
		
        pauseMenuUI.SetActive(state==State.PauseMenu);
        chooseDifficultyUI.SetActive(state==State.ChooseDifficulty );
		settingsUI.SetActive(state==State.SettingsMenu);

        saveLoadUI.gameObject.SetActive(state == State.Save || state == State.Load);
        QuitConfirmation.gameObject.SetActive(state == State.QuitConfirm || state == State.ExitConfirm);
        LoadErrorSendSave.gameObject.SetActive(state == State.LoadError);
        SendSaveUI.gameObject.SetActive(state == State.SendSave);
		creditsUI.SetActive(state == State.Credits);
        failureUI.SetActive(state == State.Failure);
    }

	public void OnClickedNew() {
		TransitionTo(State.ChooseDifficulty);
		SfxSystem.PlayUiSelect();
	}

	public void OnClickedPeacefulMode() {
        TransitionTo(State.NewMap);
        Player.inst.difficulty = Player.Difficulty.Peaceful;
		SfxSystem.PlayUiSelect();
    }

	public void OnClickedEasyMode() {
        TransitionTo(State.NewMap);
        Player.inst.difficulty = Player.Difficulty.Easy;
		SfxSystem.PlayUiSelect();
    }

    public void OnClickedHardMode() {
        TransitionTo(State.NewMap);
        Player.inst.difficulty = Player.Difficulty.Hard;
		SfxSystem.PlayUiSelect();
    }

    /// <summary>
    /// Leaves the menu without calling TransitionTo, so state stays NameAndBanner while play
    /// begins; the camera zooms in and the intro music starts.
    /// </summary>
    public void OnClickedAcceptNameBanner() {
        nameBannerUI.SetActive(false);
        var gameState = GetComponent<GameState>();
        gameState.SetNewMode(gameState.playingMode);
        TimeManager.inst.ReturnToPlaySpeed();
        Cam.inst.desiredDist = 18;
        Cam.inst.desiredTheta = 25;
        MusicSystem.inst.PlayIntro();
    }

    public void OnClickedStartMap() {
        TransitionTo(State.NameAndBanner);
		SfxSystem.PlayUiSelect();
	}

    /// <summary>
    /// Switches back to playing mode without changing the menu state.
    /// </summary>
    public void OnClickedReturnToGame() {
        var gameState = GetComponent<GameState>();
        gameState.SetNewMode(gameState.playingMode);
        TimeManager.inst.ReturnToPlaySpeed();
        SfxSystem.PlayUiCancel();
    }

    public void OnClickedReturnToMainMenu() {
        TransitionTo(State.QuitConfirm);
        SfxSystem.PlayUiCancel();
    }

    /// <summary>
    /// Regenerates the world after the transition, without recreating the player as BackToMainMenu
    /// does.
    /// </summary>
    public void OnClickedReturnToMainMenuFromFailure()
    {
        TransitionTo(State.Menu);
        SfxSystem.PlayUiCancel();

        World.inst.Generate();
    }

    /// <summary>
    /// ExitGame is handed to Save as its callback rather than called here.
    /// </summary>
    void ExitGameSave() {
        LoadSave.Save(string.Empty, ExitGame);
    }

    void ExitGame() {
        Application.Quit();
    }

    void BackToMainMenuSave() {
        LoadSave.Save(string.Empty, BackToMainMenu);
    }

    /// <summary>
    /// Shared by both quit paths: it shows the menu, builds a new world and recreates the player.
    /// </summary>
    void BackToMainMenu() {
        TransitionTo(State.Menu);
        World.inst.Generate();
        Player.inst.Create();
    }

    public void OnExitFromGame() {
        TransitionTo(State.ExitConfirm);
    }

    /// <summary>
    /// Both load error handlers regenerate the world; OnLoadErrorDontSend also plays the cancel
    /// sound.
    /// </summary>
    public void OnLoadErrorSend(bool sendSave) {
        World.inst.Generate();
    }

    public void OnLoadErrorDontSend(bool sendSave) {
        World.inst.Generate();
        SfxSystem.PlayUiCancel();
    }

    public void OnClickedSendSaveToDev() {
        TransitionTo(State.SendSave);
		SfxSystem.PlayUiSelect();
	}
    public void OnClickedBackToTopLevel() {
        TransitionTo(State.Menu);
		SfxSystem.PlayUiCancel();
	}

    public void OnClickedBackToDifficultySelect()  {
        TransitionTo(State.ChooseDifficulty);
		SfxSystem.PlayUiCancel();
	}

	public void OnClickedBackToMapSelect() {
        TransitionTo(State.NewMap);
		SfxSystem.PlayUiCancel();
	}

	public void OnClickedShowSettings() {
        SfxSystem.PlayUiSelect();
        TransitionTo(State.SettingsMenu);
    }

    public void OnClickedShowCredits() {
		SfxSystem.PlayUiSelect();
        // Credits open only outside the editor, the same condition under which Init swaps in the
        // baked credits.
        if (!Application.isEditor) { TransitionTo(State.Credits); }
    }

    public void OnClickedClose() {
        TransitionTo(prevState);
    }

    public void OnClickedLoad() {
        TransitionTo(State.Load);
        SfxSystem.PlayUiSelect();
    }

    public void OnClickedSave() {
        TransitionTo(State.Save);
        SfxSystem.PlayUiSelect();
    }

    /// <summary>
    /// Each of these four handlers opens a fixed web link through the operating system shell, which
    /// picks the default handler.
    /// </summary>
    public void OnClickedPeter() {
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://twitter.com/team_member_one") { UseShellExecute = true });
		SfxSystem.PlayUiSelect();
	}
		
	public void OnClickedMichael() {
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://twitter.com/team_member_two") { UseShellExecute = true });
		SfxSystem.PlayUiSelect();
	}
	
	public void OnClickedSteve() {
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://twitter.com/team_member_three") { UseShellExecute = true });
		SfxSystem.PlayUiSelect();
	}

	public void OnClickedJason() {
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://twitter.com/team_member_four") { UseShellExecute = true });
		SfxSystem.PlayUiSelect();
    }

    /// <summary>
    /// Recenters with SetTrackingPos, as Init does, rather than with SetDesiredTrackingPos like the
    /// C hotkey.
    /// </summary>
    public void OnClickedRegenMap()
    {
        World.inst.Generate();
        var midPos = World.inst.GetCellData(World.inst.GridWidth / 2, World.inst.GridHeight / 2).Center;
        Cam.inst.SetTrackingPos(midPos);
        SfxSystem.PlayUiSelect();
    }

    public void OnClickedQuit() {
        Application.Quit();
    }

}

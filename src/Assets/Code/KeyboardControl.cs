/*
 * Polls the keyboard each frame and turns held or pressed keys into camera moves, game-speed
 * changes and menu actions. Update does nothing while GameState has alphanumeric hotkeys disabled.
 * Camera keys work in every mode, while the speed, UI and Escape keys depend on whether the
 * current mode is the playing mode or the main menu. Speed keys go through SpeedControlUI rather
 * than TimeManager, so the on-screen toggles stay in step with the keyboard.
 */
using UnityEngine;

namespace Assets.Code {
	class KeyboardControl : MonoBehaviour {
		public static KeyboardControl inst;
		float translationSpeedNormal = 25;

		float translationSpeedFast = 50;

		float rotationSpeedNormal = 75;

		float rotationSpeedFast = 125;

		float zoomSpeedNormal = 10;

		float zoomSpeedFast = 20;
		float translationSpeed;
		float rotationSpeed;
		float zoomSpeed;

		void Awake() {
			inst = this;
		}
		void Update() {
			if (!GameState.inst.AlphaNumericHotkeysEnabled) { return; }
			UpdateCameraKeys();
			if (GameState.inst.CurrMode == GameState.inst.playingMode) {
				UpdatePlaymodeKeys();
			} else if (GameState.inst.CurrMode == GameState.inst.mainMenuMode) {
				UpdateMainMenuKeys();
			}
		}

		/// <summary>
		/// Holding Shift doubles translation (25 to 50) and zoom (10 to 20) and raises rotation
		/// from 75 to 125 per second. Unscaled delta time keeps the camera moving at full rate
		/// while the game is paused or sped up. At 60 frames per second, W moves about 25 × 0.0167
		/// ≈ 0.42 units a frame. Opposite keys held together cancel out.
		/// </summary>
		void UpdateCameraKeys() {
			var modifier = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
			translationSpeed = modifier ? translationSpeedFast : translationSpeedNormal;
			rotationSpeed = modifier ? rotationSpeedFast : rotationSpeedNormal;
			zoomSpeed = modifier ? zoomSpeedFast : zoomSpeedNormal;

			if (Input.GetKey(KeyCode.Q)) {
				Cam.inst.Rotate(Time.unscaledDeltaTime * -rotationSpeed, 0.0f);
			}
			if (Input.GetKey(KeyCode.E)) {
				Cam.inst.Rotate(Time.unscaledDeltaTime * rotationSpeed, 0.0f);
			}
			if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) {
				Cam.inst.MoveForward(Time.unscaledDeltaTime * translationSpeed);
			}
			if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) {
				Cam.inst.MoveForward(Time.unscaledDeltaTime * -translationSpeed);
			}
			if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) {
				Cam.inst.MoveRight(Time.unscaledDeltaTime * -translationSpeed);
			}
			if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) {
				Cam.inst.MoveRight(Time.unscaledDeltaTime * translationSpeed);
			}
			if (Input.GetKey(KeyCode.F)) {
				Cam.inst.Zoom(Time.unscaledDeltaTime * zoomSpeed);
			}
			if (Input.GetKey(KeyCode.V)) {
				Cam.inst.Zoom(Time.unscaledDeltaTime * -zoomSpeed);
			}
		}

		void UpdatePlaymodeKeys() {
			// Toggles pause. When paused, it restores lastSpeedInUse, the speed TimeManager
			// recorded before pausing, and passing false lets the speed sound play.
			if (Input.GetKeyDown(KeyCode.BackQuote) || Input.GetKeyDown(KeyCode.Space)) {
				if (SpeedControlUI.inst.pauseButton.isOn) {
					SpeedControlUI.inst.SetSpeed(TimeManager.inst.lastSpeedInUse, false);
				}
				else {
					SpeedControlUI.inst.SetSpeed(0, false);
				}
			}
			if (Input.GetKeyDown(KeyCode.Alpha1)) {
				SpeedControlUI.inst.SetSpeed(1, false);
			}
			if (Input.GetKeyDown(KeyCode.Alpha2)) {
				SpeedControlUI.inst.SetSpeed(2, false);
			}
			if (Input.GetKeyDown(KeyCode.Alpha3)) {
				SpeedControlUI.inst.SetSpeed(3, false);
			}
			if (Input.GetKeyDown(KeyCode.U)) {
				GameUI.inst.gameObject.SetActive(!GameUI.inst.gameObject.activeInHierarchy);
			}
			if (Input.GetKeyDown(KeyCode.Escape)) {
				// Escape first brings back a UI hidden with U; only when the UI is already showing
				// does it open the menu.
				if (!GameUI.inst.gameObject.activeInHierarchy && GameState.inst.CurrMode == GameState.inst.playingMode) {
					GameUI.inst.gameObject.SetActive(true);
				} else {
					GameState.inst.playingMode.OnClickedMenu();
				}
			}
		}

		void UpdateMainMenuKeys() {
			if (Input.GetKeyDown(KeyCode.Escape) && GameState.inst.mainMenuMode.GetState() == MainMenuMode.State.PauseMenu) {
				GameState.inst.mainMenuMode.OnClickedReturnToGame();
			}
		}

	}
}

/*
 * Keeps four exclusive speed toggles and TimeManager in step: toggles drive TimeManager through
 * OnControlChanged, and SetSpeed drives the toggles.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpeedControlUI : MonoBehaviour {
    public Toggle pauseButton;
    public Toggle playButton1;
	public Toggle playButton2;
	public Toggle playButton3;
	public static SpeedControlUI inst;
	// Use this for initialization
	void Awake()
	{
		inst = this;
	}

	public void OnControlChanged(Toggle toggle) {
		// Only a toggle that is on triggers a speed change, so toggles being switched off, as
		// SetSpeed does to all four, are ignored.
		if (toggle == pauseButton && toggle.isOn) {
            Assets.TimeManager.inst.SetPaused();
        }
        if (toggle == playButton1 && toggle.isOn) {
            Assets.TimeManager.inst.SetPlay1(false);
        }
		if (toggle == playButton2 && toggle.isOn) {
			Assets.TimeManager.inst.SetPlay2();
		}
		if (toggle == playButton3 && toggle.isOn) {
			Assets.TimeManager.inst.SetPlay3();
		}
    }

	public void SetSpeed(int idx, bool skipNextSfx = true) {
		pauseButton.isOn = false;
		playButton1.isOn = false;
		playButton2.isOn = false;
		playButton3.isOn = false;
		// The default true silences the next speed-1 sound, and only SetPlay1 reads and clears
		// this flag. An idx outside 0 to 3 leaves every toggle off.
		Assets.TimeManager.inst.skipNextSfx = skipNextSfx;

		if (idx == 0) {
			pauseButton.isOn = true;
		}
		if (idx == 1) {
			playButton1.isOn = true;
		}
		if (idx == 2) {
			playButton2.isOn = true;
		}
		if (idx == 3) {
			playButton3.isOn = true;
		}
	}
}

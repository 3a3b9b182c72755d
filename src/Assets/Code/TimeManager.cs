/*
 * Maps a speed index to Time.timeScale through playSpeeds and plays a matching UI sound on each
 * real change of speed. Pause uses a tiny nonzero scale rather than zero. SpeedControlUI's toggles
 * call the public setters.
 */
using UnityEngine;

namespace Assets {
	class TimeManager : MonoBehaviour {
		public static TimeManager inst;
		float[] playSpeeds = {
			0.00001f, //pause
			0.6f, //speed1
			0.9f, //2
			1.8f, //3
			10.0f,  //4
		};

		SfxHandle handle = new SfxHandle(null, 1f);
		internal int speedInUse;
		internal int lastSpeedInUse = 1;

		internal bool skipNextSfx = false;

		public void ReturnToPlaySpeed() {
			SpeedControlUI.inst.SetSpeed(1);
		}
		public bool IsPaused() {
			return speedInUse == 0;
		}
		void Awake() {
			inst = this;
			SetSpeed(1);
		}

		void SetSpeed(int idx) {
			Time.timeScale = playSpeeds[idx];
			// lastSpeedInUse records only a nonzero speed being left. Going from 2 to 0 to 1 keeps
			// it at 2, so SetPlay1 plays the slowing-down sound.
			if (speedInUse != 0) {
				lastSpeedInUse = speedInUse; //record to play a sound when unpausing.
			}
			speedInUse = idx;

			ClothTimescaleFix.CheckCloth();
		}


		bool TrySetSpeed(int idx) {
			if (idx != speedInUse) {
				SetSpeed(idx);
				return true;
			}
			return false;
		}

		public void SetPaused() {
			if (TrySetSpeed(0)) {
				// Only one speed sound plays at a time; the previous one is stopped first.
				if (handle.Active) {
					handle.Stop();
				}
				handle = SfxSystem.inst.PlayFromBank("ui_Pause", Camera.main.transform.position);
			}
		}
		public void SetPlay1(bool silent) {
			if (TrySetSpeed(1)) {
				if (handle.Active) {
					handle.Stop();
				}
				if (!skipNextSfx && !silent) {
					if (lastSpeedInUse > speedInUse) {
						handle = SfxSystem.inst.PlayFromBank("ui_Time_Speed_Normal", Camera.main.transform.position);
					} else {
						handle = SfxSystem.inst.PlayFromBank("ui_TimeSpeed_1", Camera.main.transform.position);
					}
				}
			}
			skipNextSfx = false;
		}
		public void SetPlay2() {
			if (TrySetSpeed(2)) {
				if (handle.Active) {
					handle.Stop();
				}
				handle = SfxSystem.inst.PlayFromBank("ui_Time_Speed_2", Camera.main.transform.position);
			}
		}
		public void SetPlay3() {
			if (TrySetSpeed(3)) {
				if (handle.Active) {
					handle.Stop();
				}
				handle = SfxSystem.inst.PlayFromBank("ui_Time_Speed_3", Camera.main.transform.position);
			}
		}
		public void SetPlay4() {
			if(TrySetSpeed(4)){
            }
        }
	}
}

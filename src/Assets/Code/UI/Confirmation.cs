/*
 * Shows a yes/no panel whose buttons run the given action and then hide the panel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI {
	public class Confirmation : MonoBehaviour {
		public UnityEngine.UI.Button yesButton;
		public UnityEngine.UI.Button noButton;

		public void ShowConfirmation(UnityEngine.Events.UnityAction onYes, UnityEngine.Events.UnityAction onNo) {
			// Clearing old listeners stops callbacks from earlier calls firing as well. Both
			// actions must be non-null, or a click throws.
			yesButton.onClick.RemoveAllListeners();
			noButton.onClick.RemoveAllListeners();
			yesButton.onClick.AddListener(() => { onYes.Invoke(); gameObject.SetActive(false);});
			noButton.onClick.AddListener(() => { onNo.Invoke(); gameObject.SetActive(false);});
			base.gameObject.SetActive(true);
		}
	}
}

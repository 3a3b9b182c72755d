/*
 * One row in the save/load list, filled in through setters with a save's title, date, population,
 * year, resources and cover image. The caller supplies click and delete behavior as UnityActions,
 * and the delete button is turned on only when a delete action is given. A hidden button becomes
 * active once SetPath stores the save's path.
 */
using Assets.Code;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Code.UI {
	public class SaveLoadOption : MonoBehaviour {
		public TextMeshProUGUI title;
		public TextMeshProUGUI date;
		public TextMeshProUGUI time;
		public TextMeshProUGUI population;
		public TextMeshProUGUI year;
		public TextMeshProUGUI resources;
		public TextMeshProUGUI resources2;
		public TextMeshProUGUI autosave;
		public RawImage coverImage;
		public Button clickable;
		public Button deleteButton;
		public Button secretButton;

		string path = string.Empty;
		int secretClicks;

		void Awake() {
			if (secretButton) {
				secretButton.onClick.AddListener(OnClickSecretButton);
				secretButton.gameObject.SetActive(false);
			}
			secretClicks = 0;
		}

		void OnClickSecretButton() {
			// Post-increment compares the old count, so the transition first happens on the
			// eleventh click and then on every click after.
			if(secretClicks++ >= 10) {
				//hack to send this save to someone else
				LoadSave.LastLoadDirectory = path;
				GameState.inst.mainMenuMode.TransitionTo(MainMenuMode.State.SendSave);
			}
		}

		public void SetPath(string loadPath) {
			if (secretButton) {
				secretButton.gameObject.SetActive(true);
			}
			path = loadPath;
		}
		public void SetTitle(string title) {
			this.title.text = title;
		}

		public void SetDate(DateTime date) {
			// Both strings use the current culture's short formats.
			time.text = date.ToShortTimeString();
			this.date.text = date.ToShortDateString();
		}

		public void SetPopulation(int population) {
			this.population.text = population.ToString() + " Citizens";
		}
		public void SetYear(int year) {
			this.year.text = "Year: " + year.ToString();
		}
		public void SetResources(ResourceAmount amount) {
			resources.text = string.Empty;
			resources2.text = string.Empty;
			// The first four lines of the resource text fill the first column and the rest fill
			// the second, so six lines split four and two.
			var split = amount.ToString(Environment.NewLine).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
			int i = 0;
			for (; i < 4 && i < split.Length; i++) {
				resources.text += split[i] + Environment.NewLine;
			}
			for (; i < split.Length; i++) {
				resources2.text += split[i] + Environment.NewLine;
			}
		}

		public void OnClick(UnityAction action) {
			// Listeners accumulate, so each call adds one more action to the click.
			clickable.onClick.AddListener(action);
		}

		public void OnDelete(UnityAction action) {
			deleteButton.gameObject.SetActive(true);
			deleteButton.onClick.AddListener(action);
		}

		public void SetImage(Texture texture) {
			coverImage.texture = texture;
		}

		public void SetIsAutosave(bool show) {
			autosave.gameObject.SetActive(show);
		}
	}
}

/*
 * Builds the scrolling list behind the save and load screens and turns clicks on its rows into
 * save, load and delete calls on LoadSave. SetupSaveUI and SetupLoadUI first clear the old rows,
 * then list every save folder from LoadSave.GetSavePaths, newest first. Each row gets its cover
 * image and summary data from FillOptionData. Loading, overwriting and deleting go through the
 * Confirmation dialogs where the code asks for them. A confirmed save or load then switches
 * GameState to playing mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Assets.Code.UI {

	public class SaveLoadUI : MonoBehaviour {
		public GameObject LoadSaveUI;
		public GameObject LoadSaveContent;
		public GameObject ConfirmLoadUI;
		public GameObject ConfirmSaveUI;
		public ScrollRect LoadSaveScrollRect;
		public TextMeshProUGUI LoadSaveTitle;
		public SaveLoadOption saveLoadOptionPrefab;
		public Button closeButton;
		public Confirmation loadConfirmation;
		public Confirmation saveConfirmation;
		public Confirmation deleteConfirmation;

		void Awake() {
			closeButton.onClick.AddListener(() => {
				GameState.inst.mainMenuMode.OnClickedClose();
			});

		}
		/// <summary>
		/// A confirmation is shown only when the menu was opened from the pause menu. Any other
		/// previous state loads at once, and cancelling does nothing.
		/// </summary>
		public void ClickLoadItem(string id) {
			string pendingLoadId = id;

			// Display a confirmation if we're doing a load from the pause menu...
			if (GameState.inst.mainMenuMode.PreviousState == MainMenuMode.State.PauseMenu) {
				loadConfirmation.ShowConfirmation(() => {
					LoadSave.Load(pendingLoadId);
					GameState.inst.SetNewMode(GameState.inst.playingMode);
				}, () => {}
				);
			}
			else { // otherwise just immediately load.
				LoadSave.Load(id);
				GameState.inst.SetNewMode(GameState.inst.playingMode);
			}
		}
		public void ClickSaveItem(string id) {
			string pendingSaveId = id;
			saveConfirmation.ShowConfirmation(() => {
				LoadSave.Save(pendingSaveId, null);
				GameState.inst.SetNewMode(GameState.inst.playingMode);
			}, () => {}
				);
		}

		public void ClickDeleteItem(string id, SaveLoadOption option) {
			string pendingDeleteId = id;
			deleteConfirmation.ShowConfirmation(() => {
						LoadSave.Delete(pendingDeleteId);
						Destroy(option.gameObject);
			}, () => {});
		}

		/// <summary>
		/// The first row always writes a new save under an empty id. It shows the live player stats
		/// rather than data read from disk.
		/// </summary>
		public void SetupSaveUI() {
			ClearOldOptions();
			LoadSaveTitle.text = "Save";

			SaveLoadOption option = MakeSaveLoadOption();
			option.OnClick(() => {
				LoadSave.Save(string.Empty, null);
				GameState.inst.SetNewMode(GameState.inst.playingMode);
			});
			option.SetTitle("Make New Save");
			option.SetDate(DateTime.Now);
			option.SetPopulation(Player.inst.TotalWorkers());
			option.SetResources(Player.inst.Resources);
			option.SetYear(Player.inst.CurrYear);
			option.SetIsAutosave(false);

			var searchResult = new List<String>();
			searchResult.AddRange(LoadSave.GetSavePaths());

			// Compares the write times of each folder's "world" file and returns 1 when A is
			// older, so newer saves sort first.
			searchResult.Sort((String pathA, String pathB) => {
					var dateModifiedA = File.GetLastWriteTime(pathA + "/world");
					var dateModifiedB = File.GetLastWriteTime(pathB + "/world");
					if(dateModifiedA == dateModifiedB) { return 0; }
					if(dateModifiedA < dateModifiedB) { return 1; }
					return -1;
				});

			for (int i = 0; i < searchResult.Count; ++i) {
				// Parse out the id, enumerate, and populate the UI box.
				string id = searchResult[i];
				// Autosave folders are left out here, so they cannot be picked as overwrite
				// targets; the load list still shows them.
				if (id.Contains("autosave")) {continue;}
				SaveLoadOption saveOption = MakeSaveLoadOption();
				saveOption.SetImage(Util.LoadPNG(searchResult[i] + "/cover"));
				// id and saveOption are declared inside the loop, so each closure keeps its own
				// row's values.
				saveOption.OnClick(() => {ClickSaveItem(id);});
				saveOption.OnDelete(() => {ClickDeleteItem(id, saveOption);});
				FillOptionData(id, ref saveOption);
			}
			// Invoke with zero delay runs the scroll reset on a later update instead of during
			// setup.
			Invoke("SetScrollToTop", 0);
		}

		public void SetupLoadUI() {
			ClearOldOptions();
			LoadSaveTitle.text = "Load";

			var searchResult = new List<String>();
			searchResult.AddRange(LoadSave.GetSavePaths());

			searchResult.Sort((String pathA, String pathB) => {
				var dateModifiedA = File.GetLastWriteTime(pathA + "/world");
				var dateModifiedB = File.GetLastWriteTime(pathB + "/world");
				if(dateModifiedA == dateModifiedB) { return 0; }
				if(dateModifiedA < dateModifiedB) { return 1; }
				return -1;
			});

			GameObject uiOption = Resources.Load("LoadSaveOption") as GameObject;
			for (int i = 0; i < searchResult.Count; ++i) {
				// Parse out the id, enumerate, and populate the UI box.
				string path = searchResult[i];
				string worldFilePath = path + "/world";
				SaveLoadOption option = MakeSaveLoadOption();
				option.SetImage(Util.LoadPNG(path + "/cover"));
				// Keeps the leading slash, so a path "saves/city1" gives "/city1". Load uses this
				// name, while delete gets the full path.
				var filename = path.Substring(path.LastIndexOf("/"));
				option.GetComponent<Button>().onClick.AddListener(() => {ClickLoadItem(filename);});
				option.OnDelete(() => {ClickDeleteItem(path, option);});
				FillOptionData(path, ref option);
			}
			Invoke("SetScrollToTop", 0);
		}

		// SaveLoadOption refactoring helper methods...
		public void SetScrollToTop() {
			LoadSaveScrollRect.verticalNormalizedPosition = 1;
		}

		public SaveLoadOption MakeSaveLoadOption() {
			SaveLoadOption option = Instantiate(saveLoadOptionPrefab.gameObject).GetComponent<SaveLoadOption>();
			// Passing false keeps the prefab's local layout instead of its world position under
			// the content object.
			option.transform.SetParent(LoadSaveContent.transform, false);
			return option;
		}

		public void FillOptionData(string path, ref SaveLoadOption option) {
			var data = LoadSave.LoadWorldSummaryData(path);
			option.SetTitle(data.CityName);
			option.SetYear(data.Year);
			option.SetPopulation(data.Population);
			option.SetResources(data.Resources);
			// The stored date is shown in local time. The autosave flag comes only from the folder
			// path.
			option.SetDate(data.Date.ToLocalTime());
			option.SetIsAutosave(path.Contains("autosave"));
			option.SetPath(path);
		}

		public void ClearOldOptions() {
			// Destroy is deferred to the end of the frame, so childCount stays the same while this
			// loop indexes the children. The cover texture is destroyed explicitly because
			// destroying the row does not free it.
			for (int child = 0; child < LoadSaveContent.transform.childCount; ++child) {
				var option = LoadSaveContent.transform.GetChild(child).gameObject.GetComponent<SaveLoadOption>();
				Destroy(option.coverImage.texture);
				Destroy(option.gameObject);
			}
		}
	}
}

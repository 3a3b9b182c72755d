/*
 * Floats a panel over the selected building showing its texts and action buttons. Init wires the
 * buttons once. UpdateForNewSelection caches the building's optional components and category
 * flags. UpdateInternal then runs every frame: it redraws markers over workers or residents, keeps
 * the panel over the building, and chooses which labels and buttons to show. The find buttons set
 * showType, which picks the marker group.
 */
using System;
using System.Collections.Generic;
using Assets;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class WorkerUI : UIWindowBase
{
	private enum ShowType
	{
		Workers,
		Residents
	}

	public GameObject workerUI;

	public Toggle openCheckbox;

	public GameObject customButton;

	public GameObject findWorkersButton;

	public GameObject findResidentsButton;

	public TextMeshProUGUI customButtonTitle;

	public TextMeshProUGUI customButtonText;

	public Image customButtonImage;

	public TextMeshProUGUI titleText;

	private TextMeshProUGUI desc;

	private TextMeshProUGUI residentDesc;

	private TextMeshProUGUI personDesc;

	private TextMeshProUGUI residentsDesc;

	private Building building;

	private ShowType showType;

	/// <summary>
	/// Filled by UpdateForNewSelection and read every frame by UpdateInternal, so that method must
	/// run for each new selection.
	/// </summary>
	private IResidence residenceCache;

	private RectTransform rectTransformCache;

	private IWorkerUIDisplay workerUIDisplayCache;

	private Home homeCache;

	private bool isHome;

	private bool isPath;

	private bool isCastleBlock;

	private bool isKeep;

	private bool isRubble;

	private bool isGranary;

	private bool isWell;

	/// <summary>
	/// Reused buffer of positions for the camera, cleared rather than reallocated on each find
	/// click.
	/// </summary>
	private ArrayExt<Vector3> positionsScratch = new ArrayExt<Vector3>(50);

	/// <summary>
	/// Hashed once so the selection checks compare ints; house, path and granary are matched
	/// against categoryHash, the rest against uniqueNameHash.
	/// </summary>
	private readonly int houseCategoryHash = "house".GetHashCode();

	private readonly int pathCategoryHash = "path".GetHashCode();

	private readonly int castleBlockHash = "castleblock".GetHashCode();

	private readonly int keepHash = "keep".GetHashCode();

	private readonly int rubbleHash = "rubble".GetHashCode();

	private readonly int granaryCategoryHash = "granary".GetHashCode();

	private readonly int wellHash = "well".GetHashCode();

	/// <summary>
	/// Must run once before the panel is used: it hooks the checkbox and every button and finds the
	/// text children under workerUI by name.
	/// </summary>
	public void Init()
	{
		openCheckbox.onValueChanged.AddListener(delegate(bool on)
		{
			// Setting isOn in UpdateForNewSelection also raises this event; the IsOpen comparison
			// turns that into a no-op, so only a real player change flips the building.
			if ((bool)building && building.IsOpen() != on)
			{
				building.Open = on;
				ResourceTextStackManager.inst.ShowText(this, building.Center(), on ? "Open" : "Closed");
			}
		});
		desc = workerUI.transform.Find("Desc").GetComponent<TextMeshProUGUI>();
		residentDesc = workerUI.transform.Find("ResidentDesc").GetComponent<TextMeshProUGUI>();
		personDesc = workerUI.transform.Find("PersonDesc").GetComponent<TextMeshProUGUI>();
		customButton.GetComponent<Button>().onClick.AddListener(delegate
		{
			CustomButtonClicked();
		});
		findWorkersButton.GetComponent<Button>().onClick.AddListener(delegate
		{
			FindWorkersButtonClicked();
		});
		findResidentsButton.GetComponent<Button>().onClick.AddListener(delegate
		{
			FindResidentsButtonClicked();
		});
		GetTrashButton().onClick.AddListener(delegate
		{
			Trash();
		});
		ResetAll();
	}

	private void CustomButtonClicked()
	{
		IWorkerUIDisplay display = building.GetComponent<IWorkerUIDisplay>();
		if (display != null)
		{
			display.CustomButtonClicked();
		}
		SfxSystem.PlayUiSelect();
	}

	private void FindWorkersButtonClicked()
	{
		SfxSystem.PlayUiSelect();
		showType = ShowType.Workers;
		// Vacant jobs are skipped; with no job filled, the camera gets the building center and an
		// empty list.
		positionsScratch.ClearFast();
		for (int i = 0; i < building.jobs.Count; i++)
		{
			if (building.jobs[i].employee != null)
			{
				positionsScratch.Add(building.jobs[i].employee.pos);
			}
		}
		Cam.inst.BringIntoView(building.Center(), positionsScratch);
	}

	private void FindResidentsButtonClicked()
	{
		SfxSystem.PlayUiSelect();
		// showType changes before the residence check, so a building without IResidence still
		// switches to resident markers, and UpdateInternal then draws none.
		showType = ShowType.Residents;
		IResidence residence = building.GetComponent<IResidence>();
		if (residence == null)
		{
			return;
		}
		List<Villager> residents = residence.GetResidents();
		positionsScratch.ClearFast();
		for (int i = 0; i < residents.Count; i++)
		{
			positionsScratch.Add(residents[i].pos);
		}
		Cam.inst.BringIntoView(building.Center(), positionsScratch);
	}

	public Button GetTrashButton()
	{
		return workerUI.transform.Find("垃圾").GetComponent<Button>();
	}

	public void Shutdown()
	{
		UnityEngine.Object.Destroy(workerUI);
	}

	public void SetWorkerCounts(int workers, int maxWorkers)
	{
		personDesc.text = "Workers:\n" + workers + "/" + maxWorkers;
	}

	public void SetResidentCounts(int residents, int maxResidents)
	{
		residentDesc.text = "Residents:\n" + residents + "/" + maxResidents;
	}

	private void ResetAll()
	{
	}

	public void UpdateForNewSelection()
	{
		Cell cellSelected = GameUI.inst.GetCellSelected();
		if (cellSelected == null)
		{
			return;
		}
		residenceCache = null;
		rectTransformCache = null;
		workerUIDisplayCache = null;
		building = cellSelected.TopStructure;
		if (building == null)
		{
			building = cellSelected.TopSubStructure;
		}
		if (building != null)
		{
			titleText.text = building.FriendlyName;
			desc.text = building.Description;
			openCheckbox.isOn = building.IsOpen();
			residenceCache = building.GetComponent<IResidence>();
			workerUIDisplayCache = building.GetComponent<IWorkerUIDisplay>();
			homeCache = building.GetComponent<Home>();
			isHome = building.categoryHash == houseCategoryHash;
			isPath = building.categoryHash == pathCategoryHash;
			isCastleBlock = building.uniqueNameHash == castleBlockHash;
			isKeep = building.uniqueNameHash == keepHash;
			isRubble = building.uniqueNameHash == rubbleHash;
			isGranary = building.categoryHash == granaryCategoryHash;
			isWell = building.uniqueNameHash == wellHash;
		}
		// Read even when no building was found, and the marker mode always returns to Workers.
		rectTransformCache = GetComponent<RectTransform>();
		showType = ShowType.Workers;
	}

	public override void UpdateInternal(float dt)
	{
		base.UpdateInternal(dt);
		Cell cellSelected = GameUI.inst.GetCellSelected();
		if (cellSelected == null)
		{
			SetVisible(v: false);
			return;
		}
		// The building is re-resolved each frame, but the component caches and flags still come
		// from UpdateForNewSelection.
		building = cellSelected.TopStructure;
		if (building == null)
		{
			building = cellSelected.TopSubStructure;
		}
		// While the player holds a cursor object, this frame leaves markers, position and buttons
		// untouched.
		if (building != null && GameUI.inst.CursorObj == null)
		{
			// Markers are cleared and rebuilt every frame so they follow moving villagers, each
			// half a unit above its villager.
			MarkerDrawer.inst.Clear();
			if (showType == ShowType.Workers)
			{
				for (int i = 0; i < building.jobs.Count; i++)
				{
					if (building.jobs[i].employee != null)
					{
						MarkerDrawer.inst.AddPoint(building.jobs[i].employee.pos + new Vector3(0f, 0.5f, 0f));
					}
				}
			}
			else if (showType == ShowType.Residents && residenceCache != null)
			{
				List<Villager> residents = residenceCache.GetResidents();
				for (int j = 0; j < residents.Count; j++)
				{
					MarkerDrawer.inst.AddPoint(residents[j].pos + new Vector3(0f, 0.5f, 0f));
				}
			}
			MarkerDrawer.inst.Draw();
			// Camera distance 3 maps to 0 and 33 to 1. For example, distance 18 gives 0.5, and a
			// building of height 2 then gets lerp(0.5, 4.5, 0.5) = 2.5.
			float zoom = (Cam.inst.dist - 3f) / 30f;
			zoom = Mathf.Clamp01(zoom);
			float height = Mathf.Lerp(0.5f, 1.5f + building.size.y * 1.5f, zoom);
			// Half the footprint is added to the transform position, and the result is projected
			// into GameUI's canvas space.
			Vector3 position = building.transform.position + new Vector3(building.size.x * 0.5f, height, building.size.z * 0.5f);
			rectTransformCache.anchoredPosition = Mathff.WorldPosToScreen(position, GameUI.inst.rectT);
			// Defaults for an ordinary building; IWorkerUIDisplay and the category branches below
			// override them.
			bool showDemolish = true;
			bool showOpenClose = true;
			bool showCustomButton = false;
			bool showFindWorkers = true;
			bool showFindResidents = false;
			if (workerUIDisplayCache != null)
			{
				showDemolish = workerUIDisplayCache.ShowDemolish();
				showOpenClose = workerUIDisplayCache.ShowOpenClose();
				customButtonTitle.text = workerUIDisplayCache.CustomButtonTitle();
				customButtonText.text = workerUIDisplayCache.CustomButtonText();
				customButtonImage.sprite = workerUIDisplayCache.CustomButtonImage();
				customButtonImage.gameObject.SetActive(customButtonImage.sprite != null);
				showCustomButton = workerUIDisplayCache.ShowCustomButton();
			}
			personDesc.text = "工人:";
			residentDesc.text = string.Empty;
			// Keep, rubble, path and well get no worker text or find-workers button. Houses show
			// heads of household and residents, castle blocks show life, and others show a worker
			// count only when full yield needs workers.
			if (isKeep || isRubble || isPath || isWell)
			{
				showFindWorkers = false;
				personDesc.text = string.Empty;
			}
			else if (isHome)
			{
				personDesc.text = "Heads of Household:\n" + building.WorkersAllocated;
				residentDesc.text = "居民：";
				SetResidentCounts(homeCache.Residents.Count, homeCache.MaxResidents);
				showFindResidents = true;
			}
			else if (isCastleBlock)
			{
				showFindWorkers = false;
				personDesc.text = "Life: " + building.Life + "/" + building.ModifiedMaxLife;
			}
			else
			{
				if (building.WorkersForFullYield > 0)
				{
					SetWorkerCounts(building.WorkersAllocated, building.WorkersForFullYield);
				}
				else
				{
					personDesc.text = string.Empty;
				}
				if (isGranary)
				{
					showOpenClose = false;
				}
			}
			openCheckbox.gameObject.SetActive(showOpenClose);
			// Each visibility change is applied only when it differs from the current active
			// state.
			if (customButton.activeSelf != showCustomButton)
			{
				customButton.SetActive(showCustomButton);
			}
			if (GetTrashButton().gameObject.activeSelf != showDemolish)
			{
				GetTrashButton().gameObject.SetActive(showDemolish);
			}
			if (findWorkersButton.activeSelf != showFindWorkers)
			{
				findWorkersButton.SetActive(showFindWorkers);
			}
			if (findResidentsButton.activeSelf != showFindResidents)
			{
				findResidentsButton.SetActive(showFindResidents);
			}
		}
	}

	private void Trash()
	{
		Cell cellSelected = GameUI.inst.GetCellSelected();
		if (cellSelected == null)
		{
			return;
		}
		Building building = cellSelected.TopStructure;
		if (building == null)
		{
			building = cellSelected.TopSubStructure;
		}
		if (cellSelected != null && building != null)
		{
			Vector3 size = building.size;
			EffectsMan.inst.BuildPuff.CreateAndPlay(building.Center());
			World.inst.DemolishBuilding(building);
			// Downward shake of max(2, 0.75·x²), where x is the footprint width: width 1 gives 2,
			// and width 3 gives 6.75.
			Cam.inst.Shake(new Vector3(0f, -1f * Mathf.Max(2f, size.x * size.x * 0.75f), 0f));
			SfxSystem.inst.PlayFromBank("Demolish", building.Center());
			GameUI.inst.UpdateVisibilityForSelectedCellUI();
		}
	}
}

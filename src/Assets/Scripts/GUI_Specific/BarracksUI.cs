/*
 * Drives the barracks panel for the building on the selected cell. UpdateForNewSelection picks up
 * its Barracks component, and Update then mirrors that barracks every frame: pending count,
 * progress, status, whether train and cancel are available, and the cost tooltip. Update also
 * fades a looping training sound in and out. ShouldShow reports whether the selected cell's top
 * structure carries a Barracks.
 */
using Assets.Code;
using Assets.Code.Jobs;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BarracksUI : MonoBehaviour 
{
	public Button TrainButton;
	public Button CancelButton;
	public TextMeshProUGUI TrainCount;
	public TextMeshProUGUI Status;
	public Slider progressBar;
	public TooltipHook footmanCost;


	Barracks selectedBarracks = null;

	[HideInInspector]
	public List<ConscriptedJob> currentSoldiers;       // Soldiers being trained. Empty or full.


	ResourceAmount scratchHave     = new ResourceAmount();

	private SfxHandle trainingSound = new SfxHandle(null, 0f);


	void Start () 
	{
		TrainButton.onClick.AddListener(OnTrain);
		CancelButton.onClick.AddListener(OnCancel);
	}

	public void OnTrain()
	{
		selectedBarracks.AddTraining();
	}
	public void OnCancel()
	{
		selectedBarracks.CancelTraining();
	}
	public void UpdateForNewSelection()
	{
		Cell cell = GameUI.inst.GetCellSelected();

		// With no cell selected, the earlier selection is kept.
		if (cell == null)
		{
			return;
		}

		var building = cell.TopMostStructure;

		if (building != null)
		{
			selectedBarracks = building.GetComponent<Barracks>();
		}
	}
	void Update () 
	{
		// For example, 3 pending shows "+3", while 0 shows nothing.
		TrainCount.text = selectedBarracks.pendingTrainings > 0 ? "+" + selectedBarracks.pendingTrainings.ToString() : string.Empty;

		progressBar.gameObject.SetActive(selectedBarracks.training);
		progressBar.value = selectedBarracks.trainPercent;
        Status.text = selectedBarracks.GetStatus();

        // Training is allowed when housing isn't full and the player's plus the barracks' stored
        // armament is above zero; for example, 0 held and 1 stored enables it.
        TrainButton.interactable = !selectedBarracks.BarracksHousingMaxedOut() && Player.inst.Resources.Get(FreeResourceType.Armament) + selectedBarracks.resourcesStored.Get(FreeResourceType.Armament) > 0;
		CancelButton.gameObject.SetActive(selectedBarracks.training);


		// do this after all other logic
		// use get raw for now
		scratchHave.Set(FreeResourceType.Armament, selectedBarracks.resourcesStored.Get(FreeResourceType.Armament));
		// The tooltip compares footmanCost against the barracks' stored armament combined with the
		// player's gold.
		scratchHave.Set(FreeResourceType.Gold, Player.inst.Resources.Get(FreeResourceType.Gold));

		if (selectedBarracks.BarracksHousingMaxedOut())
		{
			footmanCost.toolTipText = "Cannot train more. At full capacity.";
		}
		else
		{
			footmanCost.toolTipText = selectedBarracks.footmanCost.NeedCost(scratchHave, " ");
		}

		// A new loop handle is requested only when the current one is inactive, and only while
		// training or still audible.
		if (!trainingSound.Active)
		{
			if (selectedBarracks.training || trainingSound.Volume > 0f)
			{
				trainingSound = SfxSystem.inst.PlayFromBank("Soldier_Training_LP", selectedBarracks.transform.position, null);
			}
		}

		if (selectedBarracks.training)
		{
			// Volume moves by unscaled delta time, so a full fade in or out takes about one second
			// regardless of time scale.
			trainingSound.Volume = Mathf.Clamp01(trainingSound.Volume + Time.unscaledDeltaTime);
		}
        else
        {
            trainingSound.Volume = Mathf.Clamp01(trainingSound.Volume - Time.unscaledDeltaTime);
        }
	}

	private void OnDisable()
	{
		// Zeroing the volume makes the sound fade in from silence the next time the panel is
		// active.
		trainingSound.Stop();
		trainingSound.Volume = 0f;
	}

	public bool ShouldShow()
	{
		Cell cell = GameUI.inst.GetCellSelected();
		if (cell == null)
		{
			return false;
		}

		var building = cell.TopMostStructure;
		if (building != null)
		{
			var barracks = building.GetComponent<Barracks>();
			if (barracks != null)
			{
				return true;
			}
		}

		return false;
	}
}

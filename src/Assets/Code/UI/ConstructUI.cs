/*
 * Floating panel for a building under construction on the selected cell. Each UpdateInternal reads
 * the cell's lowest constructing structure, draws markers over its assigned builders, and shows
 * progress, worker counts and the resources still needed. It also anchors itself beside the
 * building on screen. Trash demolishes a structure on the cell, and the find-builders button
 * frames the builders with the camera. Init must run once to hook up both buttons.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Assets;
using Assets.Code;

public class ConstructUI : UIWindowBase {

    public GameObject progressBar;
    public TextMeshProUGUI infoTextUI;
    public TextMeshProUGUI buildingTitle;
    public GameObject trashUI;
    public GameObject noBuilderUI;
    public TextMeshProUGUI resourceRemainingText;
    public TextMeshProUGUI remainingTitle;

	ResourceAmount EmptyAmount;
    public Button FindBuildersButton;

    Building building;

    ArrayExt<Vector3> positionsScratch = new ArrayExt<Vector3>(50);

    Vector3 remainingDisplayLeft;
    Vector3 remainingDisplayRight;
    Vector3 remainingDisplayCenter;

    public override void StartInternal() {
        base.StartInternal();
    }

    public void Init() {
        // Each call adds another listener, so calling Init again would run the trash or camera
        // action more than once per click.
        GetTrashButton().onClick.AddListener(Trash);
        FindBuildersButton.GetComponent<Button>().onClick.AddListener(FindBuildersButtonClicked);
    }

    public void Shutdown() {
        UnityEngine.Object.Destroy(gameObject);
    }

    public void SetWorkerCounts(int workers, int maxWorkers) {
        infoTextUI.SetText("{0} / {1}", workers, maxWorkers);
    }
    public float percent {
        get {
            return progressBar.GetComponent<Slider>().value;
        }
        set {
            progressBar.GetComponent<Slider>().value = value;
        }
    }

    public Button GetTrashButton() {
        return trashUI.GetComponent<Button>();
    }

    public override void UpdateInternal(float dt) {
        base.UpdateInternal(dt);

        Cell selectedCell = GameUI.inst.GetCellSelected();
        // The panel is hidden here only when no cell is selected. With a cell but no constructing
        // building, or while GameUI.CursorObj is set, it is left as it is.
        if (selectedCell == null) {
            SetVisible(false);
            return;
        }

        building = selectedCell.LowestConstructingStructure;

        if (building != null && GameUI.inst.CursorObj == null) {
            if (!building.IsBuilt()) {

				// Markers are redrawn every frame because Graphics draw calls last only one frame;
				// each marker sits half a unit above a builder.
				MarkerDrawer.inst.Clear();
				for (int i = 0; i < building.jobs.Count; i++) {
					if (building.jobs[i].employee != null) {
						MarkerDrawer.inst.AddPoint(building.jobs[i].employee.pos + new Vector3(0, 0.5f, 0));
					}
				}
				MarkerDrawer.inst.Draw();
                percent = building.constructionProgress;
                SetWorkerCounts(building.WorkersAllocated, building.BuildAllowedWorkers);
                buildingTitle.text = building.FriendlyName;

                ResourceAmount remaining = building.ResourcesNotCollected();
                // Gold is zeroed so it never appears in the waiting list.
                remaining.Set(FreeResourceType.Gold, 0);
                resourceRemainingText.text = remaining.ToString(Environment.NewLine);
                remainingTitle.text = "Waiting for...";
                if (remaining <= EmptyAmount) {
                    remainingTitle.text = "Finishing up...";
                }

                noBuilderUI.SetActive(Player.inst.AvailableWorkers() <= 0 && building.GetWorkerPercent() <= 0f);
            }

            // The keep cannot be trashed. SetActive is called only when the state actually
            // changes.
            bool noTrash = building.UniqueName == "keep";
            if (GetTrashButton().gameObject.activeSelf != !noTrash) {
                GetTrashButton().gameObject.SetActive(!noTrash);
            }

            // Offsets from the building's position by half its size along x and z, and by 1 plus
            // half its height upward, then converts that point to a position in GameUI's rect.
            Vector3 bottomRightFront = building.transform.position + new Vector3(building.size.x * 0.5f, 1 + building.size.y * 0.5f, building.size.z * 0.5f);
            Vector2 screenPos = Mathff.WorldPosToScreen(bottomRightFront, GameUI.inst.rectT);
            GetComponent<RectTransform>().anchoredPosition = screenPos;
        }
    }

    private void Trash() {
        Cell selectedCell = GameUI.inst.GetCellSelected();
        if (selectedCell == null) {
            return;
        }
        // The target is the cell's top structure or, failing that, its top substructure. It is
        // chosen separately from the building the panel shows.
        Building structureToTrash = selectedCell.TopStructure;
        if (structureToTrash == null) {
            structureToTrash = selectedCell.TopSubStructure;
        }

        if (selectedCell != null && structureToTrash != null) {
            Vector3 size = structureToTrash.size;
            World.inst.DemolishBuilding(structureToTrash);
            // Shake grows with footprint: a size.x of 1 gives 0.75, which is raised to the minimum
            // of 2, and a size.x of 3 gives 6.75. The shake is always downward.
            Cam.inst.Shake(new Vector3(0, -1 * Mathf.Max(2, size.x * size.x * 0.75f), 0));
            SfxSystem.inst.PlayFromBank("Demolish", structureToTrash.Center());
            SetVisible(false);
            GameUI.inst.UpdateVisibilityForSelectedCellUI();
        }
    }

    void FindBuildersButtonClicked() {
        SfxSystem.PlayUiSelect();
        // Reuses the scratch list and relies on the building set by the latest UpdateInternal.
        positionsScratch.ClearFast();
        for (int i = 0; i < building.jobs.Count; i++) {
            if (building.jobs[i].employee != null) {
                positionsScratch.Add(building.jobs[i].employee.pos);
            }
        }
        Cam.inst.BringIntoView(building.Center(), positionsScratch);
    }
}

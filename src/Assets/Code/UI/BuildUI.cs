/*
 * Builds the building-selection panel at startup: four tabs are instantiated from tabPrefab and
 * filled with buttons for Building prefabs, then all are hidden and Castle is shown. A static inst
 * lets other code slide the panel in or out with SetVisible or switch tabs with SetTabActive, by
 * reference or by title. SetTabActive hides the tab held in currActiveTab before showing and
 * recording the new one, so switching through it never leaves two tabs shown.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BuildUI : MonoBehaviour {
    /// <summary>
    /// Assigned in Awake so other scripts can reach the panel from their own Start, before this
    /// Start has built the tabs.
    /// </summary>
    public static BuildUI inst;

    public Building townSquarePrefab;
    public Building housePrefab;
    public Building roadPrefab;
    public Building bridgePrefab;
    public Building farmPrefab;
    public Building quarryPrefab;
    public Building foresterPrefab;
    public Building smallGranaryPrefab;
    public Building granaryPrefab;
    public Building wellPrefab;
    public Building windmillPrefab;
    public Building largeHousePrefab;
    public Building churchPrefab;
    public Building tavernPrefab;
    public Building herbalistPrefab;
    public Building smallStockpilePrefab;
    public Building pierPrefab;
    public Building charcoalMakerPrefab;
    public Building manorPrefab;
    public Building buildersGuildPrefab;
    public Building bakerPrefab;
    public Building ironMinePrefab;
    public Building blacksmithPrefab;
    public Building moatPrefab;
    public Building masonPrefab;
    public Building marketPrefab;
    public Building destructionCrewPrefab;
    public Building library;
    public Building leviStatue;
    public Building keepPrefab;
    public Building gatePrefab;
    public Building castleBlock;
    public Building archeryTower;
    public Building ballistaTower;
    public Building throneRoom;
    public Building chamberOfWarRoom;
    public Building greatHall;
    public Building barracks;
    public Building orchardPrefab;
    public Building stockpilePrefab;

    public BuildTab tabPrefab;

    public SlideAnim anim;
    /// <summary>
    /// Mirrors the last SetVisible call; false until one is made.
    /// </summary>
    bool visible;

    /// <summary>
    /// Kept in creation order; SetTabActive(string) searches it by title.
    /// </summary>
    List<BuildTab> tabs = new List<BuildTab>();

    /// <summary>
    /// Null until the first SetTabActive; holds the tab currently shown.
    /// </summary>
    BuildTab currActiveTab;

    float currX = 0;
    void Awake() {
        inst = this;
    }

    void Start() {

        inst = this;
        var castle = AddTab("Castle");
        var town = AddTab("Town");
        var food = AddTab("Food");
        var industry = AddTab("Industry");

        // Each button gets a building prefab, a second prefab (null for the keep, chamberOfWarRoom
        // for the ballista tower, moat and barracks, keepPrefab for every other button) and its
        // own Vector3.
        castle.AddButton(keepPrefab, null, new Vector3(.4f, .4f, .4f));
        castle.AddButton(gatePrefab, keepPrefab, new Vector3(.4f, .4f, .4f));
        castle.AddButton(castleBlock, keepPrefab, new Vector3(.8f, .8f, .8f));
        castle.AddButton(archeryTower, keepPrefab, new Vector3(1f, 1f, 1f));
        castle.AddButton(ballistaTower, chamberOfWarRoom, new Vector3(1f, 1f, 1f));
        castle.AddButton(throneRoom, keepPrefab, new Vector3(.4f, .4f, .4f));
        castle.AddButton(chamberOfWarRoom, keepPrefab, new Vector3(.4f, .4f, .4f));
        castle.AddButton(greatHall, keepPrefab, new Vector3(.4f, .4f, .4f));
        castle.AddButton(moatPrefab, chamberOfWarRoom, new Vector3(1f, 1f, 1f));
        castle.AddButton(barracks, chamberOfWarRoom, new Vector3(.4f, .4f, .4f));

        town.AddButton(roadPrefab, keepPrefab, Vector3.one);
        town.AddButton(bridgePrefab, keepPrefab, Vector3.one);
        town.AddButton(housePrefab, keepPrefab, Vector3.one);
        town.AddButton(wellPrefab, keepPrefab, Vector3.one);
        town.AddButton(largeHousePrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        town.AddButton(manorPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        town.AddButton(churchPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        town.AddButton(library, keepPrefab, new Vector3(.5f, .5f, .5f));
        town.AddButton(townSquarePrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        town.AddButton(tavernPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        town.AddButton(herbalistPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        town.AddButton(pierPrefab, keepPrefab, new Vector3(0.5f, 0.5f, 0.5f));
        town.AddButton(leviStatue, keepPrefab, new Vector3(.65f, .65f, .65f));

        food.AddButton(farmPrefab, keepPrefab, new Vector3(.8f, .8f, .8f));
        food.AddButton(orchardPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        food.AddButton(smallGranaryPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        food.AddButton(granaryPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        food.AddButton(windmillPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        food.AddButton(bakerPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        food.AddButton(marketPrefab, keepPrefab, new Vector3(.5f, .5f, .5f));

        industry.AddButton(quarryPrefab, keepPrefab, Vector3.one);
        industry.AddButton(foresterPrefab, keepPrefab, Vector3.one);
        industry.AddButton(smallStockpilePrefab, keepPrefab, new Vector3(.7f, .7f, .7f));
        industry.AddButton(stockpilePrefab, keepPrefab, new Vector3(.5f, .5f, .5f));
        industry.AddButton(charcoalMakerPrefab, keepPrefab, new Vector3(.75f, .75f, .75f));
        industry.AddButton(ironMinePrefab, keepPrefab, new Vector3(.85f, .85f, .85f));
        industry.AddButton(blacksmithPrefab, keepPrefab, new Vector3(.6f, .6f, .6f));
        industry.AddButton(masonPrefab, keepPrefab, new Vector3(.6f, .6f, .6f));
        industry.AddButton(destructionCrewPrefab, keepPrefab, new Vector3(.6f, .6f, .6f));

        // Called only after each tab has received all of its buttons.
        castle.CenterButtons();
        town.CenterButtons();
        food.CenterButtons();
        industry.CenterButtons();

        // Every tab is hidden first, so after SetTabActive(castle) Castle is the only one shown
        // and is recorded as currActiveTab.
        industry.Visible = false;
        food.Visible = false;
        castle.Visible = false;
        town.Visible = false;

        SetTabActive(castle);
    }
    public bool Visible {
        get {
            return visible;
        }
    }

    /// <summary>
    /// Calls anim.Play even when b equals the current state.
    /// </summary>
    public void SetVisible(bool b) {

        visible = b;
        anim.Play(visible ? SlideAnim.PlayMode.IN : SlideAnim.PlayMode.OUT);
    }

    // Update is called once per frame
    void Update() {

    }


    public void SetTabActive(BuildTab tab) {

        // Unity's bool conversion is false for null or destroyed objects, so the first call, with
        // nothing active yet, skips the hide.
        if (currActiveTab) {

            currActiveTab.Visible = false;
        }

        currActiveTab = tab;
        currActiveTab.Visible = true;
    }

    public void SetTabActive(string t) {

        // The first tab whose title matches exactly wins; an unknown title leaves the current tab
        // unchanged.
        for (int i = 0; i < tabs.Count; i++) {

            if (tabs[i].title == t) {

                SetTabActive(tabs[i]);
                break;
            }
        }
    }

    BuildTab AddTab(string titleText) {
        var tab = Instantiate(tabPrefab);
        tab.title = titleText;
        // Passing false keeps the prefab's local position, rotation and scale under this panel
        // instead of preserving its world placement.
        tab.transform.SetParent(transform, false);

        tabs.Add(tab);
        return tab;
    }


}

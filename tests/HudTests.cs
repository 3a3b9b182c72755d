/*
 * Facts build a town from StartTests.NewTownOnEasy and check the HUD through "show" dumps:
 * selection panels, the advisor issue button and its messages, the food report, a road tooltip and
 * floating texts. NewTown first switches to a new data folder through SaveTests.NewDataFolder, so
 * no earlier saves carry over; Run continues the current run and joins the dumps of every line.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Jobs H1-H4: the selection panels, the kingdom log and advisors, the food report, floating texts.
public class HudTests
{
    static string Run(params string[] lines) { return string.Concat(lines.Select(Program.Act)); }

    static string NewTown(params string[] more)
    {
        SaveTests.NewDataFolder();
        return StartTests.Play(StartTests.NewTownOnEasy.Concat(more).ToArray());
    }

    [Fact]
    public void H1_ClicksOpenTheKeepTileAndVillagerPanelsAndARightClickDeselects()
    {
        string keep = NewTown("key Alpha3", "frames 600", "key Alpha1", "show"); // the founding click left the keep selected: built now
        Assert.Contains("WorkerUI/titleText: Keep", keep);
        Assert.Contains("OutputUI/title: Prestige:", keep);
        Assert.DoesNotContain("OutputUI/", Run("rightclick", "frames 3", "show")); // the output panel goes with the selection
        // A click on an empty grassland cell shows the tile panel and no worker panel.
        string tile = Run("mouse 36 30", "click", "frames 3", "show");
        Assert.Contains("TileInfoUI/title: Grassland", tile);
        Assert.DoesNotContain("WorkerUI/", tile);
        string none = Run("rightclick", "frames 3", "show");
        Assert.DoesNotContain("TileInfoUI/", none);
        Assert.DoesNotContain("WorkerUI/", none);
        Run("key Space"); // paused: the villager stays under the pointer
        Villager v = Player.inst.Workers.data[0];
        // The pointer goes half a cell back from the villager's position. Invariant formatting
        // keeps a decimal point whatever the culture is.
        string person = Run(FormattableString.Invariant($"mouse {v.pos.x - 0.5f} {v.pos.z - 0.5f}"), "click", "frames 3", "show");
        Assert.Contains("PersonUI/nameText: " + v.name, person);
        // Age is the time alive divided by the year length, truncated: 1.9 years shows as 1.
        Assert.Contains("PersonUI/desc: Age: " + (int)(v.timeAlive / Weather.inst.TimeInYear()), person);
    }

    [Fact]
    public void H2_TheKeepsAdvisorIssueRaisesTheButtonThatOpensTheAdvisors()
    {
        NewTown("key Alpha3", "frames 800"); // no food for 45 s: the food advisor speaks up
        Assert.True(BuildingIssueButton.inst.gameObject.activeSelf);
        // Opening the advisors hides the issue button; advisor 0 gives the food message, and the
        // kingdom log starts with the year-one entry.
        string shown = Run("press BuildingIssueButton.OnClick", "frames 2", "press AdvisorUI.OnAdvisorClicked 0", "frames 2", "show");
        Assert.False(BuildingIssueButton.inst.gameObject.activeSelf);
        Assert.Contains("AdvisorUI/messageTxt: 陛下，平民们正在挨饿！", shown);
        Assert.Contains("KingdomLog/Content/LogEntry(Clone)/text: - Year 1 -", shown);
        Assert.Contains("AdvisorUI/messageTxt: 日安，陛下，我们用修路", Run("press AdvisorUI.OnAdvisorClicked 1", "frames 2", "show"));
    }

    [Fact]
    public void H3_HoveringTheFoodCountShowsLastYearsFoodReport()
    {
        NewTown();
        // The report stays hidden until the food count is hovered. In a new town no farm has
        // produced yet, so it reads zero food from farms.
        Assert.DoesNotContain("Last Year's Report", Run("show"));
        string shown = Run("press FoodInfo.OnPointerEnter", "frames 2", "show");
        Assert.Contains("Last Year's Report:", shown);
        Assert.Contains("+ 0 food from farms", shown);
    }

    // A house's panel shows what it has and wants as tiles; hovering the road tile shows its tooltip.
    [Fact]
    public void H3_HoveringAHousesRoadTileShowsItsTooltip()
    {
        Cell plot = BuildingTests.RoadAndHouse();
        // The click lands 0.4 back from the house cell's coordinates so that it hits the house.
        StartTests.ClickOn(FormattableString.Invariant($"mouse {plot.x - 0.4f} {plot.z - 0.4f}"), "titleText: House");
        string shown = Run("press OutputUI.OutputTileUi.roadTt.OnPointerEnter", "frames 2", "show");
        Assert.Contains("Tooltip/tipText: Has road access | +8 happiness!", shown);
        // Pointer exit removes the tooltip again.
        Assert.DoesNotContain("Tooltip/", Run("press OutputUI.OutputTileUi.roadTt.OnPointerExit", "frames 2", "show"));
    }

    [Fact]
    public void H4_ClosingTheKeepFloatsAClosedTextOverIt()
    {
        NewTown("key Alpha3", "frames 600"); // the keep, selected by the founding click, is built
        // The keep is built and still selected, so this checkbox closes the keep.
        Run("press WorkerUI.openCheckbox", "frames 3");
        Assert.False(Player.inst.keep.GetComponent<Building>().IsOpen());
        // Single requires exactly one text reading "Closed", and it must float above the ground.
        TMPro.TMP_Text text = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Single(t => t.text == "Closed");
        Assert.True(text.transform.position.y > 0f);
    }

    [Fact]
    public void H4_AForestersYieldRisesOverItAsAPlusText()
    {
        StartTests.Play(ProductionTests.Town.Concat(ProductionTests.Road(35, 27)).Concat(ProductionTests.Build("Industry", "forester", 34, 27)).ToArray());
        string shown = "";
        // Polls up to 200 times, three frames each, until a plus-text appears.
        for (int i = 0; i < 200 && !shown.Contains("Resource(Clone): +"); i++) shown = Run("frames 3", "show");
        Assert.Matches(@"resourceText\(Clone\)/Resource\(Clone\): \+\d+ Wood", shown);
        // Follows the first text ending in " Wood" for ten frames; its height must grow.
        Transform text = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().First(t => t.text.EndsWith(" Wood")).transform;
        float y = text.position.y;
        Run("frames 10");
        Assert.True(text.position.y > y);
    }
}

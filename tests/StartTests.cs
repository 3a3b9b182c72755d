using System.Linq;
using Xunit;

// The jobs, played through the start's own scene and actions, as a player would.
public class StartTests
{
    // Builds the scene and plays the lines; returns what they printed.
    public static string Play(params string[] lines)
    {
        Scene.Build();
        return string.Concat(lines.Select(Program.Act));
    }

    // The example's way to a new game on Easy with the keep founded at cell 30,30.
    public static readonly string[] NewTownOnEasy = {
        "seed 1", "frames 5", "press MainMenuMode.OnClickedNew", "press MainMenuMode.OnClickedEasyMode", "frames 5",
        "press MainMenuMode.OnClickedStartMap", "frames 5", "press MainMenuMode.OnClickedAcceptNameBanner", "frames 60",
        "press GameUI.OnShowBuildTabClicked Castle", "frames 5", "press GameUI.OnBuild keep", "frames 20",
        "mouse 30 30", "frames 2", "click", "frames 150" };

    [Fact]
    public void FoundingTheKeepByMouseBringsItsVillagersAndYearOne()
    {
        string shown = Play(NewTownOnEasy.Concat(new[] { "show" }).ToArray());
        Assert.NotNull(Player.inst.keep);
        Assert.Equal(1, Player.inst.CurrYear);
        Assert.Equal(Player.inst.InitialWorkers, Player.inst.Workers.Count);
        Assert.Contains("woodTextUI: " + Player.inst.Resources.Get(FreeResourceType.Tree), shown);
        Assert.Contains("- Year 1 -", shown);
    }
}

using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// The jobs, played through the start's own scene and actions, as a player would.
public class StartTests
{
    // The game's static counters as a fresh process has them (the frame phases that jobs, homes and towers take in turn),
    // taken when the tests load, before any test.
    static (FieldInfo field, object value)[] FirstValues;

    [ModuleInitializer]
    internal static void TakeFirstValues()
    {
        FirstValues = typeof(Player).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => !f.IsLiteral && !f.IsInitOnly && f.FieldType.IsPrimitive).Select(f => (f, f.GetValue(null))).ToArray();
    }

    // Builds the scene as a fresh run of the start would and plays the lines; returns what they printed.
    public static string Play(params string[] lines)
    {
        foreach (var (field, value) in FirstValues) field.SetValue(null, value);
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

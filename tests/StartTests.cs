using System;
using System.IO;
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

    /// <summary>
    /// Runs once when the test assembly loads, before any test, so the values are those of a fresh
    /// process.
    /// </summary>
    [ModuleInitializer]
    internal static void TakeFirstValues()
    {
        // Open generic types are skipped because their static fields cannot be read without type
        // arguments. Only primitive statics that are neither const nor readonly are kept, since
        // only those can be set back.
        FirstValues = typeof(Player).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => !f.IsLiteral && !f.IsInitOnly && f.FieldType.IsPrimitive).Select(f => (f, f.GetValue(null))).ToArray();
    }

    // Builds the scene as a fresh run of the start would and plays the lines; returns what they printed.
    public static string Play(params string[] lines)
    {
        // Puts every such static back to its first value, so a test starts as a fresh process
        // would, whatever earlier tests in the same process left.
        foreach (var (field, value) in FirstValues) field.SetValue(null, value);
        Scene.Build();
        return string.Concat(lines.Select(Program.Act));
    }

    // Loads the town of tests/data/town (saved in play by tests/data/town.txt: year 34, the keep at 36,27, a throne room at 32,24,
    // the top tax, 5 villagers all at work, 50 wood, 60 stone, 60 gold) through the main menu, from a fresh data folder; plays the lines.
    public static string FromSave(params string[] lines) { return FromSave("town", lines); }

    // The same from the save named (tests/data/city: see city.txt; tests/data/crowd: see crowd.txt).
    public static string FromSave(string save, string[] lines)
    {
        // Each call starts from a new data folder; the save's files are copied into Saves/<name>
        // there.
        string slot = Path.Combine(SaveTests.NewDataFolder(), "Saves", save);
        Directory.CreateDirectory(slot);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data", save)))
            File.Copy(file, Path.Combine(slot, Path.GetFileName(file)));
        // Seed 2 fixes the draws, so the loaded town plays the same on every run.
        return Play(new[] { "seed 2", "frames 5", "press MainMenuMode.OnClickedLoad", "frames 2", "press SaveLoadOption.clickable", "frames 30" }.Concat(lines).ToArray());
    }

    // Clicks at the cell until the panel with that line shows (a villager passing under the pointer takes the click); returns it.
    public static string ClickOn(string mouse, string panel)
    {
        string shown = "";
        // At most 10 tries. The last output comes back even if the panel never showed, so the
        // caller's assert fails with it.
        for (int i = 0; i < 10 && !shown.Contains(panel); i++)
            shown = string.Concat(new[] { "rightclick", "frames 7", mouse, "click", "frames 3", "show" }.Select(Program.Act));
        return shown;
    }

    // Closes the building under the pointer in its WorkerUI: its workers go idle (builders are idle villagers only).
    public static void Close(string mouse, string title)
    {
        Assert.Contains("titleText: " + title, ClickOn(mouse, "titleText: " + title));
        // Unchecking the box closes the building; the right-click then dismisses its panel.
        foreach (string line in new[] { "press WorkerUI.openCheckbox false", "frames 3", "rightclick", "frames 2" }) Program.Act(line);
    }

    // In the town save: both farms, the quarry at 41,29 and the forester closed in their WorkerUIs, three villagers are idle, free to build.
    public static void FreeBuildersInTheSave()
    {
        foreach (var (mouse, title) in new[] { ("37.5 24.5", "Farm"), ("38.5 32.5", "Farm"), ("41.2 29.2", "Quarry"), ("34.2 27.2", "Forester") })
            Close("mouse " + mouse, title);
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

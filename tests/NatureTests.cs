using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// Group E, nature and hazards: seasons and weather, trees, birds and clouds, fires, music and sound.
// StartTests.Play builds the scene and plays the first lines; Then plays on in the same game.
public class NatureTests
{
    /// <summary>
    /// The new-town lines first, then those given.
    /// </summary>
    static string[] Town(params string[] more) { return StartTests.NewTownOnEasy.Concat(more).ToArray(); }

    /// <summary>
    /// Returns the lines' output joined, for panel checks.
    /// </summary>
    static string Then(params string[] lines) { return string.Concat(lines.Select(Program.Act)); }

    /// <summary>
    /// Sources with no clip are skipped before the name is read.
    /// </summary>
    static bool Playing(string clip) { return Object.FindObjectsOfType<AudioSource>().Any(a => a.isPlaying && a.clip && a.clip.name == clip); }

    [Fact]
    public void SummerRainsOnKey2ThenWinterSnowsThenANewYear()
    {
        // Speed 3; in summer the 2 key (then 3 again) orders heavy rain, which falls after the summer's first 20 s.
        StartTests.Play(Town("key Alpha3", "key Alpha2", "key Alpha3", "frames 450"));
        Assert.Equal(Weather.WeatherType.HeavyRain, Weather.CurrentWeather);
        Assert.True(CloudSystem.inst.stormAlpha > 0.5f); // storm clouds came with it
        Then("frames 600"); // winter: it snows and the trees rest
        Assert.Equal(Weather.Season.Winter, Weather.inst.season);
        Assert.Equal(Weather.WeatherType.Snow, Weather.CurrentWeather);
        int trees = TreeSystem.inst.GetTreeCount();
        Then("frames 220");
        Assert.Equal(1f, TerrainGen.inst.snowFade); // the land lies under snow
        Assert.Equal(trees, TreeSystem.inst.GetTreeCount());
        // Private field, read by reflection: a rename breaks this test.
        float backlog = (float)typeof(TreeGrowth).GetField("cellsPerTick", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TreeGrowth.inst);
        Assert.True(backlog <= 50, "cells to tick at once: " + backlog); // no more than a frame's share waits for the spring
        string shown = Then("frames 200", "show"); // the next summer
        Assert.Equal(2, Player.inst.CurrYear);
        Assert.Contains("KingdomLog/Content/LogEntry(Clone)/text: - Year 2 -", shown);
        Assert.True(TerrainGen.inst.snowFade < 1f); // the snow melts
    }

    // In the saved town's farms, each heavy rain that reaches them (5 s after it starts) floods each one on a 1 in 4 roll
    // (Field.OnWeatherChanged): the player orders heavy rain (2) and then none (0) over and over until one floods.
    [Fact]
    public void HeavyRainFloodsAFarmAndStopsItsYield()
    {
        StartTests.FromSave("key Alpha3");
        Field[] farms = Object.FindObjectsOfType<Field>();
        // A cycle of 10 steps, 80 frames: heavy rain on the first step, clear weather on the last,
        // speed 3 between. At most 600 steps.
        for (int i = 0; i < 600 && farms.All(f => ((IOutputInfo)f).GetError() == null); i++)
            Then(i % 10 == 0 ? "key Alpha2" : i % 10 == 9 ? "key Alpha0" : "key Alpha3", "frames 8");
        Field flooded = farms.First(f => ((IOutputInfo)f).GetError() != null);
        Assert.Equal(Weather.Season.Summer, Weather.inst.season);
        Assert.Equal("由于暴雨造成水淹。丰收损失。", ((IOutputInfo)flooded).GetError());
        Then("frames 2");
        // Two frames for the flood to pause the yield.
        Assert.True(flooded.GetComponent<Building>().PauseYield);
    }

    [Fact]
    public void TreesSpreadBirdsLandOnThemAndCloudsDrift()
    {
        StartTests.Play(Town("key Alpha3"));
        int trees = TreeSystem.inst.GetTreeCount();
        FieldInfo data = typeof(CloudSystem).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance);
        // The sum is taken before play, to show afterwards that the puffs changed.
        float clouds = ((Vector4[])data.GetValue(CloudSystem.inst)).Sum(v => v.x); // the sizes of the cloud puffs
        Then("frames 450");
        // treeData holds more slots than trees: only the first GetTreeCount are live.
        TreeSystem.TreeData[] all = TreeSystem.inst.treeData.Take(TreeSystem.inst.GetTreeCount()).ToArray();
        Assert.True(all.Length > trees);
        Assert.True(all.Length <= TreeGrowth.inst.MaxTreesOnMap);
        Assert.Contains(Object.FindObjectsOfType<Bird>(), b => all.Any(t => Vector3.Distance(t.pos, b.transform.position) < 1f)); // perched
        Assert.NotEqual(clouds, ((Vector4[])data.GetValue(CloudSystem.inst)).Sum(v => v.x));
    }

    [Fact]
    public void AFireSpreadsBurnsTheWoodAndVillagersFetchWaterToFightIt()
    {
        // A fire starts in the wood nearest the keep (as lightning, a torch or a dragon start one: FireManager.StartFireAt).
        StartTests.Play(Town("key Alpha3"));
        Vector3 keep = new Vector3(31, 0, 31);
        Cell wood = null;
        // The whole grid is scanned. The strict < keeps the first cell found among equally near
        // ones.
        for (int x = 0; x < World.inst.GridWidth; x++)
            for (int z = 0; z < World.inst.GridHeight; z++)
            {
                Cell c = World.inst.GetCellData(x, z);
                if (c.TreeAmount > 0 && (wood == null || Vector3.Distance(c.Center, keep) < Vector3.Distance(wood.Center, keep)))
                    wood = c;
            }
        Assets.Code.FireManager.inst.StartFireAt(wood);
        // The fire started is taken to be the cell's busy object; the cast fails otherwise.
        Fire fire = (Fire)wood.busyObj;
        Then("frames 20");
        Assert.True(fire.FullOfFighters()); // villagers dropped their work for its fire fighting jobs
        Then("frames 260"); // past the longest burn (15 s)
        Assert.True(fire.life < 1f); // water reached it
        Assert.Equal(0, wood.TreeAmount); // burnt away
        Assert.True(Assets.Code.FireManager.inst.fireContainer.GetComponentsInChildren<Fire>().Count(f => f.Cell != wood) > 0); // spread
    }

    // In heavy rain lightning strikes at random, and in a town of more than 20 a strike on a tree or a building, with a building
    // near, starts a fire. The town of tests/data/city has 45 villagers; each summer the 2 key (then 3) orders heavy rain.
    [Fact]
    public void LightningInHeavyRainSetsATownOfMoreThanTwentyOnFire()
    {
        // The seed fixes the lightning rolls.
        StartTests.FromSave("city", new[] { "key Alpha3", "seed 2" });
        FieldInfo madeFire = typeof(Weather).GetField("lightningMadeFire", BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < 1500 && !(bool)madeFire.GetValue(Weather.inst); i++)
            Then(Weather.inst.season == Weather.Season.Summer && Weather.CurrentWeather != Weather.WeatherType.HeavyRain && i % 20 == 0 ? "key Alpha2" : "key Alpha3", "frames 20");
        Assert.True((bool)madeFire.GetValue(Weather.inst));
        Assert.Equal(Weather.WeatherType.HeavyRain, Weather.CurrentWeather);
        Assert.True(Player.inst.TotalWorkers() > 20);
        Assert.NotEmpty(Assets.Code.FireManager.inst.fireContainer.GetComponentsInChildren<Fire>());
    }

    [Fact]
    public void MusicGoesFromTheMenuThroughTheIntroToLayersByTheTown()
    {
        // Take(7) and Skip(8) leave out the eighth line: the accept press, played by hand below
        // with a frame after it.
        StartTests.Play(StartTests.NewTownOnEasy.Take(7).ToArray()); // up to the name and banner
        MusicSystem music = MusicSystem.inst;
        Assert.True(music.mainMenuMusic.isPlaying);
        Assert.Equal(0f, music.Layer[0].volume);
        Then("press MainMenuMode.OnClickedAcceptNameBanner", "frames 1");
        Assert.True(Playing("intro")); // from the sound bank, on a channel of its own
        Then(StartTests.NewTownOnEasy.Skip(8).ToArray());
        Assert.False(music.mainMenuMusic.isPlaying);
        Assert.Equal(new[] { "Track1", "Track2", "Track3", "Track4" }, music.Layer.Select(l => l.clip.name));
        Assert.Equal(new[] { 1f, 1f, 0f, 0f }, music.Layer.Select(l => l.volume)); // the keep in view: the base and middle layers, no winter layer
        Then("key Escape", "frames 40"); // the pause menu: the menu music alone
        Assert.True(music.mainMenuMusic.isPlaying);
        Assert.Equal(new[] { 0f, 0f, 0f, 0f }, music.Layer.Select(l => l.volume));
    }
}

/*
 * Drives saving, loading, autosave, settings and sending a broken save through the game's own
 * menus, using Program.Act lines and StartTests.Play for fresh runs. Each test first points
 * GAME_DATA_PATH at a new temp folder, then checks the Saves folders and files written there
 * against the UI text that the show line prints. Several tests span two runs: one writes a save or
 * settings, the next builds a fresh scene and reads them back. Helpers rewrite a save into an
 * older blacksmith format and catch an upload on a local HTTP listener.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Assets.Code.UI;
using UnityEngine;
using Xunit;

// Jobs G1-G5: saving and loading through the pause and main menus, autosave, settings, sending a save.
public class SaveTests
{
    // Saves go under a fresh folder for each test (Application.persistentDataPath).
    internal static string NewDataFolder()
    {
        // A new Guid per call keeps each test's files apart; the folder itself is not created
        // here.
        string dir = Path.Combine(Path.GetTempPath(), "j15-" + Guid.NewGuid());
        Environment.SetEnvironmentVariable("GAME_DATA_PATH", dir);
        return dir;
    }

    /// <summary>
    /// Plays lines in the current scene without rebuilding it, unlike StartTests.Play, and joins
    /// what each line prints.
    /// </summary>
    static string Run(params string[] lines) { return string.Concat(lines.Select(Program.Act)); }

    /// <summary>
    /// Finds a listed slot by its shown title; First throws if no option has that title.
    /// </summary>
    static SaveLoadOption Slot(string title) { return UnityEngine.Object.FindObjectsOfType<SaveLoadOption>().First(o => o.title.text == title); }

    /// <summary>
    /// Opens the pause menu and its save list, presses a SaveLoadOption, which the tests rely on to
    /// write a new slot, then gives the write 5 frames.
    /// </summary>
    static readonly string[] SaveNew = { "key Escape", "press MainMenuMode.OnClickedSave", "frames 2", "press SaveLoadOption.clickable", "frames 5" };

    [Fact]
    public void G1_SaveMakesASlotListedWithItsTownThenOverwritesAndDeletesItAfterConfirming()
    {
        string dir = NewDataFolder();
        StartTests.Play(StartTests.NewTownOnEasy.Concat(SaveNew).ToArray());
        // Assert.Single both checks that exactly one slot folder was made and returns its path.
        string slot = Assert.Single(Directory.GetDirectories(dir + "/Saves"));
        Assert.True(File.Exists(slot + "/world") && File.Exists(slot + "/summary") && File.Exists(slot + "/cover"));

        // Reopening the save list shows the slot's summary: town name, citizens, year and wood.
        string list = Run("frames 30", "key Escape", "press MainMenuMode.OnClickedSave", "frames 2", "show");
        Assert.Contains("LoadSaveOption(Clone)/title: New Kingdom", list);
        Assert.Contains("5 Citizens", list);
        Assert.Contains("Year: 1", list);
        Assert.Contains("resources: " + Player.inst.Resources.Get(FreeResourceType.Tree) + " Wood", list);

        DateTime before = File.GetLastWriteTimeUtc(slot + "/summary");
        Slot("New Kingdom").clickable.onClick.Invoke();
        Assert.Equal(before, File.GetLastWriteTimeUtc(slot + "/summary")); // not before the confirmation
        // After yes, the same folder is rewritten in place rather than a second slot being added,
        // with a later summary write time.
        Run("press SaveLoadUI.saveConfirmation.yesButton", "frames 5");
        Assert.Equal(slot, Assert.Single(Directory.GetDirectories(dir + "/Saves")));
        Assert.True(File.GetLastWriteTimeUtc(slot + "/summary") > before);

        Run("key Escape", "press MainMenuMode.OnClickedSave", "frames 2");
        // Delete also asks first: the folder stays until the delete confirmation's yes.
        Slot("New Kingdom").deleteButton.onClick.Invoke();
        Assert.True(Directory.Exists(slot));
        string after = Run("press SaveLoadUI.deleteConfirmation.yesButton", "frames 2", "show");
        Assert.Empty(Directory.GetDirectories(dir + "/Saves"));
        Assert.DoesNotContain("title: New Kingdom", after);
    }

    [Fact]
    public void G2_ASaveMadeInOneRunLoadsInTheNextFromTheMainMenuAndPlayGoesOn()
    {
        NewDataFolder();
        string[] raid = { "key Escape", "press RaiderSystem.SpawnDecider 1", "frames 2" }; // a raid begun in the pause menu: its boat is out at once
        // SaveNew.Skip(1) drops its Escape because the raid line already left the pause menu open;
        // 20 more frames run after the save.
        StartTests.Play(StartTests.NewTownOnEasy.Concat(raid).Concat(SaveNew.Skip(1)).Concat(new[] { "frames 20" }).ToArray());
        // These values are compared with the town loaded in the next run.
        Vector3 keep = Player.inst.keep.transform.position;
        int wood = Player.inst.Resources.Get(FreeResourceType.Tree), workers = Player.inst.Workers.Count;

        // A fresh Play with another seed rebuilds the scene, so anything that matches afterwards
        // comes from the save.
        string shown = StartTests.Play("seed 2", "frames 5", "press MainMenuMode.OnClickedLoad", "frames 2", "press SaveLoadOption.clickable", "frames 30", "show");
        Assert.Equal(keep, Player.inst.keep.transform.position);
        Assert.Equal(workers, Player.inst.Workers.Count);
        Assert.Equal(1, Player.inst.CurrYear);
        Assert.Contains("woodTextUI: " + wood, shown);
        Assert.Same(GameState.inst.playingMode, GameState.inst.CurrMode);
        Assert.Contains(Player.inst.Workers.data.Take(workers), v => v.job != null); // the builders are back at work
        Assert.NotNull(RaiderSystem.inst.spawns.Single().boat); // the raid's boat sails on

        Run("frames 20", "key Escape", "press MainMenuMode.OnClickedLoad", "frames 2", "press SaveLoadOption.clickable"); // from the pause menu: asks first
        // Until yes is pressed, the game stays in the main menu mode.
        Assert.Same(GameState.inst.mainMenuMode, GameState.inst.CurrMode);
        Run("press SaveLoadUI.loadConfirmation.yesButton", "frames 5");
        Assert.Same(GameState.inst.playingMode, GameState.inst.CurrMode);
        Assert.Equal(keep, Player.inst.keep.transform.position);
    }

    // Writes the blacksmith's data in the save at path as a save from before version 2 of that data did: without its optional fields.
    class BlacksmithVersion1 : ISerializationSurrogate
    {
        /// <summary>
        /// Writes every instance field, public or not, except those marked OptionalField, so those
        /// fields are absent from the stream.
        /// </summary>
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            foreach (FieldInfo f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsDefined(typeof(OptionalFieldAttribute))) info.AddValue(f.Name, f.GetValue(obj));
        }
        /// <summary>
        /// Used only for writing; reading through it is not supported.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) { throw new NotSupportedException(); }
    }

    static void AsBeforeVersion2(string path)
    {
        object save;
        // The whole saved object graph is read, then written back with the surrogate applied to
        // BlacksmithSaveData alone; other types are written as usual.
        using (Stream s = File.OpenRead(path)) save = new BinaryFormatter().Deserialize(s);
        SurrogateSelector old = new SurrogateSelector();
        old.AddSurrogate(typeof(Blacksmith.BlacksmithSaveData), new StreamingContext(StreamingContextStates.All), new BlacksmithVersion1());
        using (Stream s = File.Create(path)) new BinaryFormatter { SurrogateSelector = old }.Serialize(s, save);
    }

    // From the town save: a blacksmith placed at 41,31, the game saved, the save made as a save from before version 2 of the
    // blacksmith's data, then loaded from the pause menu in the same run (while haulers carry goods). The load goes through, the
    // blacksmith makes both tools and armament, and the villagers, taken again from the game's pool, have their own skills only.
    [Fact]
    public void G2_AnOlderSaveLoadsFromThePauseMenuWithTheBlacksmithMakingBothAndEachVillagersOwnSkills()
    {
        StartTests.FromSave();
        // FromSave set GAME_DATA_PATH, so this run's saves folder is found through it.
        string saves = Path.Combine(Environment.GetEnvironmentVariable("GAME_DATA_PATH"), "Saves");
        Run(ProductionTests.Build("Industry", "blacksmith", 41, 31).Concat(new[] { "rightclick", "frames 2" }).ToArray());
        Assert.NotNull(Player.inst.Buildings.SingleOrDefault(b => b.UniqueName == "blacksmith"));
        Run(SaveNew);
        // Skill names per villager guid, read only up to each list's Count, recorded to compare
        // with the villagers after loading.
        var skills = Player.inst.Workers.data.Take(Player.inst.Workers.Count).ToDictionary(v => v.guid, v => v.skills.data.Take(v.skills.Count).Select(k => k.name).ToArray());
        // The new slot is the one not named town; every other slot is deleted so the single option
        // pressed later is this one.
        string slot = Directory.GetDirectories(saves).Single(d => Path.GetFileName(d) != "town");
        foreach (string other in Directory.GetDirectories(saves).Where(d => d != slot)) Directory.Delete(other, true);
        AsBeforeVersion2(slot + "/world");

        Run("key Escape", "press MainMenuMode.OnClickedLoad", "frames 2", "press SaveLoadOption.clickable", "press SaveLoadUI.loadConfirmation.yesButton", "frames 30");
        Blacksmith smith = Player.inst.Buildings.Single(b => b.UniqueName == "blacksmith").GetComponent<Blacksmith>();
        Assert.True(smith.MakeTools && smith.MakeWeapons);
        Assert.Equal(skills.Count, Player.inst.Workers.Count);
        // Each loaded villager must have exactly its recorded skill names in order, so skills left
        // over from a reused villager fail here.
        Assert.All(Player.inst.Workers.data.Take(Player.inst.Workers.Count), v => Assert.Equal(skills[v.guid], v.skills.data.Take(v.skills.Count).Select(k => k.name)));
    }

    [Fact]
    public void G3_AutosaveWritesItsSlotWhenTheSeasonTurns()
    {
        string dir = NewDataFolder();
        StartTests.Play(StartTests.NewTownOnEasy.Concat(new[] { "key Alpha3" }).ToArray());
        // Right after founding no autosave exists yet.
        Assert.False(Directory.Exists(dir + "/Saves/autosave"));
        Run("frames 950");
        // By the time 950 frames have brought winter, the autosave slot must hold world and
        // summary.
        Assert.Equal(Weather.Season.Winter, Weather.inst.season);
        Assert.True(File.Exists(dir + "/Saves/autosave/world") && File.Exists(dir + "/Saves/autosave/summary"));
    }

    [Fact]
    public void G4_TheSettingsPanelTurnsOffSsaoAndBirdsForTheNextRunAndTheResolutionChoicesChangeTheScreen()
    {
        string dir = NewDataFolder();
        // SSAO and birds off, resolution option 1, windowed; Close writes the settings file.
        StartTests.Play("frames 5", "press MainMenuMode.topLevelUI.Settings", "frames 2", "press MainMenuMode.settingsUI.SSAO false",
            "press MainMenuMode.settingsUI.Birds false", "press ResolutionManager.ResolutionDropdown 1", "press ResolutionManager.FullscreenToggle false",
            "press MainMenuMode.settingsUI.Close", "frames 2");
        // Option 1 of the dropdown gives 1600 by 900 here.
        Assert.Equal(new[] { 1600, 900 }, new[] { Screen.width, Screen.height });
        Assert.False(Screen.fullScreen);
        StartTests.Play("frames 5"); // the next run reads the settings file that Close wrote
        Assert.False(Camera.main.GetComponent<SSAOPro>().enabled);
        // Bloom stays on, so only the chosen effect was turned off.
        Assert.True(Camera.main.GetComponent<UnityStandardAssets.ImageEffects.Bloom>().enabled);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Bird>(), b => b.gameObject.activeInHierarchy);
        // A settings file that isn't JSON makes the next run fall back to its defaults.
        File.WriteAllText(dir + "/settings", "not JSON");
        StartTests.Play("frames 5");
        Assert.True(Camera.main.GetComponent<SSAOPro>().enabled); // the defaults
        // Resolution and fullscreen are set back for the tests that follow.
        Screen.SetResolution(1920, 1080, true);
        Environment.SetEnvironmentVariable("GAME_DATA_PATH", null); // the later scenes' settings are the defaults again
    }

    [Fact]
    public void G5_ABrokenSaveOffersToSendItAndSendSaveUploadsItZipped()
    {
        string dir = NewDataFolder();
        StartTests.Play(StartTests.NewTownOnEasy.Concat(SaveNew).Concat(new[] { "frames 20" }).ToArray());
        string slot = Directory.GetDirectories(dir + "/Saves")[0];
        // The world file is overwritten so loading fails while the slot still lists.
        File.WriteAllText(slot + "/world", "not a save");

        HttpListener server = new HttpListener();
        // Next excludes its upper bound, so the port falls in 20000 to 39999.
        int port = new System.Random().Next(20000, 40000);
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        // Waits for one request on a pool thread and returns its body, answering with an empty
        // response.
        Task<byte[]> upload = Task.Run(() =>
        {
            HttpListenerContext c = server.GetContext();
            MemoryStream body = new MemoryStream();
            c.Request.InputStream.CopyTo(body);
            c.Response.Close();
            return body.ToArray();
        });
        try
        {
            StartTests.Play("frames 5", "press MainMenuMode.OnClickedLoad", "frames 2"); // a new run
            // Program.Act lets the load error through; the test expects it, then checks the error
            // panel.
            Assert.ThrowsAny<Exception>(() => Program.Act("press SaveLoadOption.clickable")); // the engine logs it; the game goes on
            Assert.Contains("The save could not be loaded", Run("frames 2", "show"));
            // The upload address is given without a scheme, pointing the send at the local
            // listener.
            GameState.inst.mainMenuMode.SendSaveUI.uploadSite = "127.0.0.1:" + port + "/upload";
            Assert.Contains("SendSave/saveName: New Kingdom", Run("press MainMenuMode.LoadErrorSendSave.yesButton", "frames 2", "show"));
            Run("press SendSave.OnClickedSend");
            // Allows 10 seconds for the request to arrive.
            Assert.True(upload.Wait(10000));
            // Polls up to 100 times, 50 ms apart, one frame each, until status leaves
            // "Sending...".
            for (int i = 0; i < 100 && GameState.inst.mainMenuMode.SendSaveUI.status.text == "Sending..."; i++) { System.Threading.Thread.Sleep(50); Run("frames 1"); }
            string shown = Run("show");
            Assert.Contains("SendSave/status: Sent. Thank you!", shown);
            // The body must be a zip holding exactly the slot's three files, sorted by name for
            // the comparison.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(upload.Result)))
                Assert.Equal(new[] { "cover", "summary", "world" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }
        finally { server.Stop(); }
    }
}

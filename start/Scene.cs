// The game's scene, built in code as Unity would load it: one GameObject per scene object with the game's
// components and serialized fields, the UI objects and the UI prefabs the code instantiates. Art is blank.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Assets.Code.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Scene
{
    static readonly List<GameObject> made = new List<GameObject>(); // every object the scene makes (and its UI prefabs)
    static readonly HashSet<Type> parts = new HashSet<Type> { typeof(ResourceToggleButton), typeof(OnOffElement), typeof(TooltipHook),
        typeof(Assets.OutputTileUI), typeof(Confirmation), typeof(SlideAnim) }; // widgets each field gets its own of

    /// <summary>A blank world: the scene's objects, awake, with the prefabs attached. The first frame generates the map.</summary>
    public static void Build()
    {
        Engine.Reset(); // unloads the last scene, with its messages
        Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0); // the mouse rests mid-screen (a corner pans the camera)
        made.Clear();
        Engine.Build(() =>
        {
            // Creation order is Start/Update order: Player, then GameState (its Start needs Player.inst, its first Update
            // makes the map before the other systems read it), then the clouds (their thread reads GameState.inst).
            Player player = Get<Player>(Obj("Player", null, typeof(Player)));
            player.villagerThoughts = new[] { "What a fine day.", "Long live the king!", "I hope the harvest is good." };
            player.dragonThoughts = new[] { "A dragon! Run!", "Is the keep safe?" };
            player.bannerMaterials = new[] { Mat("Banner0"), Mat("Banner1"), Mat("Banner2"), Mat("Banner3") };
            player.walkBounce = player.showBounce = Line(0, 0, 0.5f, 1);
            GameObject gs = Obj("GameState", null, typeof(GameState), typeof(PlayingMode), typeof(MainMenuMode), typeof(VRMenuMode));
            World world = Get<World>(Obj("World", null, typeof(World), typeof(TreeGrowth)));
            world.GridMinWidth = world.GridMinHeight = 48; // the code's 20 leaves little land inside the oceans
            world.GridMaxWidth = world.GridMaxHeight = 64;
            world.villagerColors = new[] { Mat("Blue"), Mat("Red"), Mat("Green") };
            world.villagerSkin = new[] { Mat("Skin"), Mat("Tan") };
            Obj("CloudSystem", null, typeof(CloudSystem), typeof(MeshRenderer));
            Get<TerrainGen>(Obj("TerrainGen", null, typeof(TerrainGen))).chunkSize = 16;
            GameObject water = Obj("Water", null, typeof(Assets.Code.Water), typeof(MeshFilter), typeof(MeshRenderer));
            Weather weather = Get<Weather>(Obj("Weather", null, typeof(Weather)));
            weather.Water = water.transform;
            weather.SFX_thunder = new[] { Clip("Thunder") };
            weather.fogToDistCurve = Line(0, 0, 1, 1);
            weather.SummerTime = 60; // the rain window (after the first 20 s, before the last 20 s) needs a summer over 40 s
            // A meal a year: a farm's Yield is its wheat per year (Field.BaseYearly), and a homemaker carries a few a trip.
            // At the code's 5 s a villager would eat 17 a year, more than a farm grows, and the housed would starve by a full keep.
            player.SecondsPerEat = weather.SummerTime + weather.WinterTimeEasy;
            foreach (Type t in new[] { typeof(TreeSystem), typeof(BirdSystem), typeof(JobSystem), G("Assets.TimeManager"),
                typeof(FreeResourceManager), typeof(Assets.Code.FireManager), typeof(RaiderSystem), typeof(Assets.Code.DragonSpawn),
                typeof(ProjectileSystem), typeof(WavePlacer), typeof(Assets.ResourceTextStackManager), typeof(EffectsMan),
                typeof(Assets.Settings), typeof(AutoSave), typeof(PointingSystem), typeof(Assets.MarkerDrawer) })
                Obj(t.Name, null, t);
            Transform birdBox = Obj("BirdBounds", null).transform; // the box the birds fly in: over the largest map, 0.5 to 3.5 high
            birdBox.position = new Vector3(32, 2, 32);
            birdBox.localScale = new Vector3(64, 3, 64);
            Get<BirdSystem>(made.Find(m => m.name == "BirdSystem")).Bounds = birdBox;
            Obj("IntegrationManager", null, typeof(IntegrationManager), typeof(Assets.GalaxyManager), G("Assets.Achievements"));
            UnitSystem units = Get<UnitSystem>(Obj("UnitSystem", null, typeof(UnitSystem)));
            units.attackCurve = units.generalAttackLungeHeight = Line(0, 0, 1, 1);
            MusicSystem music = Get<MusicSystem>(Obj("MusicSystem", null, typeof(MusicSystem)));
            music.Layer = new[] { Audio("Layer1", music), Audio("Layer2", music), Audio("Layer3", music), Audio("Layer4", music) }; // the 4th: winter
            music.tracks = new[] { new MusicSystem.LayeredTrack { layer = new[] { Clip("Track1"), Clip("Track2"), Clip("Track3"), Clip("Track4") },
                baseMixVolumes = new[] { 1f, 0f, 0f }, medMixVolumes = new[] { 1f, 1f, 0f }, fullMixVolumes = new[] { 1f, 1f, 1f } } }; // more layers as the town grows denser
            music.mainMenuMusic = Audio("MainMenuMusic", music);
            music.mainMenuMusic.clip = Clip("MainMenu");
            SfxSystem sfx = Get<SfxSystem>(Obj("SfxSystem", null, typeof(SfxSystem)));
            List<SfxGroup> bank = new List<SfxGroup>();
            foreach (string n in ("AdvisorUIClose AdvisorUIOpen BallistaFireBolt BallistaPullBack BuildingFire CreditsMusic Demolish DragonFireBreath DragonRoar "
                + "EnvRooster FireStart GameOver GeneralTrainingComplete OgreDeath OgreFootstep OgreHitByArrow OgreStrikeStone OgreStrikeWood Soldier_Select_V2 "
                + "Soldier_SwordImpact_Random Soldier_Training_Complete Soldier_Training_LP Thunder VikingShipClose VikingShipOpen VikingShipSail_LP "
                + "Viking_Torch_Throw VillagerKidnapFemale VillagerKidnapMale VillagerWaterBucket buildingcollapse defaultplacement intro stonecollect "
                + "stonedeliver treechop treechopfinal treefall ui_Pause ui_TimeSpeed_1 ui_Time_Speed_2 ui_Time_Speed_3 ui_Time_Speed_Normal ui_Window_Close "
                + "ui_cancel ui_openbuildmenu ui_pickbuilding ui_select vikingbattlecry vikingdeath wheatcollect wheatdeliver woodcollect wooddeliver").Split(' '))
            {
                SfxGroup g = Get<SfxGroup>(Obj(n, sfx.transform, typeof(SfxGroup), typeof(AudioSource)));
                g.sfxGroup = new[] { Clip(n) };
                g.audioSourceTemplate = g.GetComponent<AudioSource>();
                bank.Add(g);
            }
            sfx.sfxBank = bank.ToArray();

            GameObject cam = Obj("Main Camera", null, typeof(Camera), typeof(Cam), G("Assets.Code.KeyboardControl"), typeof(DebugCam), typeof(SSAOPro),
                typeof(UnityStandardAssets.ImageEffects.Bloom), typeof(UnityStandardAssets.ImageEffects.Antialiasing),
                typeof(UnityStandardAssets.ImageEffects.ColorCorrectionCurves), typeof(UnityStandardAssets.ImageEffects.GlobalFog), typeof(Colorful.Levels));
            cam.tag = "MainCamera";
            Cam camera = Get<Cam>(cam);
            camera.ssao = Get<SSAOPro>(cam);
            camera.bloom = Get<UnityStandardAssets.ImageEffects.Bloom>(cam);
            camera.antialiasing = Get<UnityStandardAssets.ImageEffects.Antialiasing>(cam);
            camera.colorCorrection = Get<UnityStandardAssets.ImageEffects.ColorCorrectionCurves>(cam);
            camera.levels = Get<Colorful.Levels>(cam);
            camera.HoverSpeedToDist = Line(0, 5, 75, 40);
            camera.DistToPhiOffset = Line(0, 0, 75, 10);
            Get<DebugCam>(cam).enabled = false;
            Obj("EventSystem", null, typeof(EventSystem));

            // The canvas: GameUI, the HUD shown while playing, the menus, and the widgets over the world.
            GameObject ui = UI("GameUI", null, typeof(Canvas), typeof(GameUI), typeof(AudioSource));
            ((RectTransform)ui.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            GameUI gameUI = Get<GameUI>(ui);
            gameUI.WorldCamera = Get<Camera>(cam);
            gameUI.UICamera = Get<Canvas>(ui).worldCamera = Get<Camera>(UI("UICamera", ui.transform, typeof(Camera)));
            gameUI.scaleInCurve = Line(0, 0, 1, 1);
            gameUI.ShareUI = UI("ShareUI", ui.transform, typeof(AnimatedTimeline));
            gameUI.ShareUI.SetActive(false);
            GameObject tip = UI("Tooltip", ui.transform, typeof(Tooltip));
            Get<Tooltip>(tip).rt = (RectTransform)tip.transform;
            BuildInfoUI info = Get<BuildInfoUI>(UI("BuildInfoUI", ui.transform, typeof(BuildInfoUI)));
            info.buildRuleParent = UI("buildRuleParent", info.transform).transform; // the rule's box holds its text: hidden together
            info.ruleTextUI = Get<TextMeshProUGUI>(UI("ruleTextUI", info.buildRuleParent, typeof(TextMeshProUGUI)));
            AdvisorUI advisor = Get<AdvisorUI>(UI("AdvisorUI", ui.transform, typeof(AdvisorUI)));
            advisor.messagePreview = Many(advisor.gameObject, "messagePreview", 3);
            advisor.dialogArrows = Many(advisor.gameObject, "dialogArrows", 3);
            Get<BuildingIssueButton>(UI("BuildingIssueButton", ui.transform, typeof(BuildingIssueButton), typeof(Image))).bounceCurve = Line(0, 0, 1, 10, 2, 0);
            StreamerUI streamer = Get<StreamerUI>(Slide(UI("StreamerUI", ui.transform, typeof(StreamerUI), typeof(TwitchIRC), typeof(SlideAnim))));
            streamer.banner = Slide(UI("banner", ui.transform, typeof(SlideAnim))); // the bonus banner, shown apart from the vote panel
            streamer.bannerTitle = Get<Text>(UI("bannerTitle", streamer.banner.transform, typeof(Text)));
            streamer.bannerDescription = Get<Text>(UI("bannerDescription", streamer.banner.transform, typeof(Text)));

            Get<DangerViewer>(UI("DangerViewer", ui.transform, typeof(DangerViewer))).moveCurve = Line(0, 0, 1, 1); // the raid alert, started before any raid
            Get<DragonViewer>(UI("DragonViewer", ui.transform, typeof(DragonViewer))).moveCurve = Line(0, 0, 1, 1);
            GameObject hud = UI("PlayingUI", ui.transform);
            Get<PlayingMode>(gs).playingUI = hud;
            Slide(UI("ResourceUI", hud.transform, typeof(ResourceUI), typeof(SlideAnim)));
            SpeedControlUI speed = Get<SpeedControlUI>(UI("SpeedControlUI", hud.transform, typeof(SpeedControlUI)));
            UI("ToolInfo", hud.transform, typeof(ToolInfo));
            FoodInfo food = Get<FoodInfo>(UI("FoodInfo", hud.transform, typeof(FoodInfo)));
            food.goldInfo = UI("goldInfo", food.transform); // the report's box holds its text
            food.Text = Get<TextMeshProUGUI>(UI("Text", food.goldInfo.transform, typeof(TextMeshProUGUI)));
            UI("LevelUpUI", hud.transform, typeof(LevelUpUI)).SetActive(false); // shown on a level-up only (it holds back clicks)
            KingdomLog log = Get<KingdomLog>(Slide(UI("KingdomLog", ui.transform, typeof(KingdomLog), typeof(SlideAnim)))); // slides itself in and out
            log.titleTextPtSize = 30;
            log.NewEntryPrefab = Prefab(UI("LogEntry", null, typeof(KingdomLogEntry), typeof(Image)));
            UI("text", log.NewEntryPrefab.transform, typeof(TextMeshProUGUI));
            BuildUI build = Get<BuildUI>(Slide(UI("BuildUI", hud.transform, typeof(BuildUI), typeof(SlideAnim))));
            build.anim = Get<SlideAnim>(build.gameObject);
            build.tabPrefab = Get<BuildTab>(Prefab(UI("BuildTab", null, typeof(BuildTab))));
            build.tabPrefab.ButtonPanel = UI("ButtonPanel", build.tabPrefab.transform).transform;
            ((RectTransform)build.tabPrefab.ButtonPanel).sizeDelta = new Vector2(1200, 200);
            build.tabPrefab.TabButton = UI("TabButton", build.tabPrefab.transform, typeof(Button)).transform;
            BuildingCostUpdater button = Get<BuildingCostUpdater>(Prefab(UI("BuildButton", null, typeof(BuildingCostUpdater), typeof(Button), typeof(EventTrigger), typeof(Light))));
            ((RectTransform)button.transform).sizeDelta = new Vector2(110, 110);
            button.titleText = Get<TextMeshProUGUI>(UI("title", button.transform, typeof(TextMeshProUGUI)));
            UI("modelDisplay", button.transform);
            button.costText = Get<TextMeshProUGUI>(UI("cost", button.transform, typeof(TextMeshProUGUI)));
            button.highlight = Get<Light>(button.gameObject);
            build.tabPrefab.buttonPrefab = button;
            UI("BuildInfoFloating", build.transform, typeof(BuildInfoFloating), typeof(CanvasRenderer));
            foreach (Type t in new[] { typeof(WorkerUI), typeof(KeepUI), typeof(OutputUI), typeof(ResourceFilterUI), typeof(DestructionCrewUI),
                typeof(ConstructUI), typeof(TileInfoUI), typeof(PersonUI), typeof(BlacksmithFilterUI), typeof(BarracksUI), typeof(ChamberOfWarUI), typeof(GeneralUILarge) })
                UI(t.Name, hud.transform, t);
            WorkerUI worker = Get<WorkerUI>(made.Find(m => m.name == "WorkerUI"));
            foreach (Type t in new[] { typeof(OutputUI), typeof(ResourceFilterUI), typeof(DestructionCrewUI), typeof(BlacksmithFilterUI), typeof(BarracksUI), typeof(ChamberOfWarUI) })
                made.Find(m => m.name == t.Name).transform.SetParent(worker.transform, false); // they place nothing themselves: inside the worker panel, hidden with it
            worker.workerUI = UI("workerUI", worker.transform);
            foreach (string n in new[] { "Desc", "ResidentDesc", "PersonDesc" }) UI(n, worker.workerUI.transform, typeof(TextMeshProUGUI));
            UI("垃圾", worker.workerUI.transform, typeof(Button));
            worker.customButton = UI("customButton", worker.transform, typeof(Button));
            worker.customButtonTitle = Get<TextMeshProUGUI>(UI("customButtonTitle", worker.customButton.transform, typeof(TextMeshProUGUI)));
            worker.customButtonText = Get<TextMeshProUGUI>(UI("customButtonText", worker.customButton.transform, typeof(TextMeshProUGUI)));
            worker.customButtonImage = Get<Image>(UI("customButtonImage", worker.customButton.transform, typeof(Image)));
            worker.findWorkersButton = UI("findWorkersButton", worker.transform, typeof(Button));
            worker.findResidentsButton = UI("findResidentsButton", worker.transform, typeof(Button));
            OutputUI output = Get<OutputUI>(made.Find(m => m.name == "OutputUI"));
            output.errorUI = (RectTransform)UI("errorUI", output.transform).transform; // the error box holds its text: hidden together
            output.errorText = Get<TextMeshProUGUI>(UI("errorText", output.errorUI, typeof(TextMeshProUGUI)));
            ConstructUI construct = Get<ConstructUI>(made.Find(m => m.name == "ConstructUI"));
            construct.progressBar = UI("progressBar", construct.transform, typeof(Slider));
            construct.trashUI = UI("trashUI", construct.transform, typeof(Button));

            // The menus (MainMenuMode's objects), each with its labels.
            MainMenuMode menu = Get<MainMenuMode>(gs);
            menu.mainMenuUI = UI("MainMenuUI", UI("MenuCanvas", null, typeof(Canvas)).transform); // its own canvas: U hides GameUI only
            Transform m0 = menu.mainMenuUI.transform;
            menu.topLevelUI = Menu(m0, "TopLevelUI", "Kingdom", "New Game", "Load Game", "Settings", "Credits", "Quit");
            GameObject news = Slide(UI("News", menu.topLevelUI.transform, typeof(SlideAnim), typeof(ScrollRect)));
            Get<BlogViewer>(UI("BlogViewer", news.transform, typeof(BlogViewer), typeof(TextMeshProUGUI))).slideAnim = Get<SlideAnim>(news); // the news text slides with its panel
            menu.chooseDifficultyUI = Menu(m0, "ChooseDifficultyUI", "Choose a difficulty", "Peaceful", "Easy", "Hard", "Back");
            menu.newMapUI = Menu(m0, "NewMapUI", "New map", "Regenerate", "Start", "Back");
            menu.nameBannerUI = Menu(m0, "NameBannerUI", "Name your kingdom and choose a banner", "Accept", "Back");
            menu.nameBannerUI.AddComponent<TownNameUI>();
            menu.pauseMenuUI = Menu(m0, "PauseMenuUI", "Paused", "Return to Game", "Save Game", "Load Game", "Settings", "Main Menu", "Exit");
            menu.settingsUI = Menu(m0, "SettingsUI", "Settings", "Close");
            ResolutionManager resolution = menu.settingsUI.AddComponent<ResolutionManager>(); // its dropdown and fullscreen toggle: its own fields
            // A control for each setting, wired to its property as the scene's UI events are; the Settings buttons open the panel
            // showing the settings and store the resolution, Close stores the settings.
            Action showSettings = resolution.StoreResolutionInfo;
            foreach (PropertyInfo p in typeof(Assets.Settings).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                PropertyInfo setting = p;
                GameObject control = UI(p.Name, menu.settingsUI.transform, p.PropertyType == typeof(bool) ? typeof(Toggle) : typeof(Slider));
                Get<Text>(UI("label", control.transform, typeof(Text))).text = p.Name;
                Toggle toggle = Get<Toggle>(control);
                Slider slider = Get<Slider>(control);
                if (toggle) { toggle.onValueChanged.AddListener(on => setting.SetValue(Assets.Settings.inst, on)); showSettings += () => toggle.isOn = (bool)setting.GetValue(Assets.Settings.inst); }
                else { slider.onValueChanged.AddListener(v => setting.SetValue(Assets.Settings.inst, v)); showSettings += () => slider.value = (float)setting.GetValue(Assets.Settings.inst); }
            }
            foreach (GameObject panel in new[] { menu.topLevelUI, menu.pauseMenuUI })
                panel.transform.Find("Settings").GetComponent<Button>().onClick.AddListener(() => { menu.OnClickedShowSettings(); showSettings(); });
            menu.settingsUI.transform.Find("Close").GetComponent<Button>().onClick.AddListener(() => { menu.OnClickedClose(); Assets.Settings.inst.SaveSettings(); });
            menu.creditsUI = Menu(m0, "CreditsUI", "Credits");
            menu.failureUI = Menu(m0, "FailureUI", "The peasants have overthrown you.", "Main Menu");
            menu.saveLoadUI = Get<SaveLoadUI>(UI("SaveLoadUI", m0, typeof(SaveLoadUI)));
            menu.QuitConfirmation = Menu(m0, "QuitConfirmation", "Save before leaving?").AddComponent<Confirmation>();
            menu.LoadErrorSendSave = Menu(m0, "LoadErrorSendSave", "The save could not be loaded. Send it to the developers?").AddComponent<Confirmation>();
            menu.SendSaveUI = Get<SendSave>(UI("SendSave", m0, typeof(SendSave)));
            SaveLoadOption slot = Get<SaveLoadOption>(Prefab(UI("LoadSaveOption", null, typeof(SaveLoadOption), typeof(Button))));
            slot.clickable = Get<Button>(slot.gameObject);
            menu.saveLoadUI.saveLoadOptionPrefab = slot;

            // Assets the code loads by path.
            Resources.Register("LoadSaveOption", slot.gameObject);
            Resources.Register("CreditsUIBakedFinal", Prefab(Menu(null, "CreditsUIBakedFinal", "Credits", "Close")));
            Resources.Register("Resource", Prefab(Obj("Resource", null, typeof(TextMeshPro), typeof(TextContainer))));
            Resources.Register("scaledaxe", Prefab(Obj("scaledaxe", null, typeof(MeshFilter), typeof(MeshRenderer))));

            for (int i = 0; i < made.Count; i++) Wire(made[i]);
            foreach (Toggle t in speed.GetComponentsInChildren<Toggle>()) // each speed toggle reports its changes, as wired in the scene
            {
                Toggle toggle = t;
                toggle.onValueChanged.AddListener(on => speed.OnControlChanged(toggle));
            }
            Prefabs.Attach();
        });
    }

    static T Get<T>(GameObject go) { return go.GetComponent<T>(); }
    static Type G(string name) { return typeof(World).Assembly.GetType(name); } // the game's internal classes

    /// <summary>A GameObject named name under parent, with components of the given types.</summary>
    static GameObject Obj(string name, Transform parent, params Type[] types)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        foreach (Type t in types) go.AddComponent(t);
        made.Add(go);
        return go;
    }

    /// <summary>A UI object (with a RectTransform).</summary>
    static GameObject UI(string name, Transform parent, params Type[] types)
    {
        GameObject go = Obj(name, parent);
        go.AddComponent<RectTransform>();
        foreach (Type t in types) go.AddComponent(t);
        return go;
    }

    static GameObject Prefab(GameObject go) { return Engine.Prefab(go); }

    // A panel: a title and buttons, each a Button with its label.
    static GameObject Menu(Transform parent, string name, string title, params string[] buttons)
    {
        GameObject go = UI(name, parent);
        Get<Text>(UI("title", go.transform, typeof(Text))).text = title;
        foreach (string b in buttons) Get<Text>(UI("label", UI(b, go.transform, typeof(Button)).transform, typeof(Text))).text = b;
        return go;
    }

    // A sliding panel starts out of view (posA) and slides in (posB) when the code plays it.
    static GameObject Slide(GameObject go)
    {
        SlideAnim s = Get<SlideAnim>(go);
        s.posA = new Vector2(0, -2000);
        ((RectTransform)go.transform).anchoredPosition = s.posA;
        return go;
    }

    static GameObject[] Many(GameObject parent, string name, int n)
    {
        GameObject[] res = new GameObject[n];
        for (int i = 0; i < n; i++) res[i] = UI(name + i, parent.transform);
        return res;
    }

    static AnimationCurve Line(params float[] tv)
    {
        Keyframe[] keys = new Keyframe[tv.Length / 2];
        for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe(tv[2 * i], tv[2 * i + 1]);
        for (int i = 0; i + 1 < keys.Length; i++) keys[i].outTangent = keys[i + 1].inTangent = (keys[i + 1].value - keys[i].value) / (keys[i + 1].time - keys[i].time);
        return new AnimationCurve(keys);
    }

    static Material Mat(string name) { return new Material(Shader.Find("Standard")) { name = name }; }
    static AudioClip Clip(string name) { return AudioClip.Create(name, 44100, 1, 44100, false); }
    static AudioSource Audio(string name, Component parent) { return Get<AudioSource>(Obj(name, parent.transform, typeof(AudioSource))); }

    /// <summary>Sets what Unity's serializer would: every serialized field of the object's components (and its children's)
    /// that the scene leaves unset gets a value: a scene object of that kind placed by hand, else a child of its own named
    /// after the field (UI parts, containers, lights, sounds), blank art, or the empty value (strings, lists, curves, events).</summary>
    static void Wire(GameObject go)
    {
        foreach (Component c in go.GetComponents<Component>())
        {
            if (c is Renderer && ((Renderer)c).sharedMaterial == null) ((Renderer)c).sharedMaterial = Mat(go.name);
            for (Type k = c.GetType(); k != null && k.Assembly != typeof(GameObject).Assembly; k = k.BaseType)
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.Name.ToLower().Contains("prefab") || f.Name.Contains("Model") || f.Name == "CursorObj" || f.IsDefined(typeof(HideInInspector))) continue;
                    Array a = f.GetValue(c) as Array;
                    if (f.GetValue(c) == null) f.SetValue(c, Value(f.FieldType, f.Name, go));
                    else if (a != null && !typeof(UnityEngine.Object).IsAssignableFrom(a.GetType().GetElementType()))
                        for (int i = 0; i < a.Length; i++) if (a.GetValue(i) == null) a.SetValue(Value(a.GetType().GetElementType(), f.Name, go), i);
                }
        }
    }

    static object Value(Type t, string name, GameObject owner)
    {
        if (t == typeof(string)) return "";
        if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
        if (t == typeof(Material)) return Mat(name);
        if (t == typeof(Mesh)) return new Mesh { name = name };
        if (t == typeof(Texture2D)) return new Texture2D(1, 1) { name = name };
        if (t == typeof(Sprite) || t == typeof(UnityEngine.Audio.AudioMixer)) return Activator.CreateInstance(t);
        if (t == typeof(AudioClip)) return Clip(name);
        if (t == typeof(AnimationCurve)) return new AnimationCurve();
        if (!typeof(UnityEngine.Object).IsAssignableFrom(t))
            return t.IsClass && !t.IsAbstract && (t.IsDefined(typeof(SerializableAttribute), false) || typeof(IList).IsAssignableFrom(t)) ? Activator.CreateInstance(t) : null;
        if (!typeof(Component).IsAssignableFrom(t) && t != typeof(GameObject)) return null;
        if (t.Assembly != typeof(GameObject).Assembly && !parts.Contains(t))
        {
            List<Component> found = new List<Component>();
            foreach (GameObject m in made) found.AddRange(m.GetComponents(t));
            return found.Count == 1 ? found[0] : null;
        }
        if (t.IsAbstract) return null;
        GameObject child = owner.transform is RectTransform ? UI(name, owner.transform) : Obj(name, owner.transform);
        return t == typeof(GameObject) ? (object)child : typeof(Transform).IsAssignableFrom(t) ? child.transform : child.AddComponent(t);
    }
}

/*
 * Debug hotkeys and a manual gif recorder. In Update, while alphanumeric hotkeys are enabled, keys
 * spawn effects, resource stacks, workers and a siege monster at the ground point under the
 * cursor; other keys start fires, remove stone, damage buildings, regenerate the world, clear
 * achievements or trigger dragon visits. In LateUpdate, each time manualGifTimer elapses, a camera
 * shot is converted to a top-down RGB byte array and passed to gifMakerManual. Update polls that
 * gif maker to show progress, and closes the gif once recording is off and no frames are pending.
 * Start needs GameUI.inst to be set, and it deactivates the object outside the editor.
 */
using Assets.Code;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Defines a component for manually capturing gif images.
/// </summary>
public class DebugUI : MonoBehaviour
{
    public GameObject ogre;
    /// <summary>
    /// Assigned in Awake, so it is already set when other components' Start methods run.
    /// </summary>
    public static DebugUI inst;
    private Timer showAd = new Timer(240); //4 minutes
    public Text statusText;
    public Text recordText;
    private bool firstRecord = true;
    /// <summary>
    /// Created in Start with a 0.25 s period and left disabled; while enabled, LateUpdate captures
    /// one frame each time its Update call returns true.
    /// </summary>
    private Timer manualGifTimer;

    /// <summary>
    /// Performs some kind of recording procedure.
    /// </summary>
    public TimelapseGif gifMakerManual;

    /// <summary>
    /// Indicates whether this record procedure is in the state of 'recording'.
    /// </summary>
    private bool gifRecording;

    /// <summary>
    /// Indicates the delay of a gif frame, in milliseconds.
    /// </summary>
    public int gifDelay = 100;

    /// <summary>
    /// Indicates the width of a gif frame.
    /// </summary>
    private int width = 400;

    /// <summary>
    /// Indicates the height of a gif frame.
    /// </summary>
    private int height = 300;
    /// <summary>
    /// Read by UpdateGifDelay to set gifDelay.
    /// </summary>
    public InputField timeLapseMilliseconds;

    /// <summary>
    /// The debug UI root, toggled by the backslash key.
    /// </summary>
    public GameObject uiNode;
    public GameObject torchPrefab;

    private void Awake()
    {
        inst = this;
    }

    void Start()
    {
        // The timer must exist before ResetGifProgress runs, because that method writes
        // manualGifTimer.Enabled.
        manualGifTimer = new Timer(0.25f);
        manualGifTimer.Enabled = false;
        ResetGifProgress();

        // Depends on GameUI.inst being set and on RecordUI having children named "status" and
        // "record"; Find returns null for a missing child, and the GetComponent call on that null
        // then throws.
        statusText = GameUI.inst.RecordUI.transform.Find("status").GetComponent<Text>();
        recordText = GameUI.inst.RecordUI.transform.Find("record").GetComponent<Text>();
        // In a build the object deactivates itself, so Update and LateUpdate never run there and
        // none of the hotkeys work.
        if (!Application.isEditor)
            gameObject.SetActive(false);
    }

    /// <summary>
    /// Tests the weather system.
    /// </summary>
    /// <param name="number"></param>
    public void WeatherTest(int number)
    {
        // 0 to 3 select snow, normal rain, heavy rain and no weather; any other number leaves the
        // current weather unchanged.
        switch (number)
        {
            case 0:
                Weather.CurrentWeather = Weather.WeatherType.Snow;
                break;
            case 1:
                Weather.CurrentWeather = Weather.WeatherType.NormalRain;
                break;
            case 2:
                Weather.CurrentWeather = Weather.WeatherType.HeavyRain;
                break;
            case 3:
                Weather.CurrentWeather = Weather.WeatherType.None;
                break;
        }
    }

    void Update()
    {
        // This early return also skips the gif status polling at the end of Update.
        if (!GameState.inst.AlphaNumericHotkeysEnabled)
            return;
        if (Input.GetKeyDown(KeyCode.Backslash))
        {
            uiNode.gameObject.SetActive(!uiNode.gameObject.activeSelf);
        }
        if (Input.GetKeyDown(KeyCode.Alpha7))
        {
            // The mouse ray is intersected with the y = 0 plane and the Raycast result is ignored.
            // A ray parallel to the plane leaves distance at 0, which gives the ray origin. A ray
            // pointing away gives a negative distance, which puts the point behind the camera.
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            var ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float distance = 0;
            ground.Raycast(ray, out distance);
            var point = ray.GetPoint(distance);

            EffectsMan.inst.BuildingCollapseExplode.CreateAndPlay(point);
        }
        if (Input.GetKeyDown(KeyCode.Alpha8))
        {
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            var ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float distance = 0;
            ground.Raycast(ray, out distance);
            var point = ray.GetPoint(distance);

            // Alpha8 places a stack of 12 trees at the cursor.
            FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Tree, 12).transform.position = point;
        }
        if(Input.GetKeyDown(KeyCode.Alpha0))
        {
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            var ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float distance = 0;
            ground.Raycast(ray, out distance);
            var point = ray.GetPoint(distance);

            // Alpha0 lays out four stacks of 2500 in a small cross: trees 0.25 to +x, stone in the
            // centre, tools 0.25 to -x and armament 0.25 to +z. Gold is added straight to the
            // player's resources instead of as a stack.
            int amount = 2500;

            FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Tree, amount).transform.position = point + new Vector3(0.25f, 0, 0);
            FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Stone, amount).transform.position = point;
            FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Tools, amount).transform.position = point + new Vector3(-0.25f, 0, 0);
            FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Armament, amount).transform.position = point + new Vector3(0, 0, 0.25f);
            
            Player.inst.Resources.Add(ResourceAmount.Make(FreeResourceType.Gold, amount));
        }

        // GetKey, not GetKeyDown: a new person is created every frame while Minus is held, so one
        // second at 60 fps adds 60 people. Each is registered as both a worker and homeless before
        // being teleported to the cursor point.
        if (Input.GetKey(KeyCode.Minus))
        {
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            var ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float distance = 0;
            ground.Raycast(ray, out distance);
            var point = ray.GetPoint(distance);

            var p = World.inst.personModel.Create(Vector3.zero);
            Player.inst.Workers.Add(p);
            Player.inst.Homeless.Add(p);
            p.TeleportTo(point);
        }

        if (Input.GetKeyDown(KeyCode.Alpha9))
        {
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            var ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float distance = 0;
            ground.Raycast(ray, out distance);
            var point = ray.GetPoint(distance);

            // Alpha9 creates a stone stack of 27 and also adds 27 stone to the player's resources.
            FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Stone, 27).transform.position = point;
            Player.inst.Resources.Add(ResourceAmount.Make(FreeResourceType.Stone, 27));
        }

        if(Input.GetKeyDown(KeyCode.O))
        {
            // Only this hotkey uses PointingSystem's ray, so a pointer set through ReplacePointer
            // affects O but not the mouse-ray hotkeys above.
            Ray ray = PointingSystem.inst.GetRay();
            Plane ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float distance = 0;
            ground.Raycast(ray, out distance);
            Vector3 point = ray.GetPoint(distance);

            GameObject go = GameObject.Instantiate(ogre);
            go.transform.position = point;
            // The prefab must carry a SiegeMonster; Wake moves it out of its start wait and
            // records this point as the place it returns to.
            go.GetComponent<SiegeMonster>().Wake();
        }

        if (Input.GetKeyDown(KeyCode.J))
        {
           // J is handled twice in the same frame: here it removes stone from the selected cell,
           // and further down it deals 1 damage to that cell's bottom structure.
           World.inst.RemoveStone(GameUI.inst.GetCellSelected());
        }

        if (Input.GetKeyDown(KeyCode.F))
        {
            Assets.Code.FireManager.inst.StartFireAt(GameUI.inst.GetCellSelected());
        }

        if(Input.GetKeyDown(KeyCode.N))
        {
            // N regenerates the world.
            World.inst.Generate();
        }

        if (Input.GetKeyDown(KeyCode.J))
        {
            var c = GameUI.inst.GetCellSelected();
            Building b = c.BottomStructure;
            if (b != null)
                b.TakeDamage(1, Vector3.zero, "The king");

        }

        if(Input.GetKeyDown(KeyCode.L))
        {
            // L clears all achievements.
            Assets.Achievements.inst.ClearAllAchievements();
        }

        //testing an incoming dragon
        if (Input.GetKeyDown(KeyCode.G))
        {
            Assets.Code.DragonSpawn.inst.DragonVisit(1); //style 1
        }

        //Ctrl + D
        if (Input.GetKeyDown(KeyCode.D) && Input.GetKey(KeyCode.LeftControl))
        {
            Assets.Code.DragonSpawn.inst.DragonVisit(1); //style 1
        }

        if (gifMakerManual.AddingFrames)
        {
            // Progress is shown every frame while the gif maker is still encoding frames.
            statusText.text = "Please wait...\nFrames remaining: " + gifMakerManual.FramesRemaining;
        }
        // This condition is checked every frame, so CloseGif is called on each frame that
        // recording is off and nothing is pending.
        if (!gifRecording && gifMakerManual.FramesRemaining == 0 && !gifMakerManual.AddingFrames)
        {
            gifMakerManual.CloseGif();
            statusText.text = "Ready";
        }
    }

    /// <summary>
    /// Resets the progress of gif capturing.
    /// </summary>
    public void ResetGifProgress()
    {
        // CloseGif runs only if a recording was in progress.
        if (gifRecording)
            gifMakerManual.CloseGif();

        // Reset the state of recording to false to trigger end-recording phase
        gifRecording = false;

        // Disable the timer to stop tick.
        manualGifTimer.Enabled = false;
        firstRecord = true;
    }

    // This method is from UI, works when the input field value changes
    public void UpdateGifDelay()
    {
        // An empty field restores the 100 ms default. Text that does not parse, such as "abc",
        // keeps the previous delay, while "250" sets it to 250. Negative numbers also parse and
        // are accepted.
        if (timeLapseMilliseconds.text == string.Empty)
        {
            gifDelay = 100;
        }
        else
        {
            int delay;
            if (int.TryParse(timeLapseMilliseconds.text, out delay))
                gifDelay = delay;
        }
    }

    void LateUpdate()
    {
        if (manualGifTimer.Update(Time.deltaTime))
        {
            // These locals copy the 400x300 frame size from the fields.
            int width = this.width;
            int height = this.height;

            Texture2D tex = World.inst.CaptureCameraShot(width, height);
            var data = new ImageData();
            data.width = tex.width;
            data.height = tex.height;
            // Three bytes per pixel, with alpha dropped: 400 x 300 x 3 = 360000 bytes.
            data.pixelData = new byte[3 * data.width * data.height];

            int idx = 0;
            // Texture2D row 0 is the bottom row, so walking y downward from height - 1 writes the
            // top row first.
            for (int y = data.height - 1; y >= 0; --y)
            {
                for (int x = 0; x < data.width; x++)
                {
                    var p = tex.GetPixel(x, y);
                    // Colour channels in the range 0..1 are scaled and truncated to bytes; for
                    // example, 0.5 becomes 127 and 1.0 becomes 255.
                    data.pixelData[idx] = (byte)(p.r * 255);
                    idx += 1;
                    data.pixelData[idx] = (byte)(p.g * 255);
                    idx += 1;
                    data.pixelData[idx] = (byte)(p.b * 255);
                    idx += 1;
                }
            }
            gifMakerManual.AddFrame(data);

        }
    }
}

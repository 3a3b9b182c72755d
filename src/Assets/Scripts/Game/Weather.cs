/*
 * Runs a yearly cycle of summer and winter and the weather shown over the map. Update counts
 * seasonTime down, scaled by game and weather time. When it runs out, the season flips; a new
 * summer rolls that summer's rain, tells the year-end systems, and OnSeasonChange is raised. Each
 * frame, sky, fog, bloom, wind, water height and CurrentWeather are eased toward the season's
 * values. CurrentWeather goes through ChangeWeather, which swaps the particle systems, tweens the
 * light and storm clouds, and arms lightning during heavy rain. WeatherSaveData packs and restores
 * the season clock, weather and snow state.
 */
using Assets.Code;
using DG.Tweening;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

public class Weather : MonoBehaviour
{
    /// <summary>
    /// Passed with OnSeasonChange; year is read from Player.inst.CurrYear at the moment the season
    /// flips.
    /// </summary>
    public class SeasonChangeArgs : System.EventArgs
    {
        public Season season;
        public int year;
    }
    /// <summary>
    /// Unpack needs Start to have run, since it writes into weatherShiftTimer, which Start creates;
    /// ChangeWeather returns early if the saved weather equals the current one.
    /// </summary>
    [System.Serializable()]
    public class WeatherSaveData : SaveClass<Weather, WeatherSaveData>
    {
        public int season;
        public float seasonTime;
        public float shiftTimer;
        public int currentWeather;
        /// <summary>
        /// OptionalField lets saves written before these two fields existed still load, with
        /// snowFade at 0 and snowOn false.
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        public float snowFade;
        [OptionalField(VersionAdded = 2)]
        public bool snowOn;

        public override WeatherSaveData Pack(Weather w)
        {
            this.season = (int)w.season;
            this.seasonTime = w.seasonTime;
            this.shiftTimer = w.weatherShiftTimer.CurrTime;
            this.currentWeather = (int)inst.currentWeather;
            this.snowOn = TerrainGen.inst.snowOn;
            this.snowFade = TerrainGen.inst.snowFade;
            return this;
        }

        public override Weather Unpack(Weather w)
        {
            w.season = (Season)this.season;
            w.seasonTime = this.seasonTime;
            w.weatherShiftTimer.CurrTime = this.shiftTimer;
            w.ChangeWeather((WeatherType)this.currentWeather);
            TerrainGen.inst.snowOn = snowOn;
            TerrainGen.inst.SetSnowFade(snowFade);
            return w;
        }

        /// <summary>
        /// Runs after deserialization: a save taken in winter with snow off, which includes saves
        /// lacking the snow fields, gets snow forced fully on at fade 1.
        /// </summary>
        [OnDeserialized()]
        public void FixupSaveData(StreamingContext context)
        {
            if (this.season == (int)Season.Winter && snowOn == false)
            {
                snowOn = true;
                snowFade = 1f;
            }
        }
    }

    public enum Season { Summer, Winter, NumSeasons }
    public enum WeatherType { Snow, NormalRain, HeavyRain, None };

    public ParticleSystem Rain;
    public ParticleSystem Snow;
    public Light Light;
    public AudioSource thunder;
    public AudioClip[] SFX_thunder;
    public Transform Water;
    public Camera skyCam;
    public float ParticlesDesignWidth = 20.0f;
    public float ParticlesDesignHeight = 20.0f;
    public float TransitionTime = 3.0f;

    public Color summerSky;
    public Color winterSky;

    public float calmWind = 0.75f;
    public float rainWind = 1.0f;
    public float stormWind = 2.0f;
    public float winterBloom;
    public float summerBloom = 4f;

    [HideInInspector]
    internal WeatherType currentWeather = WeatherType.None;

    public float SummerTime = 20.0f;
    public float WinterTimeEasy = 25.0f;
    public float WinterTimeHard = 40.0f;

    public MinMax fogSummer = new MinMax(4f, 54f);
    public MinMax fogMapSelect = new MinMax(8f, 70f);
    public MinMax fogNormalRain = new MinMax(1, 50);
    public MinMax fogHeavyRain = new MinMax(0, 45);
    public MinMax fogWinter = new MinMax(0, 45);

    /// <summary>
    /// Created in Start, reset at each new year and stored in the save data.
    /// </summary>
    Timer weatherShiftTimer;
    /// <summary>
    /// Enabled only while HeavyRain is current; each time it fires, a strike is placed and its
    /// duration is re-rolled.
    /// </summary>
    Timer lightningTimer;
    /// <summary>
    /// Limits lightning to one fire per heavy-rain spell; cleared only when the weather leaves
    /// HeavyRain.
    /// </summary>
    bool lightningMadeFire;

    /// <summary>
    /// Setting goes through ChangeWeather, so assigning the same value every frame from Update ends
    /// at its early return.
    /// </summary>
    public static WeatherType CurrentWeather
    {
        get
        {
            return inst.currentWeather;
        }
        set
        {
            inst.ChangeWeather(value);
        }
    }

    internal static Weather inst;

    public float weatherTimeScale = 1f;

    /// <summary>
    /// Captured in Start; weather changes tween back to these, and Resize always scales from them,
    /// so repeated resizes do not compound.
    /// </summary>
    Color originalLightColor;
    float originalLightIntensity;
    float originalLightShadowStrength;
    float originalWaterHeight;
    float originalRainEmission;
    float originalSnowEmission;
    float originalRainMaxParticles;
    float originalSnowMaxParticles;
    /// <summary>
    /// Full rain emission for the current map size; ChangeWeather sets Rain.emissionRate from it (a
    /// third for NormalRain), so it is kept apart from the live rate.
    /// </summary>
    float calculatedRainEmission;

    /// <summary>
    /// Rolled once per year for the coming summer; Update applies it only inside the mid-summer
    /// window.
    /// </summary>
    WeatherType summerWeather = WeatherType.None;

    [HideInInspector]
    internal Season season;

    /// <summary>
    /// Seconds left in the current season, counted down in Update.
    /// </summary>
    float seasonTime;

    public AnimationCurve fogToDistCurve;
    /// <summary>
    /// Fog end before the camera-distance offset is added, kept separate so the offset is not fed
    /// back into the lerp each frame.
    /// </summary>
    float currFogEndDist;
        
    public float windAngle;
    public float windIntensity;
    public float desiredWindIntensity;

    public event System.EventHandler<SeasonChangeArgs> OnSeasonChange;

    public bool IsRaining()
    {
        return currentWeather == WeatherType.NormalRain || currentWeather == WeatherType.HeavyRain;
    }

    /// <summary>
    /// Set in Awake so other components' Start methods and the save data can reach the instance.
    /// </summary>
    void Awake()
    {
        inst = this;
    }

    void Start ()
    {
        // These must be read before Resize, which overwrites emission rates and particle limits.
        originalLightColor = Light.color;
        originalLightIntensity = Light.intensity;
        originalLightShadowStrength = Light.shadowStrength;
        originalWaterHeight = Water.transform.position.y;

        weatherShiftTimer = new Timer(30f);
        lightningTimer = new Timer(7.5f);
        lightningTimer.Enabled = false;

        originalRainEmission = Rain.emissionRate;
        originalSnowEmission = Snow.emissionRate;
        originalRainMaxParticles = Rain.maxParticles;
        originalSnowMaxParticles = Snow.maxParticles;

        // Season starts at its first enum value, Summer, so the clock starts with a full summer.
        seasonTime = SummerTime;

        Resize();
    }

    /// <summary>
    /// Example: a 100 by 100 grid with the 20 by 20 design size gives scale (100+100)/(20+20) = 5,
    /// so emission is 5 times the original, max particles are ceil(original*5), both emitters are
    /// scaled 5 by 5 and moved to the grid centre (50, y, 50). Both systems end stopped and
    /// cleared.
    /// </summary>
    public void Resize()
    {
        float scale = (World.inst.GridWidth + World.inst.GridHeight) / (ParticlesDesignWidth + ParticlesDesignHeight);
        Rain.emissionRate = originalRainEmission * scale;
        Snow.emissionRate = originalSnowEmission * scale;
        Rain.maxParticles = Mathf.CeilToInt(originalRainMaxParticles * scale);
        Snow.maxParticles = Mathf.CeilToInt(originalSnowMaxParticles * scale);
        
        calculatedRainEmission = Rain.emissionRate;
        Rain.transform.localScale = new Vector3(World.inst.GridWidth / ParticlesDesignWidth, World.inst.GridHeight / ParticlesDesignHeight, 1);
        Snow.transform.localScale = new Vector3(World.inst.GridWidth / ParticlesDesignWidth, World.inst.GridHeight / ParticlesDesignHeight, 1);
        Rain.transform.position = new Vector3(World.inst.GridWidth / 2, Rain.transform.position.y, World.inst.GridHeight / 2);
        Snow.transform.position = new Vector3(World.inst.GridWidth / 2, Snow.transform.position.y, World.inst.GridHeight / 2);
        Snow.Stop();
        Rain.Stop();
        Snow.Clear();
        Rain.Clear();
    }

    /// <summary>
    /// Invoked 5 seconds after a weather change, it sends whatever currentWeather is at that
    /// moment; DontRequireReceiver lets buildings without an OnWeatherChanged handler ignore it.
    /// </summary>
    void DeferNotifyBuildingsWeatherChanged()
    {
        Player.inst.buildingContainer.BroadcastMessage("OnWeatherChanged", this.currentWeather, SendMessageOptions.DontRequireReceiver);
    }

    void ChangeWeather(WeatherType type)
    {
        // Keeps the per-frame assignments in Update from restarting particles and tweens.
        if (type == currentWeather)
        {
            return;
        }
        Rain.Stop();
        Snow.Stop();
        // Defaults
        var targetColor = originalLightColor;
        var targetIntensity = originalLightIntensity;
        var targetShadowStrength = originalLightShadowStrength;
        var targetStormIntensity = 0f;
        // Snow and None keep the original light values, so leaving rain tweens the light back;
        // only the rain cases set emission, drop size and storm clouds.
        switch (type)
        {
            case WeatherType.Snow:
                {
                    Snow.Play();
                    break;
                }
            case WeatherType.NormalRain:
                {
                    // A third of the map-scaled emission, e.g. 300 becomes 100.
                    Rain.emissionRate = calculatedRainEmission / 3;
                    Rain.startSize = 0.5f;
                    targetStormIntensity = 0.8f;
                    Rain.Play();
                    targetColor = new Color(0.8f, 0.8f, 1);
                    targetIntensity = .9f;
                    targetShadowStrength = .45f;
                    break;
                }
            case WeatherType.HeavyRain:
                {
                    Rain.emissionRate = calculatedRainEmission;
                    Rain.startSize = 0.8f;
                    targetStormIntensity = 1f;
                    Rain.Play();
                    targetColor = new Color(0.5f, 0.65f, 0.85f);
                    targetIntensity = .75f;
                    targetShadowStrength = .4f;
                    break;
                }
        }

        Sequence sq = DOTween.Sequence();

        // The four joined tweens run together over TransitionTime seconds.
        sq.Join(DOTween.To(() => Light.color, x => Light.color = x, targetColor, TransitionTime));
        sq.Join(DOTween.To(() => Light.intensity, x => Light.intensity = x, targetIntensity, TransitionTime));
        sq.Join(DOTween.To(() => Light.shadowStrength, x => Light.shadowStrength = x, targetShadowStrength, TransitionTime));
        sq.Join(DOTween.To(() => CloudSystem.inst.stormAlpha, x => CloudSystem.inst.stormAlpha = x, targetStormIntensity, TransitionTime));


        sq.Play();

        this.currentWeather = type;
        // Clears the fire flag when heavy rain ends, so the next heavy-rain spell may again start
        // one fire.
        if(lightningTimer.Enabled && currentWeather != WeatherType.HeavyRain)
        {
            lightningMadeFire = false;
        }
        lightningTimer.Enabled = currentWeather == WeatherType.HeavyRain;
        Invoke("DeferNotifyBuildingsWeatherChanged", 5);
    }

    /// <summary>
    /// Easy and Hard pick their winter lengths; any other difficulty, or no Player instance, falls
    /// back to the easy length.
    /// </summary>
    float GetWinterTime()
    {
        if (Player.inst)
        {
            if (Player.inst.difficulty == Player.Difficulty.Easy)
            {
                return WinterTimeEasy;
            }
            else if (Player.inst.difficulty == Player.Difficulty.Hard)
            {
                return WinterTimeHard;
            }
        }
        return WinterTimeEasy;
    }

    public float GetSummerTime()
    {
        return SummerTime;
    }

    /// <summary>
    /// With the field defaults and Easy difficulty a year is 20 + 25 = 45 seconds of scaled time.
    /// </summary>
    public float TimeInYear()
    {
        return GetSummerTime() + GetWinterTime();
    }

    /// <summary>
    /// True in winter once its first 10 seconds have passed: with a 25 second winter, from
    /// seasonTime 15 downward.
    /// </summary>
    public bool DoSnowFadeEffects()
    {
        return seasonTime < (GetWinterTime() - 10) && season == Season.Winter;
    }

    void LerpSkyColor(Color col, float speed)
    {
        // Sky background and fog colour share one value so the horizon blends; each call covers
        // the fraction speed of the remaining gap, easing that slows near the target.
        skyCam.backgroundColor = RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, col, speed);
    }

    /// <summary>
    /// The fog end is eased in currFogEndDist and then offset by fogToDistCurve at the camera
    /// distance, so zooming shifts the visible fog without disturbing the eased value.
    /// </summary>
    void LerpFogTo(float start, float end, float speed)
    {
        RenderSettings.fogStartDistance = Mathf.Lerp(RenderSettings.fogStartDistance, start, speed);
        currFogEndDist = Mathf.Lerp(currFogEndDist, end, speed);
        var fcoeff = fogToDistCurve.Evaluate(Cam.inst.dist);
        RenderSettings.fogEndDistance = currFogEndDist + fcoeff;
    }

    void LerpBloomTo(float target, float speed)
    {
        // Needs a Bloom component on the main camera, looked up on each call.
        Camera.main.GetComponent<Bloom>().bloomIntensity = Mathf.Lerp(Camera.main.GetComponent<Bloom>().bloomIntensity, target, speed);
    }

    /// <summary>
    /// Sets a full season's time directly; leaving winter fades snow out. Weather and
    /// OnSeasonChange are left alone.
    /// </summary>
    public void SetSeason(Season newSeason)
    {
        if(season == Season.Winter)
        {
            TerrainGen.inst.FadeOutSnow();
        }
        season = newSeason;
        seasonTime = newSeason == Season.Summer ? SummerTime : GetWinterTime();
    }

    void Update()
    {
        // Both the player's time scale and weatherTimeScale scale the clock; either at zero stops
        // it.
        seasonTime -= Time.deltaTime * Player.inst.timeScale * weatherTimeScale;
        if (seasonTime < 0)
        {
            // Summer (0) advances to Winter (1) and Winter wraps to 2 % 2 = Summer; any leftover
            // negative time is dropped when seasonTime is refilled below.
            int nextSeason = ((int)season + 1) % (int)Season.NumSeasons;
            season = (Season)nextSeason;
            // New Year!
            if (season == Season.Summer)
            {
                TerrainGen.inst.FadeOutSnow();
                Player.inst.OnNewYear();
                RaiderSystem.inst.OnNewYear();
                StreamerUI.inst.OnNewYear();
                weatherShiftTimer.Reset();
                seasonTime = SummerTime;

                if (StreamerUI.inst.activeBonus != TwitchBonuses.SafeYear)
                {
                    // Range on ints yields 0 to 99: 0 to 10 (11%) gives HeavyRain, 11 to 30 (20%)
                    // NormalRain, the rest none. The Flood bonus forces HeavyRain; the SafeYear
                    // bonus forces a dry summer.
                    var rngesus = UnityEngine.Random.Range(0, 100); //effectes frequency of rain
                    if (rngesus >= 0 && rngesus <= 10 || StreamerUI.inst.activeBonus == TwitchBonuses.Flood)
                    {
                        summerWeather = WeatherType.HeavyRain;
                    }
                    else if (rngesus > 10 && rngesus <= 30 )
                    {
                        summerWeather = WeatherType.NormalRain;
                    }
                    else
                        summerWeather = WeatherType.None;
                }
                else
                    summerWeather = WeatherType.None;

                // 10% chance per new year, skipped when there is no keep.
                if (UnityEngine.Random.value <= 0.1f && Player.inst.keep)
                {
                    SfxSystem.inst.PlayFromBank("EnvRooster", Player.inst.keep.transform.position, null);
                }
            }
            if (season == Season.Winter)
            {
                seasonTime = GetWinterTime();
                // Going through the property starts the snow particles and restores the default
                // light.
                CurrentWeather = WeatherType.Snow;
            }
            if (OnSeasonChange != null) OnSeasonChange.Invoke(this, new SeasonChangeArgs() { season = this.season, year = Player.inst.CurrYear }
            );
        }

        // Hotkeys 0, 1 and 2 replace the rolled summer weather until the next new year rolls
        // again.
        if (season == Season.Summer && GameState.inst.AlphaNumericHotkeysEnabled)
        {
            if (Input.GetKeyDown(KeyCode.Alpha0))
                summerWeather = WeatherType.None;
            if (Input.GetKeyDown(KeyCode.Alpha1))
                summerWeather = WeatherType.NormalRain;
            if (Input.GetKeyDown(KeyCode.Alpha2))
                summerWeather = WeatherType.HeavyRain;
        }
        // Half the frame time, about 0.008 at 60 frames per second, so colours, fog and bloom ease
        // over several seconds.
        float speed = Time.deltaTime * 0.5f;
        switch (season)
        {
            case Season.Summer:
                {
                    LerpSkyColor(summerSky, speed);
                    LerpBloomTo(summerBloom, speed);
                    // Rain may show only from 20 seconds into summer until 20 seconds before its
                    // end, so SummerTime must exceed 40 for any rain; outside that window the
                    // weather is None.
                    if (seasonTime > 20f && //no chance for rains if there's less than 20s left in a season
                        seasonTime < (SummerTime - 20f)) //or if we just started a new season.
                    {
                        CurrentWeather = summerWeather;
                    }
                    else
                    {
                        CurrentWeather = WeatherType.None;
                    }
                    if (CurrentWeather == WeatherType.HeavyRain)
                    {
                        desiredWindIntensity = stormWind;
                        LerpFogTo(fogHeavyRain.Min, fogHeavyRain.Max, speed);

                        // Heavy rain eases the water toward y = -0.02; other summer weather eases
                        // it back to the height from Start, and winter leaves it in place.
                        Vector3 pos = Water.transform.position;
                        pos = Vector3.Lerp(pos, new Vector3(pos.x, -.02f, pos.z), Time.deltaTime * 0.25f);
                        Water.transform.position = pos;
                    }
                    else
                    {
                        if (CurrentWeather == WeatherType.NormalRain)
                        {
                            LerpFogTo(fogNormalRain.Min, fogNormalRain.Max, speed);
                            desiredWindIntensity = rainWind;
                        }
                        else
                        {
                            // Calm Summer
                            desiredWindIntensity = calmWind;
                            // While the main menu is in its new-map state, calm weather uses the
                            // map-select fog range.
                            if (GameState.inst.CurrMode == GameState.inst.mainMenuMode && GameState.inst.mainMenuMode.GetState() == MainMenuMode.State.NewMap)
                            {
                                LerpFogTo(fogMapSelect.Min, fogMapSelect.Max, speed);
                            }
                            else
                            {
                                LerpFogTo(fogSummer.Min, fogSummer.Max, speed);
                            }
                            
                        }
                        Vector3 pos = Water.transform.position;
                        pos = Vector3.Lerp(pos, new Vector3(pos.x, originalWaterHeight, pos.z), Time.deltaTime * 0.25f);
                        Water.transform.position = pos;
                    }

                    break;
                }
            case Season.Winter:
                {
                    desiredWindIntensity = calmWind;
                    LerpSkyColor(winterSky, speed);
                    // Fog, bloom and snow cover change only after winter's first 10 seconds.
                    if (DoSnowFadeEffects())
                    {
                        LerpFogTo(fogWinter.Min, fogWinter.Max, speed);
                        LerpBloomTo(winterBloom, speed);
                        TerrainGen.inst.FadeInSnow();
                    }
                    // Clears snow in the last 5 seconds of winter so summer starts with no
                    // weather.
                    if (seasonTime < 5.0f)
                    {
                        CurrentWeather = WeatherType.None;
                    }
                    break;
                }
        }

        // Short-circuiting means the timer does not even tick while the SafeYear bonus is active.
        if(StreamerUI.inst.activeBonus != TwitchBonuses.SafeYear && lightningTimer.Update(Time.deltaTime))
        {
            // Next strike comes 2.5 to 5 seconds later.
            lightningTimer.Duration = 5f * UnityEngine.Random.Range(0.5f, 1f);
            // Random point over the grid at height 10; it is dropped to ground level below for the
            // cell lookup.
            Vector3 lightingPos = new Vector3(UnityEngine.Random.value * World.inst.GridWidth, 10, UnityEngine.Random.value *World.inst.GridHeight);
            EffectsMan.inst.LightingStrikeEffect.CreateAndPlay(lightingPos);
            var seq = DOTween.Sequence();
            // Three independent 50% rolls give zero to three thunder sounds per strike.
            for (var i = 0; i < 3; i++)
            {
                if (UnityEngine.Random.value < 0.5f)
                {
                    SfxSystem.inst.PlayFromBank("Thunder", lightingPos, new SfxParamsOverride() { pitch = UnityEngine.Random.Range(0.8f, 1f) });
                }
            }

            Vector3 centerHit = lightingPos;
            centerHit.y = 0;
            Cell centerCell = World.inst.GetCellData(centerHit);
            Cell aStructureNearby = World.inst.FindMatchingSurroundingCell(centerCell, true, 4, (Cell c) =>
            {
                return c.BottomStructure != null;
            });

            // A fire needs more than 20 workers, a struck cell holding trees or a structure, and a
            // nearby cell with a bottom structure; lightningMadeFire limits it to one per
            // heavy-rain spell.
            if (Player.inst.TotalWorkers() > 20 &&
                centerCell != null &&
                aStructureNearby != null &&
                (centerCell.TreeAmount > 0 || centerCell.BottomStructure != null))
            {
                if (!lightningMadeFire)
                {
                    lightningMadeFire = true;
                    FireManager.inst.StartFireAt(centerCell, -1f, -1f, -1f, -1f);
                }
            }
        }
    }
}

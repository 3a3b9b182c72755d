/*
 * Plays layered background music. Several AudioSources play the layers of one track together, so
 * they stay in sync. The volume of each layer fades toward a mix chosen by how densely built the
 * area around the camera's focus is. A fourth per-track volume slot drives a season layer. Each
 * frame, Update picks a mode: priority track, main menu, viking attack, or normal play. Every mode
 * then writes the layer volumes, scaled by the music setting. A separate mixer volume falls as the
 * camera zooms out.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

public class MusicSystem : MonoBehaviour {

    public AudioSource[] Layer;
    public AudioSource mainMenuMusic;

    public AudioMixer musicMixer;
		public AudioMixer menuMixer;

    public static MusicSystem inst;

    /// <summary>
    /// Smoothed closeness factor from 0 to 1, used for the music mixer volume.
    /// </summary>
    float currVolumeT;

    float transitionCooldown;


    public MinMax Volume = new MinMax(-80, 0);

    /// <summary>
    /// Starts as an empty handle until PlayPriorityTrack replaces it.
    /// </summary>
    SfxHandle priorityTrack = new SfxHandle();


    [Serializable]
    public class LayeredTrack {
        internal float time;

        public AudioClip[] layer = new AudioClip[3];


        public float[] baseMixVolumes = new float[3];
        public float[] medMixVolumes = new float[3];
        public float[] fullMixVolumes = new float[3];
        /// <summary>
        /// Slots 0 to 2 follow the three clip layers. Slot 3 holds the season layer's fade.
        /// </summary>
        internal float[] currVolumes = new float[3 + 1];
    }

    public LayeredTrack[] tracks = new LayeredTrack[1];
    public float RadiusMul = 0.45f;
    public float DensityForLayer2 = 0.35f;
    public float DensityForLayer3 = 0.6f;
    public float FadeInSpeed = 0.5f;
    public float FadeOutSpeed = 0.05f;
    int trackIdx;

    /// <summary>
    /// 0 selects the base mix, 1 the medium mix and 2 the full mix. It is set only when the
    /// transition cooldown expires.
    /// </summary>
    int volumePick;

    void Start () {
        RestartLayers(RandomTrackIdx());
        inst = this;
    }


    /// <summary>
    /// With desiredDist 21, dist is 15 and t is 0.5. currVolumeT moves toward t at 0.25 per second,
    /// so a full swing takes 4 seconds. The result is scaled by the music setting and mapped
    /// through Volume, whose range is -80 to 0.
    /// </summary>
    void UpdateMasterVolumeForDist(float dt) {
        var dist = Cam.inst.desiredDist - 6;
        float t = Mathf.Clamp01(1 - dist / 30);
        if (t > currVolumeT) {
            currVolumeT += dt * 0.25f;
        }
        if (t < currVolumeT) {
            currVolumeT -= dt * 0.25f;
        }
        currVolumeT = Mathf.Clamp(currVolumeT, 0, 1);

        
        
            musicMixer.SetFloat("Volume", Volume.Lerp(currVolumeT * Assets.Settings.inst.MasterMusicVolume));
        
    }


    public void PlayIntro() {
        PlayPriorityTrack(SfxSystem.inst.PlayFromBank("intro", Camera.main.transform.position));
    }

    public void PlayPriorityTrack(SfxHandle handle) {
        priorityTrack = handle;
    }
    public void StopPriorityTrack() {
        priorityTrack.Stop();
    }


    void Update() {

        var dt = Time.unscaledDeltaTime;



        // Uses the log of the setting: a setting of 1 gives log 0, maps to 1 and becomes 0 dB. A
        // setting near e^-2.5 maps to 0.5, which becomes -40.
        var menuVolume = Mathf.InverseLerp(-5, 0f, Mathf.Log(Assets.Settings.inst.MasterMusicVolume));
        menuVolume = Mathf.Lerp(-80, 0, menuVolume);
        menuMixer.SetFloat("Volume", menuVolume);

        

        UpdateMasterVolumeForDist(dt);

        // A priority track fades out every track's layers and the menu music.
        if (priorityTrack.Active) {
            for (int i = 0; i < tracks.Length; i++) {
                for (int j = 0; j < tracks[i].currVolumes.Length; j++) {
                    tracks[i].currVolumes[j] -= FadeInSpeed * dt;
                }
            }
            mainMenuMusic.volume -= dt * FadeOutSpeed * 2;
        } else if (GameState.inst.CurrMode == GameState.inst.mainMenuMode) {
            if (!mainMenuMusic.isPlaying) {
                mainMenuMusic.Play();
            }

            mainMenuMusic.volume += dt;
            mainMenuMusic.loop = true;
            for (int i = 0; i < Layer.Length; i++) {
                tracks[trackIdx].currVolumes[i] -= dt * FadeInSpeed * 2;
            }
            
           
        }
        else {
            if (mainMenuMusic.isPlaying) {
                mainMenuMusic.Stop();
            }
            // During an attack, all layers fade out and the viking music fades in.
            if (vikingsAttacking) {
                for (int i = 0; i < tracks.Length; i++) {
                    for (int j = 0; j < tracks[i].currVolumes.Length; j++) {
                        tracks[i].currVolumes[j] -= FadeInSpeed * dt;
                    }
                }
                vikingMusic.volume += FadeInSpeed * dt;

            }
            else {

                if (vikingMusic.isPlaying) {
                    // After an attack, the viking music fades out slowly and stops once its volume
                    // reaches 0.
                    vikingMusic.volume -= dt * FadeOutSpeed;
                    if (vikingMusic.volume <= 0) {
                        vikingMusic.Stop();
                    }
                }

                transitionCooldown -= dt;

                // The sampling radius grows with zoom: a desiredDist of 20 gives 9, and the result
                // is clamped between 4 and 20.
                var r = Mathf.Clamp(Cam.inst.desiredDist * RadiusMul, 4, 20);
                Vector3 p = Cam.inst.TrackingPos;
                DebugEx.DrawCircle(p, r, Color.cyan, Vector3.up, Vector3.forward, 16);
                DebugEx.DrawCircle(p, 0.5f, Color.cyan, Vector3.up, Vector3.forward, 16);


                var keepHash = "keep".GetHashCode();
                var pathHash = "path".GetHashCode();

                float builtArea = 0;

                // Scans the grid cells of the circle's bounding box, clipped to the grid. Each
                // building whose cached position lies inside the circle adds to builtArea: paths
                // add 0.5, the keep adds its footprint times (level + 1), and other buildings add
                // their footprint.
                var minX = (int)Mathff.Clamp(p.x - r, 0, World.inst.GridWidth);
                var minZ = (int)Mathff.Clamp(p.z - r, 0, World.inst.GridHeight);
                var maxX = (int)Mathff.Clamp(p.x + r, 0, World.inst.GridWidth);
                var maxZ = (int)Mathff.Clamp(p.z + r, 0, World.inst.GridHeight);
                for (int x = minX; x < maxX; x++) {
                    for (int z = minZ; z < maxZ; z++) {
                        var cell = World.inst.GetCellDataUnsafe(x, z);
                        for (int i = 0; i < cell.OccupyingStructure.Count; i++) {
                            var building = cell.OccupyingStructure[i];
                            var pos = building.cachedPos;

                            float d = Mathff.DistSqrd(pos, p);
                            if (d < r * r) {
                                
                                if (building.categoryHash == pathHash) {
                                    builtArea += 0.5f;
                                }
                                else if (building.uniqueNameHash == keepHash) {
                                    builtArea += building.size.x * building.size.z * (building.GetComponent<Upgradeable>().level + 1);
                                }
                                else {

                                    builtArea += building.size.x * building.size.z;
                                }
                            }
                        }
                    }
                }
                // With r = 9 the circle covers about 254 units. A builtArea of 100 gives about
                // 0.39, which falls in the medium band between 0.35 and 0.6.
                float density = builtArea / (Mathf.PI * r * r);

                // The mix is chosen again at most once per second.
                if (transitionCooldown < 0) {

                transitionCooldown = 1;
                    if (density < DensityForLayer2) {
                        volumePick = 0;
                    }
                    else if (density >= DensityForLayer2 && density < DensityForLayer3) {
                        volumePick = 1;
                    }
                    else {
                        volumePick = 2;
                    }
                }

                for (int i = 0; i < 3; i++) {

                    float currVolume = tracks[trackIdx].currVolumes[i];
                    float targetVolume = GetTargetVolume(trackIdx, volumePick, i);
                    // Winter silences layer 2.
                    if (Weather.inst.season == Weather.Season.Winter && i == 2) {
                        targetVolume = 0;
                    }


                    // Fade-in and fade-out rates differ. At the default FadeOutSpeed of 0.05, a
                    // layer needs 20 seconds to fall from 1 to 0.
                    if (currVolume > targetVolume) { 
                        currVolume -= dt * FadeOutSpeed;
                    }
                    else if (currVolume < targetVolume) {
                        currVolume += dt * FadeInSpeed;
                    }
                    tracks[trackIdx].currVolumes[i] = Mathf.Clamp01(currVolume);
                }



                // Slot 3 fades out in summer and fades in during other seasons, at half speed in
                // both directions.
                var seasonLayer = 3;
                var seasonVolume = tracks[trackIdx].currVolumes[seasonLayer];

                if (Weather.inst.season == Weather.Season.Summer) {
                    seasonVolume -= dt * FadeOutSpeed * 0.5f;
                }
                else {
                    seasonVolume += dt * FadeInSpeed * 0.5f;
                }
                tracks[trackIdx].currVolumes[seasonLayer] = Mathf.Clamp01(seasonVolume);
            }

            // When layer 0 ends, all layers restart on the next track together, so the layers stay
            // aligned. The period hotkey does the same.
            if (!Layer[0].isPlaying) {
                RestartLayers((trackIdx + 1) % tracks.Length);
            }

            if (GameState.inst.AlphaNumericHotkeysEnabled && Input.GetKeyDown(KeyCode.Period)) {
                RestartLayers((trackIdx + 1) % tracks.Length);
            }
        }

        // Runs in every mode: each source's volume is its fade value times the music setting.
        for (int i = 0; i < Layer.Length; i++) {
            
            Layer[i].volume = tracks[trackIdx].currVolumes[i] * Assets.Settings.inst.MasterMusicVolume;

        }



    }


    /// <summary>
    /// A pick outside 0 to 2 returns silence.
    /// </summary>
    float GetTargetVolume(int idx, int volumePick, int i) {
        if (volumePick == 0) {
            return tracks[idx].baseMixVolumes[i];
        }
        if (volumePick == 1) {
             return tracks[idx].medMixVolumes[i];
        }
        if (volumePick == 2) {
            return tracks[idx].fullMixVolumes[i];
        }
        return 0;
    }



    /// <summary>
    /// Sources with no matching clip in the new track are stopped.
    /// </summary>
    void RestartLayers(int newIdx) {
        trackIdx = newIdx;

        for (int i = 0; i < Layer.Length; i++) {
            if(i < tracks[trackIdx].layer.Length) {
                Layer[i].clip =  tracks[trackIdx].layer[i];
                Layer[i].time = 0;
                Layer[i].Play();
            }
            else {
                Layer[i].Stop();
            }
        }

    }



    public AudioSource vikingMusic;
    public AudioSource vikingStinger;
    bool vikingsAttacking;
    /// <summary>
    /// Plays the stinger at once and the main viking music after 3 seconds. Further calls during
    /// the same attack do not restart them.
    /// </summary>
    public void StartVikingMusic() {
        if (!vikingsAttacking) {
            vikingStinger.time = 0;
            vikingStinger.Play();
            vikingMusic.time = 0;
            vikingMusic.Stop();
            vikingMusic.PlayDelayed(3);
        }
        vikingsAttacking = true;
    }

    public void StopVikingMusic() {
        vikingsAttacking = false;
    }


    /// <summary>
    /// Plays only the stinger and changes no state.
    /// </summary>
    public void StartDragonMusic() {
        vikingStinger.time = 0;
        vikingStinger.Play();
    }



    public void Reset() {
        vikingsAttacking = false;
    }



    int RandomTrackIdx() {
        return UnityEngine.Random.Range(0, tracks.Length - 1);
    }



}

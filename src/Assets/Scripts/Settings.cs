/*
 * Holds the user's audio, camera and graphics options as properties on one scene instance reached
 * through Settings.inst, and stores them as JSON in the application's persistent data folder.
 * SettingsSaveData mirrors those properties: Pack copies the live values into it for saving, and
 * Unpack writes loaded values back. Loading happens in Start, after Awake has published inst. It
 * falls back to hard-coded defaults when the file is missing or cannot be read or parsed. Saving
 * happens only when SaveSettings is called.
 */
using System.IO;
using UnityEngine;
namespace Assets
{
    public class Settings : MonoBehaviour
    {
        public static Settings inst;
        /// <summary>
        /// OptionalField marks fields added after the first data layout, so .NET serializers accept
        /// older data that lacks them. VersionAdded only records which layout introduced each
        /// field.
        /// </summary>
        [System.Serializable]
        public class SettingsSaveData : SaveClass<Settings, SettingsSaveData>
        {
            public float masterVolume, masterSfx;
            public bool invertZoom;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 4)]
            public bool AntiAliasing;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 2)]
            public bool showClouds = true;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 3)]
            public bool SSAO = true;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 3)]
            public bool PostEffects = true;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 3)]
            public bool Shadows = true;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 3)]
            public bool Birds = true;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 3)]
            public bool Waves = true;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 4)]
            public bool EdgeScroll = true;
            [System.Runtime.Serialization.OptionalField(VersionAdded = 5)]
            public bool AdvisorNotifications = true;

            /// <summary>
            /// Under a serializer that honors OnDeserializing, this runs before stored fields are
            /// read, so a field absent from older data keeps these values instead of false. The
            /// volume and zoom fields are not set here and stay at 0 and false.
            /// </summary>
            [System.Runtime.Serialization.OnDeserializing]
            private void SetDefaults(System.Runtime.Serialization.StreamingContext sc)
            {
                this.showClouds = true;
                this.SSAO = true;
                this.PostEffects = true;
                this.Birds = true;
                this.Waves = true;
                this.Shadows = true;
                EdgeScroll = true;
                AntiAliasing = false;
                AdvisorNotifications = true;
            }
            /// <summary>
            /// Returns this so the result can go straight into JsonUtility.ToJson, as SaveSettings
            /// does.
            /// </summary>
            public override SettingsSaveData Pack(Settings obj)
            {
                this.masterVolume = obj.MasterMusicVolume;
                this.masterSfx = obj.MasterSfxVolume;
                this.invertZoom = obj.InvertZoom;
                this.showClouds = obj.ShowClouds;
                this.SSAO = obj.SSAO;
                this.PostEffects = obj.PostEffects;
                this.Shadows = obj.Shadows;
                Birds = obj.Birds;
                Waves = obj.Waves;
                AntiAliasing = obj.AntiAliasing;
                EdgeScroll = obj.EdgeScroll;
                AdvisorNotifications = obj.AdvisorNotifications;
                return this;
            }

            public override Settings Unpack(Settings obj)
            {
                obj.MasterMusicVolume = this.masterVolume;
                obj.MasterSfxVolume = this.masterSfx;
                obj.InvertZoom = this.invertZoom;
                obj.EdgeScroll = EdgeScroll;
                obj.ShowClouds = this.showClouds;
                obj.SSAO = this.SSAO;
                obj.PostEffects = this.PostEffects;
                obj.Shadows = this.Shadows;
                obj.Birds = this.Birds;
                obj.Waves = this.Waves;
                obj.AntiAliasing = this.AntiAliasing;
                obj.AdvisorNotifications = this.AdvisorNotifications;
                return obj;
            }
        }

        /// <summary>
        /// Awake runs before any Start, so other objects can take inst in their own Start. The
        /// stored values arrive only in this object's Start, so reads made from Update see the
        /// loaded settings.
        /// </summary>
        private void Awake()
        {
            inst = this;
        }

        void Start()
        {
            LoadSettings();
        }
        public float MasterMusicVolume { get; set; }
        public float MasterSfxVolume { get; set; }
        public bool InvertZoom { get; set; }
        public bool ShowClouds { get; set; }
        public bool SSAO { get; set; }
        public bool PostEffects { get; set; }
        public bool Shadows { get; set; }
        public bool AntiAliasing { get; set; }
        public bool Birds { get; set; }
        public bool Waves { get; set; }
        public bool EdgeScroll { get; set; }
        public bool AdvisorNotifications { get; set; }
        /// <summary>
        /// Store settings
        /// </summary>
        public void SaveSettings()
        {
            // Overwrites the whole file. The path must match the one LoadSettings reads.
            File.WriteAllText(Application.persistentDataPath + "/settings",
                              JsonUtility.ToJson(new SettingsSaveData().Pack(this)));
        }
        /// <summary>
        /// Load settings
        /// </summary>
        private void LoadSettings()
        {
            if (File.Exists(Application.persistentDataPath + "/settings"))
            {
                try
                {
                    string json = File.ReadAllText(Application.persistentDataPath + "/settings");
                    // Any exception from reading or parsing lands in the catch, and the properties
                    // are then reset as a whole rather than left partly loaded.
                    JsonUtility.FromJson<SettingsSaveData>(json).Unpack(this);
                }
                catch
                {
                    SetToDefaults();
                }
            }
            else
            {
                SetToDefaults();
            }
        }

        /// <summary>
        /// Uses the same values as SetDefaults in the save data, plus full volume (1) for music and
        /// effects.
        /// </summary>
        private void SetToDefaults()
        {
            MasterMusicVolume = 1;
            MasterSfxVolume = 1;
            InvertZoom = false;
            ShowClouds = true;
            SSAO = true;
            PostEffects = true;
            Shadows = true;
            Waves = true;
            Birds = true;
            EdgeScroll = true;
            AntiAliasing = false;
            AdvisorNotifications = true;
        }
    }
}

/*
 * Holds the module's settings as two sections, SpaceEngineers and Config, with the session
 * settings nested inside Config. SetSetting finds a section through the top-level property of that
 * name. So the SessionSettings pass-through below is what lets a change such as
 * SetSetting("SessionSettings", "MaxPlayers", "6") reach the nested store.
 */
using ModuleShared;

namespace SpaceEngineersModule
{
    public class SpaceEngineersConfig : SettingStore
    {
        public SpaceEngineersSettings SpaceEngineers { get; set; } = new();
        public MyConfigDedicated Config { get; set; } = new();

        // One and the same settings as Config.SessionSettings, which SaveConfig writes.
        public SessionSettingsStore SessionSettings
        {
            get => Config.SessionSettings;
            // Assigning replaces the instance held by Config. Handlers subscribed to the old
            // instance's SettingModified are not moved to the new one.
            set => Config.SessionSettings = value;
        }

        public class SpaceEngineersSettings : SettingSectionStore
        {
            public string SteamCMDPath { get; set; } = "steamcmd";
            public bool UseTorch { get; set; }
        }

        public class MyConfigDedicated : SettingSectionStore
        {
            public SessionSettingsStore SessionSettings { get; set; } = new();
            /// <summary>
            /// The tests expect the written cfg's PremadeCheckpointPath to end in
            /// Content/CustomWorlds/ followed by this name.
            /// </summary>
            public string DefaultStartWorld { get; set; } = "Star System";
            public string PremadeCheckpointPath { get; set; }
        }

        public class SessionSettingsStore : SettingSectionStore
        {
            /// <summary>
            /// With no saved JSON, this default appears in the cfg as
            /// &lt;MaxPlayers&gt;4&lt;/MaxPlayers&gt;.
            /// </summary>
            public int MaxPlayers { get; set; } = 4;
        }
    }
}

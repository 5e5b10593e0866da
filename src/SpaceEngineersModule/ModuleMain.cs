/*
 * Hosts the Space Engineers module. The constructor loads the settings store and watches both
 * Config and SessionSettings for edits. Init builds the SpaceEngineersApp wrapper and the web
 * methods, and PostInit attaches the SteamCMD helper. Init must run before PostInit and before any
 * setting edit, because both use app.
 */
using ModuleShared;
using steamcmdplugin;
using System.Collections.Generic;

namespace SpaceEngineersModule
{
    [AMPDependency("steamcmdplugin")]
    public class ModuleMain : AppModule
    {
        public ILogger log;
        public IRunningTasksManager taskmgr;
        public SpaceEngineersConfig settings;
        public IConfigSerializer config;
        public SupportedOS os;
        public Steamcmdhelper steamcmd;
        private SpaceEngineersApp app;
        public IFeatureManager features;

        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            taskmgr = taskManager;
            this.config = config;
            os = currentPlatform;
            this.features = features;
            settings = config.Load<SpaceEngineersConfig>("", true, null);
            // Both stores share one handler, so an edit in either section takes the same save
            // path.
            settings.Config.SettingModified += SpaceEngineers_SettingModified;
            settings.SessionSettings.SettingModified += SpaceEngineers_SettingModified;
        }

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new SpaceEngineersApp(this);
            Application = app;
            APIMethods = new WebMethods();
        }

        private void SpaceEngineers_SettingModified(object sender, SettingModifiedEventArgs e)
        {
            // While the server process is alive, the write is deferred: needsSaving makes
            // ApplicationProcess_Exited save once the process stops.
            if (app.ApplicationProcess is not null && !app.ApplicationProcess.HasExited)
            {
                app.needsSaving = true;
            }
            else
            {
                // With no live process, SessionSettings is copied from Config and the server cfg
                // is written at once.
                settings.SessionSettings = settings.Config.SessionSettings;
                app.SaveConfig();
            }
        }

        public override IEnumerable<SettingStore> SettingStores => [settings];

        public override bool HasFrontendContent { get; }

        public override void PostInit()
        {
            steamcmd = features.RequestFeature<Steamcmdhelper>();
            // SteamCMD works inside SteamCMDPath, the same folder that BaseDirectory exposes, and
            // its output lines go into the app console tagged SteamCMD.
            steamcmd.WorkingDirectory = settings.SpaceEngineers.SteamCMDPath;
            steamcmd.SteamCMDConsoleOutput += (s, e) => app.InjectOutput("SteamCMD", e.Data);
            // This runs last because app.PostInit reads module.steamcmd, which is only assigned
            // above.
            app.PostInit();
        }
    }
}

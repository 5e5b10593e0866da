using ModuleShared;
using Xunit;

// The tests share the process's working directory, which each one moves to its own folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceEngineersModule.Tests
{
    // Runs the module as the example host does: the stand-in services, Init, PostInit and the stand-in server.
    public class ModuleTests : IDisposable
    {
        readonly string home = Directory.GetCurrentDirectory();
        readonly RunningTasksManager tasks = new();
        readonly ModuleMain module;
        readonly SpaceEngineersApp app;

        public ModuleTests()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            module = NewModule(out app);
        }

        public void Dispose()
        {
            if (app.ApplicationProcess is { HasExited: false })
            {
                app.Stop();
                WaitFor(() => app.State == ApplicationState.Stopped);
            }
            Directory.SetCurrentDirectory(home);
        }

        ModuleMain NewModule(out SpaceEngineersApp application)
        {
            ModuleMain main = new(new ConsoleLogger(), new ConfigSerializer(), SupportedOS.Windows, tasks, new FeatureManager());
            main.Init(out IApplicationWrapper wrapper, out _);
            main.PostInit();
            application = (SpaceEngineersApp)wrapper;
            return main;
        }

        static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));

        string Cfg => File.ReadAllText(app.CfgPath);

        void StartReady()
        {
            Assert.Equal(ActionResult.Success, app.Start());
            WaitFor(() => app.State == ApplicationState.Ready);
        }

        [Fact]
        public void StartInstallsThroughSteamCmdWritesTheCfgAndComesToReady()
        {
            Assert.False(app.IsGameServerInstalled());
            StartReady();
            Assert.Contains(app.ConsoleEntries, entry => entry.Source == "SteamCMD" && entry.Contents.Contains("fully installed"));
            Assert.Contains("<MaxPlayers>4</MaxPlayers>", Cfg);
            Assert.Contains(Path.Combine("Content", "CustomWorlds", "Star System") + "</PremadeCheckpointPath>", Cfg);
        }
    }
}

/*
 * Runs the module end to end, each test in a fresh temporary working directory, with a module
 * built the same way the host builds it. Dispose stops any server still running before it restores
 * the directory and deletes the folder. The tests drive the wrapper through Start, Stop, Kill,
 * Restart, Update and console lines. State changes, joins and console entries show up later than
 * the call that causes them, so the tests poll for them with WaitFor. A RunningTasksManager kept
 * per test lets a test check which tasks the module created.
 */
using ModuleShared;
using System.Net;
using Xunit;

// The tests share the process's working directory, which each one moves to its own folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceEngineersModule.Tests
{
    // Runs the module as the example host does: the stand-in services, Init, PostInit and the stand-in server.
    public class ModuleTests : IDisposable
    {
        /// <summary>
        /// Dispose moves back here before deleting the folder, which is the current directory until
        /// then.
        /// </summary>
        readonly string home = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new empty folder means no SpaceEngineersConfig.json or install is left over from
        /// another test.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Every module this test builds shares this manager, so Tasks shows what those modules
        /// created, such as "Downloading Torch".
        /// </summary>
        readonly RunningTasksManager tasks = new();
        readonly ModuleMain module;
        readonly SpaceEngineersApp app;

        public ModuleTests()
        {
            // This must come before NewModule, because the serializer reads and writes its JSON
            // relative to the working directory.
            Directory.SetCurrentDirectory(folder);
            module = NewModule(out app);
        }

        public void Dispose()
        {
            // The pattern does not match a null process, so a server that was never started is
            // skipped, and so is one that has already exited.
            if (app.ApplicationProcess is { HasExited: false })
            {
                app.Stop();
                // Waits for Stopped before the folder holding the server's files is deleted.
                WaitFor(() => app.State == ApplicationState.Stopped);
            }
            Directory.SetCurrentDirectory(home);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The cast to SpaceEngineersApp reaches members the interface lacks, such as CfgPath,
        /// Users and the join events. It throws if Init returns another wrapper type.
        /// </summary>
        ModuleMain NewModule(out SpaceEngineersApp application)
        {
            ModuleMain main = new(new ConsoleLogger(), new ConfigSerializer(), SupportedOS.Windows, tasks, new FeatureManager());
            main.Init(out IApplicationWrapper wrapper, out _);
            main.PostInit();
            application = (SpaceEngineersApp)wrapper;
            return main;
        }

        /// <summary>
        /// SpinUntil polls for up to ten seconds and returns false on timeout, so a missing state
        /// fails the test instead of hanging it.
        /// </summary>
        static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));

        /// <summary>
        /// The file is read again on every use, so each assertion sees its current contents.
        /// </summary>
        string Cfg => File.ReadAllText(app.CfgPath);

        /// <summary>
        /// Start reports Success as soon as it is asked; Ready is reached later, hence the wait.
        /// </summary>
        void StartReady()
        {
            Assert.Equal(ActionResult.Success, app.Start());
            WaitFor(() => app.State == ApplicationState.Ready);
        }

        [Fact]
        public void StartInstallsThroughSteamCmdWritesTheCfgAndComesToReady()
        {
            // Nothing is installed in the fresh folder, so Start has to install through SteamCMD
            // first.
            Assert.False(app.IsGameServerInstalled());
            StartReady();
            // SteamCMD's output is recorded with Source "SteamCMD"; "fully installed" comes from
            // the helper's success line.
            Assert.Contains(app.ConsoleEntries, entry => entry.Source == "SteamCMD" && entry.Contents.Contains("fully installed"));
            Assert.Contains("<MaxPlayers>4</MaxPlayers>", Cfg);
            // Path.Combine uses the platform's separator, matching how the path is written into
            // the cfg.
            Assert.Contains(Path.Combine("Content", "CustomWorlds", "Star System") + "</PremadeCheckpointPath>", Cfg);
        }

        [Fact]
        public void PlayersJoinWithTheirSteamIdsAndLeave()
        {
            List<string> joined = [], left = [];
            // The handlers are attached before the server starts so that no event is missed.
            app.UserJoins += (s, e) => joined.Add(e.User.Name);
            app.UserLeaves += (s, e) => left.Add(e.User.Name);
            StartReady();
            // A join is only known once the server's reply comes back, so the test waits for both
            // events before checking them.
            app.WriteLine("join Alice");
            app.WriteLine("join Bob");
            WaitFor(() => joined.Count == 2);
            Assert.Equal(["Alice", "Bob"], joined);
            // Each id is a 17-digit number, and the two players get different ids.
            Assert.All(app.Users, user => Assert.Matches("^[0-9]{17}$", user.Id));
            Assert.NotEqual(app.Users[0].Id, app.Users[1].Id);
            app.WriteLine("leave Alice");
            WaitFor(() => left.Count == 1);
            Assert.Equal(["Alice"], left);
            // After Alice leaves, Bob is the only user, so he is at index 0.
            Assert.Equal("Bob", app.Users[0].Name);
            // MaxUsers follows the session's MaxPlayers setting.
            Assert.Equal(module.settings.SessionSettings.MaxPlayers, app.MaxUsers);
        }

        [Fact]
        public void ConsoleLinesReachTheServerAndOnlyUnhandledOutputIsShown()
        {
            StartReady();
            app.SendConsole("say hello");
            WaitFor(() => app.ConsoleEntries.Any(entry => entry.Source == "Console" && entry.Contents == "say hello"));
            // The server's "Game ready" line is consumed by a handler, so it never reaches
            // ConsoleEntries, while the echoed "say hello" does.
            Assert.DoesNotContain(app.ConsoleEntries, entry => entry.Contents.StartsWith("Game ready"));
        }

        [Fact]
        public void StopAndKillEndTheServerAndRestartBringsItBack()
        {
            StartReady();
            app.WriteLine("join Alice");
            WaitFor(() => app.Users.Count == 1);
            // Kill both ends the server and clears the user list, so the wait checks both.
            app.Kill();
            WaitFor(() => app.State == ApplicationState.Stopped && app.Users.Count == 0);

            StartReady();
            // Saving the process id shows that Restart started a new process rather than keeping
            // the old one.
            int firstServer = app.ApplicationProcess.Id;
            app.Restart();
            WaitFor(() => app.State == ApplicationState.Ready);
            Assert.NotEqual(firstServer, app.ApplicationProcess.Id);

            app.Stop();
            WaitFor(() => app.State == ApplicationState.Stopped);
            // After Stop, ApplicationProcess still refers to the exited process rather than being
            // cleared.
            Assert.True(app.ApplicationProcess.HasExited);
        }

        [Fact]
        public void UpdateInstallsThroughSteamCmd()
        {
            List<ApplicationState> states = [];
            // Records the state at each SteamCMD output line. The helper copies synchronously, so
            // every line has arrived by the time Update returns and no wait is needed.
            module.steamcmd.SteamCMDConsoleOutput += (s, e) => states.Add(app.State);
            app.Update();
            Assert.NotEmpty(states);
            Assert.All(states, state => Assert.Equal(ApplicationState.Installing, state));
            Assert.Equal(ApplicationState.Stopped, app.State);
            Assert.True(app.IsGameServerInstalled());
        }

        [Fact]
        public void UpdateThroughTorchSkipsSteamCmdAndFailsWithoutTheDownloadAndAFailedStartStops()
        {
            // The Torch URL is public: its request goes to a closed port on this machine instead.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");
            // Setting the property directly, not through SetSetting, raises no SettingModified.
            module.settings.SpaceEngineers.UseTorch = true;
            bool steamCmdRan = false;
            module.steamcmd.SteamCMDConsoleOutput += (s, e) => steamCmdRan = true;
            // The download fails against the closed port, so Start reports "Application not
            // installed" and the state becomes Failed.
            Assert.Equal(ActionResult.FailureReason("Application not installed"), app.Start());
            Assert.Equal(ApplicationState.Failed, app.State);
            Assert.Contains(tasks.Tasks, task => task.Name == "Downloading Torch");
            // A console line is written while no server runs; the test only needs it not to throw.
            app.WriteLine("say hello");
            // Stop from Failed reaches Stopped at once, so no wait is needed here.
            app.Stop();
            Assert.Equal(ApplicationState.Stopped, app.State);
            // Update returns the Torch download task at once; the failure comes later, hence the
            // wait for Failed.
            Assert.Equal("Downloading Torch", app.Update().Name);
            WaitFor(() => app.State == ApplicationState.Failed);
            Assert.False(steamCmdRan);
        }

        [Fact]
        public void MaxPlayersIsWrittenAtOnceWhenStoppedAndWhenTheServerExitsWhenRunning()
        {
            StartReady();
            // While the server runs, the change is held back: the cfg keeps 4 until the server
            // exits.
            module.settings.SetSetting("SessionSettings", "MaxPlayers", "6");
            Assert.Contains("<MaxPlayers>4</MaxPlayers>", Cfg);
            app.Stop();
            WaitFor(() => Cfg.Contains("<MaxPlayers>6</MaxPlayers>"));
            // The store is saved as JSON as well, written compactly with no space after the colon.
            Assert.Contains("\"MaxPlayers\":6", File.ReadAllText("SpaceEngineersConfig.json"));

            // A second module in the same folder loads the saved JSON; its server is stopped, so
            // the new value 7 is written to the cfg at once.
            NewModule(out _).settings.SetSetting("SessionSettings", "MaxPlayers", "7");
            Assert.Contains("<MaxPlayers>7</MaxPlayers>", Cfg);
        }
    }
}

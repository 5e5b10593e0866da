/*
 * Runs and supervises a Space Engineers dedicated server process. StartGameServer checks the
 * install, starting a SteamCMD or Torch update if needed, writes the XML server config and
 * launches the executable with redirected streams. Methods tagged with MessageHandler patterns set
 * State and track users from matching output lines, and lines ProcessOutput leaves unhandled go to
 * the console. Stop, Restart and Kill move State and end the process tree. The Exited handler
 * clears users, writes deferred settings and starts the server again on a restart. State and
 * needsSaving are shared with ModuleMain's setting handler.
 */
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SpaceEngineersModule
{
    [AMPDependency("steamcmdplugin")]
    public class SpaceEngineersApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        /// <summary>
        /// Names the install folder under SteamCMDPath (see WorkingDir) and is the app looked up
        /// through SteamCMD in PostInit.
        /// </summary>
        readonly int AppID = 298740;
        /// <summary>
        /// Only a Windows entry exists, so Filename throws KeyNotFoundException when module.os is
        /// any other platform.
        /// </summary>
        private readonly Dictionary<SupportedOS, string> ServerAppPath = new()
        {
            [SupportedOS.Windows] = "DedicatedServer64/SpaceEngineersDedicated.exe",
        };

        public const string TorchServerURL = "https://build.torchapi.net/job/Torch/job/Torch/job/master/lastSuccessfulBuild/artifact/bin/torch-server.zip";

        public int MaxUsers => module.settings.Config.SessionSettings.MaxPlayers;
        public string ApplicationName => "Space Engineers";
        public string ModuleName => "SpaceEngineers Module";

        readonly ModuleMain module;

        public string BaseDirectory
        {
            get => module.settings.SpaceEngineers.SteamCMDPath;
            set => module.settings.SpaceEngineers.SteamCMDPath = value;
        }

        /// <summary>
        /// Example: with SteamCMDPath C:\se, WorkingDir is C:\se\298740, the executable sits under
        /// its DedicatedServer64 folder, and CfgPath is
        /// C:\se\298740\servers\SpaceEngineers-Dedicated.cfg.
        /// </summary>
        public string WorkingDir => Path.Combine(module.settings.SpaceEngineers.SteamCMDPath, AppID.ToString());
        public string Filename => Path.Combine(WorkingDir, ServerAppPath[module.os]);
        public string Serverstore => Path.Combine(WorkingDir, "servers");
        public string CfgPath => Path.Combine(Serverstore, "SpaceEngineers-Dedicated.cfg");
        public string WorldsDir => Path.Combine(WorkingDir, "Content", "CustomWorlds");

        public SpaceEngineersApp(ModuleMain module) : base(null)
        {
            this.module = module;
        }

        internal void PostInit()
        {
            // Requires module.steamcmd, so ModuleMain.PostInit must assign it first.
            module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(AppID);
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
        }

        private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            // Finished takes precedence over Error, and progress events carrying neither flag
            // leave State unchanged.
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
            }
            else if (e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        public void WriteLine(string message)
        {
            // Input is dropped while Stopped and whenever there is no live process, since stdin is
            // only redirected on a process built by SetupProcess.
            switch (State)
            {
                case ApplicationState.Stopped:
                    break;
                default:
                    if (ApplicationProcess is { HasExited: false })
                    {
                        ApplicationProcess.StandardInput.WriteLine(message);
                    }
                    break;
            }
        }

        public List<SimpleUser> Users { get; private set; } = [];

        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;
        /// <summary>
        /// Set by ModuleMain when settings change while the server runs, and cleared only by a
        /// successful SaveConfig.
        /// </summary>
        public bool needsSaving;

        [MessageHandler("User left (.+)")]
        internal bool UserLeft(Match match)
        {
            // Looks the user up by the name captured in group 1, and UserLeaves is raised only
            // when Remove actually took a user out of the list.
            SimpleUser user = Users.FirstOrDefault(i => i.Name == match.Groups[1].Value);
            if (Users.Remove(user))
            {
                UserLeaves?.Invoke(this, new UserEventArgs(user));
            }
            return true;
        }

        [MessageHandler("Game ready")]
        internal bool ServerReady(Match match)
        {
            State = ApplicationState.Ready;
            return true;
        }

        internal bool PlayerLeave(Match match)
        {
            string playerSessionId = match.Groups[2].Value;
            SimpleUser user = Users.FirstOrDefault(u => u.SessionID == playerSessionId);
            if (user is null)
            {
                return false;
            }

            Users.Remove(user);
            UserLeaves?.Invoke(this, new UserEventArgs(user));
            return false;
        }

        /// <summary>
        /// Holds a user between the connect line and the auth line; the user joins Users only once
        /// the auth response arrives.
        /// </summary>
        SimpleUser previouslyAddedUser;

        [MessageHandler("OnConnectedClient (.+) attempt")]
        internal bool OnClientConnected(Match match)
        {
            // Only records the pending name and the UTC join time; no event is raised yet.
            previouslyAddedUser = new()
            {
                Name = match.Groups[1].Value,
                JoinTime = DateTime.UtcNow
            };
            return true;
        }

        [MessageHandler(@"Server ValidateAuthTicketResponse \(k_EAuthSessionResponseOK\), owner: ([0-9]{17,25})")]
        internal bool ValidateAuthTicketResponse(Match match)
        {
            // Group 1 is the 17 to 25 digit owner ID, which becomes the user's Id before UserJoins
            // fires.
            previouslyAddedUser.Id = match.Groups[1].Value;
            Users.Add(previouslyAddedUser);
            UserJoins?.Invoke(this, new UserEventArgs(previouslyAddedUser));
            return true;
        }

        [ScheduleableTask("")]
        public ActionResult Start() => StartGameServer();

        [ScheduleableTask("")]
        public void Stop()
        {
            StopApplication();
        }

        /// <summary>
        /// Sleep is not supported and always throws.
        /// </summary>
        public ActionResult Sleep() => throw new NotSupportedException();

        [ScheduleableTask("")]
        public void Restart() => StopApplication(true);

        public async void StopApplication(bool andRestart = false)
        {
            if (State != ApplicationState.Stopped)
            {
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                // The process is captured before Kill so that its exit can still be awaited.
                Process process = ApplicationProcess;
                bool running = process is { HasExited: false };
                Kill();
                if (running)
                {
                    // When it exits, the Exited event runs ApplicationProcess_Exited, which reads
                    // the Restarting or Stopping state set above.
                    await process.WaitForExitAsync();
                }
                else
                {
                    // No server is running to raise Exited, as after a failed start.
                    ApplicationProcess_Exited(this, EventArgs.Empty);
                }
            }
        }

        public void Kill()
        {
            if (State != ApplicationState.Stopped)
            {
                // Kill(true) ends the whole process tree, not only the launched process; the
                // Exited handler then finishes the stop.
                ApplicationProcess?.Kill(true);
            }
        }

        [ScheduleableTask("")]
        public RunningTask Update()
        {
            State = ApplicationState.Installing;

            // UpdateTorch is not awaited, so the task is returned while the download is still in
            // progress.
            if (module.settings.SpaceEngineers.UseTorch)
            {
                RunningTask task = module.taskmgr.CreateTask("Downloading Torch");
                UpdateTorch(task);
                return task;
            }
            else
            {
                // Otherwise SteamCMD performs the install, and Steamcmd_UpdateProgressChange maps
                // its progress to State.
                return module.steamcmd.UpdateAndInstallApplication(ApplicationName);
            }
        }

        private async void UpdateTorch(RunningTask task)
        {
            // The archive is saved in WorkingDir under the last segment of TorchServerURL and then
            // extracted into the same folder.
            string targetPath = Path.Combine(WorkingDir, Path.GetFileName(TorchServerURL));
            if (!await Utilities.DownloadFileWithProgressAsync(TorchServerURL, targetPath, task))
            {
                State = ApplicationState.Failed;
                module.log.Warning($"Unable to download Torch from {TorchServerURL}");
                return;
            }

            await Utilities.ExtractZipArchiveAsync(targetPath, WorkingDir);
            State = ApplicationState.Stopped;
        }

        public bool IsGameServerInstalled()
        {
            return File.Exists(Filename);
        }

        private void SetupProcess()
        {
            // Each start gets a new Process, so handlers attached on an earlier run stay on the
            // old object.
            ApplicationProcess = new();

            if (!Directory.Exists(Serverstore))
            {
                Directory.CreateDirectory(Serverstore);
            }

            // Writes the cfg before launch so that the server reads the current settings from the
            // servers folder passed with -path.
            SaveConfig();

            string extraArgs = $"-console -path \"{Path.GetFullPath(Serverstore)}\"";

            ApplicationProcess.StartInfo = new()
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = WorkingDir,
                FileName = Filename,
                Arguments = extraArgs,
            };
            // Exited is only raised when EnableRaisingEvents is set, and stopping and restarting
            // depend on that event.
            ApplicationProcess.EnableRaisingEvents = true;
            ApplicationProcess.Exited += ApplicationProcess_Exited;
            ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
            // Error output shares the handler, so stderr lines are matched and shown the same way
            // as stdout.
            ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
        }

        public void SaveConfig()
        {
            // Example: a DefaultStartWorld of MyWorld sets PremadeCheckpointPath to the absolute
            // path of WorldsDir\MyWorld.
            string configchk = Path.GetFullPath(Path.Combine(WorldsDir, module.settings.Config.DefaultStartWorld));
            module.settings.Config.PremadeCheckpointPath = configchk;
            // The extra types are given as known types so that objects of those store types can be
            // serialized.
            XmlSerializer xs = new(typeof(SpaceEngineersConfig.MyConfigDedicated), new[] { typeof(SpaceEngineersConfig.SessionSettingsStore), typeof(SettingSectionStore), typeof(SettingStore) });
            try
            {
                using StreamWriter wr = new(CfgPath);
                xs.Serialize(wr, module.settings.Config);
                // On failure needsSaving stays set and the exception is only logged as a warning.
                needsSaving = false;
            }
            catch (Exception ex)
            {
                module.log.Warning($"Unable to save SE server config: {ex}");
            }
        }

        private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null line marks the end of the stream and an empty line carries nothing, so both
            // are skipped.
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            ConsoleEntry cEntry = new()
            {
                Contents = e.Data,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow,
            };
            // Only lines that ProcessOutput reports as unhandled reach the console and the log.
            if (!ProcessOutput(e.Data))
            {
                // default to console
                AddConsoleEntry(cEntry);
                module.log.ConsoleOutput(e.Data);
            }
        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            // Read before State is overwritten, since Restarting is the only record that a restart
            // is pending.
            bool wantsRestart = State == ApplicationState.Restarting;
            State = ApplicationState.Stopped;
            Users.Clear();

            if (needsSaving)
            {
                // Deferred edits are copied into the store, persisted through the config
                // serializer, then written to the cfg file.
                module.settings.SessionSettings = module.settings.Config.SessionSettings;
                module.config.Save(module.settings);
                SaveConfig();
                module.log.Debug("Saved config file");
            }

            if (wantsRestart)
            {
                // The restart runs the full StartGameServer path again, including the install
                // check.
                Start();
            }
        }

        [ScheduleableTask("Send console input to the Space Engineers server")]
        public void SendConsole(string Input)
        {
            WriteLine(Input);
        }

        public ActionResult StartGameServer()
        {
            // A missing executable triggers Update first, and an exception thrown from it marks
            // the app Failed.
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Installing;
                try
                {
                    Update();
                }
                catch (Exception)
                {
                    State = ApplicationState.Failed;
                    return ActionResult.Failure;
                }
            }

            State = ApplicationState.PreStart;

            // Checked again after any update; if the executable is still absent, the start fails
            // with a reason.
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Failed;
                module.log.Warning($"{ApplicationName} is not installed (looking for {Filename})");
                return ActionResult.FailureReason("Application not installed");
            }

            SetupProcess();
            StartTime = DateTime.UtcNow;
            // Output reading begins only after the process starts; State is Starting until the
            // Game ready handler sets Ready.
            ApplicationProcess.Start();
            ApplicationProcess.BeginOutputReadLine();
            ApplicationProcess.BeginErrorReadLine();
            State = ApplicationState.Starting;
            return ActionResult.Success;
        }

    }
}

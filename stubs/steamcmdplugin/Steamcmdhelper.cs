// Stand-in for the panel's SteamCMD plugin: instead of downloading from Steam's servers,
// it copies the current app's files from the depot shipped beside it (depots/<app id>).
using ModuleShared;

namespace steamcmdplugin
{
    public record AppInfo(int AppID);

    public class ConsoleOutputEventArgs(string data) : EventArgs
    {
        public string Data => data;
    }

    public class Steamcmdhelper
    {
        public string WorkingDirectory { get; set; }
        public AppInfo CurrentApp { get; set; }
        public event EventHandler<ConsoleOutputEventArgs> SteamCMDConsoleOutput;
        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

        public AppInfo GetAppInfo(int appID) => new(appID);

        public RunningTask UpdateAndInstallApplication(string name)
        {
            RunningTask task = new($"Install {name}");
            string app = CurrentApp.AppID.ToString();
            string depot = Path.Combine(AppContext.BaseDirectory, "depots", app);
            Output($"Installing {name} (app {app})");
            if (!Directory.Exists(depot))
            {
                Output($"Error! No depot for app {app}");
                UpdateProgressChange?.Invoke(this, new(false, true));
                return task;
            }

            foreach (string file in Directory.GetFiles(depot, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(depot, file);
                string target = Path.Combine(WorkingDirectory, app, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
                Output($"Copied {relativePath}");
            }
            Output($"Success! App '{app}' fully installed.");
            UpdateProgressChange?.Invoke(this, new(true, false));
            return task;
        }

        private void Output(string line) => SteamCMDConsoleOutput?.Invoke(this, new(line));

        public class UpdateProgressChangedEventArgs(bool finished, bool error) : EventArgs
        {
            public bool Finished => finished;
            public bool Error => error;
        }
    }
}

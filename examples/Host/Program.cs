// The example host: does the panel's part with the stand-in services, then hands typed commands to the module.
using ModuleShared;
using SpaceEngineersModule;

// Builds the module with a console logger, a serializer that keeps settings as JSON in the working
// directory, and plain task and feature managers, as the tests do.
ModuleMain module = new(new ConsoleLogger(), new ConfigSerializer(), SupportedOS.Windows, new RunningTasksManager(), new FeatureManager());
// Init hands back the application wrapper that every command below drives; the web methods object
// is discarded.
module.Init(out IApplicationWrapper app, out _);
module.PostInit();
Console.WriteLine("Commands: start, stop, restart, kill, update, status, users, set SECTION NAME VALUE; any other line goes to the server's console.");

// The loop ends when ReadLine returns null at the end of input.
while (Console.ReadLine() is string line)
{
    // Splitting into at most four parts keeps any spaces inside VALUE. For example, "set
    // SpaceEngineers SteamCMDPath C:\my tools\steamcmd" gives VALUE "C:\my tools\steamcmd".
    string[] words = line.Split(' ', 4);
    switch (words[0])
    {
        case "start": Console.WriteLine(app.Start()); break;
        case "stop": app.Stop(); break;
        case "restart": app.Restart(); break;
        case "kill": app.Kill(); break;
        case "update": app.Update(); break;
        case "status": Console.WriteLine(app.State); break;
        case "users":
            // The cast throws InvalidCastException if the wrapper does not implement
            // IHasSimpleUserList.
            IHasSimpleUserList list = (IHasSimpleUserList)app;
            list.Users.ForEach(user => Console.WriteLine($"{user.Name} {user.Id}"));
            Console.WriteLine($"{list.Users.Count} of {list.MaxUsers} players");
            break;
        // Single() requires exactly one settings store. A "set" line with fewer than four words
        // fails the guard and falls to default, so it is sent to the server's console.
        case "set" when words.Length == 4: module.SettingStores.Single().SetSetting(words[1], words[2], words[3]); break;
        default: ((IHasWriteableConsole)app).WriteLine(line); break;
    }
}

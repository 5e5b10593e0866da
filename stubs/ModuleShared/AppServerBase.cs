// Stand-in for the panel's SDK (ModuleShared): the base of an application wrapper, holding its process, state and console.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public class AppServerBase
    {
        protected AppServerBase(object parent)
        {
        }

        public ApplicationState State { get; set; }
        public Process ApplicationProcess { get; set; }
        public DateTime StartTime { get; set; }
        public ConcurrentQueue<ConsoleEntry> ConsoleEntries { get; } = new();

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            ConsoleEntries.Enqueue(entry);
            Console.WriteLine($"[{entry.Source}] {entry.Contents}");
        }

        public void InjectOutput(string source, string data) =>
            AddConsoleEntry(new() { Contents = data, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });

        // Hands the line to the [MessageHandler] method whose pattern matches it; false when none does.
        public bool ProcessOutput(string line)
        {
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.GetCustomAttribute<MessageHandlerAttribute>() is { } handler && Regex.Match(line, handler.Pattern) is { Success: true } match)
                {
                    return (bool)method.Invoke(this, [match]);
                }
            }
            return false;
        }
    }
}

// Stand-in for the panel's SDK (ModuleShared): the services the panel hands a module, and the panel's own side of them.
using System.Text.Json;

namespace ModuleShared
{
    public interface ILogger
    {
        void Warning(string message);
        void Debug(string message);
        void ConsoleOutput(string message);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string name, bool createIfMissing, object defaults) where T : SettingStore, new();
        void Save(SettingStore store);
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name);
    }

    public interface IFeatureManager
    {
        T RequestFeature<T>() where T : new();
    }

    public class ConsoleLogger : ILogger
    {
        public void Warning(string message) => Console.WriteLine($"Warning: {message}");
        public void Debug(string message) => Console.WriteLine($"Debug: {message}");
        public void ConsoleOutput(string message) => Console.WriteLine($"Output: {message}");
    }

    // Keeps each store as a JSON file, named after its type, in the working directory.
    public class ConfigSerializer : IConfigSerializer
    {
        public T Load<T>(string name, bool createIfMissing, object defaults) where T : SettingStore, new()
        {
            string path = typeof(T).Name + ".json";
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : new T();
        }

        public void Save(SettingStore store) => File.WriteAllText(store.GetType().Name + ".json", JsonSerializer.Serialize(store, store.GetType()));
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public List<RunningTask> Tasks { get; } = [];

        public RunningTask CreateTask(string name)
        {
            RunningTask task = new(name);
            Tasks.Add(task);
            return task;
        }
    }

    public class FeatureManager : IFeatureManager
    {
        public T RequestFeature<T>() where T : new() => new();
    }
}

// Stand-in for the panel's SDK (ModuleShared): the module's side, with only the members this module and the example host use.
namespace ModuleShared
{
    public class AMPDependencyAttribute(string name) : Attribute
    {
        public string Name => name;
    }

    public class ScheduleableTaskAttribute(string description) : Attribute
    {
        public string Description => description;
    }

    public class MessageHandlerAttribute(string pattern) : Attribute
    {
        public string Pattern => pattern;
    }

    public abstract class AppModule
    {
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract bool HasFrontendContent { get; }
        public virtual void PostInit() { }
    }

    public class WebMethodsBase
    {
    }

    public enum SupportedOS { Windows }

    public enum ApplicationState { Stopped, Installing, PreStart, Starting, Ready, Restarting, Stopping, Failed }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        RunningTask Update();
    }

    public interface IHasReadableConsole
    {
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
    }

    public class SimpleUser
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string SessionID { get; set; }
        public DateTime JoinTime { get; set; }
    }

    public class UserEventArgs(SimpleUser user) : EventArgs
    {
        public SimpleUser User => user;
    }

    public record ActionResult(bool Status, string Reason = null)
    {
        public static ActionResult Success => new(true);
        public static ActionResult Failure => new(false);
        public static ActionResult FailureReason(string reason) => new(false, reason);
    }

    public class RunningTask(string name)
    {
        public string Name => name;
        public static RunningTask Success => new("Success");
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; }
        public string Source { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

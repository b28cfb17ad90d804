// Stand-in for ModuleShared, the AMP host's module SDK: only the types and members that ARKModule calls,
// written from those calls.
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    #region "Module"
    public abstract class AppModule
    {
        public abstract bool HasFrontendContent { get; }
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract void PostInit();
    }

    public abstract class WebMethodsBase
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AMPDependencyAttribute : Attribute
    {
        public AMPDependencyAttribute(params string[] dependencies)
        {
        }
    }
    #endregion

    #region "Settings"
    public abstract class SettingStore
    {
        /// <summary>The store's sections by field name, in the order declared.</summary>
        public Dictionary<string, SettingSectionStore> Sections => GetType().GetFields()
            .Where(f => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType))
            .OrderBy(f => f.MetadataToken)
            .ToDictionary(f => f.Name, f => (SettingSectionStore)f.GetValue(this)!);
    }

    public abstract class SettingSectionStore
    {
        /// <summary>(AMPConfigName, value) for each field whose WebSetting names an AMPConfigName, in the order declared.</summary>
        public IEnumerable<KeyValuePair<string, object>> GetTaggedValues() => GetType().GetFields()
            .OrderBy(f => f.MetadataToken)
            .Select(f => (Field: f, Setting: f.GetCustomAttribute<WebSettingAttribute>()))
            .Where(s => !string.IsNullOrEmpty(s.Setting?.AMPConfigName))
            .Select(s => new KeyValuePair<string, object>(s.Setting!.AMPConfigName, s.Field.GetValue(this)!));
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class WebSettingAttribute : Attribute
    {
        public string AMPConfigName { get; }

        public WebSettingAttribute(string Name, string Description, bool Special = false, string AMPConfigName = "", string Kind = "", string Placeholder = "", bool Required = false, string Suffix = "", string Protocol = "")
        {
            this.AMPConfigName = AMPConfigName;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ProvisionSettingAttribute : Attribute
    {
        public ProvisionSettingAttribute(string Name, string? ProvisionBindingType, object? Default, string URIWeb = "", string URIQuery = "")
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(bool encrypted)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RelatedSettingAttribute : Attribute
    {
        public RelatedSettingAttribute(string setting)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringSelectionSourceAttribute : Attribute
    {
        public StringSelectionSourceAttribute(Type sourceType, string sourceName)
        {
        }
    }

    public static class SelectionSources
    {
    }
    #endregion

    #region "Application"
    public enum ApplicationState { Stopped, Starting, Configuring, Started, Stopping, Restarting, Updating, Failed }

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
        IReadOnlyList<ConsoleEntry> ConsoleEntries { get; }
        event EventHandler<EventArgs<ConsoleEntry>>? ConsoleEntryAdded;
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
        event EventHandler<UserEventArgs>? UserJoins;
        event EventHandler<UserEventArgs>? UserLeaves;
    }

    public class ActionResult
    {
        public bool Status { get; private init; }
        public string Reason { get; private init; } = "";

        public static ActionResult Success => new() { Status = true };
        public static ActionResult FailureReason(string reason) => new() { Reason = reason };
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute : Attribute
    {
        public ScheduleableTaskAttribute(string description, string category)
        {
        }
    }

    /// <summary>Marks a bool Method(Match) that handles the server's output lines matching the pattern; lower priorities are tried first.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerAttribute(string pattern, int priority = 100) : Attribute
    {
        public string Pattern { get; } = pattern;
        public int Priority { get; } = priority;
    }

    public class AMPProcess : Process
    {
    }

    public abstract class AppServerBase
    {
        private readonly List<ConsoleEntry> consoleEntries = [];
        private (MessageHandlerAttribute Handler, MethodInfo Method)[]? handlers;

        protected AppServerBase(object? owner)
        {
        }

        public ApplicationState State { get; set; } = ApplicationState.Stopped;
        public DateTime StartTime { get; protected set; }
        public AMPProcess ApplicationProcess { get; protected set; } = null!;

        public IReadOnlyList<ConsoleEntry> ConsoleEntries
        {
            get
            {
                lock (consoleEntries)
                {
                    return [.. consoleEntries];
                }
            }
        }

        public event EventHandler<EventArgs<ConsoleEntry>>? ConsoleEntryAdded;

        protected void AddConsoleEntry(ConsoleEntry entry)
        {
            lock (consoleEntries)
            {
                consoleEntries.Add(entry);
            }
            ConsoleEntryAdded?.Invoke(this, new EventArgs<ConsoleEntry>(entry));
        }

        public void InjectOutput(string source, string text)
        {
            AddConsoleEntry(new ConsoleEntry { Contents = text, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
        }

        /// <summary>Hands a line of the server's output to the first [MessageHandler] whose pattern matches and that takes it.</summary>
        public void ProcessOutput(string text)
        {
            handlers ??= [.. GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (Handler: m.GetCustomAttribute<MessageHandlerAttribute>()!, Method: m))
                .Where(h => h.Handler != null)
                .OrderBy(h => h.Handler.Priority)];

            foreach (var (handler, method) in handlers)
            {
                Match match = Regex.Match(text, handler.Pattern);
                if (match.Success && (bool)method.Invoke(this, [match])!)
                {
                    return;
                }
            }
        }
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; } = "";
        public string Source { get; set; } = "";
        public string Type { get; set; } = "";
        public DateTime Timestamp { get; set; }
    }

    public class SimpleUser
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string SessionID { get; set; } = "";
        public DateTime JoinTime { get; set; }
        public List<string> Tags { get; set; } = [];
    }

    public class UserEventArgs(SimpleUser user) : EventArgs
    {
        public SimpleUser User { get; } = user;
    }

    public class EventArgs<T>(T data) : EventArgs
    {
        public T Data { get; } = data;
    }
    #endregion
}

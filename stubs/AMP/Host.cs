// Stand-in for the AMP host's services that an instance hands to a module: its logger, settings
// serializer, platform info, running tasks and features. Written from ARKModule's calls.
using System.Collections.Concurrent;
using System.Text.Json;

namespace ModuleShared
{
    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Debug(string message);
        void ConsoleOutput(string text);
        void Chat(string name, string message);
    }

    /// <summary>Prints each line with its level.</summary>
    public class HostLogger(TextWriter output) : ILogger
    {
        public void Info(string message) => Write("Info", message);
        public void Warning(string message) => Write("Warning", message);
        public void Debug(string message) => Write("Debug", message);
        public void ConsoleOutput(string text) => Write("Console", text);
        public void Chat(string name, string message) => Write("Chat", $"{name}: {message}");

        private void Write(string level, string text)
        {
            lock (output)
            {
                output.WriteLine($"[{level}] {text}");
            }
        }
    }

    public interface IConfigSerializer
    {
        T Load<T>() where T : new();
    }

    /// <summary>Reads settings from the JSON file named after their type (fields included) in the host's folder; the defaults when there is none.</summary>
    public class JsonConfigSerializer(string folder) : IConfigSerializer
    {
        public T Load<T>() where T : new()
        {
            string path = Path.Combine(folder, typeof(T).Name + ".json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true })!
                : new T();
        }
    }

    public enum SupportedOS { Windows, Linux }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
    }

    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
    }

    public enum TaskState { Running, Done, Failed }

    public class RunningTask(string name, string description)
    {
        public string Name { get; } = name;
        public string Description { get; } = description;
        public TaskState State { get; private set; } = TaskState.Running;

        public static RunningTask Success
        {
            get
            {
                var task = new RunningTask("Success", "");
                task.End(TaskState.Done);
                return task;
            }
        }

        public void End(TaskState Status) => State = Status;
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name, string description);
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public ConcurrentQueue<RunningTask> Tasks { get; } = new();

        public RunningTask CreateTask(string name, string description)
        {
            var task = new RunningTask(name, description);
            Tasks.Enqueue(task);
            return task;
        }
    }

    public interface IFeatureManager
    {
        T? RequestFeature<T>() where T : class;
    }

    /// <summary>Hands out the features that the host registered.</summary>
    public class FeatureManager : IFeatureManager
    {
        private readonly List<object> features = [];

        public void Register(object feature) => features.Add(feature);

        public T? RequestFeature<T>() where T : class => features.OfType<T>().FirstOrDefault();
    }
}

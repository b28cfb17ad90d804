/*
 * Gives each test its own ARKApplication, built the way the host would build it. The constructor
 * picks a port, writes the config, registers a Steamcmdhelper for the stub depot, and runs Init
 * then PostInit. Tests then use StartAndWait, read LogText and Entries, and poll with WaitFor.
 * Dispose stops the server and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using ARKModule;
using ModuleShared;
using steamcmdplugin;

namespace ARKModule.Tests
{
    /// <summary>Loads ModuleMain with the host's services as example/ does, on a settings file of its own:
    /// the server goes into a temporary folder and serves RCON on a free port of 127.0.0.1.</summary>
    internal sealed class TestHost : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("arkmodule").FullName;
        public readonly StringWriter Log = new();
        public readonly RunningTasksManager Tasks = new();
        public readonly int Port;
        public readonly ARKApplication App;

        public TestHost(string serverSettings = "", string? depot = null)
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the server
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // With $$, single braces are literal JSON and only {{...}} is interpolated.
            // serverSettings goes right after RCONConnectDelay, so a non-empty value must begin
            // with a comma.
            File.WriteAllText(Path.Combine(Folder, "ARKConfigStore.json"), $$"""
                {
                    "Server": { "SteamCMDPath": "{{Path.Combine(Folder, "ark")}}", "RCONConnectDelay": 1 {{serverSettings}} },
                    "Network": { "RCONPort": {{Port}}, "IPBinding": "127.0.0.1" }
                }
                """);
            var features = new FeatureManager();
            features.Register(new Steamcmdhelper(depot ?? Depot()));
            var module = new ModuleMain(new HostLogger(Log), new JsonConfigSerializer(Folder), new PlatformInfo(), Tasks, features);
            // The module hands back the application through the out parameter. PostInit only runs
            // after Init has produced it.
            module.Init(out IApplicationWrapper application, out _);
            module.PostInit();
            App = (ARKApplication)application;
        }

        public string ServerFolder => Path.Combine(Folder, "ark", "376030", "ShooterGame", "Binaries", "Linux");

        public string LogText
        {
            get
            {
                // Locks the StringWriter so this read does not interleave with writers that lock
                // the same object.
                lock (Log)
                {
                    return Log.ToString();
                }
            }
        }

        public IEnumerable<ConsoleEntry> Entries(string type) => App.ConsoleEntries.Where(e => e.Type == type);

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms, so the default 20 seconds gives about 200 checks.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            // One last check, so a condition that turns true right at the deadline still counts.
            return condition();
        }

        public void StartAndWait()
        {
            Assert.True(App.Start().Status);
            Assert.True(WaitFor(() => App.State == ApplicationState.Started), $"State is {App.State}");
        }

        private static string Depot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries until it finds a folder that contains stubs/depot.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "depot")))
            {
                dir = dir.Parent!;
            }
            return Path.Combine(dir.FullName, "stubs", "depot");
        }

        public void Dispose()
        {
            // Stops only a server that is still running, then waits up to 10 seconds. A process
            // still alive after that is killed before the folder is deleted.
            if (App.State is not (ApplicationState.Stopped or ApplicationState.Failed))
            {
                App.StopServer().Wait();
                WaitFor(() => App.State == ApplicationState.Stopped, 10);
            }
            if (App.ApplicationProcess is { } process && !process.HasExited)
            {
                process.Kill();
            }
            App.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}

// The example host: does AMP's part in loading ARKModule and no more. Run it from the repo root: settings come
// from ./ARKConfigStore.json, and SteamCMD installs from stubs/depot. Type start, stop, restart, kill, update,
// users, status or quit; any other line goes to the server's console.
using ARKModule;
using ModuleShared;
using steamcmdplugin;

var features = new FeatureManager();
features.Register(new Steamcmdhelper(Path.GetFullPath("stubs/depot")));
var module = new ModuleMain(new HostLogger(Console.Out), new JsonConfigSerializer(Directory.GetCurrentDirectory()), new PlatformInfo(), new RunningTasksManager(), features);
// Init hands back the application; the casts below throw InvalidCastException if it lacks the
// console or user list interfaces.
module.Init(out IApplicationWrapper application, out _);
module.PostInit();

var console = (IHasReadableConsole)application;
var users = (IHasSimpleUserList)application;
console.ConsoleEntryAdded += (s, e) => Console.WriteLine($"{e.Data.Type} {e.Data.Source}> {e.Data.Contents}");

// Ends on quit or at end of input, when ReadLine gives null.
while (Console.ReadLine()?.Trim() is string line && line != "quit")
{
    switch (line)
    {
        case "start":
            ActionResult result = application.Start();
            Console.WriteLine(result.Status ? "Start: OK" : $"Start failed: {result.Reason}");
            break;
        case "stop":
            application.Stop();
            break;
        case "restart":
            application.Restart();
            break;
        case "kill":
            application.Kill();
            break;
        case "update":
            Console.WriteLine($"Update: {application.Update().State}");
            break;
        case "users":
            users.Users.ForEach(u => Console.WriteLine($"{u.SessionID}. {u.Name} ({u.Id}) since {u.JoinTime:HH:mm:ss}"));
            Console.WriteLine($"{users.Users.Count} of {users.MaxUsers} users");
            break;
        // Status does nothing itself; the state line after the switch is its output.
        case "status":
            break;
        default:
            ((IHasWriteableConsole)application).WriteLine(line);
            // Skips the state line that every command prints.
            continue;
    }
    Console.WriteLine($"State: {application.State}");
}

// On quit, stops a running server, then waits at most 300 × 100 ms, that is 30 seconds, for
// Stopped before exiting anyway.
if (application.State != ApplicationState.Stopped && application.State != ApplicationState.Failed)
{
    application.Stop();
    for (int i = 0; i < 300 && application.State != ApplicationState.Stopped; i++)
    {
        Thread.Sleep(100);
    }
}

// Stand-in for AMP's steamcmdplugin, that is SteamCMD and Steam's content servers: it installs an app by
// copying the folder <depot>/<app id>, a local folder that the host gives, into <WorkingDirectory>/<app id>.
using ModuleShared;

namespace steamcmdplugin
{
    public class Steamcmdhelper(string depot)
    {
        public class AppInfo(int id)
        {
            public int ID { get; } = id;
        }

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished { get; init; }
            public bool Error { get; init; }
        }

        public AppInfo CurrentApp { get; set; } = null!;
        public string WorkingDirectory { get; set; } = "";
        public event EventHandler<EventArgs<string>>? SteamCMDConsoleOutput;
        public event EventHandler<UpdateProgressChangedEventArgs>? UpdateProgressChange;

        public AppInfo GetAppInfo(int id) => new(id);

        /// <summary>Starts installing CurrentApp and returns at once; it reports each file copied and then the outcome.</summary>
        public RunningTask UpdateAndInstallApplication(string name, string options)
        {
            var task = new RunningTask($"Installing {name}", options);
            string id = CurrentApp.ID.ToString();
            string source = Path.Combine(depot, id);
            string folder = Path.Combine(WorkingDirectory, id);
            Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(source))
                    {
                        throw new DirectoryNotFoundException($"App {id} is not in the depot {depot}");
                    }
                    foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    {
                        string relative = Path.GetRelativePath(source, file);
                        string target = Path.Combine(folder, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Copy(file, target, true);
                        SteamCMDConsoleOutput?.Invoke(this, new($"Copied {relative}"));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    SteamCMDConsoleOutput?.Invoke(this, new($"Error: {ex.Message}"));
                    task.End(TaskState.Failed);
                    UpdateProgressChange?.Invoke(this, new() { Error = true });
                    return;
                }
                task.End(TaskState.Done);
                UpdateProgressChange?.Invoke(this, new() { Finished = true });
            });
            return task;
        }
    }
}

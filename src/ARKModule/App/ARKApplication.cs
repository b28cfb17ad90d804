/*
 * Wraps the ARK dedicated server process. It installs the server through steamcmd when the binary
 * is missing, builds the command line from ARKConfigStore, launches the process, and then talks to
 * it over RCON. Start runs SetupProcess and queues SetupRCON in the background. After a delay,
 * SetupRCON connects, moves State from Configuring to Started and begins a 5-second loop that
 * polls the player list and game log. Reply text goes to ProcessOutput, and the
 * MessageHandler-tagged methods turn lines into console entries, chat and the Users list. Stop and
 * Restart save and exit through RCON when Started, or otherwise kill the process. The Exited
 * handler tears down RCON and polling, and relaunches after a restart or an unexpected exit.
 */
#nullable enable
using ModuleShared;
using steamcmdplugin;
using RCONPlugin;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ARKModule
{
    public sealed class ARKApplication : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList, IDisposable
    {
        #region "Private Members"

        private readonly ModuleMain module;
        private Steamcmdhelper.AppInfo currentApp;
        private readonly SourceRconClient rcon;
        private RunningTask CurrentTask;
        /// <summary>
        /// Token for the polling loop, taken from tokenSource. Both are created on each successful
        /// RCON setup and are cancelled and disposed by the Exited handler.
        /// </summary>
        private CancellationToken updateCancelToken;
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Replaced on every SetupRCON run. It is cancelled on process exit so that a pending
        /// startup check loop returns.
        /// </summary>
        private CancellationTokenSource? startupCancel;

        /// <summary>
        /// Body that RCON returns for a command with no output. Rcon_DataReceived and GetUpdates
        /// both ignore it.
        /// </summary>
        const string NoResponseText = "Server received, But no response!!";
        /// <summary>
        /// Relative to SteamCMDPath/&lt;app id&gt; and indexed by module.os. An OS without an entry
        /// throws KeyNotFoundException in IsGameServerInstalled and SetupProcess.
        /// </summary>
        readonly Dictionary<SupportedOS, string> ServerAppPath = new()
        {
            { SupportedOS.Windows, @"ShooterGame\Binaries\Win64\ShooterGameServer.exe" },
            { SupportedOS.Linux,  @"ShooterGame/Binaries/Linux/ShooterGameServer"}
        };
        /// <summary>
        /// Set by SetupProcess on each launch, to either the configured admin password or a
        /// generated one. It is then used for the RCON login and enablecheats.
        /// </summary>
        private string RandomRCONPassword = "";

        #endregion

        #region "Public Members"
        public string ApplicationName => "ARK: Survival Evolved";
        public string BaseDirectory
        {
            get => module.ARKConfig.Server.SteamCMDPath;
            set => module.ARKConfig.Server.SteamCMDPath = value;
        }
        public string ModuleName => "ARKModule";
        public int MaxUsers => module.ARKConfig.Server.PlayerLimit;
        public List<SimpleUser> Users { get; set; } = [];
        #endregion

        /// <summary>
        /// Subscribes to DataReceived here, so every RCON packet with text reaches ProcessOutput
        /// for the whole life of the object.
        /// </summary>
        public ARKApplication(ModuleMain module) : base(null)
        {
            this.module = module;
            rcon = new SourceRconClient();
            rcon.DataReceived += Rcon_DataReceived;
        }

        /// <summary>
        /// Must run after ModuleMain has assigned module.steamcmd. currentApp supplies the ID
        /// folder used by IsGameServerInstalled and SetupProcess.
        /// </summary>
        internal void PostInit()
        {
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
            currentApp = module.steamcmd.GetAppInfo(376030);
        }

        /// <summary>
        /// A finished update sets Stopped and an error sets Failed. Either one ends the wait loop
        /// in Start, which spins while State is Updating.
        /// </summary>
        private void Steamcmd_UpdateProgressChange(object? sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
            }else if (e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        public void Kill()
        {
            Stop();
        }

        #region "Control"
        [ScheduleableTask("Restart the ARK server", "ARK")]
        public void Restart()
        {
            // Returns at once. The restart finishes when the Exited handler sees the Restarting
            // state and calls Start.
            Task.Run(()=>StopServer(true));
        }

        /// <summary>
        /// Flattens the tagged values of every section and then the custom settings, drops blank
        /// values, and joins the rest as Key=Value with "?". For example, tagged MaxPlayers=10 and
        /// an empty ServerPassword plus custom X=1 give "MaxPlayers=10?X=1".
        /// </summary>
        private string GenerateStartupArguments()
        {
            var query = module.ARKConfig.Sections
                .Select(s=>s.Value.GetTaggedValues())
                .SelectMany(kvp => kvp)
                .Concat(module.ARKConfig.Server.CustomSettings.Select(kvp => new KeyValuePair<string, object>(kvp.Key, kvp.Value)))
                .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value.ToString()))
                .Select(kvp => $"{kvp.Key}={kvp.Value}");

            return string.Join("?", query);
        }

        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        [ScheduleableTask("Start the ARK Server", "ARK")]
        public ActionResult Start()
        {
            // When the binary is missing, Update starts an install and this thread checks State
            // once a second until the steamcmd progress handler moves it off Updating. An
            // exception from Update marks the server Failed.
            if (!IsGameServerInstalled())
            {
                try
                {
                    Update();
                    while (State == ApplicationState.Updating)
                    {
                        Thread.Sleep(1000);
                    }
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.FailureReason("ARK could not be installed");
                }
            }
            StartTime = DateTime.UtcNow;
            State = ApplicationState.Starting;
            // Checked again because a failed or errored install leaves the binary missing even
            // after the wait loop ends.
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Failed;
                module.log.Warning("ARK:SE is not installed!");
                return ActionResult.FailureReason("ARK could not be installed");
            }
            SetupProcess();

            // This task is ended by SetupRCON with Done, or by the Exited handler with Failed or
            // Done.
            CurrentTask = module.taskmgr.CreateTask(name: "Starting ARK:SE Server...", description: "This may take several minutes");

            ApplicationProcess.Start();
            // SetupRCON requires Configuring. It is not awaited, so Start returns before RCON is
            // ready.
            State = ApplicationState.Configuring;

            Task.Run(SetupRCON);
            return ActionResult.Success;
        }

        private async Task SetupRCON()
        {
            await Task.Delay(module.ARKConfig.Server.RCONConnectDelay * 1000); //To allow the server to boot before RCON is accessible.

            // If the process stopped or exited during the delay, State has moved on and setup is
            // abandoned without ending CurrentTask.
            if (State != ApplicationState.Configuring)
            {
                module.log.Warning($"Tried to start RCON but server is not in the correct state (Server is in {State} state, expected 'Starting')");
                return;
            }

            DateTime startTime = DateTime.UtcNow;

            TimeSpan startupTime = TimeSpan.Zero;

            try
            {
                // A wildcard bind means the server listens on every interface, so loopback reaches
                // it locally.
                var connectionIP = IPAddress.Parse(module.ARKConfig.Network.IPBinding).Equals(IPAddress.Any)
                    ? IPAddress.Loopback
                    : IPAddress.Parse(module.ARKConfig.Network.IPBinding);

                // The field lets the Exited handler cancel this attempt. The local copy keeps this
                // run checking its own source even if a later run replaces the field.
                var currentStartupCancel = startupCancel = new CancellationTokenSource();

                await rcon.Connect(connectionIP, module.ARKConfig.Network.RCONPort, RandomRCONPassword, currentStartupCancel.Token);
                await Task.Delay(500);

                int connectionChecks = 0; 
                // Polls every 5 seconds, so 1440 checks allow up to 7200 seconds (two hours). The
                // loop returns early if the process exits and cancels the startup source.
                while (!rcon.StartupCheck && connectionChecks < 1440) //Arbitrary number of times to check for the server being good
                {
                    await Task.Delay(5000);
                    if (currentStartupCancel.IsCancellationRequested)
                    {
                        module.log.Debug("Cancelled RCON setup due to cancellation.");
                        return;
                    }
                    connectionChecks++;
                }

                // Running out of checks only logs a warning. Execution still continues into the
                // polling and success steps below.
                if (connectionChecks >= 1440)
                {
                    module.log.Warning("RCON connection failed, console write unavailable.");
                    State = ApplicationState.Started;
                }

                startupTime = DateTime.UtcNow.Subtract(startTime);
               

                // A fresh source for each run, because the Exited handler disposes the previous
                // one and sets it to null.
                tokenSource = new CancellationTokenSource();
                updateCancelToken = tokenSource.Token;
                _ = Task.Run(()=>StartUpdateInterval(updateCancelToken));

                // Sends enablecheats with the same password that was used for the RCON login.
                SendCommand($"enablecheats {RandomRCONPassword}");

                module.log.Info($"Startup completed in {startupTime}");
                module.log.Info("RCON connection successful.");
                State = ApplicationState.Started;
            }
            catch (Exception)
            {
                module.log.Warning("RCON connection failed, console write unavailable.");
                // Promotes to Started only if still Configuring, so a stop or exit that happened
                // in the meantime is not overwritten.
                if (State == ApplicationState.Configuring)
                {
                    State = ApplicationState.Started;
                }

            }
            // Reached after success or a caught failure, but not after the early returns above.
            CurrentTask.End(Status: TaskState.Done);
        }

        private void Rcon_DataReceived(object? sender, EventArgs<SourceRconPacket> e)
        {
            // Trimmed first so that the no-response marker and whitespace-only bodies are
            // recognised and skipped.
            string body = e.Data.Body.Trim();
            if (body == NoResponseText)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(body))
            {
                ProcessOutput(body);
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, and the first 12 are kept, such as
        /// "3f2a9c0b1d4e".
        /// </summary>
        private static string GenerateRandomPassword() => Guid.NewGuid().ToString("N")[..12];

        public bool IsGameServerInstalled()
        {
            // With default settings on Linux this checks ./arkSE/<app
            // id>/ShooterGame/Binaries/Linux/ShooterGameServer.
            var exe = Path.Combine(module.ARKConfig.Server.SteamCMDPath, currentApp.ID.ToString(), ServerAppPath[module.os]);
            return File.Exists(exe);
        }

        private void SetupProcess()
        {
            var serverBinaryPath = Path.Combine(module.ARKConfig.Server.SteamCMDPath, currentApp.ID.ToString(), ServerAppPath[module.os]);

            // The working directory is the folder that holds the binary.
            string? filepath = Path.GetDirectoryName(serverBinaryPath);
            string map = module.ARKConfig.Server.MapName;

            if (!File.Exists(serverBinaryPath))
            {
                State = ApplicationState.Failed;
                return;
            }

            RandomRCONPassword = string.IsNullOrWhiteSpace(module.ARKConfig.Server.ServerAdminPassword)
                ? GenerateRandomPassword()
                : module.ARKConfig.Server.ServerAdminPassword;

            // The map URL is quoted as one argument: map, listen, the fixed RCON options, the
            // admin password, and then the generated settings. With defaults it begins
            // "TheIsland?listen?RCONEnabled=True?RCONServerGameLogBuffer=600?ServerAdminPassword=...".
            // The anticheat switch always follows, in one of its two forms.
            List<string> arguments = [
                $"\"{map}?listen?RCONEnabled=True?RCONServerGameLogBuffer=600?ServerAdminPassword={RandomRCONPassword}?{GenerateStartupArguments()}\"",
                module.ARKConfig.Server.EnableBattlEye? "-UseBattlEye" : "-NoBattlEye"
            ];

            if (module.ARKConfig.Server.EnableCrossPlay)
            {
                arguments.Add("-crossplay");
            }

            if (module.ARKConfig.Server.EpicOnly)
            {
                arguments.Add("-epiconly");
            }

            if (module.ARKConfig.Server.EnableVivox)
            {
                arguments.Add("-UseVivox");
            }

            arguments.Add("-servergamelog");

            if (!string.IsNullOrWhiteSpace(module.ARKConfig.Server.CustomArgs))
            {
                arguments.Add(module.ARKConfig.Server.CustomArgs);
            }

            string launchArguments = string.Join(" ",arguments);

            // EnableRaisingEvents is required for Exited to fire. That event is how stops,
            // restarts and crashes are detected.
            ApplicationProcess = new AMPProcess
            {
                StartInfo = new ProcessStartInfo
                {
                    ErrorDialog = false,
                    UseShellExecute = false,
                    WorkingDirectory = filepath,
                    FileName = serverBinaryPath,
                    Arguments = launchArguments
                },
                EnableRaisingEvents = true
            };
            ApplicationProcess.Exited += ApplicationProcess_Exited;
        }

        private void ApplicationProcess_Exited(object? sender, EventArgs e)
        {
            if (sender is not Process p)
            {
                return;
            }
            // Drops RCON and cancels any startup wait, so a SetupRCON still in its check loop
            // returns.
            rcon?.Disconnect();
            startupCancel?.Cancel();

            // Unsubscribes because the next Start builds a new process object and subscribes to
            // that one.
            ApplicationProcess.Exited -= ApplicationProcess_Exited;
            // Read before State is overwritten with Stopped. Any exit that was not requested
            // through Stopping or Restarting counts as unexpected.
            bool wasRunning = State != ApplicationState.Stopping && State != ApplicationState.Restarting;
            bool wasRestart = State == ApplicationState.Restarting;

            // Ends the polling loop, then disposes the source and sets it to null so the next
            // SetupRCON creates its own.
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                Thread.Yield();
                tokenSource.Dispose();
                tokenSource = null;
            }

            State = ApplicationState.Stopped;

            if (wasRunning)
            {
                module.log.Warning($"The application stopped unexpectedly. Exit code {p.ExitCode}");
                CurrentTask?.End(Status: TaskState.Failed);
            }
            else
            {
                CurrentTask?.End(Status: TaskState.Done);
            }


            // The list is cleared without raising UserLeaves for the removed users.
            Users.Clear();

            // Relaunches after a restart or a crash, but not after a requested stop. Start runs on
            // the thread that raised Exited.
            if (wasRestart||wasRunning)
            {
                Start();
            }
        }

        [ScheduleableTask("Stop the ARK Server", "ARK")]
        public void Stop()
        {
            Task.Run(()=>StopServer());
        }

        /// <summary>
        /// When Started, it sends saveworld and then doexit over RCON 500 ms apart. It sets
        /// Stopping or Restarting so the Exited handler can classify the exit, then disconnects. In
        /// any other state it kills the process instead.
        /// </summary>
        public async Task StopServer(bool andRestart = false)
        {
            if (State == ApplicationState.Started)
            {
                WriteLine("saveworld");
                await Task.Delay(500);
                WriteLine("doexit");

                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                await Task.Delay(500);
                rcon?.Disconnect();
            }
            else
            {
                // With no live process there is no Exited event to wait for, so State is set
                // directly.
                if(ApplicationProcess == null || ApplicationProcess.HasExited)
                {
                    State = ApplicationState.Stopped;
                    return;
                }
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                ApplicationProcess.Kill();
            }
        }

        [ScheduleableTask("Update the ARK server", "ARK")]
        public RunningTask Update()
        {
            // Installs or updates only from Stopped or Failed. In any other state it only stops
            // the server and returns success without updating.
            if (State == ApplicationState.Stopped || State == ApplicationState.Failed)
            {
                State = ApplicationState.Updating;
                return module.steamcmd.UpdateAndInstallApplication(ApplicationName, "");
            }

            Stop();

            return RunningTask.Success;
        }
        #endregion

        /// <summary>
        /// Sends the command in the background and echoes it into the console as an RCON entry.
        /// </summary>
        public void WriteLine(string message)
        {
            SendCommand(message);
            var entry = new ConsoleEntry
            {
                Contents = message,
                Source = "RCON",
                Type = "RCON",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(entry);
        }

        [ScheduleableTask("Send RCON input to the ARK server", "ARK")]
        public void SendConsole(string Input)
        {
            WriteLine(Input);
        }

        private void SendCommand(string Data)
        {
            Task.Run(()=>rcon.SendMessage(Data));
        }

        /// <summary>
        /// Runs until the token is cancelled. Cancellation during the delay breaks out at once,
        /// while cancellation during GetUpdates is noticed after that call finishes.
        /// </summary>
        public async Task StartUpdateInterval(CancellationToken cancellationToken)
        {
            while(!cancellationToken.IsCancellationRequested)
            {
                await GetUpdates();
                try
                {
                    await Task.Delay(5000, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task GetUpdates()
        {
            // Polls only while Started, so nothing is sent during startup or shutdown.
            if (State != ApplicationState.Started|| rcon == null)
            {
                return;
            }

            SourceRconPacket? response = await rcon.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Command, "listplayers")).ConfigureAwait(false);
            if (response == null)
            {
                return;
            }

            string[] responseLines = [.. response.Body.Split('\n').Select(n => n.TrimEnd())];

            if (responseLines.Length == 0)
            {
                return;
            }

            if (responseLines[0] == NoResponseText)
            {
                return;
            }

            // Works as a mark and sweep. Every known user is tagged REMOVE, PlayerEntry clears the
            // tags of each user still listed, and users left with tags are then dropped and
            // reported through UserLeaves.
            foreach (SimpleUser user in Users)
            {
                user.Tags.Add("REMOVE");
            }

            foreach (string line in responseLines)
            {
                if (line == "No Players Connected")
                {
                    continue;
                }
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                ProcessOutput(line);
            }

            // ToList takes a snapshot so Users can be modified inside the loop.
            foreach (SimpleUser user in Users.Where(u => u.Tags?.Count > 0).ToList())
            {
                Users.Remove(user);
                UserLeaves?.Invoke(this, new UserEventArgs(user));
            }

            // The second request fetches the buffered game log, and each line is trimmed and
            // passed on for the console and chat parsers.
            response = await rcon.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Command, "GetGameLog"));
            if (response == null)
            {
                return;
            }
            responseLines = response.Body.Split('\n');

            if (responseLines.Length == 0)
            {
                return;
            }

            if (responseLines[0] == NoResponseText)
            {
                return;
            }

            foreach (string line in responseLines)
            {
                ProcessOutput(line.TrimEnd());
            }

        }

        #region "Output"
        /// <summary>
        /// Matches "prefix: text" anywhere in a line. Only the part after the first ": " is stored,
        /// so "Server: hello" gives the entry "hello", while the log gets the whole match.
        /// </summary>
        [MessageHandler(@".+?: (.+)", 1000)]
        internal bool FormattedConsoleOutput(Match match)
        {
            string contents = match.Groups[1].Value;

            var entry = new ConsoleEntry
            {
                Contents = contents,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(entry);
            module.log.ConsoleOutput(match.Value);
            return true;
        }

        /// <summary>
        /// Matches any non-empty line and keeps it whole.
        /// </summary>
        [MessageHandler(@"^.+$", 10000)]
        internal bool RawConsoleOutput(Match match)
        {
            var entry = new ConsoleEntry
            {
                Contents = match.Value,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(entry);
            module.log.ConsoleOutput(match.Value);
            return true;
        }

        /// <summary>
        /// Expects "prefix: Name (Other): message". "X: Bob (B1): hi" gives source Bob and contents
        /// hi, and group 2 is not used.
        /// </summary>
        [MessageHandler(@"^.+?: (.+?) \((.+?)\): (.+)$")]
        internal bool ChatMessage(Match match)
        {
            string name = match.Groups[1].Value;
            string message = match.Groups[3].Value;

            var entry = new ConsoleEntry
            {
                Contents = message,
                Source = name,
                Type = "Chat",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(entry);
            module.log.Chat(name, message);
            return true;
        }

        /// <summary>
        /// Parses listplayers lines. "0. Bob, 12345" gives session 0, name Bob and ID 12345. Users
        /// are matched by ID: an unknown ID is added and reported through UserJoins, and a known
        /// one has its REMOVE tag cleared.
        /// </summary>
        [MessageHandler(@"^(\d+)\. (.+?), (\d+)$")]
        internal bool PlayerEntry(Match match)
        {
            string sessionID = match.Groups[1].Value;
            string name = match.Groups[2].Value;
            string playerSteamID = match.Groups[3].Value;
            SimpleUser? user = Users.Find(u => u.Id == playerSteamID);
            if (user == null)
            {
                SimpleUser newUser = new()
                {
                    JoinTime = DateTime.UtcNow,
                    SessionID = sessionID,
                    Id = playerSteamID,
                    Name = name,
                    Tags = []

                };
                Users.Add(newUser);
                UserJoins?.Invoke(this, new UserEventArgs(newUser));
            }
            else
            {
                user.Tags.Clear();
            }
            return true;
        }
        #endregion

        #region events
        public event EventHandler<UserEventArgs>? UserJoins;
        public event EventHandler<UserEventArgs>? UserLeaves;
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Only the RCON client is disposed.
        /// </summary>
        public void Dispose()
        {
            rcon.Dispose();
        }
        #endregion
    }
}

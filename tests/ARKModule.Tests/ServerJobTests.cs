using ModuleShared;

namespace ARKModule.Tests
{
    /// <summary>The server jobs, each on a ShooterGameServer stand-in installed from the depot.</summary>
    public class ServerJobTests
    {
        [Fact]
        public void StartInstallsThenStartsWithTheSettings()
        {
            // The expected arguments below show how these settings are used. MapName leads the
            // quoted query string and CustomSettings ends it. EnableBattlEye false gives
            // -NoBattlEye, EnableCrossPlay gives -crossplay, and CustomArgs are appended.
            using var host = new TestHost("""
                , "MapName": "Ragnarok", "SessionName": "Test Server", "EnableBattlEye": false, "EnableCrossPlay": true,
                "CustomSettings": { "OverrideOfficialDifficulty": "5.0" }, "CustomArgs": "-ForceAllowCaveFlyers"
                """);

            host.StartAndWait();

            // Steamcmdhelper builds its install RunningTask itself instead of going through the
            // tasks manager, so the start task is the only one recorded.
            Assert.Equal("Starting ARK:SE Server...", Assert.Single(host.Tasks.Tasks).Name);
            string arguments = host.App.ApplicationProcess.StartInfo.Arguments;
            Assert.StartsWith("\"Ragnarok?listen?RCONEnabled=True?", arguments);
            // MaxPlayers, Port and QueryPort are not in the given settings, so these values come
            // from the module's defaults.
            foreach (string expected in new[] { "?MaxPlayers=10?", "?SessionName=Test Server?", "?Port=7777?", "?QueryPort=27015?",
                $"?RCONPort={host.Port}?", "?OverrideOfficialDifficulty=5.0\"", " -NoBattlEye ", " -crossplay ", " -ForceAllowCaveFlyers" })
            {
                Assert.Contains(expected, arguments);
            }
            Assert.False(host.App.ApplicationProcess.HasExited);
        }

        [Fact]
        public void PlayersBecomeUsersAndLeave()
        {
            using var host = new TestHost();
            var joined = new List<string>();
            var left = new List<string>();
            host.App.UserJoins += (s, e) => joined.Add(e.User.Name);
            host.App.UserLeaves += (s, e) => left.Add(e.User.Name);
            host.App.Update();
            Assert.True(TestHost.WaitFor(() => host.App.State == ApplicationState.Stopped));
            File.WriteAllLines(Path.Combine(host.ServerFolder, "players.txt"), ["Bob, 76561198000000001", "Alice, 76561198000000002"]);

            host.StartAndWait();

            Assert.True(TestHost.WaitFor(() => host.App.Users.Count == 2));
            Assert.Equal(["Bob", "Alice"], joined);
            // Removing Bob's line from the file must raise UserLeaves for him alone, and Alice
            // must keep her SteamID as her Id.
            File.WriteAllLines(Path.Combine(host.ServerFolder, "players.txt"), ["Alice, 76561198000000002"]);
            Assert.True(TestHost.WaitFor(() => host.App.Users.Count == 1));
            Assert.Equal(["Bob"], left);
            Assert.Equal("76561198000000002", host.App.Users[0].Id);
        }

        [Fact]
        public void ConsoleLinesReachTheServerAndComeBack()
        {
            using var host = new TestHost();
            host.StartAndWait();

            host.App.WriteLine("saveworld");
            File.AppendAllLines(Path.Combine(host.ServerFolder, "gamelog.txt"), ["Bob (Bobby): hello"]);

            // This is checked without waiting, so WriteLine must record the RCON entry before it
            // returns.
            Assert.Contains(host.Entries("RCON"), e => e.Contents == "saveworld");
            Assert.True(TestHost.WaitFor(() => host.Entries("Console").Any(e => e.Contents == "World Saved")));
            Assert.True(TestHost.WaitFor(() => host.Entries("Chat").Any(e => e.Source == "Bob" && e.Contents == "hello")));
        }

        [Fact]
        public void StopSavesThenExits()
        {
            using var host = new TestHost();
            host.StartAndWait();
            var process = host.App.ApplicationProcess;

            host.App.Stop();

            Assert.True(process.WaitForExit(20000));
            Assert.Equal(0, process.ExitCode);
            Assert.True(TestHost.WaitFor(() => host.App.State == ApplicationState.Stopped));
            // Leaving aside any enablecheats commands, stopping must send exactly saveworld and
            // then doexit, in that order.
            Assert.Equal(["saveworld", "doexit"], host.Entries("RCON").Select(e => e.Contents).Where(c => !c.StartsWith("enablecheats")));
            Assert.Contains(host.Entries("Console"), e => e.Contents == "World Saved");
            // A second Stop on a stopped server must change nothing: after two seconds the state
            // is still Stopped and there is still just one task.
            host.App.Stop();
            Thread.Sleep(2000);
            Assert.Equal(ApplicationState.Stopped, host.App.State);
            Assert.Single(host.Tasks.Tasks);
        }

        [Fact]
        public void AStopWhileWaitingForRconEndsTheWait()
        {
            using var host = new TestHost();
            string server = Path.Combine(Directory.CreateDirectory(host.ServerFolder).FullName, "ShooterGameServer");
            // This script sleeps in place of the server and never opens RCON. File.SetUnixFileMode
            // is not supported on Windows, so the test needs a Unix host.
            File.WriteAllText(server, "#!/bin/sh\nexec sleep 60\n");
            File.SetUnixFileMode(server, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Assert.True(host.App.Start().Status);
            // The pause makes the Stop land while the module is still trying to reach RCON.
            Thread.Sleep(3000);

            host.App.Stop();

            Assert.True(TestHost.WaitFor(() => host.LogText.Contains("Cancelled RCON setup")));
            Assert.Equal(ApplicationState.Stopped, host.App.State);
        }

        [Fact]
        public void RestartComesBackInANewProcess()
        {
            using var host = new TestHost();
            host.StartAndWait();
            var first = host.App.ApplicationProcess;

            host.App.Restart();

            // Restart must end the first process within 20 seconds, and then reach Started with a
            // different, running process.
            Assert.True(first.WaitForExit(20000));
            Assert.True(TestHost.WaitFor(() => host.App.ApplicationProcess != first && host.App.State == ApplicationState.Started));
            Assert.False(host.App.ApplicationProcess.HasExited);
        }

        [Fact]
        public void AnUnexpectedExitWarnsAndStartsAgain()
        {
            using var host = new TestHost();
            host.StartAndWait();
            var first = host.App.ApplicationProcess;

            // Killing the process outside the module must make it log a warning and start the
            // server again by itself.
            first.Kill();

            Assert.True(TestHost.WaitFor(() => host.App.ApplicationProcess != first && host.App.State == ApplicationState.Started));
            Assert.Contains("[Warning] The application stopped unexpectedly", host.LogText);
            Assert.False(host.App.ApplicationProcess.HasExited);
        }
    }
}

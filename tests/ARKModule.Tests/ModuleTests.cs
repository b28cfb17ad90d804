/*
 * Checks ARKModule without a running server: how its output handlers sort lines into chat, users
 * and console, and how Update and Start react when the depot has or lacks the app.
 */
using ModuleShared;

namespace ARKModule.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void OutputIsSortedByItsHandlers()
        {
            using var host = new TestHost();
            var joined = new List<SimpleUser>();
            host.App.UserJoins += (s, e) => joined.Add(e.User);

            // The first line has getgamelog's timestamp prefix and must become a Chat entry from
            // Bob. The second has the numbered "Name, SteamID" shape that listplayers answers
            // with, and must become one user with SessionID "0".
            host.App.ProcessOutput("2026.12.10_19.00.00: Bob (Bobby): hello");
            host.App.ProcessOutput("0. Bob, 76561198000000001");
            host.App.ProcessOutput("x: y");
            host.App.ProcessOutput("no colon here");

            ConsoleEntry chat = Assert.Single(host.Entries("Chat"));
            Assert.Equal(("Bob", "hello"), (chat.Source, chat.Contents));
            SimpleUser user = Assert.Single(host.App.Users);
            Assert.Equal(("Bob", "76561198000000001", "0"), (user.Name, user.Id, user.SessionID));
            Assert.Same(user, Assert.Single(joined));
            // Going by these assertions, "x: y" reaches the console as "y" without the part before
            // the colon, and a line with no colon passes through whole.
            Assert.Equal(["y", "no colon here"], host.Entries("Console").Select(e => e.Contents));
        }

        [Fact]
        public void UpdateInstallsFromTheDepot()
        {
            using var host = new TestHost();

            host.App.Update();

            // Steamcmdhelper copies on a background task and Update returns before the copy ends,
            // so the test waits for the state to settle.
            Assert.True(TestHost.WaitFor(() => host.App.State == ApplicationState.Stopped));
            Assert.True(host.App.IsGameServerInstalled());
            Assert.Contains(host.App.ConsoleEntries, e => e.Source == "SteamCMD" && e.Contents.Contains("ShooterGameServer"));
        }

        [Fact]
        public void AnAppMissingFromTheDepotFailsUpdateAndStart()
        {
            // With no such folder, Steamcmdhelper throws DirectoryNotFoundException, an
            // IOException, so its catch ends the task Failed and raises UpdateProgressChange with
            // Error set.
            using var host = new TestHost(depot: Path.Combine(Path.GetTempPath(), "no-such-depot"));

            host.App.Update();
            Assert.True(TestHost.WaitFor(() => host.App.State == ApplicationState.Failed));

            ActionResult result = host.App.Start();
            Assert.False(result.Status);
            Assert.Equal("ARK could not be installed", result.Reason);
            Assert.Equal(ApplicationState.Failed, host.App.State);
            Assert.Null(host.App.ApplicationProcess);
        }
    }
}

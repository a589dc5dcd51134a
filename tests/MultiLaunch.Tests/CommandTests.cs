using System;
using System.IO;
using Xunit;

namespace MultiLaunch.Tests
{
    /// <summary>
    /// The commands typed at the Launcher> prompt.
    /// </summary>
    public class CommandTests : IDisposable
    {
        private readonly string home = Directory.CreateTempSubdirectory("launcher").FullName;

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void StartShowsVersionAndPromptAndExitEnds()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.StartsWith("MultiLaunch Launcher Version 1.0.0.0", launcher.Output);
            launcher.Exit();
        }

        [Fact]
        public void ProgramDefinesProgramsThatListShows()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.Equal("", launcher.Run("program calc /bin/true -x"));
            launcher.Run("program edit \"/opt/my editor\" a  b");
            string list = launcher.Run("list");
            Assert.Contains("Programs (2):", list);
            Assert.Contains("    calc: /bin/true -x", list);
            Assert.Contains("    edit: /opt/my editor a  b", list);
        }

        [Fact]
        public void ProgramRefusesATakenNameOrNoPath()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            launcher.Run("program calc /bin/true");
            Assert.Contains("A program named calc has already been defined", launcher.Run("program calc /bin/false"));
            Assert.Contains("Invalid Program command", launcher.Run("program calc"));
            Assert.Contains("Programs (1):", launcher.Run("list"));
        }

        [Fact]
        public void ResetChangesTheToken()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            string token = launcher.Run("token");
            string reset = launcher.Run("reset");
            Assert.Matches("^Token: [0-9A-F]{32}\n$", token);
            Assert.NotEqual(token, reset);
            Assert.Equal(reset, launcher.Run("token"));
        }

        [Fact]
        public void NotificationToggles()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.Contains("Notification is now off", launcher.Run("notification"));
            Assert.Contains("Notification is now on", launcher.Run("notification"));
        }

        [Fact]
        public void SettingsLastAcrossRestarts()
        {
            string token;
            // The first run's token is kept even when nothing is changed
            using (LauncherProcess launcher = new LauncherProcess(home))
            {
                token = launcher.Run("token");
                launcher.Exit();
            }
            using (LauncherProcess launcher = new LauncherProcess(home))
            {
                Assert.Equal(token, launcher.Run("token"));
                launcher.Run("notification");
                launcher.Run("program calc /bin/true -x");
                launcher.Exit();
            }
            using (LauncherProcess launcher = new LauncherProcess(home))
            {
                Assert.Contains("Notification is now on", launcher.Run("notification"));
                Assert.Contains("calc: /bin/true -x", launcher.Run("list"));
            }
        }

        [Fact]
        public void LaunchStartsADefinedProgram()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            launcher.Run($"program touch {LauncherProcess.WriteScript(home)} hello");
            Assert.Equal("", launcher.Run("launch touch"));
            Assert.True(LauncherProcess.Ran(home, "hello", 10000));
            Assert.Contains("Program not defined", launcher.Run("launch nope"));
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            string help = launcher.Run("help");
            Assert.Contains("Program {Name} {Path} [args]", help);
            Assert.Contains("Launch {Program Name}", help);
        }
    }
}

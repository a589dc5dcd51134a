/*
 * Drives the built launcher from outside: each test starts it as its own process with HOME set to
 * a fresh temporary folder, types commands through LauncherProcess and compares what it prints,
 * and sends requests over TCP to the fixed port as a client would. Launches are detected through a
 * shell script that creates a marker file, so a test polls for the file instead of watching the
 * started process. Tests that need saved settings to survive restart the launcher in the same
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MultiLaunch.Tests
{
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty folder, and
        /// Dispose then removes it along with the script and any marker files.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("launcher").FullName;

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        // A script that creates the file ran-{its first argument} in home
        private string WriteScript()
        {
            string script = Path.Combine(home, "script.sh");
            // The first argument from the program definition names the marker, so "program two
            // {script} two" creates ran-two. The home path is quoted, so spaces in it still work.
            File.WriteAllText(script, $"#!/bin/sh\ntouch \"{home}/ran-$1\"\n");
            // The launcher is given the script path itself as the file to start, so the script
            // must be executable.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return script;
        }

        private bool Ran(string argument, int waitMilliseconds)
        {
            string file = Path.Combine(home, $"ran-{argument}");
            // Polls every 50 ms until the file appears or the wait runs out. With 0 it checks
            // exactly once, so Ran("one", 0) means the file is absent right now, while 500 gives a
            // wrong launch time to show.
            for (int waited = 0; waited < waitMilliseconds && !File.Exists(file); waited += 50)
                Thread.Sleep(50);
            return File.Exists(file);
        }

        // The launcher with programs one and two, which create ran-one and ran-two
        private LauncherProcess StartWithPrograms()
        {
            LauncherProcess launcher = new LauncherProcess(home);
            string script = WriteScript();
            launcher.Run($"program one {script} one");
            launcher.Run($"program two {script} two");
            return launcher;
        }

        private static string TokenOf(string printed)
        {
            // Run returns text such as "Token: " plus 32 hex digits and a newline. This strips the
            // prefix and the newline, leaving just the token.
            return printed.Substring("Token: ".Length).Trim();
        }

        private static void Send(params string[] messages)
        {
            using TcpClient client = new TcpClient("127.0.0.1", LauncherWorker.DefaultPort);
            // Every message ends with a newline because the worker reads one message per line. All
            // of them travel on one connection, so the worker handles them in order, and closing
            // the client ends its read loop.
            client.GetStream().Write(Encoding.UTF8.GetBytes(string.Join("\n", messages) + "\n"));
        }

        [Fact]
        public void StartShowsVersionAndPromptAndExitEnds()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.StartsWith("MultiLaunch Launcher Version 1.0.0.0", launcher.Output);
            launcher.Exit();
            using LauncherProcess ended = new LauncherProcess(home);
            // Checks the other way to end: closing standard input must stop the launcher just as
            // typing exit does.
            ended.EndInput();
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.Contains("Program {Name} {Path} [args]", launcher.Run("help"));
        }

        [Fact]
        public void ProgramDefinesProgramsThatListShows()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.Equal("", launcher.Run("program calc /bin/true -x"));
            // The first word is the name and a quoted path may hold spaces. The rest is kept as
            // the arguments, including the double space.
            launcher.Run("program edit \"/opt/my editor\" a  b");
            Assert.Contains("A program named calc has already been defined", launcher.Run("program calc /bin/false"));
            Assert.Contains("Invalid Program command", launcher.Run("program calc"));
            // Programs are listed in the order they were defined, each with its path and arguments
            // joined by one space.
            Assert.Equal("Programs (2):\n    calc: /bin/true -x\n    edit: /opt/my editor a  b\n", launcher.Run("list"));
        }

        [Fact]
        public void ResetChangesTheToken()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            string token = launcher.Run("token");
            string reset = launcher.Run("reset");
            // Sixteen random bytes give 32 uppercase hex digits.
            Assert.Matches("^Token: [0-9A-F]{32}\n$", token);
            Assert.NotEqual(token, reset);
            Assert.Equal(reset, launcher.Run("token"));
        }

        [Fact]
        public void NotificationToggles()
        {
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.Equal("Notification is now off\n", launcher.Run("notification"));
            Assert.Equal("Notification is now on\n", launcher.Run("notification"));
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
                // The second run turned notification off, so toggling now prints "on", which shows
                // that "off" was saved.
                Assert.Equal("Notification is now on\n", launcher.Run("notification"));
                Assert.Contains("calc: /bin/true -x", launcher.Run("list"));
            }
        }

        [Fact]
        public void LaunchStartsADefinedProgram()
        {
            using LauncherProcess launcher = StartWithPrograms();
            Assert.Equal("", launcher.Run("launch two"));
            Assert.True(Ran("two", 10000));
            Assert.Equal("Program not defined\n", launcher.Run("launch nope"));
            launcher.Run("program gone /nonexistent/program");
            // A path that does not exist makes the typed launch report the failure.
            Assert.StartsWith("Program did not launch: ", launcher.Run("launch gone"));
        }

        [Fact]
        public void ARequestWithTheTokenStartsThatProgram()
        {
            using LauncherProcess launcher = StartWithPrograms();
            Send($"{TokenOf(launcher.Run("token"))} two");
            Assert.True(Ran("two", 10000));
            // The inner call finds where the client's address starts; the outer one waits for the
            // notice after it. The client port varies, so only the address prefix is matched.
            launcher.WaitFor("] Client connected\n", launcher.WaitFor("[127.0.0.1:", 0));
            launcher.WaitFor("] Starting program: two\n", 0);
            Assert.False(Ran("one", 0));
        }

        [Fact]
        public void AnOldTokenAnUndefinedNameOrNoSpaceStartsNothing()
        {
            using LauncherProcess launcher = StartWithPrograms();
            string oldToken = TokenOf(launcher.Run("token"));
            string token = TokenOf(launcher.Run("reset"));
            // The third message has no space, so it has no name. The valid request comes last, so
            // once ran-two appears the three messages before it have been handled.
            Send($"{oldToken} one", $"{token} nope", $"{token}one", $"{token} two");
            Assert.True(Ran("two", 10000));
            launcher.WaitFor($"] Invalid message received: {oldToken} one\n", 0);
            launcher.WaitFor($"] Invalid message received: {token} nope\n", 0);
            launcher.WaitFor($"] Invalid message received: {token}one\n", 0);
            Assert.False(Ran("one", 500));
        }

        [Fact]
        public void AFailedStartOrAnIdleClientHoldsUpNoOtherRequest()
        {
            using LauncherProcess launcher = StartWithPrograms();
            launcher.Run("program gone /nonexistent/program");
            string token = TokenOf(launcher.Run("token"));
            using TcpClient idle = new TcpClient("127.0.0.1", LauncherWorker.DefaultPort);
            Send($"{token} gone", $"{token} one");
            Assert.True(Ran("one", 10000));
        }

        [Fact]
        public void WithNotificationOffNothingIsPrintedButTheProgramStarts()
        {
            using LauncherProcess launcher = StartWithPrograms();
            string token = TokenOf(launcher.Run("token"));
            launcher.Run("notification");
            int start = launcher.Output.Length;
            Send($"{token} one");
            // The notices would be printed before the program is started
            Assert.True(Ran("one", 10000));
            // Nothing may be printed after the toggle, not even the connection notice.
            Assert.Equal("", launcher.Output.Substring(start));
        }

        [Fact]
        public void ExitReleasesThePortForTheNextStart()
        {
            using (LauncherProcess launcher = new LauncherProcess(home))
            {
                Assert.Equal("Listening: True\n", launcher.Run("listening"));
                launcher.Exit();
            }
            using (LauncherProcess launcher = new LauncherProcess(home))
                Assert.Equal("Listening: True\n", launcher.Run("listening"));
        }

        [Fact]
        public void AHeldPortIsReported()
        {
            using TcpListener holder = new TcpListener(IPAddress.Loopback, LauncherWorker.DefaultPort);
            // The test expects the launcher's bind on all addresses to fail while this loopback
            // listener holds the port.
            holder.Start();
            using LauncherProcess launcher = new LauncherProcess(home);
            Assert.Contains($"Not listening on port {LauncherWorker.DefaultPort}.  Is it being used?", launcher.Output);
            Assert.Equal("Listening: False\n", launcher.Run("listening"));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The launcher's port is fixed, so no two tests may run at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiLaunch.Tests
{
    // The built program, started with HOME at the given folder and typed at on its standard input
    sealed class LauncherProcess : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public LauncherProcess(string home)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MultiLaunch.dll"))
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            startInfo.Environment["HOME"] = home;
            process = Process.Start(startInfo);
            // The prompt ends with no newline, so output is read as it comes rather than by lines
            new Thread(() =>
            {
                char[] buffer = new char[4096];
                int count;
                while ((count = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output)
                        output.Append(buffer, 0, count);
            }) { IsBackground = true }.Start();
            WaitFor("Launcher> ", 0);
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        // Types a command and returns what it printed before the next prompt
        public string Run(string command)
        {
            int start = Output.Length;
            process.StandardInput.WriteLine(command);
            int end = WaitFor("Launcher> ", start);
            return Output.Substring(start, end - start);
        }

        // Waits until the text is printed at or after start, and returns where it stands
        public int WaitFor(string text, int start)
        {
            for (int tries = 0; tries < 200; tries++)
            {
                int found = Output.IndexOf(text, start, StringComparison.Ordinal);
                if (found >= 0)
                    return found;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"'{text}' was not printed. Output:\n{Output}");
        }

        public void Exit()
        {
            process.StandardInput.WriteLine("exit");
            WaitForEnd();
        }

        // Closes standard input, as a closed terminal does, and waits for the launcher to end
        public void EndInput()
        {
            process.StandardInput.Close();
            WaitForEnd();
        }

        private void WaitForEnd()
        {
            Assert.True(process.WaitForExit(10000), "The launcher did not exit");
        }

        public void Dispose()
        {
            // Waiting for the kill frees the port before the next test
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            process.Dispose();
        }
    }
}

/*
 * Runs a console front end for a LauncherWorker. Main wires the worker's events to console
 * messages and starts the worker with callbacks that load and save settings. It then reads
 * commands in a loop until exit. SplitWithQuotes turns each input line into words, and the first
 * word picks the action. Local functions use the remaining words to define, list or test-launch
 * programs through the worker. Settings are kept as indented JSON in a file in the user's home
 * directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MultiLaunch
{
    class Program
    {
        static void Main()
        {
            // The version shown is the one in the assembly's metadata.
            Console.WriteLine($"MultiLaunch Launcher Version {typeof(Program).Assembly.GetName().Version}");

            LauncherWorker launcherWorker = new LauncherWorker();
            // This handler and the next two print only while Notifications is on. The flag is read
            // when each event fires, so the Notification command affects every later event.
            launcherWorker.ClientConnected +=
                (object sender, LauncherEventArgs args) =>
                {
                    if (launcherWorker.Notifications)
                        Console.WriteLine($"[{args.RemoteEndPoint}] Client connected");
                };

            launcherWorker.StartingProgram +=
                (object sender, LauncherEventArgs args) =>
                {
                    if (launcherWorker.Notifications)
                        Console.WriteLine($"[{args.RemoteEndPoint}] Starting program: {args.Message}");
                };

            launcherWorker.InvalidMessageReceived +=
                (object sender, LauncherEventArgs args) =>
                {
                    if (launcherWorker.Notifications)
                        Console.WriteLine($"[{args.RemoteEndPoint}] Invalid message received: {args.Message}");
                };

            // Unlike the other handlers, this message prints whether or not Notifications is on.
            launcherWorker.StoppedListening +=
                (object sender, LauncherEventArgs args) =>
                {
                    Console.WriteLine($"Not listening on port {LauncherWorker.DefaultPort}.  Is it being used?");
                };

            // GetSettings and SaveSettings are passed as method groups, so the worker decides when
            // settings are read and written.
            launcherWorker.Start(GetSettings, SaveSettings);

            while (true)
            {
                Console.Write("Launcher> ");
                // The end of input, as when the terminal closes, leaves as exit does
                string command = Console.ReadLine() ?? "exit";

                // If there's no command, don't process it
                if (string.IsNullOrWhiteSpace(command))
                    continue;

                // Parse the command
                string[] commands = SplitWithQuotes(command);

                // Split always returns at least one element, so commands[0] exists. ToLower makes
                // only the command word case-insensitive, so "EXIT" matches while names and paths
                // keep their case.
                switch (commands[0].ToLower())
                {
                    case "x":
                    case "exit":
                    case "quit":
                        // The worker is stopped before Main returns, and returning ends the loop.
                        launcherWorker.Stop();
                        return;

                    case "help":
                    case "?":
                        Help();
                        break;

                    case "listening":
                        Console.WriteLine($"Listening: {launcherWorker.IsRunning}");
                        break;

                    case "token":
                        Console.WriteLine($"Token: {launcherWorker.Token}");
                        break;

                    case "reset":
                        launcherWorker.RegenerateToken();
                        Console.WriteLine($"Token: {launcherWorker.Token}");
                        break;

                    case "notification":
                        launcherWorker.Notifications = !launcherWorker.Notifications;
                        Console.WriteLine($"Notification is now {(launcherWorker.Notifications ? "on" : "off")}");
                        break;

                    case "program":
                        AddProgramCommand();
                        break;

                    case "list":
                        ListPrograms();
                        break;

                    case "launch":
                        LaunchProgram();
                        break;

                    default:
                        Console.WriteLine("Unrecognized command. Use the HELP command to see the recognized commands and their formats.");
                        break;

                        // These local functions sit inside the switch section after its break and
                        // use the commands array from the current loop pass.
                        void AddProgramCommand()
                        {
                            // A name and a path are needed, and the words after the path, joined
                            // by single spaces, are the arguments. Quote a path that contains
                            // spaces.
                            if (commands.Length < 3)
                                Console.WriteLine("Invalid Program command");
                            else if (!launcherWorker.AddProgram(commands[1], commands[2],
                                string.Join(" ", commands, 3, commands.Length - 3)))
                                Console.WriteLine($"A program named {commands[1]} has already been defined");
                        }

                        void ListPrograms()
                        {
                            var programs = launcherWorker.GetPrograms();
                            Console.WriteLine($"Programs ({programs.Count}):");
                            // Each entry is deconstructed into name, file name and arguments.
                            // Arguments that are empty leave a trailing space after the file name.
                            foreach (var (name, fileName, arguments) in programs)
                                Console.WriteLine($"    {name}: {fileName} {arguments}");
                        }

                        void LaunchProgram()
                        {
                            // Exactly two words are accepted, as in "launch Editor". A name
                            // containing spaces must be quoted so that it stays one word.
                            if (commands.Length != 2)
                                Console.WriteLine("Invalid Launch command");
                            else
                            {
                                var (fileName, arguments) = launcherWorker.GetProgram(commands[1]);
                                // An empty or whitespace file name is taken to mean that no
                                // program has that name.
                                if (string.IsNullOrWhiteSpace(fileName))
                                    Console.WriteLine("Program not defined");
                                else
                                {
                                    using Process process = new Process();
                                    // With UseShellExecute set, the operating system shell opens
                                    // the path, rather than it being run directly as an
                                    // executable.
                                    process.StartInfo = new ProcessStartInfo(fileName, arguments)
                                        { UseShellExecute = true };
                                    // Only Win32Exception is caught, which Process.Start throws
                                    // when the file cannot be started, for example when it is not
                                    // found. The process is not waited on. The using declaration
                                    // disposes the Process object when the block ends.
                                    try
                                    {
                                        process.Start();
                                    }
                                    catch (Win32Exception exception)
                                    {
                                        Console.WriteLine($"Program did not launch: {exception.Message}");
                                    }
                                }
                            }
                        }
                }
            }

            // Example: program Ed "C:\My Apps\ed.exe" -n gives the words program, Ed, C:\My
            // Apps\ed.exe and -n. A space inside quotes is swapped for a marker character before
            // splitting and swapped back afterwards. An unclosed quote keeps the rest of the line
            // as one word. Two spaces in a row give an empty word, because Split keeps empty
            // entries.
            string[] SplitWithQuotes(string command)
            {
                StringBuilder builder = new StringBuilder();
                bool inQuotes = false;

                // Trim off whitespace, start with no whitespace
                command = command.Trim();

                foreach (char c in command)
                {
                    // A quote character only flips the state and is never copied, so quotes never
                    // appear in the words.
                    if (c == '"')
                    {
                        // Toggle whether we're in quotes
                        inQuotes = !inQuotes;
                    }
                    else if (c == ' ')
                    {
                        // Mark spaces inside quotes so they are not split on
                        builder.Append(inQuotes ? (char)12 : c);
                    }
                    else
                    {
                        // Just another character
                        builder.Append(c);
                    }
                }

                // Split the string using spaces
                string[] result = builder.ToString().Split(' ');

                // Restore spaces that are in quotes
                for (int i = 0; i < result.Length; i++)
                {
                    // Every marker character becomes a space again, including any that were typed
                    // in the input itself.
                    result[i] = result[i].Replace((char)12, ' ');
                }

                return result;
            }
        }

        /// <summary>
        /// On Unix and macOS the home directory comes from HOME. Elsewhere it comes from HOMEDRIVE
        /// joined with HOMEPATH.
        /// </summary>
        static string GetSettingsFilePath()
        {
            // Look in the user's personal directory for the file
            string homeDir = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX
                ? Environment.GetEnvironmentVariable("HOME")
                : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
            // The leading dot in the name makes the file hidden by convention on Unix-like
            // systems.
            return Path.Combine(homeDir, ".MultiLaunchLauncher.json");
        }

        static LauncherSettings GetSettings()
        {
            // Read settings if it exists; otherwise, return null
            string filename = GetSettingsFilePath();
            // A missing file yields null. Otherwise the whole file is read and deserialized in a
            // single call.
            if (!File.Exists(filename))
                return null;
            else
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(filename));
        }

        static void SaveSettings(LauncherSettings launcherSettings)
        {
            string filename = GetSettingsFilePath();
            // WriteIndented produces readable JSON, and WriteAllText replaces the previous
            // contents of the file completely.
            string json = JsonSerializer.Serialize(launcherSettings, typeof(LauncherSettings),
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filename, json);
        }

        static void Help()
        {
            // The help text is fixed and separate from the switch in Main, so a command added
            // there needs its own entry here too.
            Console.WriteLine("The recognized commands are listed below.");
            Console.WriteLine("Some commands take parameters shown enclosed in curly brackets {} if required and square brackets [] if optional.");
            Console.WriteLine();

            Console.WriteLine("    Exit");
            Console.WriteLine("    Exit this program");
            Console.WriteLine();

            Console.WriteLine("    Help");
            Console.WriteLine("    Show this help text");
            Console.WriteLine();

            Console.WriteLine("    Token");
            Console.WriteLine("    Display the token");
            Console.WriteLine();

            Console.WriteLine("    Reset");
            Console.WriteLine("    Set the token to a new value");
            Console.WriteLine();

            Console.WriteLine("    Notification");
            Console.WriteLine("    Toggle notification on and off");
            Console.WriteLine();

            Console.WriteLine("    Program {Name} {Path} [args]");
            Console.WriteLine("    Define a program to launch");
            Console.WriteLine();

            Console.WriteLine("    List");
            Console.WriteLine("    Display defined programs");
            Console.WriteLine();

            Console.WriteLine("    Launch {Program Name}");
            Console.WriteLine("    Test that a defined program really does launch");
            Console.WriteLine();
        }
    }
}

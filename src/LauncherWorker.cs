using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace MultiLaunch
{
    /// <summary>
    /// Holds the settings, saves every change to them at once, and serves launch requests.
    /// </summary>
    public class LauncherWorker
    {
        public const int DefaultPort = 17531;

        // Guards settings, which the typed commands and the event handlers' threads share
        private readonly object settingsLock = new object();
        private LauncherSettings settings;
        private Action<LauncherSettings> save;

        public event EventHandler<LauncherEventArgs> ClientConnected;
        public event EventHandler<LauncherEventArgs> StartingProgram;
        public event EventHandler<LauncherEventArgs> InvalidMessageReceived;
        public event EventHandler<LauncherEventArgs> StoppedListening;

        public bool IsRunning => false;

        public string Token
        {
            get { lock (settingsLock) return settings.Token; }
        }

        public bool Notifications
        {
            get { lock (settingsLock) return settings.Notifications; }
            set
            {
                lock (settingsLock)
                {
                    settings.Notifications = value;
                    save(settings);
                }
            }
        }

        public void Start(Func<LauncherSettings> load, Action<LauncherSettings> save)
        {
            lock (settingsLock)
            {
                this.save = save;
                settings = load();
                // On first run there is no file: start from the defaults and keep them, so the
                // token lasts across restarts
                if (settings == null)
                {
                    settings = new LauncherSettings { Token = NewToken(), Notifications = true };
                    save(settings);
                }
            }
        }

        public void Stop()
        {
        }

        public void RegenerateToken()
        {
            lock (settingsLock)
            {
                settings.Token = NewToken();
                save(settings);
            }
        }

        public bool AddProgram(string name, string fileName, string arguments)
        {
            lock (settingsLock)
            {
                if (settings.Programs.Exists(program => program.Name == name))
                    return false;

                settings.Programs.Add(new LauncherProgram { Name = name, FileName = fileName, Arguments = arguments });
                save(settings);
                return true;
            }
        }

        public List<(string name, string fileName, string arguments)> GetPrograms()
        {
            lock (settingsLock)
                return settings.Programs.ConvertAll(program => (program.Name, program.FileName, program.Arguments));
        }

        public (string fileName, string arguments) GetProgram(string name)
        {
            lock (settingsLock)
            {
                LauncherProgram program = settings.Programs.Find(candidate => candidate.Name == name);
                return program == null ? (null, null) : (program.FileName, program.Arguments);
            }
        }

        // A token is sent as the first word of a message, so it holds no spaces
        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }
    }
}

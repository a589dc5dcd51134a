using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MultiLaunch
{
    /// <summary>
    /// Holds the settings, saves every change to them at once, and serves launch requests.
    /// </summary>
    public class LauncherWorker
    {
        public const int DefaultPort = 17531;

        // Guards settings and listener, which the typed commands and the clients' threads share
        private readonly object settingsLock = new object();
        private LauncherSettings settings;
        private Action<LauncherSettings> save;
        // The listener while it listens; null once it has stopped or failed
        private TcpListener listener;

        public event EventHandler<LauncherEventArgs> ClientConnected;
        public event EventHandler<LauncherEventArgs> StartingProgram;
        public event EventHandler<LauncherEventArgs> InvalidMessageReceived;
        public event EventHandler<LauncherEventArgs> StoppedListening;

        public bool IsRunning
        {
            get { lock (settingsLock) return listener != null; }
        }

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

            TcpListener started = new TcpListener(IPAddress.Any, DefaultPort);
            try
            {
                started.Start();
            }
            catch (SocketException exception)
            {
                StoppedListening?.Invoke(this, new LauncherEventArgs(null, exception.Message));
                return;
            }

            lock (settingsLock)
                listener = started;
            new Thread(() => Listen(started)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            TcpListener stopped;
            lock (settingsLock)
            {
                stopped = listener;
                listener = null;
            }
            stopped?.Stop();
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

        private void Listen(TcpListener started)
        {
            try
            {
                while (true)
                {
                    TcpClient client = started.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
                // Stop() has already cleared the listener; anything else is a failure to report
                lock (settingsLock)
                {
                    if (listener != started)
                        return;
                    listener = null;
                }
                started.Stop();
                StoppedListening?.Invoke(this, new LauncherEventArgs(null, exception.Message));
            }
        }

        // Reads the client's messages, one a line, until it closes the connection
        private void Serve(TcpClient client)
        {
            using (client)
            {
                EndPoint remoteEndPoint = client.Client.RemoteEndPoint;
                ClientConnected?.Invoke(this, new LauncherEventArgs(remoteEndPoint, null));
                try
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    string message;
                    while ((message = reader.ReadLine()) != null)
                        HandleMessage(remoteEndPoint, message);
                }
                catch (IOException)
                {
                    // The client dropped the connection
                }
            }
        }

        // A message is "<token> <program name>"; the name is the rest of the line
        private void HandleMessage(EndPoint remoteEndPoint, string message)
        {
            int space = message.IndexOf(' ');
            string name = space < 0 ? null : message.Substring(space + 1);
            (string fileName, string arguments) = space < 0 || message.Substring(0, space) != Token
                ? (null, null)
                : GetProgram(name);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                InvalidMessageReceived?.Invoke(this, new LauncherEventArgs(remoteEndPoint, message));
                return;
            }

            StartingProgram?.Invoke(this, new LauncherEventArgs(remoteEndPoint, name));
            try
            {
                Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true })?.Dispose();
            }
            catch (Win32Exception)
            {
                // A program that can't be started leaves the worker serving
            }
        }

        // A token is sent as the first word of a message, so it holds no spaces
        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }
    }
}

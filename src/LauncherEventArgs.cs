using System;
using System.Net;

namespace MultiLaunch
{
    /// <summary>
    /// What LauncherWorker reports about a client: its address and the text in question.
    /// </summary>
    public class LauncherEventArgs : EventArgs
    {
        public LauncherEventArgs(EndPoint remoteEndPoint, string message)
        {
            RemoteEndPoint = remoteEndPoint;
            Message = message;
        }

        public EndPoint RemoteEndPoint { get; }

        public string Message { get; }
    }
}

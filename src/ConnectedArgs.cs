/*
 * Event data carrying the host address a connection was made to.
 */
namespace SydeDex
{
    using System;

    public class ConnectedArgs : EventArgs
    {
        public string Host { get; set; }
        public ConnectedArgs(string host)
        {
            Host = host;
        }
    }
}

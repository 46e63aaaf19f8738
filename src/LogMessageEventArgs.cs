/*
 * Carries one log line plus warning and debug flags; the constructor defaults to a non-warning
 * debug message.
 */
namespace SydeDex
{
    using System;

    public class LogMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public bool isWarning { get; set; }
        public bool isDebug { get; set; }
        public LogMessageEventArgs(string message, bool warning = false, bool debug = true)
        {
            Message = message;
            isWarning = warning;
            isDebug = debug;
        }
    }
}

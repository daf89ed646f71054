// Stand-in for the Virdi UNIS server SDK: a log event, filled from a `virdi` line of a terminal's TCP peer.
using System;

namespace VirdiServer
{
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    public class LogEventArgs : EventArgs
    {
        public int UserID { get; internal set; }
        public int TerminalID { get; internal set; }
        public DateTime MovementDate { get; internal set; }
    }
}

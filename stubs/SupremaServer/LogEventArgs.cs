// Stand-in for the Suprema BioStar server SDK: a log event, filled from a `suprema` line of a terminal's TCP peer.
using System;

namespace SupremaServer
{
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    public class LogEventArgs : EventArgs
    {
        public string IP { get; internal set; }
        public string SerialNumber { get; internal set; }
        public DateTime MovementDate { get; internal set; }
        public int EnrollNumber { get; internal set; }
        public int TnaEvent { get; internal set; }
        public int VerifyMethod { get; internal set; }
    }
}

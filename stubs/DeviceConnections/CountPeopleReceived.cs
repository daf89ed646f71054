// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class CountPeopleReceived : EventArgs
    {
        public string IdDevice { get; internal set; }
        public string Ip { get; internal set; }
        public string DeviceName { get; internal set; }
        public string Str { get; internal set; }
        public int NumberEntries { get; internal set; }
        public int NumberExits { get; internal set; }
        public string Type { get; internal set; }
    }
}

// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class LprPlateReceived : EventArgs
    {
        public string IdDevice { get; internal set; }
        public string Ip { get; internal set; }
        public string DeviceName { get; internal set; }
        public string Plate { get; internal set; }
        public string FileName { get; internal set; }
    }
}

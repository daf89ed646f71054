// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class TagUHFReceived : EventArgs
    {
        public string IdDevice { get; internal set; }
        public string DeviceName { get; internal set; }
        public string TagNumber { get; internal set; }
    }
}

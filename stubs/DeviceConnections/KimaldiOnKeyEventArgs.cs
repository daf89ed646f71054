// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class KimaldiOnKeyEventArgs : EventArgs
    {
        public DeviceConnection.KimaldiKey Key { get; internal set; }
    }
}

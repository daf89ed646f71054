// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class CardVerifyKimaldiEventArgs : EventArgs
    {
        public string IdDevice { get; internal set; }
        public string CommonIdDevice { get; internal set; }
        public string IpAddressDevice { get; internal set; }
        public int DoorType { get; internal set; }
        public string AllCardInfo { get; internal set; }
        public string CardNumber { get; internal set; }
    }
}

// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class DeviceConnVerifyEventArgs : EventArgs
    {
        public string IdDevice { get; internal set; }
        public string IpAddressDevice { get; internal set; }
        public string NameDevice { get; internal set; }
        public DateTime MovementDate { get; internal set; }
        public int EnrollNumber { get; internal set; }
        public int AttState { get; internal set; }
        public int VerifyMethod { get; internal set; }
        public string DoorID { get; internal set; }
        public int TnaEvent { get; internal set; }
        public int EventType { get; internal set; }
        public string WorkCode { get; internal set; }
    }
}

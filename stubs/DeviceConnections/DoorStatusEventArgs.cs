// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class DoorStatusEventArgs : EventArgs
    {
        public string IdDevice { get; internal set; }
        public int IdDoor { get; internal set; }
        public DeviceConnection.DoorStatusType DoorStatus { get; internal set; }
    }
}

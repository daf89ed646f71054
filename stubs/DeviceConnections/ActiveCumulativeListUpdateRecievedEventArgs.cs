// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;
using System.Collections;

namespace DeviceConnections
{
    public class ActiveCumulativeListUpdateRecievedEventArgs : EventArgs
    {
        public string IdDevice { get; internal set; }
        public Hashtable UpdateMemberscumulativeList { get; internal set; }
    }
}

// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;
using System.Collections;

namespace DeviceConnections
{
    public class KimaldiOnDigitalInputEventArgs : EventArgs
    {
        public string IdDevice { get; internal set; }
        public Hashtable DigitalInputs { get; internal set; }
    }
}

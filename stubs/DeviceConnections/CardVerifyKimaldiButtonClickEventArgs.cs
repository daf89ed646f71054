// Stand-in for the terminal SDKs: the arguments of a terminal event, filled from a line its TCP peer sent.
using System;

namespace DeviceConnections
{
    public class CardVerifyKimaldiButtonClickEventArgs : EventArgs
    {
        public string IdDevice { get; internal set; }
        public string ButtonClicked { get; internal set; }
    }
}

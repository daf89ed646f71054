// Stand-in for the Suprema BioStar server SDK: one object per process, raising the log events of every terminal.
using System.Collections.Generic;

namespace SupremaServer
{
    public class Server
    {
        internal static readonly Server Instance = new Server();

        private readonly List<string> _connectedIps = new List<string>();

        public event LogEventHandler OnLogEvent;

        private Server()
        {
        }

        public bool checkConnect(string ip)
        {
            lock (_connectedIps)
                return _connectedIps.Contains(ip);
        }

        internal void SetConnected(string ip, bool connected)
        {
            lock (_connectedIps)
            {
                _connectedIps.Remove(ip);
                if (connected)
                    _connectedIps.Add(ip);
            }
        }

        internal void Raise(LogEventArgs e)
        {
            OnLogEvent?.Invoke(this, e);
        }
    }
}

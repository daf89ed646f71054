// Stand-in for the parking-lot LED display panels: a panel is a TCP peer that receives one line per display text.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PanelDeviceConnection
{
    public class PanelConnection
    {
        public delegate void OnConnectDelegate(object Sender);

        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);

        public delegate void OnErrorDelegate(object Sender, Exception ex);

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("AccessTrack");
        private readonly int _port;
        private TcpClient _client;
        private StreamWriter _writer;

        public event OnConnectDelegate OnConnect;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnErrorDelegate OnError;

        public PanelConnection(string ip, int port)
        {
            IpPanel = ip;
            _port = port;
        }

        public string IpPanel { get; }

        // The panel answers when a TCP connection to it succeeds.
        public bool Ping()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                    return client.ConnectAsync(IpPanel, _port).Wait(2000);
            }
            catch (Exception ex)
            {
                Log.Debug("Panel " + IpPanel + ":" + _port + " does not answer: " + ex.GetBaseException().Message);
                return false;
            }
        }

        public void ConnectPanel()
        {
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(IpPanel, _port).Wait(3000))
                    throw new TimeoutException("Timeout connecting to panel " + IpPanel + ":" + _port);
            }
            catch (Exception ex)
            {
                client.Close();
                OnError?.Invoke(this, ex.GetBaseException());
                return;
            }
            _client = client;
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            IPEndPoint endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            new Thread(() => Read(client, endPoint)) { IsBackground = true, Name = "Panel " + IpPanel }.Start();
            OnConnect?.Invoke(this);
        }

        public void SendTextTodisplay(string text, TextColor color, bool flag)
        {
            StreamWriter writer = _writer;
            try
            {
                if (writer == null)
                    throw new InvalidOperationException("Panel " + IpPanel + " is not connected");
                lock (writer)
                    writer.WriteLine("display " + color + " " + (flag ? 1 : 0) + " " + text);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, ex);
            }
        }

        // Lines sent by the panel are only logged; the panel closing the connection raises OnDisconnect.
        private void Read(TcpClient client, IPEndPoint endPoint)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    Log.Debug("Panel " + IpPanel + " says: " + line);
            }
            catch (Exception ex)
            {
                Log.Debug("Panel " + IpPanel + " connection ended: " + ex.Message);
            }
            if (client != _client)
                return;
            _client = null;
            _writer = null;
            client.Close();
            OnDisconnect?.Invoke(this, endPoint);
        }
    }
}

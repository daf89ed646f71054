/*
 * Wires the program's AccessTrack and AccessControlManager for tests, over a new SQLite file. The
 * connection string lives in the static DataBase.ConnectionString, so only one Harness can work at
 * a time, and the assembly attribute turns off test parallelization. Sql, Query and AddDevice
 * write and read that database. Start builds the server on Port, which should happen after the
 * fixture rows exist. Terminal plays a device that waits for the server's connection and exchanges
 * text lines with it. AdminClient connects to the server's port and swaps length-framed messages.
 * Dispose closes the manager first, then every Terminal and AdminClient the harness made.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using AccessLogic;
using TCP_Messages.ClientToServerMessages;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessTrackControlManager.Tests
{
    // The program as Program.cs joins it (AccessTrack + AccessControlManager) on a new SQLite file,
    // with terminals played by TcpListeners and admin clients on its TCP port.
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Chosen when the harness is constructed, before Start passes it to AccessControlManager.
        /// </summary>
        public readonly int Port = FreePort();
        public AccessTrack AcTrack;
        public AccessControlManager Acm;
        /// <summary>
        /// The terminals and admin clients made through this harness, disposed with it.
        /// </summary>
        private readonly List<IDisposable> _owned = new List<IDisposable>();

        public Harness()
        {
            // A new file per harness, in the temp folder, named with a fresh GUID.
            DataBase.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "accesstrack-test-" + Guid.NewGuid() + ".db");
        }

        public static int Sql(string sql, params object[] args)
        {
            // Arguments bind by position to @p0, @p1 and so on, as the callers write them.
            return DataBase.Execute(sql, args);
        }

        public static DataTable Query(string sql, params object[] args)
        {
            return DataBase.Query(sql, args);
        }

        // A Devices row pointing at a new terminal peer; extra columns as name/value pairs.
        public Terminal AddTerminal(string devicesType, string deviceType, params object[] columns)
        {
            // Terminal starts listening in its constructor, so its port is known before the
            // Devices row is written.
            Terminal terminal = new Terminal();
            _owned.Add(terminal);
            AddDevice(terminal.Id, devicesType, deviceType, terminal.Port, columns);
            return terminal;
        }

        public static void AddDevice(string id, string devicesType, string deviceType, int port, params object[] columns)
        {
            string names = "idDevices, name, ipAddress, port, enable, devicesType, deviceType";
            string values = "@p0, @p1, '127.0.0.1', @p2, 1, @p3, @p4";
            // The fixed columns take @p0 to @p4 in this order.
            List<object> args = new List<object> { id, "Terminal " + port, port, devicesType, deviceType };
            // Extra columns come in name/value pairs: ("isParkingLotControler", 1) adds that
            // column with @p5 = 1. Names are inserted raw, and an odd count makes columns[i + 1]
            // out of range.
            for (int i = 0; i < columns.Length; i += 2)
            {
                names += ", " + columns[i];
                values += ", @p" + args.Count;
                args.Add(columns[i + 1]);
            }
            Sql("INSERT INTO Devices (" + names + ") VALUES (" + values + ")", args.ToArray());
        }

        public Harness Start()
        {
            // AccessTrack comes first because AccessControlManager is given it along with the
            // port.
            AcTrack = new AccessTrack();
            Acm = new AccessControlManager(Port, AcTrack);
            return this;
        }

        public AdminClient Admin()
        {
            // Connects to the server's TCP port and starts reading its frames.
            AdminClient admin = new AdminClient(Port);
            _owned.Add(admin);
            // once its first command is answered the server has it in its broadcast list
            admin.Command(CommandType.GetStatusDevice, "ping");
            // The answer for the placeholder id "ping" is consumed here, so later Receive calls do
            // not see it.
            admin.Receive<TCP_Messages.ServerToClientMessages.StatusDevice_SC>(s => s.DeviceId == "ping");
            return admin;
        }

        public void Dispose()
        {
            // Acm is null when Start was never called, as in tests that use only the database.
            if (Acm != null) Acm.CloseAndClean();
            foreach (IDisposable d in _owned) d.Dispose();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener stops at once so the number can be
            // used elsewhere.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    // A terminal peer: the server connects to it and they exchange text lines.
    public sealed class Terminal : IDisposable
    {
        /// <summary>
        /// Used as the idDevices value of the terminal's Devices row.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString();
        public readonly int Port;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Completes with the one connection the server makes; later connections are not accepted.
        /// </summary>
        private readonly Task<TcpClient> _accept;
        /// <summary>
        /// Every line the server wrote, in arrival order, for Expect and Got to consume.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        /// <summary>
        /// Set on the accept task; Send waits for _accept before using it.
        /// </summary>
        private StreamWriter _writer;

        public Terminal()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _accept = Task.Run(() =>
            {
                TcpClient client = _listener.AcceptTcpClient();
                // UTF-8 without a BOM, "\n" line ends and AutoFlush, so each line reaches the
                // server at once and without extra bytes.
                _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                // Reading runs on its own task, so _accept completes as soon as the server has
                // connected.
                Task.Run(() =>
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null) _lines.Add(line);
                    }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                });
                return client;
            });
        }

        public void Send(string line)
        {
            // Fails the test if the server has not connected within 10 s.
            Assert.True(_accept.Wait(10000), "the server never connected to the terminal");
            _writer.WriteLine(line);
        }

        // The first line the server wrote (from now on, in order) that starts with prefix.
        public string Expect(string prefix, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            string line;
            // One deadline covers the whole wait. Lines that do not match are taken and dropped,
            // so later Expect calls see only lines that came after the match.
            while (_lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if (line.StartsWith(prefix)) return line;
            throw new Xunit.Sdk.XunitException("the terminal got no line starting with '" + prefix + "'");
        }

        public bool Got(string prefix, int milliseconds = 1500)
        {
            // Got also consumes lines and waits 1.5 s by default before answering false.
            try { Expect(prefix, milliseconds); return true; }
            catch (Xunit.Sdk.XunitException) { return false; }
        }

        public void Close()
        {
            // Closes only the accepted connection; the listener stays started.
            if (_accept.Wait(10000)) _accept.Result.Close();
        }

        public void Dispose()
        {
            // The client is closed only if the server connected; the listener is stopped in every
            // case.
            if (_accept.IsCompleted && !_accept.IsFaulted) _accept.Result.Close();
            _listener.Stop();
        }
    }

    // An admin client: sends frames (4-byte little-endian length + message bytes) and decodes the server's frames.
    public sealed class AdminClient : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly BlockingCollection<object> _messages = new BlockingCollection<object>();

        public AdminClient(int port)
        {
            _client.Connect(IPAddress.Loopback, port);
            Task.Run(() =>
            {
                try
                {
                    NetworkStream stream = _client.GetStream();
                    while (true)
                    {
                        // Reads a 4-byte length, then exactly that many bytes.
                        byte[] data = ReadExactly(stream, BitConverter.ToInt32(ReadExactly(stream, 4), 0));
                        // The frame's first byte is skipped; BinaryFormatter deserializes the rest
                        // into one message object.
                        using (MemoryStream ms = new MemoryStream(data, 1, data.Length - 1))
                            _messages.Add(new BinaryFormatter().Deserialize(ms));
                    }
                }
                catch (Exception) { }
            });
        }

        public void Command(CommandType type, string parameter)
        {
            // The command's own GetByteListFromObject gives the bytes that Send frames.
            Send(new CommandMessage_CS { CommandType = type, Parameter = parameter }.GetByteListFromObject());
        }

        public void Send(byte[] message)
        {
            // BitConverter writes the length in the machine's byte order ahead of the message
            // bytes.
            byte[] frame = BitConverter.GetBytes(message.Length).Concat(message).ToArray();
            _client.GetStream().Write(frame, 0, frame.Length);
        }

        // The next message of type T (others are skipped) that matches the condition.
        public T Receive<T>(Func<T, bool> condition = null, int milliseconds = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            object message;
            while (_messages.TryTake(out message, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if (message is T && (condition == null || condition((T)message))) return (T)message;
            throw new Xunit.Sdk.XunitException("no " + typeof(T).Name + " came from the server");
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // Read may return fewer bytes than asked, so it loops; a zero read means the
            // connection closed, and the IOException ends the reader.
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("closed");
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}

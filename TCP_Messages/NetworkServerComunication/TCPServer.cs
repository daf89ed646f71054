/*
 * Accepts admin clients on one background thread and starts one background receive thread per
 * client. Each receive thread rebuilds length-prefixed frames from the byte stream and raises
 * OnDataReceived once per complete frame, on that client's own thread. The list _clients is shared
 * by these threads, guarded by a lock on itself, and read by Broadcast and Stop. A client is added
 * right after it is accepted and removed when its receive loop ends. Port and CanListen must be
 * set before Listen: Port is read there, and the accept loop exits at once when CanListen is
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkServerComunication
{
    // TCP server for the admin clients. Every message travels as a frame: 4-byte little-endian length, then the bytes.
    public class TCPServer
    {
        public delegate void OnConnectDelegate(object Sender, EndPoint Client);
        public delegate void OnDataReceivedDelegate(object sender, byte[] data, TCPServer.StateObject clientState);
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint Client);
        public delegate void OnErrorDelegate(object Sender, Exception Exception);

        public event OnConnectDelegate OnConnect;
        public event OnDataReceivedDelegate OnDataReceived;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnErrorDelegate OnError;

        // The longest frame a client may announce; a longer one ends that client.
        private const int MaxFrameLength = 16 * 1024 * 1024;

        private TcpListener _listener;
        private readonly List<StateObject> _clients = new List<StateObject>();

        /// <summary>
        /// Holds an accepted socket with its remote endpoint. The endpoint is read once here, so
        /// OnDisconnect can still report it after the socket has been closed, when the socket
        /// itself can no longer give it.
        /// </summary>
        public class StateObject
        {
            internal StateObject(Socket socket)
            {
                Socket = socket;
                EndPoint = (IPEndPoint)socket.RemoteEndPoint;
            }

            public Socket Socket { get; private set; }

            public IPEndPoint EndPoint { get; private set; }
        }

        public int Port { get; set; }

        // While true the server accepts clients; a failure of the listener then raises OnError.
        public bool CanListen { get; set; }

        public void Listen()
        {
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            // Stopping the listener makes AcceptSocket throw in AcceptLoop, and closing each
            // socket ends its receive loop, which then removes the client and raises OnDisconnect.
            // CanListen is not cleared here, so if it is still true, that accept failure is
            // reported through OnError.
            _listener.Stop();
            lock (_clients)
            {
                foreach (StateObject client in _clients)
                    client.Socket.Close();
            }
        }

        public void Send(Socket socket, byte[] data)
        {
            byte[] frame = new byte[data.Length + 4];
            // The length is written low byte first. For example, a 300-byte message gets the
            // header 2C 01 00 00.
            frame[0] = (byte)data.Length;
            frame[1] = (byte)(data.Length >> 8);
            frame[2] = (byte)(data.Length >> 16);
            frame[3] = (byte)(data.Length >> 24);
            Buffer.BlockCopy(data, 0, frame, 4, data.Length);
            try
            {
                // The lock on the socket keeps frames from two threads sending to the same client
                // from interleaving. Socket.Send may accept only part of the buffer, so the loop
                // resends the rest until the whole frame is out.
                lock (socket)
                {
                    int sent = 0;
                    while (sent < frame.Length)
                        sent += socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }
            }
            catch (Exception)
            {
                // the client went away: closing ends its receive loop, which raises OnDisconnect
                socket.Close();
            }
        }

        public void Broadcast(byte[] message)
        {
            // Copying the list under the lock lets the sends run outside it, so a slow or failing
            // send does not hold up accepts or receive loops that add or remove clients.
            StateObject[] clients;
            lock (_clients)
                clients = _clients.ToArray();
            foreach (StateObject client in clients)
                Send(client.Socket, message);
        }

        private void AcceptLoop()
        {
            TcpListener listener = _listener;
            while (CanListen)
            {
                StateObject client;
                try
                {
                    client = new StateObject(listener.AcceptSocket());
                }
                catch (Exception ex)
                {
                    // an abort (the process or its domain ending) is no listener failure: restarting would loop
                    if (CanListen && OnError != null && !(ex is ThreadAbortException))
                        OnError(this, ex);
                    return;
                }
                // The client is added before OnConnect and before its receive thread starts, so
                // the removal at the end of that thread always finds it.
                lock (_clients)
                    _clients.Add(client);
                if (OnConnect != null)
                    OnConnect(this, client.EndPoint);
                Thread receive = new Thread(() => ReceiveLoop(client));
                receive.IsBackground = true;
                receive.Start();
            }
        }

        private void ReceiveLoop(StateObject client)
        {
            byte[] buffer = new byte[8192];
            MemoryStream pending = new MemoryStream();
            try
            {
                int read;
                // Receive returns 0 when the client shuts the connection down, which ends the loop
                // like an error does.
                while ((read = client.Socket.Receive(buffer)) > 0)
                {
                    pending.Write(buffer, 0, read);
                    // pending holds the bytes of a frame left incomplete by earlier reads, and the
                    // new bytes are appended after them.
                    byte[] data = pending.ToArray();
                    int pos = 0;
                    while (data.Length - pos >= 4)
                    {
                        int length = data[pos] | data[pos + 1] << 8 | data[pos + 2] << 16 | data[pos + 3] << 24;
                        if (length > MaxFrameLength)
                            throw new InvalidDataException("frame of " + length + " bytes");
                        // If the frame is incomplete, its header and partial body are kept for the
                        // next read. For example, 10 bytes whose header announces 8 raise nothing,
                        // and all 10 bytes are carried over.
                        if (data.Length - pos - 4 < length)
                            break;
                        byte[] message = new byte[length];
                        Buffer.BlockCopy(data, pos + 4, message, 0, length);
                        pos += 4 + length;
                        // The handler runs on this client's receive thread, so reading waits for
                        // it to finish. An exception it throws is caught below and ends this
                        // client.
                        if (OnDataReceived != null)
                            OnDataReceived(this, message, client);
                    }
                    // Only the unconsumed tail is kept: bytes before pos belong to frames that
                    // have already been raised.
                    pending = new MemoryStream();
                    pending.Write(data, pos, data.Length - pos);
                }
            }
            catch (Exception)
            {
                // a reset connection, a closed socket or a broken frame ends this client like a normal close
            }
            client.Socket.Close();
            lock (_clients)
                _clients.Remove(client);
            if (OnDisconnect != null)
                OnDisconnect(this, client.EndPoint);
        }
    }
}

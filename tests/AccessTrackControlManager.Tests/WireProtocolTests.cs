/*
 * Tests the admin wire format at two levels. TCPServer must rebuild length-prefixed frames from a
 * raw TCP stream whatever the write boundaries. CommandMessage_CS and SendUsersMessage_CS must
 * round-trip through their byte form, with MessageType_CS recognising each from its bytes. A frame
 * is the four bytes of BitConverter.GetBytes on the message length, in the machine's byte order,
 * followed by the message itself.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkServerComunication;
using TCP_Messages.ClientToServerMessages;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    // The admin clients' frames and messages.
    public class WireProtocolTests
    {
        /// <summary>
        /// An empty message gives a frame of only the four length bytes, which the server must
        /// still deliver as an empty message.
        /// </summary>
        private static byte[] Frame(byte[] message)
        {
            return BitConverter.GetBytes(message.Length).Concat(message).ToArray();
        }

        /// <summary>
        /// Bytes run seed, seed+7, seed+14 and so on, wrapping past 255 through the byte cast (seed
        /// 1 gives 1, 8, 15). Neighbouring bytes differ, so a shifted or mixed-up frame would not
        /// compare equal.
        /// </summary>
        private static byte[] Message(int length, byte seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(seed + i * 7)).ToArray();
        }

        [Fact]
        public void FramesInPiecesAndFramesTogetherComeOutWholeAndInOrder()
        {
            TCPServer server = new TCPServer { Port = Harness.FreePort(), CanListen = true };
            // OnDataReceived may fire on another thread; the BlockingCollection lets the test wait
            // for each message with a timeout.
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            server.OnDataReceived += (s, data, state) => received.Add(data);
            server.Listen();
            try
            {
                // a frame larger than one read, a small one, an empty one and one cut before its length ends
                byte[][] messages = { Message(20000, 1), Message(3, 2), new byte[0], Message(300, 3) };
                byte[] first = Frame(messages[0]);
                byte[] rest = Frame(messages[1]).Concat(Frame(messages[2])).Concat(Frame(messages[3])).ToArray();
                using (TcpClient client = new TcpClient { NoDelay = true })
                {
                    client.Connect(IPAddress.Loopback, server.Port);
                    NetworkStream stream = client.GetStream();
                    // Each pair is an offset and a count. Two bytes cut the length prefix, the
                    // next five finish it with three body bytes, then 9000 bytes follow and
                    // finally the last 10997 of the 20004-byte frame. The 100 sleeps make separate
                    // arrivals likely.
                    foreach (int[] piece in new[] { new[] { 0, 2 }, new[] { 2, 5 }, new[] { 7, 9000 }, new[] { 9007, first.Length - 9007 } })
                    {
                        stream.Write(first, piece[0], piece[1]);
                        stream.Flush();
                        Thread.Sleep(100);
                    }
                    // the next three frames in one write, the last one's tail (and two bytes of its length) held back
                    stream.Write(rest, 0, rest.Length - 302);
                    stream.Flush();
                    Thread.Sleep(100);
                    stream.Write(rest, rest.Length - 302, 302);
                    // Messages must come out in the order written, each exactly once and whole.
                    foreach (byte[] expected in messages)
                    {
                        byte[] got;
                        Assert.True(received.TryTake(out got, 5000), "a frame did not come out");
                        Assert.Equal(expected, got);
                    }
                    byte[] extra;
                    // A short wait is enough here because every expected frame has already
                    // arrived.
                    Assert.False(received.TryTake(out extra, 300), "a frame came out twice or in parts");
                }
            }
            finally
            {
                server.CanListen = false;
                server.Stop();
            }
        }

        [Fact]
        public void MessagesComeBackEqualThroughTheirBytes()
        {
            MessageType_CS type = new MessageType_CS();

            byte[] command = new CommandMessage_CS { CommandType = CommandType.SetAccessTime, Parameter = "dev-1|08:00;12:00;13:00;17:00;00:00;00:00" }
                .GetByteListFromObject();
            // The type is read from the bytes alone, before choosing which class decodes them.
            Assert.Equal(MessagesTypes_CS.CommandMessage, type.GetMessageType(command));
            CommandMessage_CS cmd = new CommandMessage_CS().GetObjectFromBytes(command);
            Assert.Equal(CommandType.SetAccessTime, cmd.CommandType);
            Assert.Equal("dev-1|08:00;12:00;13:00;17:00;00:00;00:00", cmd.Parameter);

            DataTable users = new DataTable("users");
            users.Columns.Add("deviceId", typeof(string));
            users.Columns.Add("enrollNumber", typeof(int));
            users.Columns.Add("hasCard", typeof(bool));
            users.Columns.Add("previlege", typeof(int));
            users.Rows.Add("dev-1", 12, true, 0);
            // The second row differs from the first in every column, including false and a number
            // above 65535.
            users.Rows.Add("dev-2", 99001, false, 99);
            byte[] send = new SendUsersMessage_CS { Users = users }.GetByteListFromObject();
            Assert.Equal(MessagesTypes_CS.SendUsersMessage, type.GetMessageType(send));
            DataTable back = new SendUsersMessage_CS().GetObjectFromBytes(send).Users;
            // Columns are compared by name and type and rows by their joined values, so a lost
            // type or a reordered row would fail.
            Assert.Equal(users.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType),
                         back.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType));
            Assert.Equal(users.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)),
                         back.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        }
    }
}

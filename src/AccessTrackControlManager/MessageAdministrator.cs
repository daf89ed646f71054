using System;
using NetworkServerComunication;
using TCP_Messages.ClientToServerMessages;

namespace AccessTrackControlManager
{
    /// <summary>
    /// The admin connection that controls a device, with the command and the time of its last message.
    /// </summary>
    public class MessageAdministrator
    {
        public TCPServer.StateObject adminUser;
        public CommandType messageType;
        public DateTime lastMessage;
    }
}

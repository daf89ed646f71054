/*
 * Turns a client command into bytes and back through MessageBytes, tagged with the CommandMessage
 * type byte.
 */
using System;

namespace TCP_Messages.ClientToServerMessages
{
    // A client command: one CommandType and its parameter string (fields separated by ';' or '|').
    [Serializable]
    public class CommandMessage_CS : IDisposable
    {
        public CommandType CommandType { get; set; }

        public string Parameter { get; set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_CS.CommandMessage, this);
        }

        public CommandMessage_CS GetObjectFromBytes(byte[] data)
        {
            return MessageBytes.FromBytes<CommandMessage_CS>(data);
        }

        public void Dispose()
        {
            // Only the parameter string is dropped; CommandType stays set and the instance remains
            // usable.
            Parameter = null;
        }
    }
}

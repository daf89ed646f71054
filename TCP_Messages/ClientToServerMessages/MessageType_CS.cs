using System;

namespace TCP_Messages.ClientToServerMessages
{
    public class MessageType_CS : IDisposable
    {
        public MessagesTypes_CS GetMessageType(byte[] data)
        {
            return (MessagesTypes_CS)data[0];
        }

        public void Dispose()
        {
            // nothing to release: the class keeps no state
        }
    }
}

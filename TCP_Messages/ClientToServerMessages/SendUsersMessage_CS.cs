using System;
using System.Data;

namespace TCP_Messages.ClientToServerMessages
{
    // A batch of users to write to terminals: columns deviceId, enrollNumber, hasPassword, hasCard, hasFingerPrint,
    // hasFace, hasAccess, previlege (99 = visitor), doorsInBio.
    [Serializable]
    public class SendUsersMessage_CS : IDisposable
    {
        public DataTable Users { get; set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_CS.SendUsersMessage, this);
        }

        public SendUsersMessage_CS GetObjectFromBytes(byte[] data)
        {
            return MessageBytes.FromBytes<SendUsersMessage_CS>(data);
        }

        public void Dispose()
        {
            if (Users != null)
                Users.Dispose();
        }
    }
}

/*
 * Server message reporting, for one device, whether an admin deletion succeeded, along with a Last
 * flag. GetByteListFromObject hands it to MessageBytes.ToBytes under the AdminDeletedFromTerminal
 * type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class AdminDeletedFromTerminal_SC
    {
        public AdminDeletedFromTerminal_SC(string deviceId, bool success, bool last)
        {
            DeviceId = deviceId;
            Success = success;
            Last = last;
        }

        public string DeviceId { get; private set; }

        public bool Success { get; private set; }

        public bool Last { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.AdminDeletedFromTerminal, this);
        }
    }
}

/*
 * Server message reporting whether a device is online, turned into bytes under the StatusDevice
 * type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class StatusDevice_SC : IDisposable
    {
        public StatusDevice_SC(string deviceId, bool isOnline)
        {
            DeviceId = deviceId;
            IsOnline = isOnline;
        }

        public string DeviceId { get; private set; }

        public bool IsOnline { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.StatusDevice, this);
        }

        /// <summary>
        /// Dispose does nothing, so the message can still be sent after it.
        /// </summary>
        public void Dispose()
        {
            // nothing to release: the message holds only values
        }
    }
}

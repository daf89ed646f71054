/*
 * Server message pairing a device id with an acknowledgement text, turned into bytes under the
 * ResponseAcknowledge type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class ResponseAcknowledge_SC : IDisposable
    {
        public ResponseAcknowledge_SC(string deviceId, string message)
        {
            DeviceId = deviceId;
            Message = message;
        }

        public string DeviceId { get; private set; }

        public string Message { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.ResponseAcknowledge, this);
        }

        /// <summary>
        /// Dispose does nothing, so calling it leaves DeviceId and Message readable.
        /// </summary>
        public void Dispose()
        {
            // nothing to release: the message holds only values
        }
    }
}

/*
 * Server message pairing a device id with an error text, turned into bytes under the ErrorDevice
 * type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class ErrorDevice_SC : IDisposable
    {
        public ErrorDevice_SC(string deviceId, string error)
        {
            DeviceId = deviceId;
            Error = error;
        }

        public string DeviceId { get; private set; }

        public string Error { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.ErrorDevice, this);
        }

        /// <summary>
        /// Dispose does nothing, so wrapping this message in using changes no behaviour.
        /// </summary>
        public void Dispose()
        {
            // nothing to release: the message holds only values
        }
    }
}

/*
 * Server message reporting whether a timezone was applied on a device, turned into bytes under the
 * TimezoneStatus type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class TimezoneStatus_SC : IDisposable
    {
        public TimezoneStatus_SC(string deviceId, string idTimezone, bool success)
        {
            DeviceId = deviceId;
            IdTimezone = idTimezone;
            Success = success;
        }

        public string DeviceId { get; private set; }

        /// <summary>
        /// The timezone id is a string and is stored without conversion.
        /// </summary>
        public string IdTimezone { get; private set; }

        public bool Success { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.TimezoneStatus, this);
        }

        public void Dispose()
        {
            // nothing to release: the message holds only values
        }
    }
}

/*
 * Server message giving a user's schedule on a device, with a Last flag. It is turned into bytes
 * under the UserTimezoneStatus type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class UserTimezoneStatus_SC : IDisposable
    {
        public UserTimezoneStatus_SC(string user, string deviceId, string schedule, bool last)
        {
            User = user;
            DeviceId = deviceId;
            Schedule = schedule;
            Last = last;
        }

        public string User { get; private set; }

        public string DeviceId { get; private set; }

        /// <summary>
        /// The schedule is a string and is stored as given.
        /// </summary>
        public string Schedule { get; private set; }

        public bool Last { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.UserTimezoneStatus, this);
        }

        /// <summary>
        /// Dispose does nothing; the values stay readable.
        /// </summary>
        public void Dispose()
        {
            // nothing to release: the message holds only values
        }
    }
}

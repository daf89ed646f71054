/*
 * Server message reporting whether one user's deletion on a device succeeded, with a Last flag. It
 * is turned into bytes under the UserDeletedFromTerminal type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class UserDeletedFromTerminal_SC
    {
        public UserDeletedFromTerminal_SC(string deviceId, int enrollNumber, bool success, bool last)
        {
            DeviceId = deviceId;
            EnrollNumber = enrollNumber;
            Success = success;
            Last = last;
        }

        public string DeviceId { get; private set; }

        public int EnrollNumber { get; private set; }

        public bool Success { get; private set; }

        public bool Last { get; private set; }

        /// <summary>
        /// Properties are fixed at construction, so each result needs its own instance.
        /// </summary>
        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.UserDeletedFromTerminal, this);
        }
    }
}

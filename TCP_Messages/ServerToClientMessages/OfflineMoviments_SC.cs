/*
 * Server message holding one stored terminal movement: user, verify and in/out modes, work code,
 * date, door and event fields, with a Last flag. It is turned into bytes under the
 * OfflineMoviments type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class OfflineMoviments_SC
    {
        /// <summary>
        /// Values are stored as given; the date stays a string, so its format is whatever the
        /// caller passes in.
        /// </summary>
        public OfflineMoviments_SC(int enrollNumber, int verifyMode, int inOutMode, string workCode, string dwDate, bool last, string doorId, string tnaEvent, string eventType)
        {
            EnrollNumber = enrollNumber;
            VerifyMode = verifyMode;
            InOutMode = inOutMode;
            WorkCode = workCode;
            DwDate = dwDate;
            Last = last;
            DoorId = doorId;
            TnaEvent = tnaEvent;
            EventType = eventType;
        }

        public int EnrollNumber { get; private set; }

        public int VerifyMode { get; private set; }

        public int InOutMode { get; private set; }

        public string WorkCode { get; private set; }

        public string DwDate { get; private set; }

        public bool Last { get; private set; }

        public string DoorId { get; private set; }

        public string TnaEvent { get; private set; }

        public string EventType { get; private set; }

        /// <summary>
        /// The private setters mean the constructor values are exactly what MessageBytes.ToBytes
        /// receives.
        /// </summary>
        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.OfflineMoviments, this);
        }
    }
}

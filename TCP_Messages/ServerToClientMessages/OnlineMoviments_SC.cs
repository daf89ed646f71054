/*
 * Server message describing one live movement for display: date, person, movement type, device,
 * door, direction and info. Every field is a string. It is turned into bytes under the
 * OnlineMoviments type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class OnlineMoviments_SC
    {
        /// <summary>
        /// Leaves all ten properties null, and because the setters are private they stay null on an
        /// instance built this way.
        /// </summary>
        public OnlineMoviments_SC()
        {
        }

        /// <summary>
        /// Ids such as IdMovimentType and IdDoor are strings too, stored without conversion.
        /// </summary>
        public OnlineMoviments_SC(string date, string number, string name, string movementType, string deviceName, string doorName, string direction, string info, string idMovimentType, string idDoor)
        {
            Date = date;
            Number = number;
            Name = name;
            MovementType = movementType;
            DeviceName = deviceName;
            DoorName = doorName;
            Direction = direction;
            Info = info;
            IdMovimentType = idMovimentType;
            IdDoor = idDoor;
        }

        public string Date { get; private set; }

        public string Number { get; private set; }

        public string Name { get; private set; }

        public string MovementType { get; private set; }

        public string DeviceName { get; private set; }

        public string DoorName { get; private set; }

        public string Direction { get; private set; }

        public string Info { get; private set; }

        public string IdMovimentType { get; private set; }

        public string IdDoor { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.OnlineMoviments, this);
        }
    }
}

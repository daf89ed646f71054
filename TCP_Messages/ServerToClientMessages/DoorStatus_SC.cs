/*
 * Server message carrying a device id, a door number and whether that door is open. It is turned
 * into bytes by MessageBytes.ToBytes under the DoorStatus type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class DoorStatus_SC
    {
        public DoorStatus_SC(string idDevice, int idDoor, bool isOpen)
        {
            IdDevice = idDevice;
            IdDoor = idDoor;
            IsOpen = isOpen;
        }

        public string IdDevice { get; private set; }

        public int IdDoor { get; private set; }

        public bool IsOpen { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.DoorStatus, this);
        }
    }
}

/*
 * Server message describing one user read from a terminal: identity, password, privilege, card,
 * and finger and face templates as DataTables, with a LastUser flag. The device type is not set by
 * the constructor; GetByteListFromObject sets it just before handing the object to
 * MessageBytes.ToBytes under the UsersOnTerminal type byte.
 */
using System;
using System.Data;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class UsersOnTerminal_SC
    {
        public UsersOnTerminal_SC(int enrollNumber, string name, string password, int privilege, bool enable, string card, DataTable fingers, bool lastUser, int rfidCustomID, DataTable faces)
        {
            EnrollNumber = enrollNumber;
            Name = name;
            Password = password;
            Privilege = privilege;
            Enable = enable;
            Card = card;
            // Fingers and Faces keep the caller's DataTable references, so later changes to those
            // tables show up in the bytes.
            Fingers = fingers;
            LastUser = lastUser;
            RfidCustomID = rfidCustomID;
            Faces = faces;
        }

        public int EnrollNumber { get; private set; }

        public string Name { get; private set; }

        public string Password { get; private set; }

        public int Privilege { get; private set; }

        public bool Enable { get; private set; }

        public string Card { get; private set; }

        public DataTable Fingers { get; private set; }

        public bool LastUser { get; private set; }

        public int RfidCustomID { get; private set; }

        public DataTable Faces { get; private set; }

        // The terminal family the fingers and faces templates come from.
        public DeviceConnections.DeviceConnection.DevicesType DeviceType { get; private set; }

        /// <summary>
        /// DeviceType is assigned before ToBytes so that the bytes carry it; calling again with
        /// another type overwrites it on this instance.
        /// </summary>
        public byte[] GetByteListFromObject(DeviceConnections.DeviceConnection.DevicesType devType)
        {
            DeviceType = devType;
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.UsersOnTerminal, this);
        }
    }
}

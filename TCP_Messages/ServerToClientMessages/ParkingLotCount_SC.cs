/*
 * Server message giving a parking lot's capacity and its current occupation, turned into bytes
 * under the ParkingLotCount type byte.
 */
using System;

namespace TCP_Messages.ServerToClientMessages
{
    [Serializable]
    public class ParkingLotCount_SC
    {
        public ParkingLotCount_SC(string idParkingLot, int maxCapacity, int actualOcupation)
        {
            IdParkingLot = idParkingLot;
            MaxCapacity = maxCapacity;
            ActualOcupation = actualOcupation;
        }

        public string IdParkingLot { get; private set; }

        public int MaxCapacity { get; private set; }

        /// <summary>
        /// Stored exactly as passed, with no check against MaxCapacity.
        /// </summary>
        public int ActualOcupation { get; private set; }

        public byte[] GetByteListFromObject()
        {
            return MessageBytes.ToBytes((byte)MessagesTypes_SC.ParkingLotCount, this);
        }
    }
}

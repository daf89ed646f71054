/*
 * Numbers the server message types from 11 to 26, so none of them overlaps the client type bytes 1
 * and 2.
 */
namespace TCP_Messages.ServerToClientMessages
{
    // The type byte that starts a server message.
    public enum MessagesTypes_SC : byte
    {
        /// <summary>
        /// The message classes hand these values to MessageBytes.ToBytes as their type byte.
        /// </summary>
        AdminDeletedFromTerminal = 11,
        DoorStatus = 12,
        ErrorDevice = 13,
        OfflineMoviments = 14,
        OnlineMoviments = 15,
        ParkingLotCount = 16,
        ReadCardInTerminal = 17,
        ReadInfo = 18,
        ResponseAcknowledge = 19,
        StatusDevice = 20,
        TimezoneStatus = 21,
        UserDeletedFromTerminal = 22,
        UserEnrollInTerminal = 23,
        UserSavedInTerminal = 24,
        UserTimezoneStatus = 25,
        UsersOnTerminal = 26
    }
}

namespace TCP_Messages.ClientToServerMessages
{
    // The type byte that starts a client message.
    public enum MessagesTypes_CS : byte
    {
        CommandMessage = 1,
        SendUsersMessage = 2
    }
}

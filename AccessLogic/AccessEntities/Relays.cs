namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A relay of a device, switched with a parking lot panel.
    /// </summary>
    public class Relays
    {
        public int RelayNumber { get; private set; }

        public Relays(int relayNumber)
        {
            RelayNumber = relayNumber;
        }
    }
}

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The states of a parking lot that its panels and relays show.
    /// </summary>
    public class ParkingLotsStates
    {
        public enum State
        {
            FREE,
            FULL
        }
    }
}

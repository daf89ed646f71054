namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A LED display panel of a parking lot, reached over TCP.
    /// </summary>
    public class DisplayPanels
    {
        public string IdPanels { get; private set; }
        public string IpAdress { get; private set; }
        public int Port { get; private set; }

        public DisplayPanels(string idPanels, string ipAdress, int port)
        {
            IdPanels = idPanels;
            IpAdress = ipAdress;
            Port = port;
        }
    }
}

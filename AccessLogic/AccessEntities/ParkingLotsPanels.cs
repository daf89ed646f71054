using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A panel of a parking lot for one state: the display panel and its text, and the relay of a device
    /// that is switched on while the lot is full.
    /// </summary>
    public class ParkingLotsPanels
    {
        private const string PanelsSelect =
            "SELECT p.idParkingLots, p.idDevices, p.relayNumber, p.infoDisplay, d.idPanels, d.ipAddress, d.port " +
            "FROM ParkingLotsPanels p INNER JOIN DisplayPanels d ON d.idPanels = p.idPanels";

        public string IdParkingLots { get; private set; }
        public string IdDevices { get; private set; }
        public DisplayPanels DisplayPanel { get; private set; }
        public Relays Relay { get; private set; }
        public string InfoDisplay { get; private set; }

        public ParkingLotsPanelsCollection GetAllParkingLotsPanelsColl()
        {
            return ToCollection(DataBase.Query(PanelsSelect), true);
        }

        // The distinct lot and device pairs that have panels (only IdParkingLots and IdDevices are filled).
        public ParkingLotsPanelsCollection DB_GetDistinctPanelDevices()
        {
            return ToCollection(DataBase.Query("SELECT DISTINCT idParkingLots, idDevices FROM ParkingLotsPanels"), false);
        }

        public ParkingLotsPanelsCollection GetParkingLotsPanel(string idDevice, string idParkingLots, ParkingLotsStates.State state)
        {
            return ToCollection(DataBase.Query(
                PanelsSelect + " WHERE p.idDevices = @p0 AND p.idParkingLots = @p1 AND p.state = @p2",
                idDevice, idParkingLots, state), true);
        }

        private static ParkingLotsPanelsCollection ToCollection(DataTable dt, bool withPanel)
        {
            ParkingLotsPanelsCollection coll = new ParkingLotsPanelsCollection();
            foreach (DataRow row in dt.Rows)
            {
                ParkingLotsPanels panel = new ParkingLotsPanels();
                panel.IdParkingLots = row["idParkingLots"].ToString();
                panel.IdDevices = row["idDevices"].ToString();
                if (withPanel)
                {
                    panel.DisplayPanel = new DisplayPanels(row["idPanels"].ToString(), row["ipAddress"].ToString(), Convert.ToInt32(row["port"]));
                    panel.Relay = new Relays(Convert.ToInt32(row["relayNumber"]));
                    panel.InfoDisplay = row["infoDisplay"].ToString();
                }
                coll.Add(panel);
            }
            return coll;
        }
    }
}

using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A parking lot: its capacity and the number of vehicles inside.
    /// </summary>
    public class ParkingLots
    {
        public string IdParkingLots { get; private set; }
        public string Name { get; private set; }
        public int MaxCapacity { get; private set; }
        public int ActualOcupation { get; private set; }

        public int FreeCount
        {
            get { return Math.Max(0, MaxCapacity - ActualOcupation); }
        }

        public ParkingLots()
        {
            IdParkingLots = "";
            Name = "";
        }

        /// <summary>
        /// Loads the lot; false (and the object unchanged) when there is no such lot.
        /// </summary>
        public bool LoadParkingLotsData(string idParkingLots)
        {
            return Load(DataBase.Query("SELECT * FROM ParkingLots WHERE idParkingLots = @p0", idParkingLots));
        }

        public bool LoadParkingLotsDataByDevice(string idDevice)
        {
            return Load(DataBase.Query(
                "SELECT l.* FROM ParkingLots l INNER JOIN ParkingLotsDevices d ON d.idParkingLots = l.idParkingLots WHERE d.idDevices = @p0",
                idDevice));
        }

        // The count follows the vehicles that went in, so it may pass the capacity; it never goes below zero.
        public void IncrementActualOcupation()
        {
            ActualOcupation++;
        }

        public void DecrementActualOcupation()
        {
            if (ActualOcupation > 0)
                ActualOcupation--;
        }

        public void UpdateActualOcupation()
        {
            DataBase.Execute("UPDATE ParkingLots SET actualOcupation = @p0 WHERE idParkingLots = @p1", ActualOcupation, IdParkingLots);
        }

        private bool Load(DataTable dt)
        {
            if (dt.Rows.Count == 0)
                return false;
            DataRow row = dt.Rows[0];
            IdParkingLots = row["idParkingLots"].ToString();
            Name = row["name"].ToString();
            MaxCapacity = Convert.ToInt32(row["maxCapacity"]);
            ActualOcupation = Convert.ToInt32(row["actualOcupation"]);
            return true;
        }
    }
}

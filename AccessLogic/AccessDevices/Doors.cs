using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// A door (reader) of a device: its id, name, movement direction (an Oids.oidDoorMovimentType* id), the relay
    /// opened when access is granted and the relay signalled when it is denied. A new Doors() stands for "no known
    /// door" (Oids.oidDoors, both directions, no relays).
    /// </summary>
    public class Doors
    {
        public enum DoorMovType
        {
            None
        }

        public Doors()
        {
            IdDoor = AccessUtils.Oids.oidDoors;
            DoorName = "";
            DoorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeEntryExit;
            MovimentType = "-1";
        }

        private Doors(DataRow row)
        {
            IdDoor = row["idDoors"].ToString();
            DoorName = row["name"].ToString();
            DoorMovimentType = row["idDoorMovimentType"].ToString();
            MovimentType = "-1";
            RelayNumber = GetRelayNumber(row["idRelay"].ToString());
            RelayDenyNumber = GetRelayNumber(row["idRelayDeny"].ToString());
        }

        public string IdDoor { get; private set; }

        public string DoorName { get; set; }

        public string DoorMovimentType { get; set; }

        // "-1" while the access decision is not made, then Oids.oidMovimentsTypeAccessGranted / AccessDenied.
        public string MovimentType { get; set; }

        public int RelayNumber { get; private set; }

        public int RelayDenyNumber { get; private set; }

        public string DoorTypeName
        {
            get
            {
                if (DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeEntry)
                    return "Entrada";
                if (DoorMovimentType == AccessUtils.Oids.oidDoorMovimentTypeExit)
                    return "Saída";
                return "Entrada/Saída";
            }
        }

        /// <summary>
        /// Puts into deviceDoors[idDevice] a Hashtable door number (int) → Doors with the doors of the device.
        /// Key -1 is the door of readers that report no door number: the door numbered -1, else the device's first door,
        /// else (a device without doors) new Doors().
        /// </summary>
        public Hashtable GetDeviceDoors(Hashtable deviceDoors, string idDevice)
        {
            DataTable dt = DataBase.Query("SELECT * FROM Doors WHERE idDevices = @p0 ORDER BY doorNumber", idDevice);
            Hashtable doors = new Hashtable();
            foreach (DataRow row in dt.Rows)
            {
                doors[Convert.ToInt32(row["doorNumber"])] = new Doors(row);
            }
            if (!doors.ContainsKey(-1))
                doors[-1] = dt.Rows.Count > 0 ? doors[Convert.ToInt32(dt.Rows[0]["doorNumber"])] : new Doors();
            deviceDoors[idDevice] = doors;
            return deviceDoors;
        }

        // Oids.oidRelay1..4 → 1..4; no relay → 0.
        private static int GetRelayNumber(string idRelay)
        {
            if (idRelay == AccessUtils.Oids.oidRelay1)
                return 1;
            if (idRelay == AccessUtils.Oids.oidRelay2)
                return 2;
            if (idRelay == AccessUtils.Oids.oidRelay3)
                return 3;
            if (idRelay == AccessUtils.Oids.oidRelay4)
                return 4;
            return 0;
        }
    }
}

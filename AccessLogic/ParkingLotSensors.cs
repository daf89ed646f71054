using System.Collections;
using System.Collections.Generic;
using System.Data;
using AccessLogic.AccessEntities;

namespace AccessLogic
{
    /// <summary>
    /// Which digital inputs of a board belong to which parking lot and direction (table ParkingLotSensors).
    /// </summary>
    public class ParkingLotSensors
    {
        public string IdParkingLots { get; private set; }
        public Moviments.MovDirectionType MovDirection { get; private set; }

        // The active inputs of the lot and direction found, in input order.
        internal List<int> ActiveInputs { get; private set; }

        public ParkingLotSensors()
        {
            IdParkingLots = "";
            MovDirection = Moviments.MovDirectionType._IN_OUT;
            ActiveInputs = new List<int>();
        }

        /// <summary>
        /// Finds the lot and direction of the first active input of the device that is configured as a sensor
        /// (with the other active inputs of that lot and direction); false when none is active.
        /// </summary>
        public bool GetSensorsSequence(Hashtable digitalInputs, string idDevice, out ParkingLotSensors sensors)
        {
            ParkingLotSensors found = new ParkingLotSensors();
            DataTable dt = DataBase.Query(
                "SELECT idParkingLots, inputNumber, movDirection FROM ParkingLotSensors WHERE idDevices = @p0 ORDER BY inputNumber", idDevice);
            foreach (DataRow row in dt.Rows)
            {
                int input = System.Convert.ToInt32(row["inputNumber"]);
                if (!IsActive(digitalInputs[input]))
                    continue;
                Moviments.MovDirectionType direction = (Moviments.MovDirectionType)System.Enum.Parse(typeof(Moviments.MovDirectionType), row["movDirection"].ToString());
                if (found.ActiveInputs.Count == 0)
                {
                    found.IdParkingLots = row["idParkingLots"].ToString();
                    found.MovDirection = direction;
                }
                if (found.IdParkingLots == row["idParkingLots"].ToString() && found.MovDirection == direction)
                    found.ActiveInputs.Add(input);
            }
            sensors = found.ActiveInputs.Count > 0 ? found : this;
            return found.ActiveInputs.Count > 0;
        }

        // An input value is active when it reads 1 or true.
        private static bool IsActive(object value)
        {
            if (value == null)
                return false;
            string text = value.ToString();
            return text == "1" || text.ToLower() == "true";
        }
    }
}

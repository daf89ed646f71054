using System.Collections.Generic;
using AccessLogic.AccessEntities;

namespace AccessLogic
{
    /// <summary>
    /// A sequence of parking lot sensors performed by a vehicle: the lot's sensors, the direction they mean
    /// and the inputs that fired.
    /// </summary>
    public class IN_OUT_SensorsSequence
    {
        public Moviments.MovDirectionType MovimentType { get; private set; }
        public ParkingLotSensors PLotSensors { get; private set; }
        public List<int> PerformedSequence { get; private set; }

        public IN_OUT_SensorsSequence(Moviments.MovDirectionType direction, ParkingLotSensors sensors)
        {
            MovimentType = direction;
            PLotSensors = sensors;
            PerformedSequence = new List<int>(sensors.ActiveInputs);
        }
    }
}

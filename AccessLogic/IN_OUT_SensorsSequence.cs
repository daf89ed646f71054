using System.Collections.Generic;
using AccessLogic.AccessEntities;

namespace AccessLogic
{
    /// <summary>
    /// A sequence of parking lot sensors performed by a vehicle: the lot's sensors and the direction they mean.
    /// The vehicle is counted when its sequence begins, so none of it is left pending: PerformedSequence starts
    /// empty and the board's next input change begins the next sequence (or none, when no sensor is active).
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
            PerformedSequence = new List<int>();
        }
    }
}

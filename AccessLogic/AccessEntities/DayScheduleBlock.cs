using System;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// One allowed interval of a weekday; only the hour and minute of StartHour and StopHour count.
    /// </summary>
    public class DayScheduleBlock
    {
        public DayScheduleBlock()
        {
        }

        public DayScheduleBlock(DateTime startHour, DateTime stopHour)
        {
            StartHour = startHour;
            StopHour = stopHour;
        }

        public DateTime StartHour { get; private set; }

        public DateTime StopHour { get; private set; }
    }
}

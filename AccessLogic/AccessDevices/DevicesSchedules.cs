using System;
using System.Data;
using System.Globalization;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The weekly hours of a device (table DevicesSchedules: dayOfWeek as System.DayOfWeek 0 = Sunday, startTime and
    /// endTime as HH:mm) and the access-time command string of a terminal.
    /// </summary>
    public class DevicesSchedules
    {
        private string _startTime = "";
        private string _endTime = "";

        /// <summary>
        /// True when the device has a schedule on that weekday whose hours hold the time of date; schedule is then
        /// that schedule (else this one).
        /// </summary>
        public bool IsMovementInSchedule(string idDevice, DateTime date, out DevicesSchedules schedule)
        {
            string time = date.ToString("HH:mm");
            DataTable dt = DataBase.Query("SELECT startTime, endTime FROM DevicesSchedules " +
                                          "WHERE idDevices = @p0 AND dayOfWeek = @p1 AND startTime <= @p2 AND endTime >= @p2 " +
                                          "ORDER BY startTime",
                                          idDevice, (int)date.DayOfWeek, time);
            schedule = this;
            if (dt.Rows.Count == 0)
                return false;
            schedule = new DevicesSchedules();
            schedule._startTime = dt.Rows[0]["startTime"].ToString();
            schedule._endTime = dt.Rows[0]["endTime"].ToString();
            return true;
        }

        public string GetStringHourInterval()
        {
            return " (" + _startTime + " - " + _endTime + ")";
        }

        // schedule: six HH:mm fields separated by ';' — start1;end1;start2;end2;start3;end3 — taken on today's date.
        public static void GetTimePeriods(string schedule, out DateTime start1, out DateTime end1, out DateTime start2,
            out DateTime end2, out DateTime start3, out DateTime end3)
        {
            string[] times = schedule.Split(';');
            start1 = ParseTime(times[0]);
            end1 = ParseTime(times[1]);
            start2 = ParseTime(times[2]);
            end2 = ParseTime(times[3]);
            start3 = ParseTime(times[4]);
            end3 = ParseTime(times[5]);
        }

        private static DateTime ParseTime(string time)
        {
            return DateTime.Today.Add(TimeSpan.ParseExact(time.Trim(), "hh\\:mm", CultureInfo.InvariantCulture));
        }
    }
}

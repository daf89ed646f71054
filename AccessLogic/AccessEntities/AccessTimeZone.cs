using System;
using System.Collections;
using System.Data;
using System.Globalization;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A stored access time zone ("horário", table TimeZones): its slot number in the terminals and its
    /// allowed intervals per weekday (table TimeZonesBlocks).
    /// </summary>
    public class AccessTimeZone
    {
        /// <summary>
        /// Starts empty so ConvertSchedulesCollection still gives every weekday an empty collection
        /// when no time zone was loaded.
        /// </summary>
        private DataTable _blocks = new DataTable();

        public AccessTimeZone()
        {
            IdTimeZones = String.Empty;
        }

        public string IdTimeZones { get; private set; }

        /// <summary>The slot number of the time zone in the terminals.</summary>
        public int NumberTimeZones { get; private set; }

        // An id that is not found, or a database error, leaves the object as it was.
        public void LoadAccessTimeZone(string idTimeZone)
        {
            try
            {
                DataTable dt = DataBase.Query("SELECT idTimeZones, numberTimeZones, name FROM TimeZones WHERE idTimeZones = @p0", idTimeZone);
                if (dt.Rows.Count == 0)
                {
                    AccessUtils.AccessUtils.Log.Warn("Time zone not found: " + idTimeZone);
                    return;
                }
                // The blocks are read before any field is set, so a failure of either query leaves
                // the object unchanged. The ORDER BY puts each day's blocks in start order.
                DataTable blocks = DataBase.Query(
                    "SELECT dayOfWeek, startHour, stopHour FROM TimeZonesBlocks WHERE idTimeZones = @p0 ORDER BY dayOfWeek, startHour",
                    idTimeZone);
                NumberTimeZones = Convert.ToInt32(dt.Rows[0]["numberTimeZones"]);
                IdTimeZones = dt.Rows[0]["idTimeZones"].ToString();
                _blocks = blocks;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error LoadAccessTimeZone " + idTimeZone, ex);
            }
        }

        /// <summary>
        /// DayOfWeek → DayScheduleBlockCollection, one entry for every weekday (empty when the day has no block).
        /// </summary>
        public Hashtable ConvertSchedulesCollection()
        {
            Hashtable days = new Hashtable();
            foreach (DayOfWeek d in Enum.GetValues(typeof(DayOfWeek)))
                days[d] = new DayScheduleBlockCollection();

            foreach (DataRow row in _blocks.Rows)
            {
                // dayOfWeek holds the numbers of System.DayOfWeek: 0 = Sunday through 6 =
                // Saturday.
                DayOfWeek d = (DayOfWeek)Convert.ToInt32(row["dayOfWeek"]);
                ((DayScheduleBlockCollection)days[d]).Add(new DayScheduleBlock(ToHour(row["startHour"]), ToHour(row["stopHour"])));
            }
            return days;
        }

        // 'HH:mm' -> that time on DateTime.MinValue's day
        private static DateTime ToHour(object value)
        {
            // Only the time of day carries meaning; for example "08:30" becomes 08:30 on
            // 0001-01-01.
            return DateTime.MinValue.Add(TimeSpan.Parse(value.ToString(), CultureInfo.InvariantCulture));
        }
    }
}

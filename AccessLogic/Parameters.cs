using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic
{
    /// <summary>
    /// The global parameters, read from the one row of table Parameters (the defaults below when there is no row).
    /// </summary>
    public class Parameters
    {
        /// <summary>Set while AccessControlManager.CheckCommands runs, so that it is not entered twice.</summary>
        public static bool isProccessingCommands { get; set; }

        public Parameters()
        {
            IsAntiPassback = false;
            IsAntiPassbackReset = false;
            AntiPassbackTime = "00:00";
            LanvotixConverter = false;
            InemConverter = false;
            timeBetweenMovs = 60;
            AllowAccessOnHolidays = false;
            AllowAccessOnVacations = false;
            AllowAccessOnAbsences = false;
            ToleranceEntry = 0;
            ToleranceOut = 0;

            DataTable dt = DataBase.Query("SELECT isAntiPassback, isAntiPassbackReset, antiPassbackTime, lanvotixConverter, inemConverter, " +
                                          "timeBetweenMovs, allowAccessOnHolidays, allowAccessOnVacations, allowAccessOnAbsences, " +
                                          "toleranceEntry, toleranceOut FROM Parameters LIMIT 1");
            if (dt.Rows.Count == 0)
            {
                AccessUtils.AccessUtils.Log.Warn("No row in table Parameters, using the default parameters");
                return;
            }
            DataRow row = dt.Rows[0];
            IsAntiPassback = CommonMethods.ConvertToInt32(row["isAntiPassback"], 0) == 1;
            IsAntiPassbackReset = CommonMethods.ConvertToInt32(row["isAntiPassbackReset"], 0) == 1;
            if (row["antiPassbackTime"] != DBNull.Value)
            {
                AntiPassbackTime = row["antiPassbackTime"].ToString();
            }
            LanvotixConverter = CommonMethods.ConvertToInt32(row["lanvotixConverter"], 0) == 1;
            InemConverter = CommonMethods.ConvertToInt32(row["inemConverter"], 0) == 1;
            timeBetweenMovs = CommonMethods.ConvertToInt32(row["timeBetweenMovs"], timeBetweenMovs);
            AllowAccessOnHolidays = CommonMethods.ConvertToInt32(row["allowAccessOnHolidays"], 0) == 1;
            AllowAccessOnVacations = CommonMethods.ConvertToInt32(row["allowAccessOnVacations"], 0) == 1;
            AllowAccessOnAbsences = CommonMethods.ConvertToInt32(row["allowAccessOnAbsences"], 0) == 1;
            ToleranceEntry = CommonMethods.ConvertToInt32(row["toleranceEntry"], 0);
            ToleranceOut = CommonMethods.ConvertToInt32(row["toleranceOut"], 0);
        }

        public bool IsAntiPassback { get; private set; }

        public bool IsAntiPassbackReset { get; private set; }

        /// <summary>Time of day "HH:mm" at which the anti-passback counts are reset.</summary>
        public string AntiPassbackTime { get; private set; }

        public bool LanvotixConverter { get; private set; }

        public bool InemConverter { get; private set; }

        /// <summary>Seconds within which a second movement of the same person is ignored.</summary>
        public int timeBetweenMovs { get; private set; }

        public bool AllowAccessOnHolidays { get; private set; }

        public bool AllowAccessOnVacations { get; private set; }

        public bool AllowAccessOnAbsences { get; private set; }

        /// <summary>Minutes of tolerance before the start of a schedule.</summary>
        public int ToleranceEntry { get; private set; }

        /// <summary>Minutes of tolerance after the end of a schedule.</summary>
        public int ToleranceOut { get; private set; }
    }
}

using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Which access time zone an employee, a visitor or a group has on a device between two dates
    /// (tables EmployeesSchedules, VisitorsSchedules, GroupsSchedules).
    /// </summary>
    public class Schedules
    {
        public Schedules()
        {
        }

        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployee, DateTime date, string idDevice)
        {
            return GetSchedules("EmployeesSchedules", "idEmployees", idEmployee, idDevice, date);
        }

        public DataTable GetTimeZonesGroupSchedulesFromEmployeeAndDeviceAndDate(string idGroup, DateTime date, string idDevice)
        {
            return GetSchedules("GroupsSchedules", "idGroups", idGroup, idDevice, date);
        }

        public DataTable GetTimeZonesVisitorsSchedulesDate(string idVisitor, string idDevice, DateTime date)
        {
            return GetSchedules("VisitorsSchedules", "idVisitors", idVisitor, idDevice, date);
        }

        public DataTable GetTimeZonesGroupsSchedulesDate(string idGroup, string idDevice, DateTime date)
        {
            return GetSchedules("GroupsSchedules", "idGroups", idGroup, idDevice, date);
        }

        // The schedules of the owner on the device whose days [startDate, endDate] contain the day of date, newest first.
        private DataTable GetSchedules(string table, string ownerColumn, string idOwner, string idDevice, DateTime date)
        {
            try
            {
                return DataBase.Query(
                    "SELECT s." + ownerColumn + ", s.idDevices, s.idTimeZones, s.startDate, s.endDate, t.numberTimeZones, t.name " +
                    "FROM " + table + " s LEFT JOIN TimeZones t ON t.idTimeZones = s.idTimeZones " +
                    "WHERE s." + ownerColumn + " = @p0 AND s.idDevices = @p1 " +
                    "AND date(s.startDate) <= date(@p2) AND date(s.endDate) >= date(@p2) ORDER BY s.startDate DESC",
                    idOwner, idDevice, date);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error reading " + table + " of " + idOwner, ex);
                return null;
            }
        }
    }
}

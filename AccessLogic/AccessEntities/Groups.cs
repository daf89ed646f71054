/*
 * Reads which groups a visitor or an employee belongs to, as tables of group id, name and code
 * sorted by name. It also carries a visitor's schedule-bearing groups in ListVisitorsGroups, which
 * Visitors fills and then reads back one group at a time.
 */
using System.Collections;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Groups of employees and visitors; a group's schedules apply to its members.
    /// </summary>
    public class Groups
    {
        public string IdGroups { get; private set; }

        /// <summary>
        /// Groups of a visitor, filled by Visitors.LoadVisGroupsSchedules.
        /// </summary>
        public ArrayList ListVisitorsGroups { get; private set; }

        public Groups()
        {
            IdGroups = string.Empty;
            // Holds Groups objects made by the internal constructor, one per group id; readers
            // cast each item back to Groups.
            ListVisitorsGroups = new ArrayList();
        }

        internal Groups(string idGroups)
            : this()
        {
            IdGroups = idGroups;
        }

        public DataTable GetAllGroupsFromOneVisitor(string idVisitor)
        {
            // The visitor id binds to @p0; a visitor with no groups gives an empty table, not
            // null.
            return DataBase.Query(
                "SELECT g.idGroups, g.name, g.code FROM VisitorsGroups vg JOIN Groups g ON g.idGroups = vg.idGroups " +
                "WHERE vg.idVisitors = @p0 ORDER BY g.name", idVisitor);
        }

        public DataTable GetAllGroupsFromOneEmployee(string idEmployee)
        {
            return DataBase.Query(
                "SELECT g.idGroups, g.name, g.code FROM EmployeesGroups eg JOIN Groups g ON g.idGroups = eg.idGroups " +
                "WHERE eg.idEmployees = @p0 ORDER BY g.name", idEmployee);
        }
    }
}

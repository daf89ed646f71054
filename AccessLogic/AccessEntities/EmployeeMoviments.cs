/*
 * Builds one employee movement from its constructor arguments and inserts it with AddMoveDB, which
 * then sets IdMovimentsEmployees to the new row id. The class also writes raw device readings to
 * MovimentsLogs and queries both tables. Each database method catches its exceptions, logs them
 * through AccessUtils.Log and returns null, false or nothing instead of throwing. ParseIdList and
 * Placeholders turn a quoted id list into numbered query parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// One employee movement (table EmployeeMoviments): the constructor fills it, AddMoveDB writes it.
    /// Also the raw movement logs (MovimentsLogs) and the queries over the employees' movements.
    /// </summary>
    public class EmployeeMoviments
    {
        private string _idEmployee;
        private int _day;
        private int _month;
        private int _year;
        private DateTime _date;
        private string _idDevice;
        private string _observations;
        private bool _isManual;
        private string _idDoor;
        /// <summary>
        /// This stays -1, like _eventType, when the parameterless constructor is used, and
        /// AddMoveDB writes that value as it is.
        /// </summary>
        private int _doorID = -1;
        private bool _isTimeTrack;
        private bool _isAccessDevice;
        private bool _isAccessEvent;
        private int _eventType = -1;
        private string _workCode;

        /// <summary>
        /// Sets the string properties to empty so they never read as null, and IdMovimentsEmployees
        /// stays empty until AddMoveDB succeeds.
        /// </summary>
        public EmployeeMoviments()
        {
            MovimentType = String.Empty;
            MovimentsDirectionType = String.Empty;
            InfoString = String.Empty;
            IdMovimentsEmployees = String.Empty;
        }

        /// <summary>
        /// Passes isAccessDevice as both isAccessDevice and isAccessEvent, so a movement built here
        /// with isAccessDevice true is also stored as an access event.
        /// </summary>
        public EmployeeMoviments(string idEmployee, int day, int month, int year, DateTime date, string movimentType,
                                 string idDevice, string observations, bool isManual, string infoString, Doors door,
                                 string direction, int doorID, bool isTimeTrack, bool isAccessDevice, int eventType, string workCode)
            : this(idEmployee, day, month, year, date, movimentType, idDevice, observations, isManual, infoString, door,
                   direction, doorID, isTimeTrack, isAccessDevice, isAccessDevice, eventType, workCode)
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so every property has its empty default
        /// before these assignments overwrite it, with null if null is passed.
        /// </summary>
        public EmployeeMoviments(string idEmployee, int day, int month, int year, DateTime date, string movimentType,
                                 string idDevice, string observations, bool isManual, string infoString, Doors door,
                                 string direction, int doorID, bool isTimeTrack, bool isAccessDevice, bool isAccessEvent,
                                 int eventType, string workCode)
            : this()
        {
            _idEmployee = idEmployee;
            _day = day;
            _month = month;
            _year = year;
            _date = date;
            MovimentType = movimentType;
            _idDevice = idDevice;
            _observations = observations;
            _isManual = isManual;
            InfoString = infoString;
            _idDoor = door != null ? door.IdDoor : null;
            // The door's movement type oid is stored as the matching direction oid.
            MovimentsDirectionType = ToDirection(direction);
            _doorID = doorID;
            _isTimeTrack = isTimeTrack;
            _isAccessDevice = isAccessDevice;
            _isAccessEvent = isAccessEvent;
            _eventType = eventType;
            _workCode = workCode;
        }

        public string MovimentType { get; private set; }

        public string MovimentsDirectionType { get; private set; }

        public string InfoString { get; private set; }

        /// <summary>The id of the row written by AddMoveDB.</summary>
        public string IdMovimentsEmployees { get; private set; }

        public void AddMoveDB()
        {
            try
            {
                string id = DataBase.NewId();
                DataBase.Execute(
                    "INSERT INTO EmployeeMoviments (idMovimentsEmployees, idEmployees, day, month, year, date, movimentType, idDevices, " +
                    "observations, isManual, infoString, idDoor, idMovimentsDirection, doorID, isTimeTrack, isAccessDevice, isAccessEvent, " +
                    "eventType, workCode, createdAt) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, " +
                    "@p14, @p15, @p16, @p17, @p18, @p19)",
                    id, _idEmployee, _day, _month, _year, _date, MovimentType, _idDevice, _observations, _isManual, InfoString, _idDoor,
                    MovimentsDirectionType, _doorID, _isTimeTrack, _isAccessDevice, _isAccessEvent, _eventType, _workCode, DateTime.Now);
                // Set only after the insert returns; on failure the property keeps its earlier
                // value, which is empty for a new object.
                IdMovimentsEmployees = id;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error AddMoveDB employee " + _idEmployee, ex);
            }
        }

        /// <summary>Writes the raw record of an employee's reading on a device.</summary>
        public void AddMovimentsLogs(string idEmployee, DateTime date, int day, int month, int year, int verifyMethod,
                                     string idDevice, string idDoor, string doorMovimentType)
        {
            try
            {
                DataBase.Execute(
                    "INSERT INTO MovimentsLogs (idMovimentsLogs, idEmployees, date, day, month, year, verifyMethod, idDevices, idDoor, " +
                    "doorMovimentType, createdAt) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
                    DataBase.NewId(), idEmployee, date, day, month, year, verifyMethod, idDevice, idDoor, doorMovimentType, DateTime.Now);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error AddMovimentsLogs employee " + idEmployee, ex);
            }
        }

        /// <summary>All movements of the employee between from and to (both included), oldest first.</summary>
        public DataTable GetEmployeeALLMovimentsFromintervalTime(string idEmployee, DateTime from, DateTime to)
        {
            try
            {
                // Both bounds are inclusive and compare the full date and time, so a to value at
                // 00:00 leaves out movements later that day.
                return DataBase.Query(
                    "SELECT idMovimentsEmployees AS idMoviments, * FROM EmployeeMoviments " +
                    "WHERE idEmployees = @p0 AND date >= @p1 AND date <= @p2 ORDER BY date", idEmployee, from, to);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetEmployeeALLMovimentsFromintervalTime " + idEmployee, ex);
                // Returns null rather than an empty table on error, so callers must check for
                // null.
                return null;
            }
        }

        /// <summary>The last count movements of the employee on the day of date, newest first.</summary>
        public DataTable GetLastEmployeeMovimentsOfDate(string idEmployee, int count, DateTime date)
        {
            try
            {
                // date(...) compares only the calendar day, so the time part of date does not
                // matter. Equal dates are ordered by createdAt, and count is passed to LIMIT.
                return DataBase.Query(
                    "SELECT idMovimentsEmployees AS idMoviments, * FROM EmployeeMoviments " +
                    "WHERE idEmployees = @p0 AND date(date) = date(@p1) ORDER BY date DESC, createdAt DESC LIMIT @p2",
                    idEmployee, date, count);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetLastEmployeeMovimentsOfDate " + idEmployee, ex);
                return null;
            }
        }

        /// <summary>
        /// The employees whose latest movement was an access granted, not an exit, on one of the devices of the list
        /// ("'id1', 'id2'"): the people inside the zone of those devices.
        /// </summary>
        public DataTable GetEmployeesLastMoviment(string idDevicesList)
        {
            try
            {
                // Placeholders(ids.Length) numbers the parameters from @p0, so for two ids it
                // gives "@p0, @p1". Each device id then binds to the placeholder matching its
                // array position.
                object[] ids = ParseIdList(idDevicesList);
                // The correlated subquery picks each employee's newest movement by date, then by
                // createdAt. The outer filter keeps that movement only if it is an access granted
                // on a listed device and not an exit. IFNULL makes a missing direction count as
                // not an exit.
                return DataBase.Query(
                    "SELECT e.idEmployees, e.number, e.name, m.idDevices, m.date, m.movimentType, m.idMovimentsDirection " +
                    "FROM EmployeeMoviments m JOIN Employees e ON e.idEmployees = m.idEmployees " +
                    "WHERE m.idMovimentsEmployees = (SELECT m2.idMovimentsEmployees FROM EmployeeMoviments m2 " +
                    "WHERE m2.idEmployees = m.idEmployees ORDER BY m2.date DESC, m2.createdAt DESC LIMIT 1) " +
                    "AND m.movimentType = '" + Oids.oidMovimentsTypeAccessGranted + "' AND IFNULL(m.idMovimentsDirection, '') <> '" + Oids.oidMovimentsDirectionExit + "' " +
                    "AND m.idDevices IN (" + Placeholders(ids.Length) + ")", ids);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetEmployeesLastMoviment", ex);
                return null;
            }
        }

        /// <summary>True when a log of the employee with that number already exists at that date and time.</summary>
        public bool IsDuplicatedMovimentLog(int enrollNumber, DateTime date)
        {
            try
            {
                // Matches on the employee number and compares the full date and time, so a reading
                // one second apart is not counted as a duplicate.
                object n = DataBase.Scalar(
                    "SELECT COUNT(*) FROM MovimentsLogs l JOIN Employees e ON e.idEmployees = l.idEmployees " +
                    "WHERE e.number = @p0 AND l.date = @p1", enrollNumber, date);
                return Convert.ToInt64(n) > 0;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error IsDuplicatedMovimentLog " + enrollNumber, ex);
                return false;
            }
        }

        // The movement direction column holds direction oids; a door's movement type names the same direction.
        internal static string ToDirection(string direction)
        {
            // The door entry and exit type oids become the direction entry and exit oids. Any
            // other value, null included, passes through unchanged.
            if (direction == Oids.oidDoorMovimentTypeEntry) return Oids.oidMovimentsDirectionEntry;
            if (direction == Oids.oidDoorMovimentTypeExit) return Oids.oidMovimentsDirectionExit;
            return direction;
        }

        // "'id1', 'id2'" -> { "id1", "id2" }
        internal static object[] ParseIdList(string idList)
        {
            List<object> ids = new List<object>();
            // A null list is read as empty; its single empty part is skipped, giving an empty
            // array.
            foreach (string part in (idList ?? String.Empty).Split(','))
            {
                // Trims spaces, then every leading and trailing single quote, then the spaces
                // inside them, so " ' id2'" becomes "id2".
                string id = part.Trim().Trim('\'').Trim();
                // Empty parts are dropped, so "'a',,'b'" yields two ids.
                if (id.Length > 0) ids.Add(id);
            }
            return ids.ToArray();
        }

        internal static string Placeholders(int count)
        {
            // A count of 3 gives "@p0, @p1, @p2"; a count of 0 gives an empty string.
            string[] names = new string[count];
            for (int i = 0; i < count; i++) names[i] = "@p" + i;
            return String.Join(", ", names);
        }
    }
}

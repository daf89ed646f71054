using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Employees ("funcionários"): look-ups, creation from device imports, the queues that drive the terminals
    /// (EmployeesToDelete, EmployeesToReactivate, UsersToProcess) and the access decision HasEmployeeAccess.
    /// An employee removed in the front-end stays in the table with deleted = 1.
    /// </summary>
    public class Employees
    {
        /// <summary>
        /// Every query using these columns must alias Employees as e. This lets the Cards joins
        /// share the list.
        /// </summary>
        private const string EmployeeColumns =
            "e.idEmployees, e.number, e.name, e.devicename, e.password, e.enable, e.hasAccess, e.deleted, e.idDepartment";

        /// <summary>
        /// Set by LoadEmployeeData and read by GetDenyReason to refuse disabled employees.
        /// </summary>
        private bool _enable;

        public string IdEmployees { get; private set; }

        public string Name { get; private set; }

        public bool HasAccess { get; private set; }

        /// <summary>
        /// The movement decided by the last HasEmployeeAccess (or set by the caller).
        /// </summary>
        public EmployeeMoviments EmpMoviments { get; set; }

        public Employees()
        {
            IdEmployees = string.Empty;
            Name = string.Empty;
            EmpMoviments = new EmployeeMoviments();
        }

        public DataTable GetEmployeesToDelete()
        {
            return DataBase.Query("SELECT idEmployeesToDelete, number, createdAt FROM EmployeesToDelete ORDER BY createdAt");
        }

        public bool DeleteEmployeesToDelete(string number)
        {
            // A number that is not an integer throws FormatException before any SQL runs.
            return DataBase.Execute("DELETE FROM EmployeesToDelete WHERE number = @p0", Convert.ToInt32(number)) > 0;
        }

        /// <summary>
        /// Queues the number for deletion from every terminal (once).
        /// </summary>
        public bool AddEmployeesToDelete(int enrollNumber)
        {
            // The NOT EXISTS keeps one row per number, so a second call for a queued number
            // inserts nothing and returns false.
            return DataBase.Execute(
                "INSERT INTO EmployeesToDelete (idEmployeesToDelete, number, createdAt) SELECT @p0, @p1, @p2 " +
                "WHERE NOT EXISTS (SELECT 1 FROM EmployeesToDelete WHERE number = @p1)",
                DataBase.NewId(), enrollNumber, DateTime.Now) > 0;
        }

        public DataTable GetEmployeesToReactivate()
        {
            return DataBase.Query("SELECT idEmployeesToReactivate, number, createdAt FROM EmployeesToReactivate ORDER BY createdAt");
        }

        public bool DeleteEmployeesToReactivate(string number)
        {
            return DataBase.Execute("DELETE FROM EmployeesToReactivate WHERE number = @p0", Convert.ToInt32(number)) > 0;
        }

        /// <summary>
        /// The requests not processed yet (activeOrDisable: 0 = activate, 1 = disable the card's holder in the zone).
        /// </summary>
        public DataTable GetUsersToProcess()
        {
            // Requests handled by DeleteUsersToProcess stay in the table with processed = 1 and
            // are filtered out here.
            return DataBase.Query(
                "SELECT idUsersToProcess, card, code, activeOrDisable, createdAt FROM UsersToProcess WHERE processed = 0 ORDER BY createdAt");
        }

        /// <summary>
        /// Takes the request off the queue, keeping the result text in observations.
        /// </summary>
        public bool DeleteUsersToProcess(string idUsersToProcess, string resultMessage)
        {
            // The row is kept as a record of the result; only the processed flag takes it off the
            // queue.
            return DataBase.Execute(
                "UPDATE UsersToProcess SET processed = 1, observations = @p1, processedAt = @p2 WHERE idUsersToProcess = @p0",
                idUsersToProcess, resultMessage, DateTime.Now) > 0;
        }

        /// <summary>
        /// The employee holding that active card.
        /// </summary>
        public DataTable GetEmployeeByRfidCardNumber(string card, bool includeDeleted)
        {
            // DataBase binds bools as 0/1, so "@p1 = 1" tests includeDeleted.
            return DataBase.Query(
                "SELECT " + EmployeeColumns + ", c.number AS cardNumber FROM Cards c JOIN Employees e ON e.idEmployees = c.idEmployees " +
                "WHERE c.number = @p0 AND c.active = 1 AND (@p1 = 1 OR e.deleted = 0)", card, includeDeleted);
        }

        public DataTable GetEmployeeFromNumber(int number, bool includeDeleted)
        {
            return DataBase.Query(
                "SELECT " + EmployeeColumns + " FROM Employees e WHERE e.number = @p0 AND (@p1 = 1 OR e.deleted = 0)", number, includeDeleted);
        }

        public DataTable GetEmployee(string idEmployee, bool includeDeleted)
        {
            return DataBase.Query(
                "SELECT " + EmployeeColumns + " FROM Employees e WHERE e.idEmployees = @p0 AND (@p1 = 1 OR e.deleted = 0)",
                idEmployee, includeDeleted);
        }

        /// <summary>
        /// Number (boxed int) → idEmployees of the employees in the database.
        /// </summary>
        public Hashtable GetExistentAccessUsers(bool includeDeleted)
        {
            Hashtable users = new Hashtable();
            DataTable dt = DataBase.Query("SELECT idEmployees, number FROM Employees WHERE (@p0 = 1 OR deleted = 0)", includeDeleted);
            foreach (DataRow row in dt.Rows)
                users[Convert.ToInt32(row["number"])] = row["idEmployees"].ToString();
            return users;
        }

        /// <summary>
        /// The id of the employee with that number; "-1" when there is none, or when excludeDeleted and the employee is
        /// marked as deleted.
        /// </summary>
        public string GetIdEmployee(int number, bool excludeDeleted)
        {
            // Here the flag means the opposite of includeDeleted, hence "@p1 = 0" lets deleted
            // rows through when excludeDeleted is false.
            object id = DataBase.Scalar(
                "SELECT idEmployees FROM Employees WHERE number = @p0 AND (@p1 = 0 OR deleted = 0)", number, excludeDeleted);
            // Scalar gives null both for no row and for a NULL id.
            return id == null ? "-1" : id.ToString();
        }

        /// <summary>
        /// The number of the employee holding that active card with that password; -1 when there is none.
        /// </summary>
        public int GetIdEmployee(string cardNumber, string password)
        {
            // A null password is matched as "", so it never finds an employee whose stored
            // password is NULL.
            object number = DataBase.Scalar(
                "SELECT e.number FROM Cards c JOIN Employees e ON e.idEmployees = c.idEmployees " +
                "WHERE c.number = @p0 AND c.active = 1 AND e.password = @p1 AND e.enable = 1 AND e.deleted = 0",
                cardNumber, password ?? string.Empty);
            return number == null ? -1 : Convert.ToInt32(number);
        }

        /// <summary>
        /// Inserts the employee, or updates the one with that number (which is undeleted), as a device import does.
        /// Returns its id, or "-1" on a database error. Only the arguments the database keeps are stored.
        /// </summary>
        public string AddOrUpdateEmployee(int number, string name, int gender, DateTime birthDate, string idDepartment,
            string idCategory, string idProfession, DateTime admissionDate, string idCity, string idCompany, string idCountry,
            DateTime identityCardDate, string idNationality, string address, string postalCode, string locality,
            string idBirthCity, string idBirthCountry, string phone, string mobilePhone, string email, string identityCard,
            string taxNumber, string password, string socialSecurityNumber, string bankAccount, string observations,
            string photo, string extension, string code, bool enable, string title, string idCostCenter, bool isActive,
            string idManager, string deviceName, bool hasAccess, DateTime registerDate, bool isAdministrator, bool isExternal)
        {
            try
            {
                // The name shown on the terminals falls back to name when no device name is given.
                string shownName = string.IsNullOrEmpty(deviceName) ? name : deviceName;
                // The look-up includes deleted rows, so importing a deleted employee's number
                // revives that row instead of adding a second one.
                object id = DataBase.Scalar("SELECT idEmployees FROM Employees WHERE number = @p0", number);
                if (id != null)
                {
                    // createdAt keeps its first value; updatedAt takes registerDate, not the
                    // current time.
                    DataBase.Execute(
                        "UPDATE Employees SET name = @p1, devicename = @p2, password = @p3, enable = @p4, hasAccess = @p5, idDepartment = @p6, " +
                        "deleted = 0, updatedAt = @p7 WHERE idEmployees = @p0",
                        id.ToString(), name, shownName, password, enable, hasAccess, idDepartment, registerDate);
                    return id.ToString();
                }
                string idEmployee = DataBase.NewId();
                // createdAt and updatedAt both take registerDate (@p8 is bound once).
                DataBase.Execute(
                    "INSERT INTO Employees (idEmployees, number, name, devicename, password, enable, hasAccess, deleted, idDepartment, createdAt, updatedAt) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 0, @p7, @p8, @p8)",
                    idEmployee, number, name, shownName, password, enable, hasAccess, idDepartment, registerDate);
                return idEmployee;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("AddOrUpdateEmployee " + number, ex);
                return "-1";
            }
        }

        public int DelAllEmployeeRfidCards(string idEmployee)
        {
            // Returns how many cards were removed, 0 when the employee had none.
            return DataBase.Execute("DELETE FROM Cards WHERE idEmployees = @p0", idEmployee);
        }

        public bool UpdateEmployeePassword(string idEmployee, string password)
        {
            return DataBase.Execute("UPDATE Employees SET password = @p1, updatedAt = @p2 WHERE idEmployees = @p0",
                idEmployee, password, DateTime.Now) > 0;
        }

        public bool UpdateEmployee(string idEmployee, bool hasAccess)
        {
            return DataBase.Execute("UPDATE Employees SET hasAccess = @p1, updatedAt = @p2 WHERE idEmployees = @p0",
                idEmployee, hasAccess, DateTime.Now) > 0;
        }

        /// <summary>
        /// The owner of a licence plate: idEmployees or idVisitors, the other one empty.
        /// </summary>
        public DataTable GetEmployeePlate(string plate)
        {
            // Plates are compared without spaces and dashes, in upper case.
            return DataBase.Query(
                "SELECT IFNULL(idEmployees, '') AS idEmployees, IFNULL(idVisitors, '') AS idVisitors, plate FROM Plates " +
                "WHERE UPPER(REPLACE(REPLACE(plate, '-', ''), ' ', '')) = UPPER(REPLACE(REPLACE(@p0, '-', ''), ' ', ''))", plate);
        }

        /// <summary>
        /// The employee wearing that UHF tag.
        /// </summary>
        public DataTable GetEmployeeTag(string tagNumber)
        {
            // Tags of deleted employees are not found.
            return DataBase.Query(
                "SELECT t.idEmployees, t.number FROM EmployeesTags t JOIN Employees e ON e.idEmployees = t.idEmployees " +
                "WHERE t.number = @p0 AND e.deleted = 0", tagNumber);
        }

        public DataTable GetTagOfEmployee(string idEmployee)
        {
            return DataBase.Query("SELECT idEmployees, number FROM EmployeesTags WHERE idEmployees = @p0", idEmployee);
        }

        /// <summary>
        /// The number of the employee holding that active card; -1 when there is none.
        /// </summary>
        public int GetEmployeeEnrollEmployeeByRfidCard(string allCardInfo)
        {
            // allCardInfo is compared whole with Cards.number.
            object number = DataBase.Scalar(
                "SELECT e.number FROM Cards c JOIN Employees e ON e.idEmployees = c.idEmployees " +
                "WHERE c.number = @p0 AND c.active = 1 AND e.deleted = 0", allCardInfo);
            return number == null ? -1 : Convert.ToInt32(number);
        }

        /// <summary>
        /// True when an enabled employee has that number and password.
        /// </summary>
        public bool EmployeeExists(int userNumber, string password)
        {
            return DataBase.Scalar(
                "SELECT idEmployees FROM Employees WHERE number = @p0 AND password = @p1 AND enable = 1 AND deleted = 0",
                userNumber, password ?? string.Empty) != null;
        }

        public DataTable DB_GetEmployeeTimeZone(string idEmployee)
        {
            return DataBase.Query("SELECT idEmployees, idTimezones FROM EmployeesTimeZones WHERE idEmployees = @p0", idEmployee);
        }

        /// <summary>
        /// The employees the user sees, id in column `id`. There is no per-user visibility in this database, so every
        /// user sees every employee.
        /// </summary>
        public DataTable GetAllEmployees(string idUser)
        {
            return DataBase.Query("SELECT idEmployees AS id, number, name FROM Employees WHERE deleted = 0 ORDER BY number");
        }

        /// <summary>
        /// Loads IdEmployees, Name and HasAccess of the employee with that number and starts an empty EmpMoviments.
        /// False when there is no such employee.
        /// </summary>
        public bool LoadEmployeeData(int enrollNumber)
        {
            // Clear everything first, so a failed look-up leaves no data from the previously
            // loaded employee. HasEmployeeAccess then records "-1".
            IdEmployees = string.Empty;
            Name = string.Empty;
            HasAccess = false;
            _enable = false;
            EmpMoviments = new EmployeeMoviments();
            // Deleted employees count as not found.
            DataTable dt = GetEmployeeFromNumber(enrollNumber, false);
            if (dt.Rows.Count == 0)
                return false;
            IdEmployees = dt.Rows[0]["idEmployees"].ToString();
            Name = dt.Rows[0]["name"].ToString();
            // SQLite returns the flags as long 0/1, which Convert.ToBoolean maps to false/true.
            HasAccess = Convert.ToBoolean(dt.Rows[0]["hasAccess"]);
            _enable = Convert.ToBoolean(dt.Rows[0]["enable"]);
            return true;
        }

        /// <summary>
        /// The code of the employee's first group ("" when the employee has none).
        /// </summary>
        public string GetEmployeeGroupFromNumber(int enrollNumber)
        {
            // "First" means first by group name.
            object code = DataBase.Scalar(
                "SELECT g.code FROM Employees e JOIN EmployeesGroups eg ON eg.idEmployees = e.idEmployees " +
                "JOIN Groups g ON g.idGroups = eg.idGroups WHERE e.number = @p0 AND e.deleted = 0 ORDER BY g.name LIMIT 1", enrollNumber);
            return code == null ? string.Empty : code.ToString();
        }

        /// <summary>
        /// The employees that depend on this one (Inbio multi-card), in index order.
        /// </summary>
        public DataTable GetEmployeesDependencies(string idEmployee)
        {
            // Deleted dependents are left out.
            return DataBase.Query(
                "SELECT d.indexNumber, e.number, e.idEmployees FROM EmployeesDependencies d " +
                "JOIN Employees e ON e.idEmployees = d.idEmployeesDependent WHERE d.idEmployees = @p0 AND e.deleted = 0 " +
                "ORDER BY d.indexNumber", idEmployee);
        }

        /// <summary>
        /// Decides whether the employee with that number may pass the door now, writes the movement decided (granted or
        /// denied, with the reason as info string) and leaves it in EmpMoviments.
        /// </summary>
        public bool HasEmployeeAccess(int enrollNumber, string idDevice, DateTime movimentDate, int verifyMethod, Doors accessDoor,
            bool allowAccessOnHolidays, bool allowAccessOnVacations, bool allowAccessOnAbsences, bool accessDoneByDoor,
            int toleranceEntry, int toleranceOut, bool mustCheckAccessSchedules, bool parkingLotAccess, int doorID,
            int tnaEvent, int eventType, int attState, string workCode, bool reserved)
        {
            // GetDenyReason loads the employee, so IdEmployees below belongs to enrollNumber, or
            // is empty when it was not found.
            Moviments.MovInfoString? denied = GetDenyReason(enrollNumber, idDevice, movimentDate, allowAccessOnHolidays,
                allowAccessOnVacations, allowAccessOnAbsences, toleranceEntry, toleranceOut, mustCheckAccessSchedules, parkingLotAccess);
            bool granted = denied == null;
            string idEmployee = IdEmployees != string.Empty ? IdEmployees : "-1";
            // denied.Value is read only when access was denied, so it always has a value there.
            string info = Moviments.GetMovInfoString(granted ? Moviments.MovInfoString.AccessGranted : denied.Value);

            EmpMoviments = new EmployeeMoviments(idEmployee, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate,
                granted ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, info,
                accessDoor, accessDoor.DoorMovimentType, doorID, false, true, eventType, workCode);
            EmpMoviments.AddMovimentsLogs(idEmployee, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year, verifyMethod,
                idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType);
            EmpMoviments.AddMoveDB();

            AccessUtils.AccessUtils.Log.Info("HasEmployeeAccess: employee nr " + enrollNumber + " on device " + idDevice + ": " + info);
            return granted;
        }

        // null when access is granted, else the reason of the denial.
        private Moviments.MovInfoString? GetDenyReason(int enrollNumber, string idDevice, DateTime date, bool allowAccessOnHolidays,
            bool allowAccessOnVacations, bool allowAccessOnAbsences, int toleranceEntry, int toleranceOut,
            bool mustCheckAccessSchedules, bool parkingLotAccess)
        {
            // The order of the checks decides which reason is recorded. For example, a disabled
            // employee on a holiday gets NO_WAY, not ACCESS_DENIED_By_Time.
            if (!LoadEmployeeData(enrollNumber))
                return Moviments.MovInfoString.EMPLOYEE_IDENTIFY_FAILED;
            if (!_enable || !HasAccess)
                return Moviments.MovInfoString.NO_WAY;
            // Every employee who passed the checks above is denied here when parkingLotAccess is
            // false, before any date check runs.
            if (!parkingLotAccess)
                return Moviments.MovInfoString.AccessDenied;
            if (!allowAccessOnHolidays && IsHoliday(date))
                return Moviments.MovInfoString.ACCESS_DENIED_By_Time;
            // Vacations count whole days; absences count from their start to their end time.
            if (!allowAccessOnVacations && DataBase.Scalar(
                    "SELECT 1 FROM Vacations WHERE idEmployees = @p0 AND date(startDate) <= date(@p1) AND date(endDate) >= date(@p1)",
                    IdEmployees, date) != null)
                return Moviments.MovInfoString.ACCESS_DENIED_By_Time;
            // Dates are compared as TEXT. This follows time order only because they are stored in
            // DataBase.DateFormat.
            if (!allowAccessOnAbsences && DataBase.Scalar(
                    "SELECT 1 FROM Absences WHERE idEmployees = @p0 AND startDate <= @p1 AND endDate >= @p1", IdEmployees, date) != null)
                return Moviments.MovInfoString.ACCESS_DENIED_By_Time;
            // Schedules are checked last and only when asked, so a holiday or absence denial wins
            // over an out-of-schedule one.
            if (mustCheckAccessSchedules && !IsInEmployeeSchedules(idDevice, date, toleranceEntry, toleranceOut))
                return Moviments.MovInfoString.OUT_SCHEDULE;
            return null;
        }

        // The employee's own schedules on the device, then those of the employee's groups.
        private bool IsInEmployeeSchedules(string idDevice, DateTime date, int toleranceEntry, int toleranceOut)
        {
            Schedules schedules = new Schedules();
            // One matching time zone is enough. The group schedules are queried only when none of
            // the employee's own matches.
            if (IsInTimeZones(schedules.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(IdEmployees, date, idDevice),
                    date, toleranceEntry, toleranceOut))
                return true;
            foreach (DataRow group in new Groups().GetAllGroupsFromOneEmployee(IdEmployees).Rows)
            {
                if (IsInTimeZones(schedules.GetTimeZonesGroupSchedulesFromEmployeeAndDeviceAndDate(group["idGroups"].ToString(), date, idDevice),
                        date, toleranceEntry, toleranceOut))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when a time zone of the schedules has, on the weekday of date, a block containing its time of day, the
        /// start moved toleranceEntry minutes earlier and the stop toleranceOut minutes later.
        /// </summary>
        internal static bool IsInTimeZones(DataTable schedules, DateTime date, int toleranceEntry, int toleranceOut)
        {
            // No schedule table means no allowed time.
            if (schedules == null)
                return false;
            foreach (DataRow row in schedules.Rows)
            {
                // Each row costs a load of the time zone (two queries) on every call.
                AccessTimeZone timeZone = new AccessTimeZone();
                timeZone.LoadAccessTimeZone(row["idTimeZones"].ToString());
                DayScheduleBlockCollection blocks = (DayScheduleBlockCollection)timeZone.ConvertSchedulesCollection()[date.DayOfWeek];
                for (int i = 0; blocks != null && i < blocks.Count; i++)
                {
                    DayScheduleBlock block = blocks[i];
                    // For example, a block 08:00–17:00 with toleranceEntry 10 and toleranceOut 15
                    // admits 07:50 to 17:15, both ends included. The window never wraps past
                    // midnight into the next or previous day.
                    TimeSpan start = block.StartHour.TimeOfDay - TimeSpan.FromMinutes(toleranceEntry);
                    TimeSpan stop = block.StopHour.TimeOfDay + TimeSpan.FromMinutes(toleranceOut);
                    if (date.TimeOfDay >= start && date.TimeOfDay <= stop)
                        return true;
                }
            }
            return false;
        }

        internal static bool IsHoliday(DateTime date)
        {
            // date() compares the day only, so any time on the holiday matches.
            return DataBase.Scalar("SELECT 1 FROM Holidays WHERE date(holidayDate) = date(@p0)", date) != null;
        }
    }
}

/*
 * Reads and writes visitors, their current cards, master/under associations and printed tickets,
 * and decides access at a door. HasVisitorAccess drives the decision. GetDenyReason first calls
 * LoadVisitorData, which fills IdVisitors, Name, AllowAcess and the stored start and end dates. It
 * then checks permission, date range, holidays, schedules and anti-passback in that order, and
 * returns the first reason that fails. IsInVisitorSchedules tries the visitor's own schedules,
 * then the groups loaded by LoadVisGroupsSchedules. The outcome is written as a raw log and a
 * movement and kept in VisitorMovs.
 */
using System;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Visitors ("visitantes"): look-ups, creation from device imports and ticket kiosks, printed tickets, master/under
    /// associations and the access decision HasVisitorAccess. A visitor may pass from the day of startDate to the day
    /// of endDate; one removed in the front-end stays in the table with deleted = 1.
    /// </summary>
    public class Visitors
    {
        // The visitor's current card is the newest requisition not returned.
        private const string VisitorColumns =
            "v.idVisitors, v.number, v.name, v.password, v.enable, v.allowAccess, v.allowMasterAssociation, v.deleted, " +
            "v.startDate, v.endDate, IFNULL((SELECT r.idVisitorCardRequisition FROM VisitorCardRequisition r " +
            "WHERE r.idVisitors = v.idVisitors AND r.returned = 0 ORDER BY r.requisitionDate DESC LIMIT 1), '') AS idVisitorCardRequisition";

        /// <summary>
        /// Kept as object so that a missing date stays DBNull.Value, which GetDenyReason treats as
        /// no limit on that side.
        /// </summary>
        private object _startDate;
        private object _endDate;

        public string IdVisitors { get; private set; }

        public string Name { get; private set; }

        public bool AllowAcess { get; private set; }

        /// <summary>
        /// The visitor's groups, filled by LoadVisGroupsSchedules.
        /// </summary>
        public Groups Groups { get; private set; }

        /// <summary>
        /// The movement decided by the last HasVisitorAccess (or set by the caller).
        /// </summary>
        public VisitorMoviments VisitorMovs { get; set; }

        public CardRequisition CardReq { get; set; }

        /// <summary>
        /// Groups, VisitorMovs and CardReq start as empty objects, so they are not null on a new
        /// instance.
        /// </summary>
        public Visitors()
        {
            IdVisitors = string.Empty;
            Name = string.Empty;
            Groups = new Groups();
            VisitorMovs = new VisitorMoviments();
            CardReq = new CardRequisition();
        }

        /// <summary>
        /// The visitor holding that card (a requisition not returned).
        /// </summary>
        public DataTable GetVisitorByRfidCardNumber(string card, bool includeDeleted)
        {
            // With includeDeleted true, @p1 = 1 holds and lifts the deleted filter. Only cards not
            // yet returned match, and every visitor holding such a requisition for that number is
            // returned.
            return DataBase.Query(
                "SELECT " + VisitorColumns + " FROM Visitors v WHERE (@p1 = 1 OR v.deleted = 0) AND EXISTS (SELECT 1 FROM VisitorCardRequisition c " +
                "WHERE c.idVisitors = v.idVisitors AND c.cardNumber = @p0 AND c.returned = 0)", card, includeDeleted);
        }

        public DataTable GetVisitorFromNumber(int enrollNumber, bool includeDeleted)
        {
            return DataBase.Query(
                "SELECT " + VisitorColumns + " FROM Visitors v WHERE v.number = @p0 AND (@p1 = 1 OR v.deleted = 0)", enrollNumber, includeDeleted);
        }

        public DataTable GetVisitor(string idVisitor, bool includeDeleted)
        {
            return DataBase.Query(
                "SELECT " + VisitorColumns + " FROM Visitors v WHERE v.idVisitors = @p0 AND (@p1 = 1 OR v.deleted = 0)", idVisitor, includeDeleted);
        }

        public bool IsVisitor(int enrollNumber)
        {
            // Deleted visitors do not count here, unlike the lookup in AddOrUpdateVisitor, which
            // finds them too.
            return DataBase.Scalar("SELECT idVisitors FROM Visitors WHERE number = @p0 AND deleted = 0", enrollNumber) != null;
        }

        public string GetIdVisitor(int number)
        {
            object id = DataBase.Scalar("SELECT idVisitors FROM Visitors WHERE number = @p0 AND deleted = 0", number);
            // "-1" stands for no visitor, the same value HasVisitorAccess stores when the lookup
            // fails.
            return id == null ? "-1" : id.ToString();
        }

        /// <summary>
        /// Loads IdVisitors, Name and AllowAcess of the visitor with that number. False when there is no such visitor or
        /// the visitor is not enabled.
        /// </summary>
        public bool LoadVisitorData(int enrollNumber)
        {
            // Fields are cleared first so a failed lookup does not leave the previous visitor's
            // data for GetDenyReason and HasVisitorAccess to use.
            IdVisitors = string.Empty;
            Name = string.Empty;
            AllowAcess = false;
            Groups = new Groups();
            DataTable dt = GetVisitorFromNumber(enrollNumber, false);
            if (dt.Rows.Count == 0)
                return false;
            IdVisitors = dt.Rows[0]["idVisitors"].ToString();
            Name = dt.Rows[0]["name"].ToString();
            AllowAcess = Convert.ToBoolean(dt.Rows[0]["allowAccess"]);
            _startDate = dt.Rows[0]["startDate"];
            _endDate = dt.Rows[0]["endDate"];
            // A visitor who exists but is disabled still gets IdVisitors and the other fields
            // loaded, yet false is returned. GetDenyReason then denies with NotVisitor, and the
            // movement carries the real id.
            return Convert.ToBoolean(dt.Rows[0]["enable"]);
        }

        /// <summary>
        /// Fills Groups.ListVisitorsGroups with the loaded visitor's groups that have a schedule on the day of date.
        /// </summary>
        public void LoadVisGroupsSchedules(DateTime date)
        {
            // Replaces the group list on each call; IdVisitors must already be loaded, since it is
            // the only filter on VisitorsGroups.
            Groups = new Groups();
            // Keeps groups with a schedule covering that day on any device; IsInVisitorSchedules
            // checks the device later, group by group.
            DataTable dt = DataBase.Query(
                "SELECT vg.idGroups FROM VisitorsGroups vg WHERE vg.idVisitors = @p0 AND EXISTS (SELECT 1 FROM GroupsSchedules gs " +
                "WHERE gs.idGroups = vg.idGroups AND date(gs.startDate) <= date(@p1) AND date(gs.endDate) >= date(@p1))",
                IdVisitors, date);
            foreach (DataRow row in dt.Rows)
                Groups.ListVisitorsGroups.Add(new Groups(row["idGroups"].ToString()));
        }

        /// <summary>
        /// Inserts the visitor, or updates the one with that number (which is undeleted), and sets IdVisitors.
        /// Returns its id, or "-1" on a database error. Only the arguments the database keeps are stored.
        /// </summary>
        public string AddOrUpdateVisitor(int number, string name, string password, string visitorType, string idDocumentType,
            string documentNumber, string company, string phone, bool enable, bool allowAccess, string idUser, bool isActive,
            int visitsCount, string idVisitorsType, string idCardProfile, int credit, DateTime startDate, string email,
            string mobilePhone, string address, string postalCode, string locality, string taxNumber, string vehiclePlate,
            string vehicleModel, string personToVisit, string visitReason, DateTime birthDate, string observations, string photo,
            string department, string function, string nationality, string country, string city, string extension,
            DateTime endDate, DateTime documentDate, DateTime registerDate, string code, bool allowMasterAssociation, bool isEmployee)
        {
            try
            {
                // The lookup ignores deleted, so a number that belonged to a removed visitor
                // updates and revives that row instead of adding a second.
                object id = DataBase.Scalar("SELECT idVisitors FROM Visitors WHERE number = @p0", number);
                if (id != null)
                {
                    // registerDate is written as updatedAt here, and as both createdAt and
                    // updatedAt in the INSERT below.
                    DataBase.Execute(
                        "UPDATE Visitors SET name = @p1, password = @p2, enable = @p3, allowAccess = @p4, allowMasterAssociation = @p5, " +
                        "startDate = @p6, endDate = @p7, idUsers = @p8, deleted = 0, updatedAt = @p9 WHERE idVisitors = @p0",
                        id.ToString(), name, password, enable, allowAccess, allowMasterAssociation, startDate, endDate, idUser, registerDate);
                    IdVisitors = id.ToString();
                }
                else
                {
                    IdVisitors = DataBase.NewId();
                    DataBase.Execute(
                        "INSERT INTO Visitors (idVisitors, number, name, password, enable, allowAccess, allowMasterAssociation, deleted, " +
                        "startDate, endDate, idUsers, createdAt, updatedAt) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 0, @p7, @p8, @p9, @p10, @p10)",
                        IdVisitors, number, name, password, enable, allowAccess, allowMasterAssociation, startDate, endDate, idUser, registerDate);
                }
                // Name and AllowAcess change only after the write succeeded.
                Name = name;
                AllowAcess = allowAccess;
                return IdVisitors;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("AddOrUpdateVisitor " + number, ex);
                return "-1";
            }
        }

        public bool UpdateVisitor(string idVisitor, string password)
        {
            // True when a row with that id was changed.
            return DataBase.Execute("UPDATE Visitors SET password = @p1, updatedAt = @p2 WHERE idVisitors = @p0",
                idVisitor, password, DateTime.Now) > 0;
        }

        /// <summary>
        /// The number of the card the visitor holds ("" when none).
        /// </summary>
        public string VisitorAlreadyHasCard(string idVisitor)
        {
            // Uses the same rule as the card column in VisitorColumns: the newest requisition not
            // returned.
            object card = DataBase.Scalar(
                "SELECT cardNumber FROM VisitorCardRequisition WHERE idVisitors = @p0 AND returned = 0 ORDER BY requisitionDate DESC LIMIT 1",
                idVisitor);
            return card == null ? string.Empty : card.ToString();
        }

        public bool ConfirmVisitorPassword(int number, string password)
        {
            // A null password is compared as an empty one; only enabled, not deleted visitors can
            // confirm.
            return DataBase.Scalar(
                "SELECT idVisitors FROM Visitors WHERE number = @p0 AND password = @p1 AND enable = 1 AND deleted = 0",
                number, password ?? string.Empty) != null;
        }

        public DataTable GetVisitorsAssociationsUnder(string idVisitor)
        {
            // Rows where the visitor is the master; each idVisitorsUnder is one associated
            // visitor.
            return DataBase.Query(
                "SELECT idVisitorsAssociations, idVisitorsMaster, idVisitorsUnder FROM VisitorsAssociations WHERE idVisitorsMaster = @p0",
                idVisitor);
        }

        public int GetNextVisitorNumber()
        {
            // Terminals know people by number only, so visitors' numbers follow employees' as well.
            object max = DataBase.Scalar("SELECT MAX(n) FROM (SELECT number AS n FROM Visitors UNION ALL SELECT number AS n FROM Employees)");
            // For example, a highest visitor number of 120 and a highest employee number of 340
            // give 341; a null result starts numbering at 1.
            return max == null ? 1 : Convert.ToInt32(max) + 1;
        }

        public DataTable GetVisitorsTickets(string barcode)
        {
            // The barcode is matched against ticketNumber; an empty table means an unknown ticket.
            return DataBase.Query(
                "SELECT idVisitorsPrintTickets, ticketNumber, idDevices, idVisitors, datePrint, alreadyEnter, alreadyExit " +
                "FROM VisitorsPrintTickets WHERE ticketNumber = @p0", barcode);
        }

        public bool AddVisitorsPrintTickets(string barcode, string idDevice, string idVisitor, DateTime datePrint)
        {
            // A new ticket starts with neither entry nor exit recorded; the two methods below each
            // set one flag to 1, and they return false when no ticket has that id.
            return DataBase.Execute(
                "INSERT INTO VisitorsPrintTickets (idVisitorsPrintTickets, ticketNumber, idDevices, idVisitors, datePrint, alreadyEnter, alreadyExit) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, 0, 0)", DataBase.NewId(), barcode, idDevice, idVisitor, datePrint) > 0;
        }

        public bool UpdateVisitorsPrintTicketsAlreadyEnter(string idVisitorsPrintTickets)
        {
            return DataBase.Execute("UPDATE VisitorsPrintTickets SET alreadyEnter = 1 WHERE idVisitorsPrintTickets = @p0",
                idVisitorsPrintTickets) > 0;
        }

        public bool UpdateVisitorsPrintTicketsAlreadyExit(string idVisitorsPrintTickets)
        {
            return DataBase.Execute("UPDATE VisitorsPrintTickets SET alreadyExit = 1 WHERE idVisitorsPrintTickets = @p0",
                idVisitorsPrintTickets) > 0;
        }

        /// <summary>
        /// The daily clean-up: deletes the tickets printed before today.
        /// </summary>
        public int DeleteVisitorsPrintTickets()
        {
            // date() compares days, so tickets printed earlier today survive whatever their time.
            return DataBase.Execute("DELETE FROM VisitorsPrintTickets WHERE date(datePrint) < date(@p0)", DateTime.Now);
        }

        public DataTable GetVisitorsPrintTicketsLastNumber()
        {
            // The last number lives in a one-row table. This returns an empty table before the
            // first Add, and Update rewrites every row and returns false while none exists.
            return DataBase.Query("SELECT ticketNumber FROM VisitorsPrintTicketsLastNumber LIMIT 1");
        }

        public bool AddVisitorsPrintTicketsLastNumber(string barcode)
        {
            return DataBase.Execute("INSERT INTO VisitorsPrintTicketsLastNumber (ticketNumber) VALUES (@p0)", barcode) > 0;
        }

        public bool UpdateVisitorsPrintTicketsLastNumber(string barcode)
        {
            return DataBase.Execute("UPDATE VisitorsPrintTicketsLastNumber SET ticketNumber = @p0", barcode) > 0;
        }

        /// <summary>
        /// Decides whether the visitor with that number may pass the door now, writes the movement decided (granted or
        /// denied, with the reason as info string) and leaves it in VisitorMovs.
        /// </summary>
        public bool HasVisitorAccess(int enrollNumber, string idDevice, DateTime movimentDate, int verifyMethod, Doors accessDoor,
            bool allowAccessOnHolidays, bool accessDoneByDoor, bool reserved, int toleranceEntry, int toleranceOut,
            bool mustCheckAccessSchedules, string cardNumber, bool isAntiPassback, int doorID, bool reservedLast)
        {
            // The reason is worked out before anything is written, so the anti-passback query
            // inside sees the visitor's earlier movements and not this one.
            Moviments.MovInfoString? denied = GetDenyReason(enrollNumber, idDevice, movimentDate, accessDoor, allowAccessOnHolidays,
                toleranceEntry, toleranceOut, mustCheckAccessSchedules, isAntiPassback);
            bool granted = denied == null;
            // After a failed lookup IdVisitors is empty, and the log and movement are stored under
            // "-1".
            string idVisitor = IdVisitors != string.Empty ? IdVisitors : "-1";
            string info = Moviments.GetMovInfoString(granted ? Moviments.MovInfoString.AccessGranted : denied.Value);

            // accessDoor is read directly here and below, so it must not be null; its movement
            // type becomes the stored direction.
            VisitorMovs = new VisitorMoviments(idVisitor, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate,
                granted ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, info,
                accessDoor, accessDoor.DoorMovimentType, cardNumber, doorID);
            // The raw log is written first, then the movement. Both writers only log their errors,
            // so the return value reflects the decision whether or not the rows were stored.
            VisitorMovs.AddMovimentsVisitorLogs(idVisitor, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year, verifyMethod,
                idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType, cardNumber);
            VisitorMovs.AddMoveDB(false);

            AccessUtils.AccessUtils.Log.Info("HasVisitorAccess: visitor nr " + enrollNumber + " on device " + idDevice + ": " + info);
            return granted;
        }

        // null when access is granted, else the reason of the denial.
        private Moviments.MovInfoString? GetDenyReason(int enrollNumber, string idDevice, DateTime date, Doors accessDoor,
            bool allowAccessOnHolidays, int toleranceEntry, int toleranceOut, bool mustCheckAccessSchedules, bool isAntiPassback)
        {
            if (!LoadVisitorData(enrollNumber))
                return Moviments.MovInfoString.NotVisitor;
            if (!AllowAcess)
                return Moviments.MovInfoString.VisitorNotAllowedAccess;
            // Only days are compared, and DBNull means no limit: with an endDate at 08:00, the
            // visitor still passes at 23:00 of that day.
            if ((_startDate != DBNull.Value && date.Date < Convert.ToDateTime(_startDate).Date) ||
                (_endDate != DBNull.Value && date.Date > Convert.ToDateTime(_endDate).Date))
                return Moviments.MovInfoString.ACCESS_DENIED_By_Time;
            // A holiday is denied with the same reason as a day outside the visitor's range.
            if (!allowAccessOnHolidays && Employees.IsHoliday(date))
                return Moviments.MovInfoString.ACCESS_DENIED_By_Time;
            // Skipped entirely when mustCheckAccessSchedules is false; the tolerances go to
            // Employees.IsInTimeZones unchanged.
            if (mustCheckAccessSchedules && !IsInVisitorSchedules(idDevice, date, toleranceEntry, toleranceOut))
                return Moviments.MovInfoString.OUT_SCHEDULE;
            if (isAntiPassback)
            {
                // Denied when the visitor's last granted movement went the same way (doors with both directions pass).
                string direction = EmployeeMoviments.ToDirection(accessDoor.DoorMovimentType);
                // The last granted movement is taken across all devices, not only this one; denied
                // movements are ignored.
                object last = DataBase.Scalar(
                    "SELECT idMovimentsDirection FROM VisitorMoviments WHERE idVisitors = @p0 AND movimentType = @p1 " +
                    "ORDER BY date DESC, createdAt DESC LIMIT 1", IdVisitors, Oids.oidMovimentsTypeAccessGranted);
                // For example, if the last granted movement was an entry and this door's type maps
                // to entry, the result is DualEntry. A door type that maps to neither entry nor
                // exit passes even when the two values match.
                if (last != null && last.ToString() == direction)
                {
                    if (direction == Oids.oidMovimentsDirectionEntry)
                        return Moviments.MovInfoString.ACCESS_DENIED_DualEntry;
                    if (direction == Oids.oidMovimentsDirectionExit)
                        return Moviments.MovInfoString.ACCESS_DENIED_DualExit;
                }
            }
            return null;
        }

        // The visitor's own schedules on the device, then those of the visitor's groups.
        private bool IsInVisitorSchedules(string idDevice, DateTime date, int toleranceEntry, int toleranceOut)
        {
            Schedules schedules = new Schedules();
            // The visitor's own schedules are tried first, and the group list is loaded only when
            // they don't cover the time.
            if (Employees.IsInTimeZones(schedules.GetTimeZonesVisitorsSchedulesDate(IdVisitors, idDevice, date), date, toleranceEntry, toleranceOut))
                return true;
            LoadVisGroupsSchedules(date);
            for (int i = 0; i < Groups.ListVisitorsGroups.Count; i++)
            {
                // ListVisitorsGroups is an ArrayList, hence the cast; LoadVisGroupsSchedules adds
                // only Groups items to it.
                Groups group = (Groups)Groups.ListVisitorsGroups[i];
                if (Employees.IsInTimeZones(schedules.GetTimeZonesGroupsSchedulesDate(group.IdGroups, idDevice, date), date, toleranceEntry, toleranceOut))
                    return true;
            }
            return false;
        }
    }
}

/*
 * Builds one visitor movement in memory through the full constructor and stores it with AddMoveDB,
 * which keeps the new row's id; AddMovimentsVisitorLogs stores the raw reading beside it. The
 * query methods read movements and logs back for interval reports, duplicate-log checks and the
 * list of visitors inside a zone. Each method catches database errors and logs them; writers then
 * store nothing new, and readers return null or false.
 */
using System;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// One visitor movement (table VisitorMoviments): the constructor fills it, AddMoveDB writes it.
    /// Also the raw visitor logs (MovimentsVisitorLogs) and the queries over the visitors' movements.
    /// </summary>
    public class VisitorMoviments
    {
        private string _idVisitor;
        private int _day;
        private int _month;
        private int _year;
        private DateTime _date;
        private string _idDevice;
        private string _observations;
        private bool _isManual;
        private string _idDoor;
        private string _cardNumber;
        /// <summary>
        /// -1 when no door number is given. The parameterless constructor leaves it so, and leaves
        /// the other private fields at their defaults: null strings, zero numbers and
        /// DateTime.MinValue.
        /// </summary>
        private int _doorID = -1;

        public VisitorMoviments()
        {
            // The public strings start empty rather than null, so IdMovimentsVisitors reads empty
            // until a write succeeds.
            MovimentType = String.Empty;
            MovimentsDirectionType = String.Empty;
            InfoString = String.Empty;
            IdMovimentsVisitors = String.Empty;
        }

        public VisitorMoviments(string idVisitor, int day, int month, int year, DateTime date, string movimentType,
                                string idDevice, string observations, bool isManual, string infoString, Doors door,
                                string direction, string cardNumber, int doorID)
            : this()
        {
            _idVisitor = idVisitor;
            _day = day;
            _month = month;
            _year = year;
            _date = date;
            MovimentType = movimentType;
            _idDevice = idDevice;
            _observations = observations;
            _isManual = isManual;
            InfoString = infoString;
            // A null door is allowed and stores a NULL idDoor.
            _idDoor = door != null ? door.IdDoor : null;
            // EmployeeMoviments.ToDirection turns the door's movement type into the value written
            // to idMovimentsDirection. That is the column GetVisitorsLastMoviment and the
            // anti-passback check in Visitors read.
            MovimentsDirectionType = EmployeeMoviments.ToDirection(direction);
            _cardNumber = cardNumber;
            _doorID = doorID;
        }

        public string MovimentType { get; private set; }

        public string MovimentsDirectionType { get; private set; }

        public string InfoString { get; private set; }

        /// <summary>The id of the row written by AddMoveDB.</summary>
        public string IdMovimentsVisitors { get; private set; }

        /// <summary>
        /// Writes the movement. With checkDuplicated, nothing is written when the visitor already has a movement
        /// on that device at that date and time.
        /// </summary>
        public void AddMoveDB(bool checkDuplicated)
        {
            try
            {
                // The duplicate test matches the same visitor, the same device and the exact date,
                // time included; the same visitor at the same instant on another device is still
                // written.
                if (checkDuplicated && Convert.ToInt64(DataBase.Scalar(
                        "SELECT COUNT(*) FROM VisitorMoviments WHERE idVisitors = @p0 AND idDevices = @p1 AND date = @p2",
                        _idVisitor, _idDevice, _date)) > 0)
                {
                    return;
                }

                // The id is made here so it can be handed back through IdMovimentsVisitors without
                // reading the row again.
                string id = DataBase.NewId();
                DataBase.Execute(
                    "INSERT INTO VisitorMoviments (idMovimentsVisitors, idVisitors, day, month, year, date, movimentType, idDevices, " +
                    "observations, isManual, infoString, idDoor, idMovimentsDirection, cardNumber, doorID, createdAt) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15)",
                    id, _idVisitor, _day, _month, _year, _date, MovimentType, _idDevice, _observations, _isManual, InfoString, _idDoor,
                    MovimentsDirectionType, _cardNumber, _doorID, DateTime.Now);
                // Set only after the INSERT returns; if it throws, the property keeps its earlier
                // value and the error is only logged.
                IdMovimentsVisitors = id;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error AddMoveDB visitor " + _idVisitor, ex);
            }
        }

        /// <summary>Writes the raw record of a visitor's reading on a device.</summary>
        public void AddMovimentsVisitorLogs(string idVisitor, DateTime date, int day, int month, int year, int verifyMethod,
                                            string idDevice, string idDoor, string doorMovimentType, string cardNumber)
        {
            try
            {
                // Logs are written with no duplicate test of their own; IsDuplicatedMovementLog is
                // the check a caller can run first.
                DataBase.Execute(
                    "INSERT INTO MovimentsVisitorLogs (idMovimentsVisitorLogs, idVisitors, date, day, month, year, verifyMethod, idDevices, " +
                    "idDoor, doorMovimentType, cardNumber, createdAt) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                    DataBase.NewId(), idVisitor, date, day, month, year, verifyMethod, idDevice, idDoor, doorMovimentType, cardNumber,
                    DateTime.Now);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error AddMovimentsVisitorLogs visitor " + idVisitor, ex);
            }
        }

        /// <summary>All movements of the visitor between from and to (both included), oldest first.</summary>
        public DataTable GetMovimentVisitorsFromInterval(string idVisitor, DateTime from, DateTime to)
        {
            try
            {
                // The idMoviments alias gives the rows the same key column name as
                // Moviments.GetMoviment. Both ends are inclusive and compared with their time, so
                // a to at midnight leaves out the rest of that day.
                return DataBase.Query(
                    "SELECT idMovimentsVisitors AS idMoviments, * FROM VisitorMoviments " +
                    "WHERE idVisitors = @p0 AND date >= @p1 AND date <= @p2 ORDER BY date", idVisitor, from, to);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetMovimentVisitorsFromInterval " + idVisitor, ex);
                return null;
            }
        }

        /// <summary>True when a log of the visitor with that number already exists at that date and time.</summary>
        public bool IsDuplicatedMovementLog(int enrollNumber, DateTime date)
        {
            try
            {
                // Matches by visitor number through Visitors without filtering on deleted, so logs
                // of a deleted visitor with that number count too.
                object n = DataBase.Scalar(
                    "SELECT COUNT(*) FROM MovimentsVisitorLogs l JOIN Visitors v ON v.idVisitors = l.idVisitors " +
                    "WHERE v.number = @p0 AND l.date = @p1", enrollNumber, date);
                return Convert.ToInt64(n) > 0;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error IsDuplicatedMovementLog " + enrollNumber, ex);
                // A failed query reads as not duplicated.
                return false;
            }
        }

        /// <summary>
        /// The visitors whose latest movement was an access granted, not an exit, on one of the devices of the list
        /// ("'id1', 'id2'"): the people inside the zone of those devices.
        /// </summary>
        public DataTable GetVisitorsLastMoviment(string idDevicesList)
        {
            try
            {
                // EmployeeMoviments.ParseIdList splits the list text into separate values, and
                // each is bound through one generated placeholder.
                object[] ids = EmployeeMoviments.ParseIdList(idDevicesList);
                // For each visitor the subquery picks the single latest movement, with createdAt
                // breaking ties on date. The visitor is listed only if that movement is granted,
                // is not an exit and was made on a listed device. For example, after a granted
                // entry then a granted exit, the exit is latest, so the visitor is not inside.
                // After a granted entry then a denied attempt, the denial is latest, so the
                // visitor is not listed either. A movement with no direction counts as inside.
                return DataBase.Query(
                    "SELECT v.idVisitors, v.number, v.name, m.idDevices, m.date, m.movimentType, m.idMovimentsDirection " +
                    "FROM VisitorMoviments m JOIN Visitors v ON v.idVisitors = m.idVisitors " +
                    "WHERE m.idMovimentsVisitors = (SELECT m2.idMovimentsVisitors FROM VisitorMoviments m2 " +
                    "WHERE m2.idVisitors = m.idVisitors ORDER BY m2.date DESC, m2.createdAt DESC LIMIT 1) " +
                    "AND m.movimentType = '" + Oids.oidMovimentsTypeAccessGranted + "' AND IFNULL(m.idMovimentsDirection, '') <> '" + Oids.oidMovimentsDirectionExit + "' " +
                    "AND m.idDevices IN (" + EmployeeMoviments.Placeholders(ids.Length) + ")", ids);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetVisitorsLastMoviment", ex);
                return null;
            }
        }
    }
}

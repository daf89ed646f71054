/*
 * Gives read access to the stored movements of employees and visitors and to the raw terminal
 * records, and turns movement-type, direction and info-code values into the Portuguese texts shown
 * to users. Each instance method catches its database errors, logs them and returns null, or -1 in
 * ExecuteQueries, so callers must check the result. GetMovimentsFromDevice both reads and marks
 * records, so a second call with onlyNotImported returns only records the first one did not mark.
 */
using System;
using System.Data;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Movements of employees and visitors, the raw records read from the terminals (MovimentsFromDevice)
    /// and the texts shown for movement types, directions and info codes.
    /// </summary>
    public class Moviments
    {
        public enum MovDirectionType
        {
            Entry,
            Exit,
            _IN_OUT
        }

        /// <summary>
        /// Outcomes and denial reasons of an access decision; GetMovInfoString maps each to its
        /// display text, which Visitors stores as the movement's info string.
        /// </summary>
        public enum MovInfoString
        {
            ACCESS_DENIED_By_Time,
            ACCESS_DENIED_DualEntry,
            ACCESS_DENIED_DualExit,
            ACCESS_DENIED_EntryNotDone,
            ACCESS_DENIED_IncorrectLocation,
            ACCESS_DENIED_barcodeImpressao,
            ACCESS_DENIED_printOnIncorrectDevice,
            ACCESS_GRANTED,
            AccessDenied,
            AccessDeniedForbiddenDevice,
            AccessGranted,
            DeniedAnonymousUser,
            EMPLOYEE_IDENTIFY_FAILED,
            IN_SCHEDULE,
            InvalidCard,
            MaxEntriesNumberReached,
            MaxExitNumberReached,
            NO_WAY,
            NotVisitor,
            OPEN,
            OUT_SCHEDULE,
            UnknownFinger,
            VisitorAccessGrantedSchedule,
            VisitorNotAllowedAccess
        }

        /// <summary>
        /// Columns shared by EmployeeMoviments and VisitorMoviments, placed at the same position on
        /// both sides so the UNION ALL in GetMoviment lines up column by column.
        /// </summary>
        private const string MovimentColumns =
            "date, day, month, year, movimentType, idMovimentsDirection, idDevices, infoString, idDoor, doorID";

        public Moviments()
        {
        }

        /// <summary>
        /// One movement, employee or visitor, by its id (column idMoviments).
        /// </summary>
        public DataTable GetMoviment(string idMoviment)
        {
            try
            {
                // One id is looked up in both tables. Employee rows carry a NULL idVisitors and
                // visitor rows a NULL idEmployees, so the caller tells them apart by which id is
                // set; an id present in both tables yields two rows.
                return DataBase.Query(
                    "SELECT idMovimentsEmployees AS idMoviments, idEmployees, NULL AS idVisitors, " + MovimentColumns +
                    " FROM EmployeeMoviments WHERE idMovimentsEmployees = @p0" +
                    " UNION ALL SELECT idMovimentsVisitors AS idMoviments, NULL AS idEmployees, idVisitors, " + MovimentColumns +
                    " FROM VisitorMoviments WHERE idMovimentsVisitors = @p0", idMoviment);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetMoviment " + idMoviment, ex);
                return null;
            }
        }

        /// <summary>
        /// The movements of an employee at exactly that date and time.
        /// </summary>
        public DataTable GetMovimentByEmployeeAndDate(string idEmployee, DateTime moveDate)
        {
            try
            {
                // The date must equal the stored value exactly, time included, so a movement one
                // second away is not found.
                return DataBase.Query(
                    "SELECT idMovimentsEmployees AS idMoviments, idEmployees, " + MovimentColumns +
                    " FROM EmployeeMoviments WHERE idEmployees = @p0 AND date = @p1", idEmployee, moveDate);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetMovimentByEmployeeAndDate " + idEmployee, ex);
                return null;
            }
        }

        /// <summary>
        /// Records of a terminal stored in MovimentsFromDevice, oldest first.
        /// onlyNotImported: only the records not yet handed to the clients, which are then marked imported.
        /// useDates: only the records whose day lies between the days of from and to.
        /// </summary>
        public DataTable GetMovimentsFromDevice(string idDevice, bool onlyNotImported, bool useDates, DateTime from, DateTime to)
        {
            try
            {
                // The same WHERE text is reused by the UPDATE below, so that only rows matching
                // the read are marked.
                string where = " WHERE idDevices = @p0";
                if (onlyNotImported) where += " AND imported = 0";
                // date() compares days only: with from at 18:00 and to at 06:00 of the same day,
                // every record of that day still matches.
                if (useDates) where += " AND date(dwDate) >= date(@p1) AND date(dwDate) <= date(@p2)";

                // All three values are bound even when the filters above leave @p1 and @p2 unused;
                // rowid breaks ties between records with the same dwDate, keeping the order
                // stable.
                DataTable dt = DataBase.Query(
                    "SELECT rowid AS idMovimentsFromDevice, idDevices, dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, " +
                    "doorID, tnaEvent, eventType, imported, createdAt FROM MovimentsFromDevice" + where + " ORDER BY dwDate, rowid",
                    idDevice, from, to);

                // Marks rows as imported only up to the highest rowid read, so records written
                // after the SELECT stay unimported for the next call. If the UPDATE throws, the
                // method returns null and the rows read stay unmarked.
                if (onlyNotImported && dt.Rows.Count > 0)
                {
                    // @p3 is the largest idMovimentsFromDevice (rowid) in the table just read; for
                    // example, reading rows 41, 42 and 45 marks rowid <= 45.
                    DataBase.Execute("UPDATE MovimentsFromDevice SET imported = 1" + where + " AND rowid <= @p3",
                        idDevice, from, to, dt.Compute("MAX(idMovimentsFromDevice)", ""));
                }
                return dt;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error GetMovimentsFromDevice " + idDevice, ex);
                return null;
            }
        }

        /// <summary>
        /// Runs a batch of SQL statements; returns the rows they changed, or -1 when the batch failed.
        /// </summary>
        public long ExecuteQueries(string sql)
        {
            // A blank batch is reported as zero rows changed without touching the database.
            if (String.IsNullOrEmpty(sql) || sql.Trim().Length == 0) return 0;
            try
            {
                return DataBase.Execute(sql);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error ExecuteQueries", ex);
                // -1 tells a failed batch apart from one that changed nothing, which returns 0.
                return -1;
            }
        }

        /// <summary>
        /// Compares against the movement-type oids with ordinal string equality; an unknown or null
        /// type gives an empty string.
        /// </summary>
        public static string GetMovimentTypeStr(string movimentType)
        {
            if (movimentType == Oids.oidMovimentsTypeAccessGranted) return "Acesso Permitido";
            if (movimentType == Oids.oidMovimentsTypeAccessDenied) return "Acesso Negado";
            if (movimentType == Oids.oidMovimentsTypeEntryWork) return "Entrada";
            if (movimentType == Oids.oidMovimentsTypeExitWork) return "Saída";
            if (movimentType == Oids.oidMovimentsTypeEntryAfterBreak) return "Entrada após Pausa";
            if (movimentType == Oids.oidMovimentsTypeExitForBreak) return "Saída para Pausa";
            if (movimentType == Oids.oidMovimentsTypeEntryExtraHours) return "Entrada Horas Extra";
            if (movimentType == Oids.oidMovimentsTypeExitExtraHours) return "Saída Horas Extra";
            return String.Empty;
        }

        // Takes movement-direction oids and door-movement-type oids alike.
        public static string GetMovimentDirectionStr(string direction)
        {
            // Direction oids and door-movement oids for the same way map to one text, so a door's
            // type and a movement's stored direction display alike.
            if (direction == Oids.oidMovimentsDirectionEntry || direction == Oids.oidDoorMovimentTypeEntry) return "Entrada";
            if (direction == Oids.oidMovimentsDirectionExit || direction == Oids.oidDoorMovimentTypeExit) return "Saída";
            // Only door types have a combined entry/exit value; anything unmatched, null included,
            // gives an empty string.
            if (direction == Oids.oidDoorMovimentTypeEntryExit) return "Entrada/Saída";
            return String.Empty;
        }

        public static string GetMovInfoString(MovInfoString info)
        {
            // Every member of MovInfoString has a case, so the fallback below is reached only for
            // numbers cast to the enum that no member defines, which come back as that number in
            // text.
            switch (info)
            {
                case MovInfoString.ACCESS_DENIED_By_Time: return "Acesso negado: fora do tempo permitido";
                case MovInfoString.ACCESS_DENIED_DualEntry: return "Acesso negado: entrada repetida";
                case MovInfoString.ACCESS_DENIED_DualExit: return "Acesso negado: saída repetida";
                case MovInfoString.ACCESS_DENIED_EntryNotDone: return "Acesso negado: saída sem entrada";
                case MovInfoString.ACCESS_DENIED_IncorrectLocation: return "Acesso negado: local incorreto";
                case MovInfoString.ACCESS_DENIED_barcodeImpressao: return "Acesso negado: talão expirado";
                case MovInfoString.ACCESS_DENIED_printOnIncorrectDevice: return "Acesso negado: talão impresso noutro terminal";
                // ACCESS_GRANTED and AccessGranted show the same text.
                case MovInfoString.ACCESS_GRANTED: return "Acesso permitido";
                case MovInfoString.AccessDenied: return "Acesso negado";
                case MovInfoString.AccessDeniedForbiddenDevice: return "Acesso negado: terminal não permitido";
                case MovInfoString.AccessGranted: return "Acesso permitido";
                case MovInfoString.DeniedAnonymousUser: return "Acesso negado: utilizador desconhecido";
                case MovInfoString.EMPLOYEE_IDENTIFY_FAILED: return "Funcionário não identificado";
                case MovInfoString.IN_SCHEDULE: return "Dentro do horário ";
                case MovInfoString.InvalidCard: return "Cartão inválido";
                case MovInfoString.MaxEntriesNumberReached: return "Número máximo de entradas atingido";
                case MovInfoString.MaxExitNumberReached: return "Número máximo de saídas atingido";
                case MovInfoString.NO_WAY: return "Sem permissão de acesso";
                case MovInfoString.NotVisitor: return "Visitante inexistente";
                case MovInfoString.OPEN: return "Porta aberta";
                case MovInfoString.OUT_SCHEDULE: return "Fora do horário";
                case MovInfoString.UnknownFinger: return "Impressão digital desconhecida";
                case MovInfoString.VisitorAccessGrantedSchedule: return "Acesso permitido ao visitante no horário ";
                case MovInfoString.VisitorNotAllowedAccess: return "Visitante sem permissão de acesso";
            }
            return info.ToString();
        }
    }
}

/*
 * Turns fingerprint templates from terminal tables into FingerPrints tagged with an owner id and a
 * template family oid. It stores or deletes them in the FingerPrints table under an employee or a
 * visitor, and picks the stored ones a terminal type can read. BuildFingerPrintsList takes the
 * family from Devices.GetFingerPrintType, while GetFilteredFingerPrintsList takes it from the
 * DevicesType name. TemplateBytes decodes the text template and pads it to a 768-byte slot.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using AccessLogic.AccessDevices;
using AccessUtils;
using DeviceConnections;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Fingerprint templates of employees and visitors. A terminal's `fingers` table and the FingerPrints table share
    /// the columns fingerIndex (int), tmpData (the template, base64) and tmpLength (int).
    /// </summary>
    public class FingerPrints
    {
        /// <summary>
        /// Template family; each family is stored under its Oids.oidFingerPrintType* id.
        /// </summary>
        public enum FPrintType
        {
            anviz,
            suprema,
            /// <summary>
            /// zk is also the fallback: GetFingerPrintTypeOid maps anything other than anviz and
            /// suprema to the ZK oid.
            /// </summary>
            zk
        }

        // Terminals take templates in slots of this size (callers copy exactly 768 bytes of each).
        private const int TemplateSlotSize = 768;

        /// <summary>
        /// Holds an employee or a visitor id; AddFingerPrintToDB stores it as idEmployees and
        /// AddVisitorFingerPrintToDB as idVisitors.
        /// </summary>
        private string _idOwner;
        private string _idFingerPrintType;

        public int Index { get; private set; }

        public string TemplateStr { get; private set; }

        /// <summary>
        /// The owner's password, as a number ("0" when the owner has none).
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// The template decoded from TemplateStr, zero-padded to at least 768 bytes.
        /// </summary>
        public byte[] TemplateBytes
        {
            get
            {
                byte[] data = DecodeTemplate(TemplateStr);
                // Pads but never truncates: a 500-byte template gives 768 bytes ending in 268
                // zeros, and a 900-byte one stays 900 bytes. An empty TemplateStr gives 768 zeros.
                byte[] bytes = new byte[Math.Max(data.Length, TemplateSlotSize)];
                Buffer.BlockCopy(data, 0, bytes, 0, data.Length);
                return bytes;
            }
        }

        public FingerPrints()
        {
            TemplateStr = string.Empty;
            Password = "0";
        }

        private FingerPrints(string idOwner, string idFingerPrintType, DataRow row, string password)
        {
            _idOwner = idOwner;
            _idFingerPrintType = idFingerPrintType;
            Index = Convert.ToInt32(row["fingerIndex"]);
            TemplateStr = row["tmpData"].ToString();
            int number;
            // Keeps only a whole number, re-printed: "1234" stays "1234", "0012" becomes "12", and
            // empty, null or "abc" become "0".
            Password = int.TryParse(password, out number) ? number.ToString() : "0";
        }

        /// <summary>
        /// Null gives false. Otherwise it returns true at the first row with a non-empty tmpData; a
        /// DBNull template reads as empty, so it does not count.
        /// </summary>
        public static bool HasValidFingerPrints(DataTable fingers)
        {
            if (fingers == null)
                return false;
            foreach (DataRow row in fingers.Rows)
                if (row["tmpData"].ToString() != string.Empty)
                    return true;
            return false;
        }

        /// <summary>
        /// The templates of a terminal's `fingers` table as FingerPrints of the owner, in the device's family.
        /// </summary>
        public ArrayList BuildFingerPrintsList(string idOwner, DataTable fingers, Devices.DeviceType devType)
        {
            ArrayList list = new ArrayList();
            if (fingers == null)
                return list;
            // The family is worked out once from the device type and given to every template in
            // the table, and each template gets the password "0".
            string idFingerPrintType = GetFingerPrintTypeOid(Devices.GetFingerPrintType(devType));
            foreach (DataRow row in fingers.Rows)
            {
                // Rows with an empty tmpData, DBNull included, are skipped; tmpLength is not
                // checked.
                if (row["tmpData"].ToString() != string.Empty)
                    list.Add(new FingerPrints(idOwner, idFingerPrintType, row, "0"));
            }
            return list;
        }

        /// <summary>
        /// The stored templates (a GetEmployeeFingerPrint / GetVisitorFingerPrint table) a terminal of that type reads.
        /// </summary>
        public ArrayList GetFilteredFingerPrintsList(DataTable fingerPrints, DeviceConnection.DevicesType deviceType, string idOwner)
        {
            ArrayList list = new ArrayList();
            // The terminal type is turned into its family oid once, and only stored rows of that
            // family are kept.
            string idFingerPrintType = GetFingerPrintTypeOid(GetFingerPrintType(deviceType));
            foreach (DataRow row in fingerPrints.Rows)
            {
                // Needs the idFingerPrintType and password columns that GetEmployeeFingerPrint and
                // GetVisitorFingerPrint select; the owner's password comes from that joined
                // column.
                if (row["idFingerPrintType"].ToString() == idFingerPrintType)
                    list.Add(new FingerPrints(idOwner, idFingerPrintType, row, row["password"].ToString()));
            }
            return list;
        }

        public void AddFingerPrintToDB()
        {
            // tmpLength is the length of the text, not of the decoded bytes: a base64 template of
            // 768 bytes is 1024 characters long.
            DataBase.Execute(
                "INSERT INTO FingerPrints (idFingerPrints, idEmployees, idFingerPrintType, fingerIndex, tmpData, tmpLength, createdAt) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                DataBase.NewId(), _idOwner, _idFingerPrintType, Index, TemplateStr, TemplateStr.Length, DateTime.Now);
        }

        public void AddVisitorFingerPrintToDB()
        {
            DataBase.Execute(
                "INSERT INTO FingerPrints (idFingerPrints, idVisitors, idFingerPrintType, fingerIndex, tmpData, tmpLength, createdAt) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                DataBase.NewId(), _idOwner, _idFingerPrintType, Index, TemplateStr, TemplateStr.Length, DateTime.Now);
        }

        public int DelAllEmployeeFingerPrint(string idEmployee, string idFingerPrintType)
        {
            // Deletes only the given family, so the owner's templates of other families remain;
            // returns the number of rows deleted.
            return DataBase.Execute("DELETE FROM FingerPrints WHERE idEmployees = @p0 AND idFingerPrintType = @p1", idEmployee, idFingerPrintType);
        }

        public int DelVisitorFingerPrint(string idVisitor, string idFingerPrintType)
        {
            return DataBase.Execute("DELETE FROM FingerPrints WHERE idVisitors = @p0 AND idFingerPrintType = @p1", idVisitor, idFingerPrintType);
        }

        public DataTable GetEmployeeFingerPrint(string idEmployee)
        {
            // The inner join returns only templates whose employee row exists and adds that
            // employee's password to each row.
            return DataBase.Query(
                "SELECT f.idFingerPrints, f.idFingerPrintType, f.fingerIndex, f.tmpData, f.tmpLength, e.password AS password " +
                "FROM FingerPrints f JOIN Employees e ON e.idEmployees = f.idEmployees WHERE f.idEmployees = @p0 ORDER BY f.fingerIndex",
                idEmployee);
        }

        public DataTable GetVisitorFingerPrint(string idVisitor)
        {
            return DataBase.Query(
                "SELECT f.idFingerPrints, f.idFingerPrintType, f.fingerIndex, f.tmpData, f.tmpLength, v.password AS password " +
                "FROM FingerPrints f JOIN Visitors v ON v.idVisitors = f.idVisitors WHERE f.idVisitors = @p0 ORDER BY f.fingerIndex",
                idVisitor);
        }

        private static string GetFingerPrintTypeOid(FPrintType type)
        {
            switch (type)
            {
                case FPrintType.anviz:
                    return Oids.oidFingerPrintTypeAnviz;
                case FPrintType.suprema:
                    return Oids.oidFingerPrintTypeSuprema;
                default:
                    return Oids.oidFingerPrintTypeZK;
            }
        }

        // Terminal families are named in the DevicesType members: Suprema and Anviz readers use their own templates,
        // every other terminal the ZK format.
        private static FPrintType GetFingerPrintType(DeviceConnection.DevicesType deviceType)
        {
            // The search ignores case and tries Suprema first, so a name containing both words
            // gives suprema.
            string name = deviceType.ToString();
            if (name.IndexOf("Suprema", StringComparison.OrdinalIgnoreCase) >= 0)
                return FPrintType.suprema;
            if (name.IndexOf("Anviz", StringComparison.OrdinalIgnoreCase) >= 0)
                return FPrintType.anviz;
            return FPrintType.zk;
        }

        private static byte[] DecodeTemplate(string template)
        {
            try
            {
                return Convert.FromBase64String(template);
            }
            catch (FormatException)
            {
                // Invalid base64 falls back to the string's ASCII bytes, where each non-ASCII
                // character becomes a question mark.
                return Encoding.ASCII.GetBytes(template);
            }
        }
    }
}

using System;
using System.Data;

namespace AccessUtils
{
    public static class AccessUtils
    {
        // Inside namespace AccessUtils a bare LogManager could mean another type, so log4net is written in full.
        public static readonly log4net.ILog Log = log4net.LogManager.GetLogger("AccessTrack");

        /// <summary>
        /// The empty "users on terminal" table. The first ten columns are in the order the TCP messages fill them
        /// positionally; palm comes last.
        /// </summary>
        public static DataTable GenerateUserInformationTable()
        {
            DataTable users = new DataTable();
            users.Columns.Add("dwEnrollNumber", typeof(string));
            users.Columns.Add("name", typeof(string));
            users.Columns.Add("password", typeof(string));
            users.Columns.Add("privilege", typeof(int));
            users.Columns.Add("enabled", typeof(bool));
            users.Columns.Add("card", typeof(string));
            users.Columns.Add("fingers", typeof(DataTable));
            users.Columns.Add("hasAccess", typeof(bool));
            users.Columns.Add("customID", typeof(int));
            users.Columns.Add("faces", typeof(DataTable));
            users.Columns.Add("palm", typeof(DataTable));
            return users;
        }

        /// <summary>
        /// True when one of the cards (rows of Cards.GetEmployeeRFID_Card) has its flag "active" set.
        /// </summary>
        public static bool HasEmployeeActiveCard(DataTable cards)
        {
            foreach (DataRow row in cards.Rows)
            {
                if (row["active"] != DBNull.Value && Convert.ToInt32(row["active"]) == 1)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

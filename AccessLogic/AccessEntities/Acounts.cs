using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A visitor's account (credit and debit); a visitor has at most one open account.
    /// </summary>
    public class Acounts
    {
        public double Credit { get; private set; }

        public double Debit { get; private set; }

        /// <summary>
        /// Loads Credit and Debit of the visitor's open account (0 and 0 when there is none).
        /// </summary>
        public bool GetVisitorCurrentAcount(string idVisitor)
        {
            Credit = 0;
            Debit = 0;
            DataTable dt = DataBase.Query(
                "SELECT credit, debit FROM VisitorsAcounts WHERE idVisitors = @p0 AND closed = 0 ORDER BY openDate DESC LIMIT 1", idVisitor);
            if (dt.Rows.Count == 0)
                return false;
            Credit = Convert.ToDouble(dt.Rows[0]["credit"]);
            Debit = Convert.ToDouble(dt.Rows[0]["debit"]);
            return true;
        }

        public bool CloseCurrentAcount(string idVisitor)
        {
            try
            {
                DataBase.Execute("UPDATE VisitorsAcounts SET closed = 1, closeDate = @p1 WHERE idVisitors = @p0 AND closed = 0",
                    idVisitor, DateTime.Now);
                return true;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CloseCurrentAcount", ex);
                return false;
            }
        }

        /// <summary>
        /// Opens a new account for the visitor; returns its id.
        /// </summary>
        public string AddAcount(string idVisitor, double credit, double debit, string description, DateTime openDate)
        {
            string id = DataBase.NewId();
            DataBase.Execute(
                "INSERT INTO VisitorsAcounts (idVisitorsAcounts, idVisitors, credit, debit, description, openDate, closed) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 0)", id, idVisitor, credit, debit, description ?? string.Empty, openDate);
            return id;
        }
    }
}

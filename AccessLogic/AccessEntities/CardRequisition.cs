using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Cards lent to visitors ("requisição de cartão").
    /// </summary>
    public class CardRequisition
    {
        /// <summary>
        /// Number of the visitor holding the card found by GetVisitorCardRequisition(card, …); -1 when none.
        /// </summary>
        public int VisitorNumber { get; private set; }

        /// <summary>
        /// The card found by GetVisitorCardRequisition(card, …); empty when none.
        /// </summary>
        public string CardNumber { get; private set; }

        public CardRequisition()
        {
            VisitorNumber = -1;
            CardNumber = string.Empty;
        }

        /// <summary>
        /// Lends the card to the visitor; returns the new requisition id, or "-1" on a database error.
        /// </summary>
        public string AddVisitorRFIDcardRequisition(string cardNumber, DateTime requisitionDate, string idVisitor, string idDeviceType,
            string originalNumber, int cardType, DateTime expiryDate)
        {
            try
            {
                string id = DataBase.NewId();
                DataBase.Execute(
                    "INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber, originalNumber, idDevicesType, " +
                    "requisitionDate, expiryDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    id, idVisitor, cardNumber, originalNumber != cardNumber ? originalNumber : "-1", idDeviceType, requisitionDate, expiryDate);
                return id;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("AddVisitorRFIDcardRequisition", ex);
                return "-1";
            }
        }

        public DataTable GetAllVisitorsUnreturnedCard()
        {
            return DataBase.Query(
                "SELECT idVisitorCardRequisition, idVisitors, cardNumber, requisitionDate, expiryDate FROM VisitorCardRequisition " +
                "WHERE returned = 0 ORDER BY requisitionDate");
        }

        /// <summary>
        /// Hands the requisition to the visitor.
        /// </summary>
        public bool UpdateVisitorRfidCardRequisiton(string idVisitorCardRequisition, string idVisitor)
        {
            return DataBase.Execute(
                "UPDATE VisitorCardRequisition SET idVisitors = @p1 WHERE idVisitorCardRequisition = @p0",
                idVisitorCardRequisition, idVisitor) > 0;
        }

        /// <summary>
        /// Moves a visitor's account balance onto the card of the requisition.
        /// </summary>
        public bool ChargeVisitorCard(double credit, double debit, string idVisitorCardRequisition)
        {
            return DataBase.Execute(
                "UPDATE VisitorCardRequisition SET credit = @p0, debit = @p1 WHERE idVisitorCardRequisition = @p2",
                credit, debit, idVisitorCardRequisition) > 0;
        }

        public DataTable GetVisitorCardRequisition(string idVisitorCardRequisition)
        {
            return DataBase.Query(
                "SELECT idVisitorCardRequisition, idVisitors, cardNumber, requisitionDate, expiryDate, returned, credit, debit " +
                "FROM VisitorCardRequisition WHERE idVisitorCardRequisition = @p0", idVisitorCardRequisition);
        }

        /// <summary>
        /// Finds the visitor holding that card and sets VisitorNumber and CardNumber (-1 and "" when nobody holds it).
        /// Returned cards count only when includeReturned.
        /// </summary>
        public void GetVisitorCardRequisition(string cardNumber, bool includeReturned)
        {
            VisitorNumber = -1;
            CardNumber = string.Empty;
            DataTable dt = DataBase.Query(
                "SELECT v.number AS number, r.cardNumber AS cardNumber FROM VisitorCardRequisition r " +
                "JOIN Visitors v ON v.idVisitors = r.idVisitors " +
                "WHERE r.cardNumber = @p0 AND v.deleted = 0 AND (@p1 = 1 OR r.returned = 0) ORDER BY r.requisitionDate DESC LIMIT 1",
                cardNumber, includeReturned);
            if (dt.Rows.Count > 0)
            {
                VisitorNumber = Convert.ToInt32(dt.Rows[0]["number"]);
                CardNumber = dt.Rows[0]["cardNumber"].ToString();
            }
        }
    }
}

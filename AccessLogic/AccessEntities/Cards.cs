using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Employees' RFID cards, and the return of the cards lent to visitors.
    /// </summary>
    public class Cards
    {
        /// <summary>
        /// Gives a card to the employee with that number. originalNumber is the number the card was read under;
        /// it is stored only when it differs from the card number ("-1" otherwise).
        /// </summary>
        public bool AddRFID_Card(int employeeNumber, string cardNumber, bool active, string idDeviceType,
            string originalNumber, int cardType, int customID, string numberIntegration)
        {
            try
            {
                object idEmployee = DataBase.Scalar("SELECT idEmployees FROM Employees WHERE number = @p0 AND deleted = 0", employeeNumber);
                if (idEmployee == null)
                {
                    AccessUtils.AccessUtils.Log.Info("AddRFID_Card: no employee with number " + employeeNumber);
                    return false;
                }
                DataBase.Execute(
                    "INSERT INTO Cards (idCards, idEmployees, number, originalNumber, numberIntegration, customID, active, idDevicesType, createdAt) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                    DataBase.NewId(), idEmployee.ToString(), cardNumber, originalNumber != cardNumber ? originalNumber : "-1",
                    numberIntegration ?? string.Empty, customID, active, idDeviceType, DateTime.Now);
                return true;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("AddRFID_Card", ex);
                return false;
            }
        }

        /// <summary>
        /// Ends the visitor's loan of that card; the number of each card returned is added to returnedCards.
        /// </summary>
        public bool ReturnCard(ArrayList returnedCards, string cardNumber, string idVisitor, string idVisitorCardRequisition)
        {
            int rows = DataBase.Execute(
                "UPDATE VisitorCardRequisition SET returned = 1, returnDate = @p0 " +
                "WHERE idVisitorCardRequisition = @p1 AND idVisitors = @p2 AND cardNumber = @p3 AND returned = 0",
                DateTime.Now, idVisitorCardRequisition, idVisitor, cardNumber);
            if (rows > 0)
                returnedCards.Add(cardNumber);
            return rows > 0;
        }

        /// <summary>
        /// The employee's cards, active ones first.
        /// </summary>
        public DataTable GetEmployeeRFID_Card(string idEmployee)
        {
            return DataBase.Query(
                "SELECT idCards, idEmployees, number, originalNumber, numberIntegration, customID, active, idDevicesType " +
                "FROM Cards WHERE idEmployees = @p0 ORDER BY active DESC, createdAt", idEmployee);
        }
    }
}

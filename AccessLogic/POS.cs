namespace AccessLogic
{
    /// <summary>
    /// The list of users the point-of-sale system reads (table POSUsers).
    /// </summary>
    public class POS
    {
        // Replaces POSUsers with the enabled, not deleted employees: number, name and their active card ('' when none).
        public void SyncUsers()
        {
            DataBase.Execute(
                "BEGIN; DELETE FROM POSUsers; " +
                "INSERT INTO POSUsers (number, name, card) SELECT e.number, e.name, " +
                "COALESCE((SELECT c.number FROM Cards c WHERE c.idEmployees = e.idEmployees AND c.active = 1 LIMIT 1), '') " +
                "FROM Employees e WHERE e.enable = 1 AND e.deleted = 0; COMMIT;");
            AccessUtils.AccessUtils.Log.Info("POS users synchronized: " + DataBase.Scalar("SELECT COUNT(*) FROM POSUsers"));
        }
    }
}

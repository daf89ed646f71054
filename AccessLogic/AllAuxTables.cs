using System;
using System.Collections.Generic;
using System.Data;

namespace AccessLogic
{
    /// <summary>
    /// The queue of device commands (CommandsDevices) that the web front-end and the server fill
    /// and that the server polls.
    /// </summary>
    public class AllAuxTables
    {
        // Stored in CommandsDevices.permission.
        public enum CommandPermission
        {
            ACTIVE_OR_AUTOMATIC = 1,
            ASK_TO_SERVER = 2
        }

        public void CreateCommand(string idDevice, string idCommandType, string command, string idUser, string description)
        {
            DataBase.Execute(
                "INSERT INTO CommandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, permission, idUsers, description, createdAt) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                DataBase.NewId(), idDevice, idCommandType, command, (int)CommandPermission.ACTIVE_OR_AUTOMATIC, idUser, description, DateTime.Now);
        }

        /// <summary>
        /// The commands of a permission, oldest first, with the device type oid in column "type".
        /// Without withTaken only the commands not yet taken nor executed. DateTime.MinValue and "" mean no filter.
        /// </summary>
        public DataTable GetCommands(int permission, DateTime startDate, DateTime endDate, string idDevice, string idCommandType, bool withTaken)
        {
            List<object> args = new List<object>();
            args.Add(permission);
            string sql = "SELECT c.idCommandsDevices, c.idDevices, c.idCommandsDevicesType, c.command, c.permission, c.idUsers, c.description, " +
                         "c.createdAt, c.updatedAt, c.executedAt, c.result, COALESCE(d.type, '') AS type " +
                         "FROM CommandsDevices c LEFT JOIN Devices d ON d.idDevices = c.idDevices WHERE c.permission = @p0";
            if (!withTaken)
                sql += " AND c.updatedAt IS NULL AND c.executedAt IS NULL";
            if (startDate != DateTime.MinValue)
            {
                args.Add(startDate);
                sql += " AND c.createdAt >= @p" + (args.Count - 1);
            }
            if (endDate != DateTime.MinValue)
            {
                args.Add(endDate);
                sql += " AND c.createdAt <= @p" + (args.Count - 1);
            }
            if (idDevice != "")
            {
                args.Add(idDevice);
                sql += " AND c.idDevices = @p" + (args.Count - 1);
            }
            if (idCommandType != "")
            {
                args.Add(idCommandType);
                sql += " AND c.idCommandsDevicesType = @p" + (args.Count - 1);
            }
            return DataBase.Query(sql + " ORDER BY c.createdAt", args.ToArray());
        }

        // Marks the command as taken, so that it is not picked again while it runs.
        public void UpdateCommandUpdatedAt(string idCommand)
        {
            DataBase.Execute("UPDATE CommandsDevices SET updatedAt = @p0 WHERE idCommandsDevices = @p1", DateTime.Now, idCommand);
        }

        public void UpdateCommand(string idCommand, int result, string description, string observations)
        {
            DataBase.Execute(
                "UPDATE CommandsDevices SET executedAt = @p0, result = @p1, resultDescription = @p2, observations = @p3 WHERE idCommandsDevices = @p4",
                DateTime.Now, result, description, observations, idCommand);
        }
    }
}

/*
 * Calls AccessControlManager's maintenance methods directly on a started Harness, then checks what
 * terminals received and which rows changed. Employee, Queue and Move insert rows, Value reads one
 * result and Online asks the server for a device's status. Queue stamps each command with a
 * createdAt one second after the last, through the static _seq, so the queue order follows the
 * order of the Queue calls. Value here reads once and returns null for no row or a NULL column.
 * Results are therefore read only after the call returns or after the terminal line that shows the
 * work happened. Most tests first wait for a line starting with "time " before calling a method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using TCP_Messages.ServerToClientMessages;
using Xunit;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;

namespace AccessTrackControlManager.Tests
{
    // AccessControlManager's maintenance calls as Program.cs's timer or a host makes them; the queue rules.
    public class MaintenanceTests
    {
        /// <summary>
        /// Shared by all tests and never reset; only the growing order of the createdAt values
        /// matters.
        /// </summary>
        private static int _seq;

        private static string Employee(int number, string card = null, int deleted = 0, int enable = 1)
        {
            string id = Guid.NewGuid().ToString();
            // name and devicename both take "Emp" plus the number, since @p2 is bound twice.
            Harness.Sql("INSERT INTO Employees (idEmployees, number, name, devicename, deleted, enable) VALUES (@p0, @p1, @p2, @p2, @p3, @p4)",
                id, number, "Emp" + number, deleted, enable);
            // The card row is added only when a card number is given.
            if (card != null) Harness.Sql("INSERT INTO Cards (idCards, idEmployees, number) VALUES (@p0, @p1, @p2)", Guid.NewGuid().ToString(), id, card);
            return id;
        }

        // A queued command, each one a second younger than the previous (the queue runs oldest first).
        private static string Queue(string idDevice, string type, string command, int permission = 1)
        {
            string id = Guid.NewGuid().ToString();
            // A fixed base plus ++_seq seconds makes each new command strictly younger than the
            // one before.
            Harness.Sql("INSERT INTO CommandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, permission, createdAt) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", id, idDevice, type, command, permission, new DateTime(2024, 1, 1).AddSeconds(++_seq));
            return id;
        }

        private static object Value(string sql, params object[] args)
        {
            DataTable dt = Harness.Query(sql, args);
            // A missing row and a NULL both give null, which Assert.Null checks directly.
            return dt.Rows.Count == 0 || dt.Rows[0][0] == DBNull.Value ? null : dt.Rows[0][0];
        }

        private static void Move(string idEmployee, string idDevice, string direction, string date)
        {
            // createdAt takes the movement date through the reused @p2.
            Harness.Sql("INSERT INTO EmployeeMoviments (idMovimentsEmployees, idEmployees, date, movimentType, idDevices, idMovimentsDirection, createdAt) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p2)", Guid.NewGuid().ToString(), idEmployee, date, Oids.oidMovimentsTypeAccessGranted, idDevice, direction);
        }

        private static bool Online(AdminClient admin, string id)
        {
            // Asks for the status and waits for the reply for this device only.
            admin.Command(CommandType.GetStatusDevice, id);
            return admin.Receive<StatusDevice_SC>(s => s.DeviceId == id).IsOnline;
        }

        [Fact]
        public void DailyTimerTickResetsAntiPassbackAtItsMinute()
        {
            using (Harness h = new Harness())
            {
                while (DateTime.Now.Second > 50) Thread.Sleep(1000);
                // The anti-passback reset is set for the current minute.
                Harness.Sql("INSERT INTO Parameters (idParameters, isAntiPassbackReset, antiPassbackTime) VALUES ('p', 1, @p0)", DateTime.Now.ToString("HH:mm"));
                string employee = Employee(1);
                Employee(2, deleted: 1);
                h.Start();
                // Reads the private taskTimer field, a Windows Forms Timer, and calls its
                // protected OnTick so Tick fires once without waiting for the interval.
                object timer = typeof(AccessControlManager).GetField("taskTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Acm);
                typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty });
                // group_concat would join several rows with commas, so this checks one reset row:
                // for the non-deleted employee, in the exit direction.
                Assert.Equal(employee + " Movimento reset " + Oids.oidMovimentsDirectionExit,
                    Value("SELECT group_concat(idEmployees || ' ' || infoString || ' ' || idMovimentsDirection) FROM EmployeeMoviments"));
            }
        }

        // The three queues; a UsersToProcess request finds the card's holder (employee, else visitor) in the zone of its code.
        [Fact]
        public void DeleteUsersFromDevicesAppliesTheThreeQueuesAndExplainsEachRequest()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                Employee(1); Employee(2); Employee(3, "3003");
                // Visitor 40 holds card 4004; zone Z1 has the terminal and Z2 has none. There is
                // one delete and one reactivation request, plus five card requests ordered by
                // createdAt '1' to '5': employee 3's card, the visitor's card, an unknown card, a
                // zone with no terminal, and a code with no zone.
                Harness.Sql("INSERT INTO Visitors (idVisitors, number) VALUES ('v', 40); INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, " +
                    "idVisitors, cardNumber) VALUES ('c', 'v', '4004'); INSERT INTO AccessZones (idAccessZones, code) VALUES ('z1', 'Z1'), ('z2', 'Z2'); " +
                    "INSERT INTO AccessZonesDevices VALUES ('z1', @p0); INSERT INTO EmployeesToDelete (idEmployeesToDelete, number) VALUES ('d', 1); " +
                    "INSERT INTO EmployeesToReactivate (idEmployeesToReactivate, number) VALUES ('r', 2); INSERT INTO UsersToProcess (idUsersToProcess, " +
                    "card, code, activeOrDisable, createdAt) VALUES ('1', '3003', 'Z1', 0, '1'), ('2', '4004', 'Z1', 1, '2'), ('3', '9999', 'Z1', 0, '3'), " +
                    "('4', '3003', 'Z2', 0, '4'), ('5', '3003', 'Z9', 0, '5')", t.Id);
                h.Start();
                // Waits for the server's first line, so the terminal is connected before the
                // queues run.
                t.Expect("time ");
                h.Acm.DeleteUsersFromDevices();
                // Expected in this order: delete employee 1, re-add employee 2, add employee 3
                // with card 3003 for activeOrDisable 0, and delete visitor 40 for activeOrDisable
                // 1.
                foreach (string line in new[] { "deluser 1 ", "user 2 ", "user 3 0 1 3003 ", "deluser 40 " }) t.Expect(line);
                // The delete and reactivation rows are removed, and every card request is marked
                // processed.
                Assert.Equal(0L, Value("SELECT (SELECT COUNT(*) FROM EmployeesToDelete) + (SELECT COUNT(*) FROM EmployeesToReactivate) + " +
                    "(SELECT COUNT(*) FROM UsersToProcess WHERE processed = 0)"));
                // One observation per request, in createdAt order, matching the five cases above.
                Assert.Equal(new[] { "Processado como funcionário!", "Processado como visitante!", "Não foi encontrado utilizador com o respetivo cartão!",
                    "A zona de acesso não tem terminais associados!", "Não foi encontrada a zona de acesso com o respetivo código!" },
                    Harness.Query("SELECT observations FROM UsersToProcess ORDER BY createdAt").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            }
        }

        [Fact]
        public void CheckCommandsRunsEachCommandTypeOnItsTerminalAndWritesTheResult()
        {
            using (Harness h = new Harness())
            {
                Terminal zk = h.AddTerminal("ZkIclock", "zkBiO"), inbio = h.AddTerminal("inbio5", "zkInbio"), plus = h.AddTerminal("InbioPlus", "zkInbio");
                string employee = Employee(7, "777");
                // Time zone 3 with one block on day 1; the expected timezone line below shows day
                // 1 as Monday and an empty Sunday.
                Harness.Sql("INSERT INTO TimeZones VALUES ('tz', 3, 'Dia'); INSERT INTO TimeZonesBlocks VALUES ('tz', 1, '08:00', '18:00')");
                // Finger index 3 and length 8, which the expected "finger 7 3 8" line reports.
                Harness.Sql("INSERT INTO FingerPrints (idFingerPrints, idEmployees, idFingerPrintType, fingerIndex, tmpData, tmpLength) VALUES ('f', @p0, @p1, 3, 'AQIDBA==', 8)",
                    employee, Oids.oidFingerPrintTypeZK);
                // Each row gives the terminal, the suffix of an oidCommands field of Oids, the
                // command parameter, and the line prefix expected, or null when no line is
                // checked.
                var rows = new (Terminal Terminal, string Type, string Command, string Line)[]
                {
                    (zk, "Connect", "", null), (zk, "SendUser", "7|true|false|false|false|true|0|0|false", "finger 7 3 8"),
                    (zk, "SetDeviceSchedule", "tz", "usertz 7 3"), (zk, "SetUserSchedule", "tz|" + employee, "usertz 7 "),
                    (zk, "SetSchedule", "tz", "timezone 3 Sunday= Monday=08:00-18:00 "),
                    (zk, "SetAccessTime", "08:00;12:00;13:00;17:00;18:00;20:00", "period 08:00-12:00 13:00-17:00 18:00-20:00"),
                    (zk, "SetClockTime", "", "time "), (zk, "SetSystemInfo", "true;false;true;a;b;c;d;e", "config True;False;True;a;b;c;d;e"),
                    (zk, "ReadConfig", "", null), (zk, "ReadSystemInfo", "", null),
                    (zk, "EnrollUsers", "7", "enroll -1 -1"), (zk, "ReadCard", "", "readcard"),
                    (zk, "DeleteAdministrators", "", "clearadmins"), (zk, "DeleteMovements", "", "clearlog"),
                    (zk, "DeleteUsers", "7", "deluser 7 12"), (zk, "DeleteAllData", "", "clearall"),
                    (inbio, "SetParameters", "Door1Delay=5", "param Door1Delay=5"), (inbio, "SetEvents", "3", "event add 3"),
                    (inbio, "DeleteEvents", "3", "event delete 3"), (inbio, "SetInbioData", "1|user|Pin=7|||", "inbio set user Pin=7"),
                    (plus, "SetMulticard", "10|1|7||||", "multicard set Index=10 DoorId=1 Group1=7 "),
                    (plus, "DeleteMulticard", "10", "multicard delete 10 "), (zk, "Disconnect", "", null),
                };
                // The command type oid is found by reflection from its field name; commands queue
                // in array order.
                foreach (var row in rows) Queue(row.Terminal.Id, (string)typeof(Oids).GetField("oidCommands" + row.Type).GetValue(null), row.Command);
                h.Start();
                zk.Expect("time ");
                // Runs on a task because ReadCard and EnrollUsers wait for replies that the loop
                // below sends.
                Task run = Task.Run(() => h.Acm.CheckCommands());
                foreach (var row in rows.Where(r => r.Line != null))
                {
                    row.Terminal.Expect(row.Line);
                    if (row.Line.StartsWith("finger")) // the link row, until DeleteUsers removes it
                        Assert.Equal(1L, Value("SELECT hasFingerPrint FROM EmployeesDevices WHERE idEmployees = @p0", employee));
                    // Answers the two commands that wait for the terminal: a card for readcard and
                    // a template for enroll.
                    if (row.Line == "readcard" || row.Line.StartsWith("enroll")) row.Terminal.Send(row.Line == "readcard" ? "card 555" : "template QUJD");
                }
                Assert.True(run.Wait(30000), "CheckCommands did not end");
                // Maps oid values back to field names so a failure lists command names;
                // ToDictionary requires every public Oids value to be distinct.
                Dictionary<string, string> names = typeof(Oids).GetFields().ToDictionary(f => (string)f.GetValue(null), f => f.Name);
                // Every command must have run and stored result 1.
                Assert.Empty(Harness.Query("SELECT idCommandsDevicesType FROM CommandsDevices WHERE executedAt IS NULL OR result IS NOT 1")
                    .Rows.Cast<DataRow>().Select(r => names[r[0].ToString()]));
                // Connect on a terminal that is already connected still succeeds, with this
                // description.
                Assert.Equal("Terminal já se encontra conectado", Value("SELECT resultDescription FROM CommandsDevices WHERE idCommandsDevicesType = @p0", Oids.oidCommandsConnect));
                // ReadCard stores the card the terminal sent, 555, in observations.
                Assert.Equal("555", Value("SELECT observations FROM CommandsDevices WHERE idCommandsDevicesType = @p0", Oids.oidCommandsReadCard));
                // The final Disconnect leaves the server's connection to zk closed.
                Assert.False(((DeviceConnection)h.AcTrack.Devs.AllDevices[zk.Id]).Connected);
            }
        }

        [Fact]
        public void GetUsersCommandImportsTheTerminalsUsersIntoTheDatabase()
        {
            using (Harness h = new Harness())
            {
                // Two extra column pairs turn on getFingerPrints and getFaces for this device.
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO", "getFingerPrints", 1, "getFaces", 1);
                string known = Employee(22);
                Harness.Sql("INSERT INTO Visitors (idVisitors, number, name) VALUES ('v', 23, 'Vis23')");
                h.Start();
                // The users below are stored through the server's own connection object for the
                // terminal before GetUsers is queued.
                DeviceConnection terminal = (DeviceConnection)h.AcTrack.Devs.AllDevices[t.Id];
                // User 21 is new, with card 9001, a fingerprint and a face; user 22 is the
                // existing employee; user 23 matches visitor 23 and brings card 9023.
                terminal.SetUserInfo(21, "Ana", "1234", 0, true, "9001", true, "", "", "");
                terminal.SetEnrollData(21, 0, 0, "RklOR0VS", 0);
                terminal.SetFace(1, 21, 50, "RkFDRQ==", 8);
                terminal.SetUserInfo(22, "Rui", "4321", 0, true, "", true, "", "", "");
                terminal.SetEnrollData(22, 1, 0, "RklORzI=", 0);
                terminal.SetUserInfo(23, "Vis", "", 0, true, "9023", true, "", "", "");
                string command = Queue(t.Id, Oids.oidCommandsGetUsers, "0|false|true");
                h.Acm.CheckCommands();
                Assert.Equal(1L, Value("SELECT result FROM CommandsDevices WHERE idCommandsDevices = @p0", command));
                string added = (string)Value("SELECT idEmployees FROM Employees WHERE number = 21 AND name = 'Ana' AND password = '1234'");
                // Six values checked in one string; in SQLite a NULL part makes the whole ||
                // result NULL, and Value then returns null.
                Assert.Equal("9001 RklOR0VS RkFDRQ== 4321 RklORzI= 9023", Value("SELECT (SELECT number FROM Cards WHERE idEmployees = @p0) || ' ' || " +
                    "(SELECT tmpData FROM FingerPrints WHERE idEmployees = @p0) || ' ' || (SELECT tmpData FROM Faces WHERE idOwner = @p0) || ' ' || " +
                    "(SELECT password FROM Employees WHERE idEmployees = @p1) || ' ' || (SELECT tmpData FROM FingerPrints WHERE idEmployees = @p1) || ' ' || " +
                    "(SELECT cardNumber FROM VisitorCardRequisition WHERE idVisitors = 'v')", added, known));
                // Link rows for both employees and the visitor: 2 + 1 = 3.
                Assert.Equal(3L, Value("SELECT (SELECT COUNT(*) FROM EmployeesDevices WHERE idDevices = @p0 AND idEmployees IN (@p1, @p2)) + " +
                    "(SELECT COUNT(*) FROM VisitorsDevices WHERE idDevices = @p0 AND idVisitors = 'v')", t.Id, added, known));
            }
        }

        // CheckGrant takes the "ask to server" commands, CheckCommands the active ones; none is run twice,
        // nor one already taken.
        [Fact]
        public void CheckGrantOpensQueuedRelaysAndEachQueueTakesItsCommandsOnce()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                string bad = Queue(t.Id, Oids.oidCommandsGrantAccess, "dois", 2); // a failed grant is closed, the next ones still run
                // Permission 2 puts both grants in CheckGrant's queue; the expected line shows
                // this one opening relay 2.
                string grant = Queue(t.Id, Oids.oidCommandsGrantAccess, "2", 2);
                Queue(t.Id, Oids.oidCommandsSetClockTime, "");
                string taken = Queue(t.Id, Oids.oidCommandsDeleteAllData, "");
                // Giving the row an updatedAt marks it as already taken, so neither queue may run
                // it.
                Harness.Sql("UPDATE CommandsDevices SET updatedAt = createdAt WHERE idCommandsDevices = @p0", taken);
                h.Start();
                t.Expect("time ");
                h.Acm.CheckCommands();
                // CheckCommands ran only the clock command and left both grants waiting.
                t.Expect("time ");
                Assert.Null(Value("SELECT executedAt FROM CommandsDevices WHERE idCommandsDevices = @p0", grant));
                h.Acm.CheckGrant();
                t.Expect("relay 2 on " + t.Id);
                Assert.Equal(1L, Value("SELECT result FROM CommandsDevices WHERE idCommandsDevices = @p0 AND executedAt IS NOT NULL", grant));
                // The grant whose parameter is not a number is closed with result 0.
                Assert.Equal(0L, Value("SELECT result FROM CommandsDevices WHERE idCommandsDevices = @p0 AND executedAt IS NOT NULL", bad));
                h.Acm.CheckCommands();
                h.Acm.CheckGrant();
                // A second CheckCommands and CheckGrant must run nothing; CheckDevices sends the
                // "ping" line used as an end marker.
                h.Acm.CheckDevices();
                List<string> lines = new List<string>();
                while (!lines.Any(l => l.StartsWith("ping"))) lines.Add(t.Expect(""));
                Assert.DoesNotContain(lines, l => l.StartsWith("time ") || l.StartsWith("relay 2 on") || l.StartsWith("clearall"));
                Assert.Null(Value("SELECT executedAt FROM CommandsDevices WHERE idCommandsDevices = @p0", taken));
            }
        }

        [Fact]
        public void FullZoneWithdrawsInbioAuthorizationsOfPeopleOutsideAndFreedZoneRestoresThem()
        {
            using (Harness h = new Harness())
            {
                Terminal panel = h.AddTerminal("DEV_Inbio", "zkInbio");
                // A zone of capacity 1 with the panel as its only device.
                Harness.Sql("INSERT INTO AccessZones (idAccessZones, maxCapacity) VALUES ('z', 1); INSERT INTO AccessZonesDevices VALUES ('z', @p0)", panel.Id);
                string inside = Employee(5); Employee(6);
                // Employee 5 enters, so the zone holds 1 and is full; employee 6 stays outside.
                Move(inside, panel.Id, Oids.oidMovimentsDirectionEntry, "2024-01-01 08:00:00");
                h.Start();
                DeviceConnection connection = (DeviceConnection)h.AcTrack.Devs.AllDevices[panel.Id];
                // Both employees are authorized on the panel, with time zone 1 and door value 15.
                connection.SetUserAuthorize("5", "1", 15);
                connection.SetUserAuthorize("6", "1", 15);
                h.Acm.CheckAccessZoneCapacity();
                // Only the authorization of employee 6, who is outside, is withdrawn.
                panel.Expect("inbio delete userauthorize Pin=6");
                // The withdrawn authorization is kept as text, with a tab between fields and a
                // CRLF ending, so it can be put back.
                Assert.Equal("Pin=6\tAuthorizeTimezoneId=1\tAuthorizeDoorId=15\r\n", Value("SELECT group_concat(strData) FROM DevicesInbioAuthorizations"));
                // Employee 5 leaves an hour later, which frees the zone.
                Move(inside, panel.Id, Oids.oidMovimentsDirectionExit, "2024-01-01 09:00:00");
                h.Acm.CheckAccessZoneCapacity();
                panel.Expect("inbio set userauthorize Pin=6 AuthorizeTimezoneId=1 AuthorizeDoorId=15");
                // Putting the authorization back deletes the stored copy.
                Assert.Equal(0L, Value("SELECT COUNT(*) FROM DevicesInbioAuthorizations"));
            }
        }

        [Fact]
        public void DeviceAndDailyMaintenanceCallsReachTheirResults()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                string adms = Guid.NewGuid().ToString();
                // A second device flagged isAdms, on a port nobody listens on.
                Harness.AddDevice(adms, "ZkIclock", "zkBiO", Harness.FreePort(), "isAdms", 1);
                // Employee 8 is active, 9 is disabled and 10 is deleted.
                Employee(8, "808"); Employee(9, "909", enable: 0); Employee(10, "1010", deleted: 1);
                // One ticket printed yesterday and one now.
                Harness.Sql("INSERT INTO VisitorsPrintTickets (idVisitorsPrintTickets, ticketNumber, datePrint) VALUES ('old', '1', @p0), ('new', '2', @p1)",
                    DateTime.Now.AddDays(-1), DateTime.Now);
                h.Start();
                t.Expect("time ");
                // Clearing lastCommunication makes the next check show that CheckDevices wrote it
                // again.
                Harness.Sql("UPDATE Devices SET lastCommunication = NULL");
                h.Acm.CheckDevices();
                t.Expect("ping");
                Assert.NotNull(Value("SELECT lastCommunication FROM Devices WHERE idDevices = @p0", t.Id));
                h.Acm.CleanDailyVisitorsTickets();
                // Only the ticket printed today remains.
                Assert.Equal("new", Value("SELECT group_concat(idVisitorsPrintTickets) FROM VisitorsPrintTickets"));
                h.Acm.SyncPOSUsers();
                // Only the enabled, undeleted employee goes into POSUsers, with number, name and
                // card.
                Assert.Equal("8 Emp8 808", Value("SELECT group_concat(number || ' ' || name || ' ' || card) FROM POSUsers"));
                h.Acm.CloseAndClean();
                // After CloseAndClean a new admin still gets an answer, and the terminal is
                // reported offline.
                Assert.False(Online(h.Admin(), t.Id));
                t.Dispose(); // unreachable, so not restarted (a connected terminal is restarted, then waited for 30 s)
                h.Acm.RestartDevices();
                // For the flagged device, RestartDevices queues a restart command with this
                // description.
                Assert.Equal("Reiniciar terminal", Value("SELECT description FROM CommandsDevices WHERE idDevices = @p0 AND idCommandsDevicesType = @p1",
                    adms, Oids.oidCommandsRestart));
            }
        }

        [Fact]
        public void ServerRebuildsLeaveAWorkingServer()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                Assert.True(Online(h.Admin(), t.Id));
                // A new admin is made after rebuilding the TCP server, and the checks go through
                // it.
                h.Acm.ReconnectTCPServer();
                AdminClient admin = h.Admin();
                Assert.True(Online(admin, t.Id));
                t.Send("verify 7"); // the terminal's events reach the new server's clients
                Assert.Equal("7", admin.Receive<OnlineMoviments_SC>().Number);
                h.Acm.ReconnectDevices(); // the terminals are disconnected, then connected again
                Assert.True(Online(admin, t.Id));
                // After destroyAndBuild and ReleaseAllDevices the terminal is still reported
                // online.
                h.Acm.destroyAndBuild();
                h.Acm.ReleaseAllDevices();
                Assert.True(Online(admin, t.Id));
            }
        }

        // The device import adds an employee, or updates (and undeletes) the one with the same number.
        [Fact]
        public void AddOrUpdateEmployeeInsertsThenUpdatesByNumber()
        {
            // No Start: only the database is used.
            using (new Harness())
            {
                // Number 30 and the other arguments stay the same; only the name changes between
                // calls.
                Func<string, string> add = name => new Employees().AddOrUpdateEmployee(30, name, 0, DateTime.Now, Oids.oidDepartment, "-1", "-1",
                    DateTime.Now, Oids.oidCity, "-1", Oids.oidCountry, DateTime.Now, Oids.oidNationality, "", "", "", Oids.oidCity, Oids.oidCountry,
                    "", "", "", "", "", "12", "", "", "", "", "", "", true, "", "-1", true, "-1", "", true, DateTime.Now, false, false);
                string id = add("Old");
                Harness.Sql("UPDATE Employees SET deleted = 1");
                // The second call, on the row marked deleted, must return the first call's id.
                Assert.Equal(id, add("New"));
                // One row remains, renamed and no longer deleted.
                Assert.Equal("New 0", Value("SELECT group_concat(name || ' ' || deleted) FROM Employees"));
            }
        }
    }
}

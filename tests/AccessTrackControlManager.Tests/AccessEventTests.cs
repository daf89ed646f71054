/*
 * Exercises the access rules end to end: each test builds database rows with the Person, Schedule
 * and Door helpers, starts the program in Open and makes a Terminal send text lines such as
 * "verify 5", "card 1234" or "key enter". It then checks the OnlineMoviments_SC messages the admin
 * client receives, the relay lines the terminal gets back and the rows left in EmployeeMoviments
 * or VisitorMoviments. The two theories skip the program and the terminals and call
 * Employees.HasEmployeeAccess and Visitors.HasVisitorAccess directly at a fixed date, judging the
 * result with Decided. Every test runs inside its own Harness, disposed at the end, and the Sql
 * and Query calls fill @p0, @p1 and so on from their extra arguments in order.
 */
using System;
using System.Data;
using System.Reflection;
using System.Threading;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;

namespace AccessTrackControlManager.Tests
{
    // Terminal events (verify, Suprema/Virdi/Anviz logs, Kimaldi card and keypad) and the access decisions they rest on.
    public class AccessEventTests
    {
        /// <summary>
        /// The movement-type ids that a granted or a denied access is stored and sent with; the
        /// message and table checks below compare against these two.
        /// </summary>
        private const string Granted = Oids.oidMovimentsTypeAccessGranted;
        private const string Denied = Oids.oidMovimentsTypeAccessDenied;

        [Fact]
        public void VerifyGrantsEmployeeAndVisitorAndDeniesAnUnknownNumber()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                // Both people get an all-day schedule on this terminal, so verify 5 and verify 7
                // pass, while 99 matches no row in either table.
                Person("Employees", 5, t.Id);
                Person("Visitors", 7, t.Id);
                AdminClient admin = Open(h, t);

                t.Send("verify 5");
                Assert.Equal(Granted, admin.Receive<OnlineMoviments_SC>(m => m.Number == "5").IdMovimentType);
                t.Expect("relay 0 on " + t.Id);
                t.Send("verify 7");
                Assert.Equal("Visitor 7", admin.Receive<OnlineMoviments_SC>(m => m.Number == "7" && m.IdMovimentType == Granted).Name);
                t.Expect("relay 0 on " + t.Id);
                t.Send("verify 99");
                Assert.Equal(Denied, admin.Receive<OnlineMoviments_SC>(m => m.Number == "99").IdMovimentType);
                // The denial sends no relay 0 line, unlike the two grants above it.
                Assert.False(t.Got("relay 0 on"));

                // The boolean idEmployees = '-1' sorts as 0 before 1, so the known employee's
                // granted row comes first and the row of the unknown number 99, kept under
                // idEmployees '-1', comes last.
                Assert.Equal(new[] { Granted, Denied }, Column("SELECT movimentType FROM EmployeeMoviments ORDER BY idEmployees = '-1'"));
                Assert.Equal(new[] { Granted }, Column("SELECT movimentType FROM VisitorMoviments"));
            }
        }

        [Fact]
        public void SupremaLogEntryTogglesOnATimeTerminalAndChecksAFaceFailure()
        {
            using (Harness h = new Harness())
            {
                // The terminal starts as a time terminal only, so its Suprema logs become entry
                // and exit work movements rather than access decisions.
                Terminal t = h.AddTerminal("ISO_Card_Reader_Suprema", "ISO_Card_Reader_Suprema", "isTimeDevice", 1, "isAccessDevice", 0);
                Harness.Sql("INSERT INTO Parameters (idParameters, timeBetweenMovs) VALUES ('p', 0)");
                // No device is given, so the employee has no schedule until the Schedule call
                // below; the time-terminal logs need none.
                string emp = Person("Employees", 5);
                AdminClient admin = Open(h, t);

                // The second number of the line tells entry from exit here: 0 gives Entrada, 2
                // gives Saída.
                t.Send("suprema 5 0");
                Assert.Equal("Entrada", admin.Receive<OnlineMoviments_SC>(m => m.Number == "5").MovementType);
                Thread.Sleep(1100); // the next event in a new second, beyond timeBetweenMovs
                t.Send("suprema 5 2");
                Assert.Equal("Saída", admin.Receive<OnlineMoviments_SC>(m => m.Number == "5").MovementType);
                Assert.Equal(new[] { Oids.oidMovimentsTypeEntryWork, Oids.oidMovimentsTypeExitWork },
                    Column("SELECT movimentType FROM EmployeeMoviments ORDER BY date"));

                // On an access terminal a face failure opens the door when the employee has a schedule there now.
                Harness.Sql("UPDATE Devices SET isTimeDevice = 0, isAccessDevice = 1");
                Schedule("Employees", emp, t.Id, DateTime.Now, "00:00", "23:59");
                Thread.Sleep(1100);
                t.Send("suprema 5 2 109");
                Assert.Equal("Acesso Permitido", admin.Receive<OnlineMoviments_SC>(m => m.Number == "5").MovementType);
                t.Expect("relay 0 on " + t.Id);
                // Sorting by date descending puts the newest row, the face failure's movement,
                // first.
                Assert.Equal(Granted, Column("SELECT movimentType FROM EmployeeMoviments ORDER BY date DESC")[0]);
                // A visitor's face failure without a schedule there is stored as denied.
                Person("Visitors", 7);
                t.Send("suprema 7 2 109");
                // Waiting for the movement gives the program time to store it before
                // VisitorMoviments is read.
                admin.Receive<OnlineMoviments_SC>(m => m.Number == "7");
                Assert.Equal(new[] { Denied }, Column("SELECT movimentType FROM VisitorMoviments"));
            }
        }

        [Fact]
        public void VirdiLogAndAnvizVerifyAreProcessedAsMovements()
        {
            using (Harness h = new Harness())
            {
                Terminal virdi = h.AddTerminal("Biometrico1FVV_Virdi", "HikVisionFace", "number", 3);
                h.AddTerminal("Biometrico1FVV_Virdi", "HikVisionFace", "number", 4); // each terminal has its own Virdi server
                Terminal anviz = h.AddTerminal("Undefined", "AnvizReaderBio", "anvizId", "A1");
                Person("Employees", 5, virdi.Id);
                Person("Employees", 6, anviz.Id);
                AdminClient admin = Open(h, virdi);

                virdi.Send("virdi 5");
                Assert.Equal(Granted, admin.Receive<OnlineMoviments_SC>(m => m.Number == "5").IdMovimentType);
                virdi.Expect("relay 0 on " + virdi.Id);
                anviz.Send("anviz 6");
                OnlineMoviments_SC next = admin.Receive<OnlineMoviments_SC>(); // the Virdi event came once: the next movement is the Anviz one
                Assert.Equal(new[] { Granted, "6" }, new[] { next.IdMovimentType, next.Number });
                anviz.Expect("relay 0 on " + anviz.Id);
                // Exactly two rows: one per log, with none added by the second Virdi terminal.
                Assert.Equal(new[] { Granted, Granted }, Column("SELECT movimentType FROM EmployeeMoviments"));
            }
        }

        [Fact]
        public void KimaldiCardFindsEmployeeOrVisitorAndDeniesAnUnknownCard()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ControlCardKimaldi", "ControlCardKimaldi");
                // With a Door row, grants switch relay 1 and denials relay 2, where verify on a
                // terminal without a door switched relay 0.
                Door(t.Id);
                string emp = Person("Employees", 5, t.Id), vis = Person("Visitors", 7, t.Id);
                // The employee is found through the Cards table and the visitor through a card
                // requisition dated now.
                Harness.Sql("INSERT INTO Cards (idCards, idEmployees, number) VALUES ('c', @p0, '1234')", emp);
                Harness.Sql("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber, requisitionDate) VALUES ('r', @p0, '5678', @p1)", vis, DateTime.Now);
                AdminClient admin = Open(h, t);

                t.Send("card 1234");
                Assert.Equal(Granted, admin.Receive<OnlineMoviments_SC>(m => m.Number == "5").IdMovimentType);
                t.Expect("relay 1 on " + t.Id);
                t.Send("card 5678");
                Assert.Equal(Granted, admin.Receive<OnlineMoviments_SC>(m => m.Number == "7").IdMovimentType);
                t.Expect("relay 1 on " + t.Id);
                t.Send("card 9999");
                // An unknown card gives a denied movement under number -1.
                Assert.Equal(Denied, admin.Receive<OnlineMoviments_SC>(m => m.Number == "-1").IdMovimentType);
                t.Expect("relay 2 on " + t.Id);

                // Only the visitor's granted movement keeps its card number in VisitorMoviments.
                Assert.Equal(new[] { "5678" }, Column("SELECT cardNumber FROM VisitorMoviments WHERE movimentType = @p0", Granted));
            }
        }

        [Fact]
        public void KimaldiKeypadNumberAndPasswordOpensTheDoor()
        {
            using (Harness h = new Harness())
            {
                // In Password mode the keypad takes the person's number, Enter, then the password
                // and Enter.
                Terminal t = h.AddTerminal("ControlCardKimaldi", "ControlCardTarjoo", "authenticationType", "Password");
                Terminal tarjoo = h.AddTerminal("ControlCardTarjoo", "ControlCardTarjoo", "authenticationType", "CardAndPassword");
                Door(t.Id);
                Door(tarjoo.Id, "d2");
                Person("Employees", 5, t.Id);
                // Person runs first as an argument, so employee 6 and its schedule on the Tarjoo
                // terminal exist before card 1234 is given to that employee.
                Harness.Sql("INSERT INTO Cards (idCards, idEmployees, number) VALUES ('c', @p0, '1234')", Person("Employees", 6, tarjoo.Id));
                AdminClient admin = Open(h, t);

                // Number 5, Enter, then 4321, the password every Person gets, and Enter.
                foreach (string key in "5 enter 4 3 2 1 enter".Split(' '))
                    t.Send("key " + key);
                Assert.Equal(Granted, admin.Receive<OnlineMoviments_SC>(m => m.Number == "5").IdMovimentType);
                t.Expect("relay 1 on " + t.Id);
                // A wrong password is denied, and the movement carries number -1, not 5.
                foreach (string key in "5 enter 9 enter".Split(' '))
                    t.Send("key " + key);
                Assert.Equal(Denied, admin.Receive<OnlineMoviments_SC>(m => m.Number == "-1").IdMovimentType);
                t.Expect("relay 2 on " + t.Id);

                // card + password on a Tarjoo board: the card, then only the password
                foreach (string line in "card 1234|key 4|key 3|key 2|key 1|key enter|card 1234|key 9|key enter".Split('|'))
                    tarjoo.Send(line);
                Assert.Equal(Granted, admin.Receive<OnlineMoviments_SC>(m => m.Number == "6").IdMovimentType);
                tarjoo.Expect("relay 1 on " + tarjoo.Id);
                Assert.Equal(Denied, admin.Receive<OnlineMoviments_SC>(m => m.Number == "-1").IdMovimentType);
                tarjoo.Expect("relay 2 on " + tarjoo.Id);
            }
        }

        [Fact]
        public void SendUsersGivesAVisitorTheDatesOfTheGroupScheduledThereAndTheFace() // for a visitor in two groups
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                // The visitor has no schedule of their own; any access on this terminal comes from
                // group g1.
                string vis = Person("Visitors", 7);
                Schedule("Groups", "g1", t.Id, DateTime.Now, "00:00", "23:59");
                Schedule("Groups", "g2", "elsewhere", DateTime.Now, "00:00", "23:59");
                // The visitor belongs to both groups, and g2 is scheduled on another device.
                Harness.Sql("INSERT INTO VisitorsGroups VALUES (@p0, 'g1'), (@p0, 'g2'); " +
                    "INSERT INTO Faces (idFaces, idOwner, faceIndex, tmpData, tmpLength) VALUES ('f', @p0, 50, 'RkFDRQ==', 8)", vis);
                AdminClient admin = Open(h, t);
                DataTable users = new DataTable("users");
                // Columns.Add with a name only makes string columns, in the same order as the
                // values of Rows.Add below.
                foreach (string c in "deviceId enrollNumber hasPassword hasCard hasFingerPrint hasFace hasAccess previlege doorsInBio".Split(' '))
                    users.Columns.Add(c);
                users.Rows.Add(t.Id, 7, true, true, true, true, true, 99, 0);
                admin.Send(new SendUsersMessage_CS { Users = users }.GetByteListFromObject());

                Assert.True(admin.Receive<UserSavedInTerminal_SC>().Success);
                // The face row reaches the terminal as enroll number 7, face index 50 and length
                // 8.
                t.Expect("face 7 50 8");
                string dates;
                ((DeviceConnections.DeviceConnection)h.AcTrack.Devs.AllDevices[t.Id]).InbioData(0, "user", "Pin,StartTime,EndTime", "", "", out dates);
                // Schedule dates run from the day before to the day after its date, here now, so
                // the row reads 7 followed by yesterday and tomorrow as yyyyMMdd.
                Assert.Contains("7," + DateTime.Today.AddDays(-1).ToString("yyyyMMdd") + "," + DateTime.Today.AddDays(1).ToString("yyyyMMdd"), dates);
            }
        }

        // Employees.HasEmployeeAccess on Wednesday 2030-01-16, the employee's schedule there 09:00-11:00, tolerances 2 and 5 minutes.
        [Theory]
        [InlineData("", null)]
        [InlineData("unknown", "EMPLOYEE_IDENTIFY_FAILED")]
        [InlineData("UPDATE Employees SET enable = 0", "NO_WAY")]
        [InlineData("UPDATE Employees SET hasAccess = 0", "NO_WAY")]
        [InlineData("parking lot full", "AccessDenied")]
        [InlineData(Holiday, "ACCESS_DENIED_By_Time")]
        [InlineData(Holiday, null, true)]
        [InlineData(Vacation, "ACCESS_DENIED_By_Time")]
        [InlineData(Vacation, null, true)]
        [InlineData(Absence, "ACCESS_DENIED_By_Time")]
        [InlineData(Absence, null, true)]
        [InlineData("", null, false, "08:58")]
        [InlineData("", "OUT_SCHEDULE", false, "08:57")]
        [InlineData("", null, false, "11:05")]
        [InlineData("", "OUT_SCHEDULE", false, "11:06")]
        [InlineData("group schedule", null)]
        [InlineData("no schedule check", null, false, "07:00")]
        public void EmployeeAccessDecision(string setup, string reason, bool allow = false, string time = "10:00")
        {
            using (new Harness())
            {
                // The default 10:00 lies inside the 09:00-11:00 block; the other times test its
                // edges: 08:58 is 2 minutes early and still granted, 08:57 is 3 minutes early and
                // OUT_SCHEDULE, 11:05 is 5 minutes late and granted, 11:06 is not.
                DateTime date = DateTime.Parse("2030-01-16 " + time);
                string emp = Person("Employees", 5);
                // Only the group schedule row gives the block to group g; every other row gives it
                // to the employee.
                Schedule(setup == "group schedule" ? "Groups" : "Employees", setup == "group schedule" ? "g" : emp, "d", date, "09:00", "11:00");
                // Employee 5 is in group g in every row, so the group row differs only in who
                // holds the schedule.
                Harness.Sql("INSERT INTO Groups VALUES ('g', 'G', '01'); INSERT INTO EmployeesGroups VALUES (@p0, 'g')", emp);
                // The SQL setups run with @p0 the employee id and @p1 the date; the other setups
                // are plain words read in the call below.
                if (setup.StartsWith("INSERT") || setup.StartsWith("UPDATE"))
                    Harness.Sql(setup, emp, date);

                Employees employees = new Employees();
                // 99 is a number with no employee. allow is passed to the three flags after the
                // Doors object, and true is what lets the Holiday, Vacation and Absence rows
                // through. 2 and 5 are the tolerances, and no schedule check and parking lot full
                // each turn one flag to false.
                bool granted = employees.HasEmployeeAccess(setup == "unknown" ? 99 : 5, "d", date, 1, new Doors(), allow, allow, allow, false,
                    2, 5, setup != "no schedule check", setup != "parking lot full", -1, -1, -1, 0, "0", false);

                Decided(granted, reason, employees.EmpMoviments.InfoString, "EmployeeMoviments");
            }
        }

        // Visitors.HasVisitorAccess on Wednesday 2030-01-16 (antipassback on), the visit 2030-01-15..17, the visitor's schedule
        // there 09:00-11:00.
        [Theory]
        [InlineData("", null)]
        [InlineData("unknown", "NotVisitor")]
        [InlineData("UPDATE Visitors SET enable = 0", "NotVisitor")]
        [InlineData("UPDATE Visitors SET allowAccess = 0", "VisitorNotAllowedAccess")]
        [InlineData("UPDATE Visitors SET startDate = date(@p1, '+1 day')", "ACCESS_DENIED_By_Time")]
        [InlineData("UPDATE Visitors SET endDate = date(@p1, '-1 day')", "ACCESS_DENIED_By_Time")]
        [InlineData(Holiday, "ACCESS_DENIED_By_Time")]
        [InlineData(Holiday, null, true)]
        [InlineData("", "OUT_SCHEDULE", false, "11:01")]
        [InlineData("group schedule", null)]
        [InlineData(LastMove + "@p3)", "ACCESS_DENIED_DualEntry")]
        [InlineData(LastMove + "@p4)", null)]
        public void VisitorAccessDecision(string setup, string reason, bool allow = false, string time = "10:00")
        {
            using (new Harness())
            {
                // At 11:01, one minute past the block, the visitor is already OUT_SCHEDULE, where
                // the employee rows are still granted up to 11:05.
                DateTime date = DateTime.Parse("2030-01-16 " + time);
                string vis = Person("Visitors", 7);
                // The visit runs from the day before to the day after, so only the startDate and
                // endDate setups put the date outside it.
                Harness.Sql("UPDATE Visitors SET startDate = @p0, endDate = @p1", date.AddDays(-1), date.AddDays(1));
                Schedule(setup == "group schedule" ? "Groups" : "Visitors", setup == "group schedule" ? "g" : vis, "d", date, "09:00", "11:00");
                Harness.Sql("INSERT INTO VisitorsGroups VALUES (@p0, 'g')", vis);
                if (setup.StartsWith("INSERT") || setup.StartsWith("UPDATE"))
                    Harness.Sql(setup, vis, date, Granted, Oids.oidMovimentsDirectionEntry, Oids.oidMovimentsDirectionExit);

                Visitors visitors = new Visitors();
                // The door is an entry door: after a granted entry earlier that day another entry
                // is ACCESS_DENIED_DualEntry, while after an exit it is granted.
                bool granted = visitors.HasVisitorAccess(setup == "unknown" ? 99 : 7, "d", date, 1,
                    new Doors { DoorMovimentType = Oids.oidDoorMovimentTypeEntry }, allow, false, false, 0, 0, true, "", true, -1, false);

                Decided(granted, reason, visitors.VisitorMovs.InfoString, "VisitorMoviments");
            }
        }

        private const string Holiday = "INSERT INTO Holidays (idHolidays, holidayDate) VALUES ('h', date(@p1))";
        private const string Vacation = "INSERT INTO Vacations VALUES ('v', @p0, date(@p1), date(@p1))";
        private const string Absence = "INSERT INTO Absences VALUES ('a', @p0, @p1, @p1)";
        // The visitor's last granted movement, earlier that day, entry (@p3) or exit (@p4).
        private const string LastMove = "INSERT INTO VisitorMoviments (idMovimentsVisitors, idVisitors, date, movimentType, idMovimentsDirection) VALUES ('m', @p0, date(@p1), @p2, ";

        /// <summary>
        /// A null reason means granted. Otherwise the reason must be a MovInfoString name, so
        /// OUT_SCHEDULE is parsed into MovInfoString.OUT_SCHEDULE, and its text must equal the info
        /// string the call left. The table must then hold exactly one row with that text, of the
        /// granted or denied type to match.
        /// </summary>
        private static void Decided(bool granted, string reason, string info, string table)
        {
            Assert.Equal(reason == null, granted);
            Assert.Equal(Moviments.GetMovInfoString(reason == null ? Moviments.MovInfoString.AccessGranted
                : (Moviments.MovInfoString)Enum.Parse(typeof(Moviments.MovInfoString), reason)), info);
            Assert.Equal(new[] { granted ? Granted : Denied }, Column("SELECT movimentType FROM " + table + " WHERE infoString = @p0", info));
        }

        // Starts the program; returns an admin client the server knows, once the terminal is connected.
        private static AdminClient Open(Harness h, Terminal t)
        {
            // The Suprema server is one object per process: drop the handlers of earlier tests' programs.
            typeof(SupremaServer.Server).GetField("OnLogEvent", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(typeof(SupremaServer.Server).GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), null);
            // Setting the field-like event's backing field to null drops every subscriber at once,
            // so any handlers Start adds are the only ones on the shared server.
            h.Start();
            AdminClient admin = h.Admin();
            // Asks for the terminal's status and waits until it is reported online, so the lines
            // the test sends next reach a connected terminal.
            admin.Command(CommandType.GetStatusDevice, t.Id);
            Assert.True(admin.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
            return admin;
        }

        // An employee or visitor (password 4321); given a device, with a schedule there all day today.
        private static string Person(string table, int number, string idDevice = null)
        {
            // A fresh Guid per person keeps the ids unique when one test adds several people.
            string id = Guid.NewGuid().ToString();
            Harness.Sql("INSERT INTO " + table + " (id" + table + ", number, name, password) VALUES (@p0, @p1, @p2, '4321')",
                id, number, table.TrimEnd('s') + " " + number);
            if (idDevice != null)
                Schedule(table, id, idDevice, DateTime.Now, "00:00", "23:59");
            return id;
        }

        // A time zone with one block on the weekday of date, given to the owner (table Employees, Visitors or Groups) on the
        // device from the day before to the day after.
        private static void Schedule(string owners, string idOwner, string idDevice, DateTime date, string start, string stop)
        {
            // One Guid is the time zone id in all three rows. DayOfWeek as int gives 0 for Sunday,
            // so Wednesday 2030-01-16 gets block day 3. The owner table name is joined with
            // Schedules, as in GroupsSchedules.
            Harness.Sql("INSERT INTO TimeZones VALUES (@p0, 1, 'tz'); INSERT INTO TimeZonesBlocks VALUES (@p0, @p1, @p2, @p3); INSERT INTO " + owners +
                "Schedules VALUES (@p4, @p5, @p0, @p6, @p7)", Guid.NewGuid().ToString(), (int)date.DayOfWeek, start, stop, idOwner, idDevice, date.AddDays(-1), date.AddDays(1));
        }

        // Door 1 of the device: an entry, relay 1 opens it, relay 2 signals a denial.
        private static void Door(string idDevice, string idDoor = "d1")
        {
            // The parameters are out of column order: the door id is @p4 and fills the first
            // column, and the device @p0 comes second.
            Harness.Sql("INSERT INTO Doors VALUES (@p4, @p0, 1, 'Porta', @p1, @p2, @p3)", idDevice, Oids.oidDoorMovimentTypeEntry, Oids.oidRelay1, Oids.oidRelay2, idDoor);
        }

        private static string[] Column(string sql, params object[] args)
        {
            // The values are read as text from the first column, in the row order the query gives.
            DataTable dt = Harness.Query(sql, args);
            string[] values = new string[dt.Rows.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = dt.Rows[i][0].ToString();
            return values;
        }
    }
}

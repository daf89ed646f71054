/*
 * Drives the running server as an admin client would: each test seeds rows, adds a simulated
 * terminal, starts the harness, waits until the terminal receives a message beginning "time ",
 * then sends commands through AdminClient and checks both the lines the terminal receives and the
 * typed replies read back. The helpers seed employees and visitors, count link rows per device,
 * reach the server's own connection object for a terminal to preload or inspect it, encode a
 * SendUsersMessage and switch the FCP setting. Replies are read in arrival order, so a command
 * that gets no reply leaves the next read to the following command.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using AccessLogic.AccessDevices;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    // The admin client's terminal commands over TCP (TCP_MessagesManager → DeviceManager → terminal).
    public class AdminCommandTests
    {
        /// <summary>
        /// Start date of the seeded schedules and the visitor's requisition date.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// Inserts an employee with a full name and a separate devicename, the shorter name the
        /// terminal is expected to receive, and returns the new id.
        /// </summary>
        private static string Employee(int number, string name, string deviceName)
        {
            string id = Guid.NewGuid().ToString();
            Harness.Sql("INSERT INTO Employees (idEmployees, number, name, devicename) VALUES (@p0, @p1, @p2, @p3)", id, number, name, deviceName);
            return id;
        }

        private static string Visitor(int number, string name)
        {
            string id = Guid.NewGuid().ToString();
            Harness.Sql("INSERT INTO Visitors (idVisitors, number, name) VALUES (@p0, @p1, @p2)", id, number, name);
            return id;
        }

        /// <summary>
        /// The table name is concatenated into the query, so callers pass fixed table names; the
        /// cast to long needs the provider to return COUNT as a 64-bit integer.
        /// </summary>
        private static long Count(string table, string idDevice)
        {
            return (long)Harness.Query("SELECT COUNT(*) AS n FROM " + table + " WHERE idDevices = @p0", idDevice).Rows[0]["n"];
        }

        // The terminal's own memory (the stand-in the server drives).
        private static DeviceConnection Memory(Harness h, string idDevice)
        {
            // Taken from the started program's device table rather than a new Devices, so reads
            // and writes hit the same connection object the server uses.
            return (DeviceConnection)h.AcTrack.Devs.AllDevices[idDevice];
        }

        // A SendUsersMessage: rows of (deviceId, enrollNumber, previlege), every credential asked for but the face.
        private static byte[] UsersMessage(params object[] rows)
        {
            // Columns are added without a type, so DataTable stores every value as a string.
            DataTable users = new DataTable("users");
            foreach (string c in "deviceId enrollNumber hasPassword hasCard hasFingerPrint hasFace hasAccess previlege doorsInBio".Split(' '))
                users.Columns.Add(c);
            // Arguments are consumed three at a time, so their count must be a multiple of three;
            // e.g. (id, 5, 0, id, 6, 99) gives enroll 5 with privilege 0 and enroll 6 with
            // privilege 99, each with doorsInBio 0.
            for (int i = 0; i < rows.Length; i += 3)
                users.Rows.Add(rows[i], rows[i + 1], true, true, true, false, true, rows[i + 2], 0);
            // Serialized by the message itself, so admin.Send passes the bytes as they are.
            return new SendUsersMessage_CS { Users = users }.GetByteListFromObject();
        }

        // Sets the program's FCP flag in this process's configuration (App.config keeps it off), through Mono's config system.
        private static void Fcp(bool on)
        {
            // Reads the private static configSystem field of ConfigurationManager and then its
            // non-public Configuration property; if either name is absent the reflection call
            // returns null and the next call throws.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            // Removing first keeps a second switch-on from adding a duplicate key; the change
            // holds for the whole process, so callers restore it in a finally block.
            config.AppSettings.Settings.Remove("FCP");
            if (on) config.AppSettings.Settings.Add("FCP", "true");
        }

        [Fact]
        public void StatusConnectAndDisconnectFollowTheTerminal()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                // Waits until the server has reached the terminal before any admin command is
                // sent.
                t.Expect("time ");
                AdminClient admin = h.Admin();
                // Filtering by DeviceId skips status messages about other devices.
                admin.Command(CommandType.GetStatusDevice, t.Id);
                Assert.True(admin.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
                admin.Command(CommandType.Disconnect, t.Id); // no reply of its own: the stand-in's Disconnect() raises no event
                // Disconnect sends no reply, so the next status reply read is the answer to this
                // request.
                admin.Command(CommandType.GetStatusDevice, t.Id);
                Assert.False(admin.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
                // The reply read next comes from the terminal's connect event, not from the
                // command itself.
                admin.Command(CommandType.Connect, t.Id); // announced by the terminal's OnConnect
                Assert.True(admin.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
                Assert.True(Memory(h, t.Id).Connected);
            }
        }

        [Fact]
        public void OfflineMovimentsAreImportedOnceAndSentWithTheLastFlagged()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();
                admin.Command(CommandType.GetOfflineMoviments, t.Id);
                // With no logs the reply is a lone terminator: enroll number -1 with Last set.
                OfflineMoviments_SC empty = admin.Receive<OfflineMoviments_SC>();
                Assert.True(empty.EnrollNumber == -1 && empty.Last);

                t.Send("verify 7 0 1");
                t.Send("verify 8 1 1");
                DeviceConnection memory = Memory(h, t.Id);
                // Polls the terminal up to 100 times at 50 ms, about 5 seconds, until both
                // verifications are logged, so the command below finds them.
                for (int i = 0; i < 100 && memory.GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows.Count < 2; i++)
                    System.Threading.Thread.Sleep(50);
                admin.Command(CommandType.GetOfflineMoviments, t.Id);
                // Each log arrives as its own message in log order, and only the last one carries
                // Last.
                OfflineMoviments_SC first = admin.Receive<OfflineMoviments_SC>(), second = admin.Receive<OfflineMoviments_SC>();
                Assert.Equal(new[] { 7, 8 }, new[] { first.EnrollNumber, second.EnrollNumber });
                Assert.Equal(new[] { 0, 1 }, new[] { first.InOutMode, second.InOutMode });
                Assert.True(!first.Last && second.Last);
                Assert.Equal(2, Count("MovimentsFromDevice", t.Id));

                // A repeated request gets the -1 terminator and the table keeps 2 rows, so
                // imported logs are neither resent nor stored twice.
                admin.Command(CommandType.GetOfflineMoviments, t.Id);
                Assert.Equal(-1, admin.Receive<OfflineMoviments_SC>().EnrollNumber);
                Assert.Equal(2, Count("MovimentsFromDevice", t.Id));
            }
        }

        [Fact]
        public void GetUsersSendsEachTerminalUserWithTheNameFromTheDatabase()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                Employee(5, "Ana Silva", "Ana");
                Visitor(6, "Rui Costa");
                h.Start();
                t.Expect("time ");
                DeviceConnection memory = Memory(h, t.Id);
                // Only user 5 gets a card number; 5 and 6 match the seeded employee and visitor
                // numbers and 9 matches nothing.
                foreach (int number in new[] { 5, 6, 9 })
                    memory.SetUserInfo(number, "", "", 0, true, number == 5 ? "12345" : "", true, "", "", "");
                AdminClient admin = h.Admin();
                admin.Command(CommandType.GetUsers, t.Id + ";0");
                // One reply per terminal user; the name is the employee's full name rather than
                // its devicename, and an unknown number gets an empty name.
                UsersOnTerminal_SC[] users = Enumerable.Range(0, 3).Select(i => admin.Receive<UsersOnTerminal_SC>()).ToArray();
                Assert.Equal(new[] { 5, 6, 9 }, users.Select(u => u.EnrollNumber));
                Assert.Equal(new[] { "Ana Silva", "Rui Costa", "" }, users.Select(u => u.Name));
                Assert.Equal("12345", users[0].Card);
                Assert.Equal(new[] { false, false, true }, users.Select(u => u.LastUser));

                // FCP: the nameless last user is queued for deletion, and the list still ends with a last-flagged message
                Fcp(true);
                try
                {
                    admin.Command(CommandType.GetUsers, t.Id + ";0");
                    users = Enumerable.Range(0, 3).Select(i => admin.Receive<UsersOnTerminal_SC>()).ToArray();
                    // With FCP on, user 9, found in neither table, is sent as enroll number -1 yet
                    // still flagged last, and its number is written to EmployeesToDelete.
                    Assert.Equal(new[] { 5, 6, -1 }, users.Select(u => u.EnrollNumber));
                    Assert.Equal(new[] { false, false, true }, users.Select(u => u.LastUser));
                    Assert.Equal(1, Harness.Query("SELECT number FROM EmployeesToDelete WHERE number = 9").Rows.Count);
                }
                finally
                {
                    Fcp(false);
                }
            }
        }

        [Fact]
        public void SendUsersWritesEmployeeAndVisitorToTheTerminalAndLinksThem()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                string idEmployee = Employee(5, "Ana Silva", "Ana");
                string idVisitor = Visitor(6, "Rui Costa");
                string idTimeZone = Guid.NewGuid().ToString(), end = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd");
                Harness.Sql("INSERT INTO TimeZones (idTimeZones, numberTimeZones, name) VALUES (@p0, 3, 'Dia')", idTimeZone);
                // Both schedules run from today for 30 days on time zone number 3, which shows up
                // in the usertz line and the per-user dates checked below.
                Harness.Sql("INSERT INTO EmployeesSchedules VALUES (@p0, @p1, @p2, @p3, @p4)", idEmployee, t.Id, idTimeZone, Today, end);
                Harness.Sql("INSERT INTO VisitorsSchedules VALUES (@p0, @p1, @p2, @p3, @p4)", idVisitor, t.Id, idTimeZone, Today, end);
                Harness.Sql("INSERT INTO Cards (idCards, idEmployees, number) VALUES (@p0, @p1, '12345')", Guid.NewGuid().ToString(), idEmployee);
                Harness.Sql("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber, requisitionDate) VALUES (@p0, @p1, '777', @p2)",
                    Guid.NewGuid().ToString(), idVisitor, Today);
                // The length 8 from tmpLength is what the finger line reports.
                Harness.Sql("INSERT INTO FingerPrints (idFingerPrints, idEmployees, idFingerPrintType, fingerIndex, tmpData, tmpLength) VALUES (@p0, @p1, @p2, 3, 'AQIDBA==', 8)",
                    Guid.NewGuid().ToString(), idEmployee, AccessUtils.Oids.oidFingerPrintTypeZK);
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();
                // One employee and one visitor; the visitor's privilege 99 still saves
                // successfully.
                admin.Send(UsersMessage(t.Id, 5, 0, t.Id, 6, 99));

                // Terminal lines come in this order: the employee with card 12345 and its
                // devicename, its finger 3 of length 8, its time zone 3, then the visitor with
                // requisition card 777 and its name cut to eight characters.
                Assert.Equal("user 5 0 1 12345 Ana", t.Expect("user 5 "));
                Assert.Equal("finger 5 3 8", t.Expect("finger 5 "));
                Assert.Equal("usertz 5 3", t.Expect("usertz 5 "));
                Assert.Equal("user 6 0 1 777 Rui Cost", t.Expect("user 6 "));
                // One reply per user, then a final message with enroll number 0 that alone carries
                // Last.
                UserSavedInTerminal_SC[] saved = Enumerable.Range(0, 3).Select(i => admin.Receive<UserSavedInTerminal_SC>()).ToArray();
                Assert.Equal(new[] { 5, 6, 0 }, saved.Select(s => s.EnrollNumber));
                Assert.True(saved.All(s => s.Success));
                Assert.Equal(new[] { false, false, true }, saved.Select(s => s.Last));

                // dates receives the terminal's user table as text; each pin must appear with
                // start and end as yyyyMMdd, e.g. "5," then today, a comma and today plus 30 days.
                string dates, period = DateTime.Today.ToString("yyyyMMdd") + "," + DateTime.Today.AddDays(30).ToString("yyyyMMdd");
                Memory(h, t.Id).InbioData(0, "user", "Pin,StartTime,EndTime", "", "", out dates);
                Assert.Contains("5," + period, dates);
                Assert.Contains("6," + period, dates);
                // Sending also records one link row per person for this device.
                Assert.Equal(1, Count("EmployeesDevices", t.Id));
                Assert.Equal(1, Count("VisitorsDevices", t.Id));
            }
        }

        [Fact]
        public void DeleteUsersAndDeleteAdminChangeTheTerminalAndTheLinks()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                string idEmployee = Employee(5, "Ana Silva", "Ana");
                string idVisitor = Visitor(6, "Rui Costa");
                h.Start();
                t.Expect("time ");
                DeviceConnection memory = Memory(h, t.Id);
                foreach (int number in new[] { 5, 6, 9 })
                    memory.SetUserInfo(number, "", "", number == 9 ? 14 : 0, true, "", true, "", "", "");
                // Link rows are created directly so the deletes have links to remove.
                new Devices().AddUserToDevice(t.Id, idEmployee, 0, 0, 0, 0, 0, 0, 0, 1, 5);
                new Devices().AddVisitorToDevice(idVisitor, t.Id, 0, 0, 0, 0, 0, 0, 0, 1, 6);
                AdminClient admin = h.Admin();

                foreach (int number in new[] { 5, 6 })
                {
                    admin.Command(CommandType.DeleteUsers, t.Id + ";" + number);
                    // Each delete reaches the terminal as a deluser line with the number followed
                    // by 12 and gets a single reply marked Last.
                    Assert.Equal("deluser " + number + " 12", t.Expect("deluser "));
                    UserDeletedFromTerminal_SC deleted = admin.Receive<UserDeletedFromTerminal_SC>();
                    Assert.True(deleted.EnrollNumber == number && deleted.Success && deleted.Last);
                }
                // Deleting also removes the employee and visitor links for this device.
                Assert.Equal(0, Count("EmployeesDevices", t.Id) + Count("VisitorsDevices", t.Id));
                admin.Command(CommandType.DeleteUsers, t.Id + ";5"); // no longer on the terminal
                Assert.False(admin.Receive<UserDeletedFromTerminal_SC>().Success);

                admin.Command(CommandType.DeleteAdmin, t.Id);
                t.Expect("clearadmins");
                Assert.True(admin.Receive<AdminDeletedFromTerminal_SC>().Success);
                // Clearing admins keeps user 9 but resets its privilege to 0; the enroll number is
                // compared as a string and the privilege as an int.
                DataRow left = memory.GetAllUserInfo(false, false, false).Rows.Cast<DataRow>().Single();
                Assert.Equal("9", left["dwEnrollNumber"]);
                Assert.Equal(0, left["privilege"]);
            }
        }

        [Fact]
        public void StartEnrollAndReadCardReturnWhatTheTerminalAnswered()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();
                // Forty bytes 0, 3, 6 up to 117, sent Base64-encoded as the terminal's answer.
                byte[] template = Enumerable.Range(0, 40).Select(i => (byte)(i * 3)).ToArray();
                admin.Command(CommandType.StartEnroll, t.Id);
                t.Expect("enroll ");
                t.Send("template " + Convert.ToBase64String(template));
                Assert.Equal(template, admin.Receive<UserEnrollInTerminal_SC>().Template);
                admin.Command(CommandType.ReadCard, t.Id);
                t.Expect("readcard");
                t.Send("card 4242");
                Assert.Equal("4242", admin.Receive<ReadCardInTerminal_SC>().Card);
            }
        }

        // An unknown device id or a terminal that does not answer: every command gets its negative answer.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnknownOrOfflineTerminalGetsTheFailedAnswers(bool offlineRow)
        {
            using (Harness h = new Harness())
            {
                // A fresh id: with offlineRow false no device row exists; with true the row points
                // at a free port where no terminal answers.
                string id = Guid.NewGuid().ToString();
                if (offlineRow)
                    Harness.AddDevice(id, "ZkIclock", "zkBiO", Harness.FreePort());
                h.Start();
                AdminClient admin = h.Admin();
                admin.Command(CommandType.GetOfflineMoviments, id);
                OfflineMoviments_SC mov = admin.Receive<OfflineMoviments_SC>();
                Assert.True(mov.EnrollNumber == -1 && mov.Last);
                admin.Command(CommandType.DeleteUsers, id + ";5");
                Assert.False(admin.Receive<UserDeletedFromTerminal_SC>().Success);
                admin.Command(CommandType.DeleteAdmin, id);
                Assert.False(admin.Receive<AdminDeletedFromTerminal_SC>().Success);
                admin.Command(CommandType.StartEnroll, id);
                // A failed enroll still answers, with a zero-filled template of 768 bytes.
                Assert.Equal(new byte[768], admin.Receive<UserEnrollInTerminal_SC>().Template);
                admin.Command(CommandType.ReadCard, id);
                Assert.Equal("", admin.Receive<ReadCardInTerminal_SC>().Card);
                // A failed send gives a failed reply for user 5 followed by the Last-flagged final
                // message.
                admin.Send(UsersMessage(id, 5, 0));
                Assert.False(admin.Receive<UserSavedInTerminal_SC>().Success);
                Assert.True(admin.Receive<UserSavedInTerminal_SC>().Last);
                // Status and the user listing are checked only when the device row exists.
                if (offlineRow)
                {
                    admin.Command(CommandType.GetStatusDevice, id);
                    Assert.False(admin.Receive<StatusDevice_SC>(s => s.DeviceId == id).IsOnline);
                    admin.Command(CommandType.GetUsers, id + ";0");
                    UsersOnTerminal_SC terminator = admin.Receive<UsersOnTerminal_SC>();
                    Assert.True(terminator.EnrollNumber == -1 && terminator.LastUser);
                }
            }
        }

        // Enroll number 0 is no user: DeleteUsers gets no answer and SendUsersMessage only the final message.
        [Fact]
        public void ZeroEnrollNumberIsSkipped()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();
                // Enroll 0 gets no reply, so the next reply read belongs to user 5.
                admin.Command(CommandType.DeleteUsers, t.Id + ";0");
                admin.Command(CommandType.DeleteUsers, t.Id + ";5");
                Assert.Equal(5, admin.Receive<UserDeletedFromTerminal_SC>().EnrollNumber);
                Assert.Equal("deluser 5 12", t.Expect("deluser "));
                admin.Send(UsersMessage(t.Id, 0, 0));
                UserSavedInTerminal_SC saved = admin.Receive<UserSavedInTerminal_SC>();
                // The skipped user yields only the final message, enroll 0 with Last, and no user
                // line reaches the terminal.
                Assert.True(saved.Last && saved.EnrollNumber == 0);
                Assert.False(t.Got("user "));
            }
        }
    }
}

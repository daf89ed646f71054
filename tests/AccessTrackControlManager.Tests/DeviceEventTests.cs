/*
 * Tests terminal events from end to end. Each test makes a Harness on a fresh database and inserts
 * rows for devices, people, gates, zones and lots with Sql. Start then builds the server over
 * those rows. The test then sends text lines as a Terminal and checks three things: the lines the
 * terminals get back, the messages admin clients get, and the rows written. Person, Gate and Hours
 * build the fixture rows. Value polls for up to 10 s for a row the server writes after an event.
 * Most rows go in before Start; a few are changed afterwards to alter what a later event sees.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AccessLogic.AccessEntities;
using TCP_Messages.ServerToClientMessages;
using Xunit;
using static AccessTrackControlManager.Tests.Harness;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;
using Oids = AccessUtils.Oids;

namespace AccessTrackControlManager.Tests
{
    // Terminal events through DeviceManager as BuildDeviceList wires it.
    public class DeviceEventTests
    {
        /// <summary>
        /// Computed once when the class loads, e.g. "Monday"; Hours appends it to the per-day Gates
        /// column names.
        /// </summary>
        private static readonly string Today = DateTime.Now.DayOfWeek.ToString();
        /// <summary>
        /// The moviment type ids the assertions compare with OnlineMoviments_SC.IdMovimentType and
        /// the stored movimentType.
        /// </summary>
        private static readonly string Granted = Oids.oidMovimentsTypeAccessGranted, Denied = Oids.oidMovimentsTypeAccessDenied; // An employee or visitor (table Employees / Visitors) allowed on the device all day, every day.
        private static string Person(string table, int number, string idDevice)
        {
            // One id serves as the person's id, the time zone id and the schedule id, so each
            // person gets a private time zone that nobody else shares.
            string id = Guid.NewGuid().ToString();
            // The id column is formed from the table name, e.g. "idEmployees"; number is what
            // terminals send and what the admin messages report back.
            Sql("INSERT INTO " + table + " (id" + table + ", number, name) VALUES (@p0, @p1, 'P')", id, number);
            Sql("INSERT INTO TimeZones VALUES (@p0, 1, 'all')", id);
            // One block for each day index 0 to 6, from 00:00 to 23:59, so the person is allowed
            // at any minute of any day.
            for (int d = 0; d < 7; d++) Sql("INSERT INTO TimeZonesBlocks VALUES (@p0, @p1, '00:00', '23:59')", id, d);
            // The schedule table is the table name plus "Schedules"; the window runs from
            // yesterday to tomorrow, so today always falls inside it.
            Sql("INSERT INTO " + table + "Schedules VALUES (@p0, @p1, @p0, @p2, @p3)", id, idDevice, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
            return id;
        }

        // The gate read by the device: relay 1 of the device opens it, relay 2 closes it.
        private static void Gate(string idDevice, string set = null)
        {
            // The gate row takes the device's id as its own, and the same device both opens it on
            // relay 1 and closes it on relay 2.
            Sql("INSERT INTO Gates (idGates, idDevices, idDeviceOpen, relayOpen, idDeviceClose, relayClose) VALUES (@p0, @p0, @p0, @p1, @p0, @p2)",
                idDevice, Oids.oidRelay1, Oids.oidRelay2);
            // set is a raw SQL assignment list, such as an Hours result or an idMovimentsDirection
            // value, applied to this device's gate.
            if (set != null) Sql("UPDATE Gates SET " + set + " WHERE idDevices = @p0", idDevice);
        }

        /// <summary>
        /// On a Monday, Hours("23:59:59") gives "openMonday = 1, openGateTimeMonday = '00:00:00',
        /// closeGateTimeMonday = '23:59:59'"; with "00:00:01" today's hours are already over.
        /// </summary>
        private static string Hours(string close)
        {
            return "open" + Today + " = 1, openGateTime" + Today + " = '00:00:00', closeGateTime" + Today + " = '" + close + "'";
        }

        // The first value of the query, waited for up to 10 s.
        private static object Value(string sql, params object[] args)
        {
            // 100 tries with a 100 ms sleep after each failed one give the 10 s; the sleep sits in
            // the iterator clause, so a hit returns at once.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                DataTable t = Query(sql, args);
                // A NULL first column counts as not yet written, so polling goes on.
                if (t.Rows.Count > 0 && t.Rows[0][0] != DBNull.Value) return t.Rows[0][0];
            }
            // Thrown as an xUnit exception so the test fails with the query text.
            throw new Xunit.Sdk.XunitException("no value for " + sql);
        }

        [Fact]
        public void KimaldiButtonsPrintAVisitorTicketAndRaiseTheEmergencyAlert()
        {
            using (Harness h = new Harness())
            {
                // The same string is given as both devicesType and deviceType.
                Terminal k = h.AddTerminal("ControlCardKimaldi", "ControlCardKimaldi");
                // A unique printer name keeps each run's output file, printer + ".txt", apart from
                // the others.
                string template = Path.GetTempFileName(), printer = "printer-" + Guid.NewGuid();
                File.WriteAllText(template, "BILHETE");
                // The DevicesTickets row reuses the device id and maps button 1 to the printer and
                // the template file written above.
                Sql("INSERT INTO DevicesTickets (idDevicesTickets, idDevices, printerDriver, printerNameButton1, templateLocation) VALUES (@p0, @p0, 'drv', @p1, @p2)",
                    k.Id, printer, template);
                h.Start();
                k.Send("button 1");
                // Value waits for the ticket row; the test expects this exact ticket number for
                // this device and then a visitor whose name is that same number.
                object idVisitor = Value("SELECT idVisitors FROM VisitorsPrintTickets WHERE ticketNumber = '5600000000007' AND idDevices = @p0", k.Id);
                Assert.Equal("5600000000007", Value("SELECT name FROM Visitors WHERE idVisitors = @p0", idVisitor));
                // The printed file is expected to hold the template text, a newline, then BARCODE
                // and the ticket number.
                Assert.Contains("BILHETE\nBARCODE 5600000000007", File.ReadAllText(printer + ".txt"));
                File.Delete(printer + ".txt");
                // A second button code is expected to raise an alert whose message contains the
                // word below.
                k.Send("button 1000");
                Assert.Contains("emergência", (string)Value("SELECT message FROM DevicesAlerts WHERE idDevices = @p0", k.Id));
            }
        }

        [Fact]
        public void ParkingSensorsCountSuccessiveVehiclesWithinTheLotBounds()
        {
            using (Harness h = new Harness())
            {
                // Extra column pair passed to AddDevice: it sets isParkingLotControler to 1 on
                // this device's row.
                Terminal k = h.AddTerminal("ControlCardKimaldi", "ControlCardKimaldi", "isParkingLotControler", 1);
                // Capacity 2 and starting occupation 0, matching the MaxCapacity and counts
                // asserted below.
                Sql("INSERT INTO ParkingLots VALUES ('lot', 'P', 2, 0)");
                // Input 1 is the entry sensor and input 2 the exit sensor, both for this device
                // and lot.
                Sql("INSERT INTO ParkingLotSensors VALUES ('s1', @p0, 'lot', 1, 'Entry'), ('s2', @p0, 'lot', 2, 'Exit')", k.Id);
                h.Start();
                AdminClient admin = h.Admin(); // An exit from the empty lot is ignored; the third car into the full lot (2) is counted all the same.
                // Each pulse is followed by an all-off line. The ten lines give exit, entry,
                // entry, entry, exit, which trace as 0 (ignored), 1, 2, 3 and back to 2.
                foreach (string inputs in new[] { "0 1", "0 0", "1 0", "0 0", "1 0", "0 0", "1 0", "0 0", "0 1", "0 0" })
                    k.Send("inputs " + inputs + " 0 0");
                foreach (int count in new[] { 1, 2, 3, 2 })
                {
                    ParkingLotCount_SC m = admin.Receive<ParkingLotCount_SC>();
                    Assert.Equal(new object[] { "lot", 2, count }, new object[] { m.IdParkingLot, m.MaxCapacity, m.ActualOcupation });
                }
                // Nothing more may arrive within 1.5 s, so the ignored exit produced no count
                // message.
                Assert.Throws<Xunit.Sdk.XunitException>(() => admin.Receive<ParkingLotCount_SC>(null, 1500));
                // SQLite returns integers as long, hence 2L; the stored occupation equals the last
                // count sent.
                Assert.Equal(2L, Value("SELECT actualOcupation FROM ParkingLots"));
            }
        }

        [Fact]
        public void EmployeePlateOpensTheGateAndKeepsTheImage()
        {
            using (Harness h = new Harness())
            {
                Terminal lpr = h.AddTerminal("Undefined", "LPR_Inbio");
                // The gate is marked as an entry gate, so the plate read is recorded as an entry.
                Gate(lpr.Id, "idMovimentsDirection = '" + Oids.oidMovimentsDirectionEntry + "'");
                string emp = Person("Employees", 7, lpr.Id), image = Path.GetTempFileName();
                // The plate is stored with dashes, but the terminal reports it without them; the
                // test expects the two to match.
                Sql("INSERT INTO Plates (idPlates, plate, idEmployees) VALUES ('pl', 'AA-11-BB', @p0)", emp);
                File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
                h.Start();
                AdminClient admin = h.Admin();
                // The plate line carries the plate read and the path of the image file.
                lpr.Send("plate AA11BB " + image);
                // Relay 1 is the gate's open relay, as set up by Gate.
                lpr.Expect("relay 1 on");
                OnlineMoviments_SC m = admin.Receive<OnlineMoviments_SC>();
                Assert.Equal(new[] { "7", Granted }, new[] { m.Number, m.IdMovimentType });
                DataRow row = Query("SELECT * FROM LprImages").Rows[0];
                // The LprImages row keeps the plate as read, the employee and the id of the
                // movement just written.
                Assert.Equal(new[] { "AA11BB", emp, Value("SELECT idMovimentsEmployees FROM EmployeeMoviments") }, new[] { row["plate"], row["idEmployees"], row["idMoviments"] });
                Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])row["image"]);
                // The image file is expected to be removed once its bytes are stored in the row.
                Assert.False(File.Exists(image));
            }
        }

        [Fact]
        public void PeopleCountSwitchesTheZoneRelayWhenTheZoneFillsAndFrees()
        {
            using (Harness h = new Harness())
            {
                Terminal counter = h.AddTerminal("Undefined", "LPR_OtherDevices");
                // The second device exists only as a row; nothing listens on its port, so it adds
                // to the zone only through its CountPeople row.
                string other = Guid.NewGuid().ToString();
                AddDevice(other, "Undefined", "LPR_OtherDevices", FreePort());
                // Zone capacity 5, with relay 2 of the counter terminal switched when the zone
                // fills or frees.
                Sql("INSERT INTO AccessZones (idAccessZones, maxCapacity, idDevicesRelayControl, relayNumber) VALUES ('z', 5, @p0, 2)", counter.Id);
                Sql("INSERT INTO AccessZonesDevices VALUES ('z', @p0), ('z', @p1)", counter.Id, other);
                // The other device's stored count: 3 people inside.
                Sql("INSERT INTO CountPeople VALUES ('c1', @p0, 3, 0, 'x', @p1)", other, DateTime.Now);
                h.Start();
                counter.Send("count 3 1"); // 2 here + 3 on the other device: the zone is full
                counter.Expect("relay 2 on");
                // Value polls until the zone's stored status shows it full.
                Value("SELECT 1 FROM AccessZones WHERE lastOpenCloseStatus = 1");
                counter.Send("count 4 1"); // still full: the relay is not switched again
                // Got waits 1.5 s and consumes lines; a second "relay 2 on" here would mean the
                // relay switched although the state did not change.
                Assert.False(counter.Got("relay 2 on"));
                counter.Send("count 4 3"); // 4: free again
                // Freeing the zone also shows up as "relay 2 on"; only lastOpenCloseStatus below
                // tells the two states apart.
                counter.Expect("relay 2 on");
                Value("SELECT 1 FROM AccessZones WHERE lastOpenCloseStatus = 0");
                // Each count line the counter sent is stored as its own row: three lines, three
                // rows.
                Assert.Equal(3L, Value("SELECT COUNT(*) FROM CountPeople WHERE idDevices = @p0", counter.Id));
            }
        }

        [Fact]
        public void UhfTagAndReaderSchedulesOpenAndCloseTheGates()
        {
            using (Harness h = new Harness())
            {
                // Two UHF terminals that differ only in devicesType.
                Terminal uhf = h.AddTerminal("Undefined", "UHFReader"), reader = h.AddTerminal("PN_RU3000", "UHFReader");
                Terminal panel = h.AddTerminal("InbioPlus", "BioFaceXPro2"); // a panel with a gate starts the Inbio reader timer
                // An entry door on the first UHF terminal, so its tag reads count as entries.
                Sql("INSERT INTO Doors (idDoors, idDevices, doorNumber, idDoorMovimentType) VALUES ('d1', @p0, 1, @p1)", uhf.Id, Oids.oidDoorMovimentTypeEntry);
                // Both UHF gates are open all of today, from 00:00:00 to 23:59:59.
                Gate(uhf.Id, Hours("23:59:59"));
                Gate(reader.Id, Hours("23:59:59"));
                Gate(panel.Id);
                // Tag E2001 belongs to employee 8, whom Person allows on the first UHF terminal
                // all day.
                Sql("INSERT INTO EmployeesTags VALUES ('t', @p0, 'E2001')", Person("Employees", 8, uhf.Id));
                h.Start();
                AdminClient admin = h.Admin();
                uhf.Send("schedule"); // within today's hours: opened
                uhf.Expect("relay 1 on");
                uhf.Send("tag E2001");
                // The tag read opens relay 1 again, separately from the schedule opening above.
                uhf.Expect("relay 1 on");
                OnlineMoviments_SC m = admin.Receive<OnlineMoviments_SC>();
                Assert.Equal(new[] { "8", Granted }, new[] { m.Number, m.IdMovimentType });
                // 15 s, longer than the 10 s default, leaves time for a timer tick.
                reader.Expect("relay 1 on", 15000); // opened by the timer
                // Moving today's close to one second past midnight puts the current time after it.
                Sql("UPDATE Gates SET " + Hours("00:00:01") + " WHERE idDevices = @p0", uhf.Id);
                uhf.Send("schedule"); // today's hours are over: closed
                uhf.Expect("relay 2 on");
            }
        }

        [Fact]
        public void InbioTriggerUnlocksTheOtherPanelsOfTheZone()
        {
            using (Harness h = new Harness())
            {
                // Three panels; a and b share a zone, c is in another.
                Terminal a = h.AddTerminal("Inbio460", "BioFaceXPro2"), b = h.AddTerminal("Inbio260", "BioFaceXPro2"), c = h.AddTerminal("Inbio460", "BioFaceXPro2");
                // a and b go into zone z1, c into zone z2.
                Sql("INSERT INTO AccessZonesDevices VALUES ('z1', @p0), ('z1', @p1), ('z2', @p2)", a.Id, b.Id, c.Id);
                // b is listed twice, so it gets two door rows. The subquery numbers each device's
                // rows from 1, so a gets door 1, b gets doors 1 and 2, and c gets door 1.
                foreach (Terminal t in new[] { a, b, b, c })
                    Sql("INSERT INTO DevicesInbioConfigurations (idDevicesInbioConfigurations, idDevices, doorNumber) " +
                        "VALUES (@p0, @p1, (SELECT COUNT(*) + 1 FROM DevicesInbioConfigurations WHERE idDevices = @p1))", Guid.NewGuid().ToString(), t.Id);
                h.Start();
                a.Send("trigger");
                // Every door of b, the other panel in a's zone, is expected to get an unlock line
                // with the same second value.
                b.Expect("unlock 1 254");
                b.Expect("unlock 2 254");
                // Got waits 1.5 s; because of the short-circuit, c is checked only when a got
                // nothing.
                Assert.False(a.Got("unlock") || c.Got("unlock"));
            }
        }

        [Fact]
        public void DoorAndConnectionChangesAreBroadcast()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("Inbio460", "BioFaceInBio");
                // A device row whose port nobody listens on, so connecting to it fails.
                string dead = Guid.NewGuid().ToString();
                AddDevice(dead, "Inbio460", "BioFaceInBio", FreePort());
                h.Start();
                // The watcher only listens; commands go through the other client, so the watcher
                // gets the broadcasts.
                AdminClient watcher = h.Admin(), admin = h.Admin();
                t.Send("door 2 open");
                // Filtered by device and door, because other status messages may arrive first.
                Assert.True(watcher.Receive<DoorStatus_SC>(d => d.IdDevice == t.Id && d.IdDoor == 2).IsOpen);
                t.Send("door 2 closed");
                Assert.False(watcher.Receive<DoorStatus_SC>(d => d.IdDevice == t.Id).IsOpen);
                // Closing the terminal's end of the connection is expected to be broadcast as
                // offline.
                t.Close();
                Assert.False(watcher.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
                // The terminal's listener is still started, so the server's new connection
                // completes in its backlog even though Terminal accepts only once.
                admin.Command(CommandType.Connect, t.Id);
                Assert.True(watcher.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
                admin.Command(CommandType.Connect, dead);
                // Connecting to the unreachable device is expected to broadcast a non-empty error.
                Assert.NotEmpty(watcher.Receive<ErrorDevice_SC>(e => e.DeviceId == dead).Error);
            }
        }

        [Fact]
        public void PanelsShowFullAndFreeWhenTheyConnect()
        {
            using (Harness h = new Harness())
            {
                // A plain listener plays the display panel.
                TcpListener panel = new TcpListener(IPAddress.Loopback, 0);
                panel.Start();
                BlockingCollection<string> lines = new BlockingCollection<string>();
                // Accepts any number of connections and reads each one on its own task, so lines
                // from reconnections are collected too.
                Task.Run(() => { while (true) { StreamReader r = new StreamReader(panel.AcceptTcpClient().GetStream()); Task.Run(() => { for (string l; (l = r.ReadLine()) != null; ) lines.Add(l); }); } });
                Terminal k = h.AddTerminal("ControlCardKimaldi", "ControlCardKimaldi");
                // The panel row points at the listener's loopback port.
                Sql("INSERT INTO DisplayPanels VALUES ('pn', 'Painel', '127.0.0.1', @p0)", ((IPEndPoint)panel.LocalEndpoint).Port);
                // Lot full has capacity 2 with 2 inside; lot free has capacity 3 with 1 inside.
                Sql("INSERT INTO ParkingLots VALUES ('full', 'A', 2, 2), ('free', 'B', 3, 1)");
                // Each lot gets two panel rows: id lot||'F' for the FULL state text and id lot for
                // the FREE state text, where || is SQLite concatenation.
                foreach (string lot in new[] { "full", "free" })
                    Sql("INSERT INTO ParkingLotsPanels VALUES (@p0 || 'F', @p0, @p1, 'pn', 'FULL', 1, 'CHEIO'), (@p0, @p0, @p1, 'pn', 'FREE', 1, 'LIVRE')", lot, k.Id);
                h.Start();
                // Waits up to 10 s for both panel lines.
                for (int i = 0; i < 100 && lines.Count < 2; i++) Thread.Sleep(100);
                // Sorted because the two lots may be sent in either order; the 2 on the free lot's
                // line is its capacity minus occupation, 3 - 1.
                Assert.Equal(new[] { "display Green 1 CHEIO", "display Red 1 LIVRE 2" }, lines.OrderBy(l => l));
                panel.Stop();
            }
        }

        [Fact]
        public void UnidentifiedPeopleOnADeviceThatDecidesAccessAreShownDenied()
        {
            using (Harness h = new Harness())
            {
                // processMoviments is 0 on this device.
                Terminal t = h.AddTerminal("Multidesfechadura", "zkBiO", "processMoviments", 0);
                // Visitor 12 exists but is disabled.
                Sql("INSERT INTO Visitors (idVisitors, number, name, enable) VALUES ('v', 12, 'V', 0)");
                h.Start();
                AdminClient admin = h.Admin();
                t.Send("verify 12"); // an inactive visitor
                OnlineMoviments_SC m = admin.Receive<OnlineMoviments_SC>();
                Assert.Equal(new[] { "12", Denied }, new[] { m.Number, m.IdMovimentType });
                t.Send("verify 99"); // nobody has that number
                // A number that matches no one is denied as well.
                Assert.Equal(Denied, admin.Receive<OnlineMoviments_SC>().IdMovimentType);
            }
        }

        [Fact]
        public void DenyPaths_VisitorEntryLimitAndFullParkingLot()
        {
            using (Harness h = new Harness())
            {
                Terminal lpr = h.AddTerminal("Undefined", "LPR_Inbio");
                Terminal k = h.AddTerminal("ControlCardKimaldi", "ControlCardKimaldi", "isParkingLotControler", 1);
                // The gate allows one entry and is an entry gate.
                Gate(lpr.Id, "numberEntries = 1, idMovimentsDirection = '" + Oids.oidMovimentsDirectionEntry + "'");
                // Visitor 9 is scheduled on the plate reader, employee 10 on the lot terminal.
                string vis = Person("Visitors", 9, lpr.Id), emp = Person("Employees", 10, k.Id);
                Sql("INSERT INTO Plates (idPlates, plate, idVisitors) VALUES ('pv', 'VV11', @p0)", vis);
                // A granted entry an hour ago uses up the gate's single entry.
                Sql("INSERT INTO VisitorMoviments (idMovimentsVisitors, idVisitors, date, movimentType, idMovimentsDirection) VALUES ('vm', @p0, @p1, @p2, @p3)",
                    vis, DateTime.Now.AddHours(-1), Granted, Oids.oidMovimentsDirectionEntry);
                // A lot of capacity 1, linked to the lot terminal and counted by its input 1.
                Sql("INSERT INTO ParkingLots VALUES ('lot', 'P', 1, 0)");
                Sql("INSERT INTO ParkingLotsDevices VALUES ('lot', @p0)", k.Id);
                Sql("INSERT INTO ParkingLotSensors VALUES ('s1', @p0, 'lot', 1, 'Entry')", k.Id);
                // Door 1 of the lot terminal is an entry door that opens relay 1.
                Sql("INSERT INTO Doors (idDoors, idDevices, doorNumber, idDoorMovimentType, idRelay) VALUES ('dk', @p0, 1, @p1, @p2)", k.Id, Oids.oidDoorMovimentTypeEntry, Oids.oidRelay1);
                Sql("INSERT INTO Cards (idCards, idEmployees, number) VALUES ('c', @p0, '555')", emp);
                h.Start();
                AdminClient admin = h.Admin();
                lpr.Send("plate VV11"); // the visitor already went in once: entry limit reached
                OnlineMoviments_SC m = admin.Receive<OnlineMoviments_SC>();
                Assert.Equal(new[] { "9", Denied, Moviments.GetMovInfoString(Moviments.MovInfoString.MaxEntriesNumberReached) }, new[] { m.Number, m.IdMovimentType, m.Info });
                // Only the new denial is stored as denied; the earlier movement was granted.
                Assert.Equal(1L, Value("SELECT COUNT(*) FROM VisitorMoviments WHERE movimentType = @p0", Denied));
                Assert.False(lpr.Got("relay 1 on"));
                k.Send("inputs 1 0 0 0"); // a car goes in: the lot is full
                // Occupation 1 equals the capacity, so the lot is now full.
                Assert.Equal(1, admin.Receive<ParkingLotCount_SC>().ActualOcupation);
                // Card 555 belongs to employee 10.
                k.Send("card 555 1");
                m = admin.Receive<OnlineMoviments_SC>();
                Assert.Equal(new[] { "10", Denied, Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDenied) }, new[] { m.Number, m.IdMovimentType, m.Info });
                Assert.False(k.Got("relay 1 on"));
                // Visitor 11 gets card 666 through a card requisition and is scheduled on the lot
                // terminal.
                Sql("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber) VALUES ('r', @p0, '666')", Person("Visitors", 11, k.Id));
                k.Send("card 666 1"); // a visitor at the full lot
                // Only the absence of a grant is asserted here, not the info text.
                Assert.NotEqual(Granted, admin.Receive<OnlineMoviments_SC>().IdMovimentType);
                Assert.False(k.Got("relay 1 on"));
            }
        }
    }
}

/*
 * Exercises the access-logic library directly, without starting the server: doors, device types,
 * relay timing, keypad entry, schedule parsing, number conversion, card lookup, fingerprint
 * filtering and parking counts. Tests that touch the database or a terminal open a Harness in a
 * using block, seed rows through Sql, and then build the library objects fresh so each one reads
 * what was just inserted. Relay and keypad tests reach a simulated terminal through Connected,
 * which looks the connection up in the library's own device table. The theories on schedules and
 * numbers call static methods only and need no Harness.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using DeviceConnections;
using KimaldiKeyboardManager;
using Xunit;
using static AccessTrackControlManager.Tests.Harness;
using Oids = AccessUtils.Oids;
using DevicesType = DeviceConnections.DeviceConnection.DevicesType;
using DeviceType = AccessLogic.AccessDevices.Devices.DeviceType;

namespace AccessTrackControlManager.Tests
{
    // The rules of the libraries the program rests on (what the other tests do not reach).
    public class AccessLogicRulesTests
    {
        /// <summary>
        /// Builds a fresh Devices so the terminal row the harness just added is loaded, takes its
        /// entry by the terminal id and fails the test unless the Ethernet connect succeeds; the
        /// cast means that entry must be a DeviceConnection.
        /// </summary>
        private static DeviceConnection Connected(Terminal t)
        {
            DeviceConnection dc = (DeviceConnection)new Devices().AllDevices[t.Id];
            Assert.True(dc.ConnectEthernet());
            return dc;
        }

        /// <summary>
        /// A new GUID string per call, so ids of separate rows and separate runs do not collide in
        /// the seeded tables.
        /// </summary>
        private static string Id()
        {
            return Guid.NewGuid().ToString();
        }

        [Fact]
        public void DoorsAreFoundByNumberWithTheirRelaysAndDirection_AndKeyMinusOneAlwaysHoldsADoor()
        {
            using (new Harness())
            {
                // Device two gets doors 1 and 2, own gets doors 1 and -1, and none gets no door
                // rows at all.
                string two = Id(), own = Id(), none = Id();
                string sql = "INSERT INTO Doors (idDoors, idDevices, doorNumber, name, idDoorMovimentType, idRelay, idRelayDeny) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)";
                // Door 2 is inserted before door 1 and has an empty deny relay, which must read
                // back as relay number 0.
                Sql(sql, "d2", two, 2, "Saida", Oids.oidDoorMovimentTypeExit, Oids.oidRelay2, "");
                Sql(sql, "d1", two, 1, "Entrada", Oids.oidDoorMovimentTypeEntry, Oids.oidRelay1, Oids.oidRelay3);
                Sql(sql, "dx", own, 1, "", Oids.oidDoorMovimentTypeEntry, Oids.oidRelay1, "");
                Sql(sql, "dm", own, -1, "", Oids.oidDoorMovimentTypeExit, Oids.oidRelay4, "");
                // GetDeviceDoors returns the table it is given with an entry for one more device,
                // keyed by device id, whose value is a Hashtable of Doors keyed by door number;
                // reassigning the result keeps every device's entry.
                Hashtable all = new Hashtable();
                foreach (string device in new[] { two, own, none })
                    all = new Doors().GetDeviceDoors(all, device);
                Func<string, int, string> door = (device, n) =>
                {
                    Doors d = (Doors)((Hashtable)all[device])[n];
                    return d.IdDoor + " " + d.RelayNumber + " " + d.RelayDenyNumber + " " + d.DoorTypeName;
                };
                Assert.Equal("d1 1 3 Entrada", door(two, 1));
                // The type name follows the movement type oid, not the name column: the row says
                // "Saida" yet the expected text is "Saída".
                Assert.Equal("d2 2 0 Saída", door(two, 2));
                Assert.Equal("d1 1 3 Entrada", door(two, -1));      // no door -1: the first door
                Assert.Equal("dm 4 0 Saída", door(own, -1));        // the door numbered -1
                // A device with no door rows still gets a door under -1, built from the generic
                // doors oid with both relays 0 and the combined entry/exit type name.
                Assert.Equal(Oids.oidDoors + " 0 0 Entrada/Saída", door(none, -1));   // no door at all
            }
        }

        /// <summary>
        /// The type column is matched by name; an empty or unmatched value gives unknowType instead
        /// of throwing, and in the null row no device is inserted, so the lookup of a missing id
        /// gives unknowType too.
        /// </summary>
        [Theory]
        [InlineData("BioFaceXPro2", DeviceType.BioFaceXPro2)]
        [InlineData("ZkIface", DeviceType.ZkIface)]
        [InlineData("", DeviceType.unknowType)]
        [InlineData("NoSuchReader", DeviceType.unknowType)]    // one odd row must not stop the device list
        [InlineData(null, DeviceType.unknowType)]              // no such device
        public void DeviceTypeIsReadFromTheDeviceRow(string column, DeviceType expected)
        {
            using (new Harness())
            {
                string id = Id();
                if (column != null)
                    AddDevice(id, "Undefined", column, 4370);
                Assert.Equal(expected, Devices.GetDeviceType(new Devices().GetAllDevices(), id));
            }
        }

        [Theory]
        [InlineData(DevicesType.ZkIface, DeviceType.ZKiFace)]
        [InlineData(DevicesType.ISO_Card_Reader_Suprema_Slim, DeviceType.supremaXPassSlim)]
        [InlineData(DevicesType.ISO_Card_Reader_Suprema, DeviceType.supremaXPass)]
        [InlineData(DevicesType.ControlCardKimaldi, DeviceType.kimaldi)]
        [InlineData(DevicesType.Inbio460, DeviceType.zkInbio)]
        [InlineData(DevicesType.ZkIclock, DeviceType.iClock)]
        [InlineData(DevicesType.Rosslare, DeviceType.unknowType)]
        public void TerminalFamilyOfADevicesType(DevicesType type, DeviceType expected)
        {
            // Checks the listed pairs first, then that the mapping covers the whole enum.
            Assert.Equal(expected, Devices.GetDeviceType(type));
            // whatever the type, a family getidDeviceType (AccessControlManager) maps to a device-type oid
            DeviceType[] families =
            {
                DeviceType.anvizA300, DeviceType.anvizT50, DeviceType.anvizUSB, DeviceType.anvizVF30, DeviceType.GPRSDevice,
                DeviceType.iClock, DeviceType.ingecom, DeviceType.kimaldi, DeviceType.kimaldiBiomax2, DeviceType.markTrace_Novo,
                DeviceType.mobileDevice, DeviceType.promagUSB, DeviceType.supremaBioStation, DeviceType.supremaBioLite,
                DeviceType.supremaUSB, DeviceType.supremaBioEntry, DeviceType.supremaBioEntryW, DeviceType.supremaBioStation2,
                DeviceType.supremaDStation, DeviceType.supremaFaceStation, DeviceType.supremaXPass, DeviceType.supremaXPassSlim,
                DeviceType.supremaXStation, DeviceType.t53, DeviceType.ta50, DeviceType.unknowType, DeviceType.zkBiO,
                DeviceType.zkRFID, DeviceType.zkRFIDbio, DeviceType.zkUSBv9, DeviceType.zkUSBv10, DeviceType.zkC3,
                DeviceType.ZKiFace, DeviceType.zkInbio, DeviceType.zkWorkCode, DeviceType.supremaBioEntry2
            };
            // Walks each DevicesType value, including those not in the rows above, so any value
            // whose result lies outside the families list fails the assertion.
            foreach (DevicesType any in Enum.GetValues(typeof(DevicesType)))
                Assert.Contains(Devices.GetDeviceType(any), families);
        }

        [Fact]
        public void GrantAccessPulsesTheRelayForItsTime_DenyAccessOnlyWithADenyRelay()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkF4", "BioFaceXPro2", "relayTime", 1);
                DeviceConnection dc = Connected(t);
                Devices devs = new Devices();
                // Each pair is the seconds passed to GrantAccess and the seconds the relay must
                // stay on: -1 yields a 1-second pulse, the same value as the relayTime the
                // terminal was added with, and 3 yields 3 seconds.
                foreach (int[] c in new[] { new[] { -1, 1 }, new[] { 3, 3 } })   // seconds given, seconds held
                {
                    devs.GrantAccess(t.Id, dc, 2, c[0]);
                    Assert.Equal("relay 2 on " + t.Id, t.Expect("relay "));
                    Stopwatch held = Stopwatch.StartNew();
                    Assert.Equal("relay 2 off " + t.Id, t.Expect("relay "));
                    // Allows 0.3 s early and 1.5 s late, e.g. for 3 seconds the measured time must
                    // lie between 2.7 and 4.5; for the -1 case between 0.7 and 2.5.
                    Assert.InRange(held.Elapsed.TotalSeconds, c[1] - 0.3, c[1] + 1.5);
                }
                // Deny relay 0 means no deny relay, so no relay message may reach the terminal
                // within 500 ms; with relay 3 the relay is switched on.
                devs.DenyAccess(t.Id, dc, 0);
                Assert.False(t.Got("relay ", 500));
                devs.DenyAccess(t.Id, dc, 3);
                Assert.Equal("relay 3 on " + t.Id, t.Expect("relay "));
            }
        }

        /// <summary>
        /// Each row gives the mode, the keys pressed in order, the "number password" pair the
        /// result must carry ("" when none is raised) and the LCD text expected after the lcd 0 0
        /// prefix, or null when nothing may be written. In the first row reset discards the 9, the
        /// first enter ends number 12 and the second ends password 34; in CardAndPassword mode only
        /// a password is typed and the number stays -1.
        /// </summary>
        [Theory]
        [InlineData(KeyboardManager.AutenticationType.Password, "9 reset 1 2 enter 3 4 enter", "12 34", "Numero: 12")]
        [InlineData(KeyboardManager.AutenticationType.CardAndPassword, "5 6 enter", "-1 56", "Introduza Password: **")]
        [InlineData(KeyboardManager.AutenticationType.Password, "enter 7 enter", "", "Introduza Password: ")]
        [InlineData(KeyboardManager.AutenticationType.ByCard, "1 enter 2 enter", "", null)]
        public void KeypadEntryRaisesItsResult(KeyboardManager.AutenticationType mode, string keys, string result, string lcd)
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ControlCardTarjoo", "ControlCardTarjoo");
                KeyboardManager keyboard = new KeyboardManager(Connected(t), mode);
                // Stays empty unless OnResultKeyboard fires; it is read after the key loop, so
                // rows expecting a result rely on the event having fired by then.
                string got = "";
                keyboard.OnResultKeyboard += (s, e) =>
                {
                    Assert.Equal(new[] { t.Id, t.Id }, new[] { e.IdDevice, e.CommonIdDevice });
                    got = e.UserNumber + " " + e.Password;
                };
                keyboard.StartKeysListen();
                // Replays the keys through the calls the keypad would trigger: enter and reset by
                // name, digits parsed to the KimaldiKey named Num plus the digit.
                foreach (string key in keys.Split(' '))
                {
                    if (key == "enter") keyboard.EnterCommand();
                    else if (key == "reset") keyboard.ResetInfoListen();
                    else keyboard.AddKey((DeviceConnection.KimaldiKey)Enum.Parse(typeof(DeviceConnection.KimaldiKey), "Num" + key));
                }
                Assert.Equal(result, got);
                // With an expected LCD text the matching line must arrive; without one, no LCD
                // output may arrive within 500 ms.
                if (lcd != null) Assert.Equal("lcd 0 0 " + lcd, t.Expect("lcd 0 0 " + lcd));
                else Assert.False(t.Got("lcd ", 500));
            }
        }

        /// <summary>
        /// Six times separated by semicolons; padding spaces and a trailing semicolon are accepted,
        /// while only four times, an h separator or an hour of 24 must throw.
        /// </summary>
        [Theory]
        [InlineData("08:00;12:30;13:00;17:45;00:00;23:59", true)]
        [InlineData(" 08:00 ;12:30; 13:00;17:45;00:00;23:59;", true)]
        [InlineData("08:00;12:30;13:00;17:45", false)]
        [InlineData("08h00;12:30;13:00;17:45;00:00;23:59", false)]
        [InlineData("08:00;12:30;13:00;17:45;00:00;24:30", false)]
        public void TimePeriodsAreSixTimesOfToday(string schedule, bool valid)
        {
            // Initialized only because the lambda captures them; GetTimePeriods assigns all six
            // through its out parameters.
            DateTime s1 = default(DateTime), e1 = s1, s2 = s1, e2 = s1, s3 = s1, e3 = s1;
            Action parse = () => DevicesSchedules.GetTimePeriods(schedule, out s1, out e1, out s2, out e2, out s3, out e3);
            if (!valid)
            {
                Assert.ThrowsAny<Exception>(parse);    // never a silently wrong period on the terminal
                return;
            }
            parse();
            Assert.Equal(new[] { "08:00", "12:30", "13:00", "17:45", "00:00", "23:59" },
                         new[] { s1, e1, s2, e2, s3, e3 }.Select(d => d.ToString("HH:mm")));
            // Every parsed time carries today's date, so each period is a time of the current day.
            Assert.All(new[] { s1, e1, s2, e2, s3, e3 }, d => Assert.Equal(DateTime.Today, d.Date));
        }

        /// <summary>
        /// Positive numbers convert by adding 100000 and back by subtracting it, e.g. 1 to 100001
        /// and 123456 to 223456, while 0 and -1 pass unchanged both ways.
        /// </summary>
        [Theory]
        [InlineData(1, 100001)]
        [InlineData(123456, 223456)]
        [InlineData(100000, 200000)]
        [InlineData(0, 0)]
        [InlineData(-1, -1)]
        public void InemNumbersRoundTrip(int inem, int device)
        {
            Assert.Equal(device, CommonMethods.ConvertInemToDeviceNumber(inem));
            Assert.Equal(inem, CommonMethods.ConvertDeviceToInemNumber(device));
        }

        // Kimaldi card and keypad: the card is an employee's (active card, employee not deleted), else the visitor's who borrowed it.
        [Theory]
        [InlineData("active", 7)]
        [InlineData("inactive", 9)]
        [InlineData("deleted", 9)]
        [InlineData("returned", -1)]
        [InlineData("visitorDeleted", -1)]
        public void CardIsFoundAsAnEmployeesElseAsAVisitorsRequisition(string setup, int number)
        {
            using (new Harness())
            {
                string emp = Id(), vis = Id();
                // The setup string picks the flags: deleted marks the employee, active or deleted
                // makes the card active, visitorDeleted marks the visitor and returned closes the
                // requisition; so only active yields the employee's 7.
                Sql("INSERT INTO Employees (idEmployees, number, password, deleted) VALUES (@p0, 7, '11', @p1)", emp, setup == "deleted");
                Sql("INSERT INTO Cards (idCards, idEmployees, number, active) VALUES (@p0, @p1, 'C1', @p2)", Id(), emp, setup == "active" || setup == "deleted");
                Sql("INSERT INTO Visitors (idVisitors, number, deleted) VALUES (@p0, 9, @p1)", vis, setup == "visitorDeleted");
                Sql("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber, requisitionDate, returned) " +
                    "VALUES (@p0, @p1, 'C1', @p2, @p3)", Id(), vis, DateTime.Now, setup == "returned");
                // Gives -1 unless an active card of a non-deleted employee matches; the
                // card-plus-password lookup must agree, so a keypad login resolves to the same
                // employee or to -1.
                int found = new Employees().GetEmployeeEnrollEmployeeByRfidCard("C1");
                Assert.Equal(found, new Employees().GetIdEmployee("C1", "11"));    // card + password (keypad)
                // Only then is the card searched among visitor requisitions; a returned
                // requisition or a deleted visitor leaves VisitorNumber at -1.
                if (found == -1)
                {
                    CardRequisition requisition = new CardRequisition();
                    requisition.GetVisitorCardRequisition("C1", false);
                    found = requisition.VisitorNumber;
                }
                Assert.Equal(number, found);
            }
        }

        // A template read from a terminal is stored in its family and sent back only to terminals of that family.
        [Theory]
        [InlineData(DevicesType.SupremaBioEntry, DevicesType.ISO_Card_Reader_Suprema_Slim, 1)]
        [InlineData(DevicesType.SupremaBioEntry, DevicesType.ZkF4, 0)]
        [InlineData(DevicesType.ZkIface, DevicesType.ZkF4, 1)]
        [InlineData(DevicesType.ControlCardTarjooSuprema, DevicesType.Iface402, 0)]
        public void FingerprintsAreFilteredPerDeviceType(DevicesType from, DevicesType to, int sent)
        {
            using (new Harness())
            {
                System.Data.DataTable fingers = new System.Data.DataTable();
                fingers.Columns.Add("fingerIndex", typeof(int));
                fingers.Columns.Add("tmpData", typeof(string));
                fingers.Columns.Add("tmpLength", typeof(int));
                // Finger 3 carries a three-byte template and finger 4 an empty one with length 0;
                // each type gets back a single template, so the empty one is not returned.
                fingers.Rows.Add(3, Convert.ToBase64String(new byte[] { 1, 2, 3 }), 3);
                fingers.Rows.Add(4, "", 0);
                FingerPrints fp = new FingerPrints();
                // The source type runs first, then every DevicesType, each with its own new
                // employee, so templates stored in earlier iterations do not enter later queries.
                foreach (DevicesType type in new[] { from }.Concat(Enum.GetValues(typeof(DevicesType)).Cast<DevicesType>()))
                {
                    string emp = Id();
                    Sql("INSERT INTO Employees (idEmployees, number, password) VALUES (@p0, 5, '42')", emp);
                    foreach (FingerPrints f in fp.BuildFingerPrintsList(emp, fingers, Devices.GetDeviceType(type)))
                        f.AddFingerPrintToDB();
                    // For the source type the list is requested for the target type and must hold
                    // sent templates; every other type queries its own family and must hold
                    // exactly one.
                    ArrayList back = fp.GetFilteredFingerPrintsList(fp.GetEmployeeFingerPrint(emp), type == from ? to : type, emp);
                    Assert.Equal(type == from ? sent : 1, back.Count);   // every type gets back its own template
                    if (back.Count > 0)
                        Assert.Equal(new object[] { 3, "42", (byte)3 }, new object[] { ((FingerPrints)back[0]).Index,
                            ((FingerPrints)back[0]).Password, ((FingerPrints)back[0]).TemplateBytes[2] });
                }
            }
        }

        // Parking sensors count within the bounds; at the bounds the count passes the capacity but never goes below zero.
        [Theory]
        [InlineData(2, 2, 1, 0, 3, 0)]
        [InlineData(2, 0, 0, 1, 0, 2)]
        [InlineData(3, 1, 2, 4, 0, 3)]
        public void ParkingOccupationAtItsBounds(int capacity, int occupation, int entries, int exits, int expected, int free)
        {
            using (new Harness())
            {
                string lot = Id(), device = Id();
                // No column list, so the values follow the table's column order with capacity and
                // occupation third and fourth.
                Sql("INSERT INTO ParkingLots VALUES (@p0, 'P', @p1, @p2)", lot, capacity, occupation);
                Sql("INSERT INTO ParkingLotsDevices VALUES (@p0, @p1)", lot, device);
                ParkingLots p = new ParkingLots();
                Assert.True(p.LoadParkingLotsDataByDevice(device));
                // Row one: 2 of 2 plus one entry gives 3 with 0 free; row three: 1 plus 2 entries
                // is 3, then 4 exits stop at 0, leaving all 3 free.
                for (int i = 0; i < entries; i++) p.IncrementActualOcupation();
                for (int i = 0; i < exits; i++) p.DecrementActualOcupation();
                p.UpdateActualOcupation();
                // A second object loaded by lot id shows that UpdateActualOcupation stored the
                // count the increments and decrements produced in memory.
                ParkingLots again = new ParkingLots();
                Assert.True(again.LoadParkingLotsData(lot));
                Assert.Equal(new[] { expected, free }, new[] { again.ActualOcupation, again.FreeCount });
            }
        }
    }
}

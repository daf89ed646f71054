/*
 * Drives terminal-setup admin commands end to end. Each test puts simulated terminals in the
 * database through Harness, starts the server and waits for every connected terminal's first time
 * line. It then sends commands through an AdminClient and checks two things: the text lines each
 * terminal receives and the replies the admin gets back. A command's parameter is one string, with
 * fields split by '|' and lists inside a field by ';'. Acknowledged pairs a command with its
 * ResponseAcknowledge_SC by device id and compares the message text exactly.
 */
using System;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    // Admin commands that set up a terminal, through TCP_MessagesManager and DeviceManager.
    public class TerminalSetupTests
    {
        /// <summary>
        /// Filters acknowledges by DeviceId, so a reply for another device cannot satisfy the
        /// check.
        /// </summary>
        private static void Acknowledged(AdminClient admin, string deviceId, string message)
        {
            Assert.Equal(message, admin.Receive<ResponseAcknowledge_SC>(r => r.DeviceId == deviceId).Message);
        }

        [Fact]
        public void GrantAccessOpensTheRelayOfTheTerminal()
        {
            using (Harness h = new Harness())
            {
                // The device row gets relayTime 1. The off line is awaited with a longer 4000
                // wait, so it may come some time after the on line.
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO", "relayTime", 1);
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();
                admin.Command(CommandType.GrantAccess, t.Id); // no relay number: ignored
                admin.Command(CommandType.GrantAccess, t.Id + "|2");
                // The first relay line must come from the second command, which shows that the
                // first command wrote nothing to the terminal.
                Assert.Equal("relay 2 on " + t.Id, t.Expect("relay "));
                Assert.Equal("relay 2 off " + t.Id, t.Expect("relay ", 4000));
            }
        }

        [Fact]
        public void SetDeviceTimeAndDeleteLogAreAcknowledged()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                t.Expect("time ");
                // The verify line goes out before DeleteLog, so the later Logs=0 check follows a
                // terminal that has already reported something.
                t.Send("verify 7");
                AdminClient admin = h.Admin();
                admin.Command(CommandType.SetDeviceTime, "unknown"); // no reply
                admin.Command(CommandType.SetDeviceTime, t.Id);
                // The date comes from the test's own clock and only the yyyy-MM-dd prefix is
                // compared, so the time of day sent to the terminal is not checked.
                Assert.StartsWith("time " + DateTime.Now.ToString("yyyy-MM-dd"), t.Expect("time "));
                Acknowledged(admin, t.Id, "Relogio sincronizado com sucesso.");

                admin.Command(CommandType.DeleteLog, t.Id);
                t.Expect("clearlog");
                Acknowledged(admin, t.Id, "Movimentos apagados com sucesso.");
                admin.Command(CommandType.GetInfo, t.Id);
                // Reading the info back after clearlog shows that the server's view of the log
                // count was reset too, not only the terminal.
                Assert.Contains("Logs=0", admin.Receive<ReadInfo_SC>().Info);
            }
        }

        [Fact]
        public void TimeZonesAndAccessPeriodsAreWrittenToTheTerminal()
        {
            using (Harness h = new Harness())
            {
                // Fresh GUIDs as ids keep these rows apart from any already in the tables.
                string tz3 = Guid.NewGuid().ToString(), tz5 = Guid.NewGuid().ToString(), emp = Guid.NewGuid().ToString();
                // The terminals receive numberTimeZones (3 and 5), not the GUID ids.
                Harness.Sql("INSERT INTO TimeZones (idTimeZones, numberTimeZones, name) VALUES (@p0, 3, 'Dia'), (@p1, 5, 'Noite')", tz3, tz5);
                // Only zone 3 gets a block. Day 1 shows up as Monday in the timezone line checked
                // below.
                Harness.Sql("INSERT INTO TimeZonesBlocks (idTimeZones, dayOfWeek, startHour, stopHour) VALUES (@p0, 1, '08:00', '18:00')", tz3);
                string emp8 = Guid.NewGuid().ToString();
                Harness.Sql("INSERT INTO Employees (idEmployees, number, name) VALUES (@p0, 7, 'Ana'), (@p1, 8, 'Rui')", emp, emp8);
                // Employee number 7 is linked to zone 3 and number 8 to zone 5, which gives the
                // "usertz 7 3" and "usertz 8 5" lines below.
                Harness.Sql("INSERT INTO EmployeesTimeZones VALUES (@p0, @p1), (@p2, @p3)", emp, tz3, emp8, tz5);
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                Terminal plain = h.AddTerminal("ZkIclock", "zkBiO");
                // Set to IClocking, this terminal gets a different zone list than plain in the
                // last step.
                Terminal clocking = h.AddTerminal("ZkIclock", "zkBiO", "timeTrackDevicesType", "IClocking");
                string offline = Guid.NewGuid().ToString();
                // Registered on a free port with no terminal behind it, so it never connects and
                // its id comes back in the status reply.
                Harness.AddDevice(offline, "ZkIclock", "zkBiO", Harness.FreePort());
                h.Start();
                foreach (Terminal each in new[] { t, plain, clocking })
                    each.Expect("time ");
                AdminClient admin = h.Admin();

                // Six times form three start-end pairs: 08:00;12:00 becomes 08:00-12:00, and so
                // on.
                admin.Command(CommandType.SetAccessTime, t.Id + "|08:00;12:00;13:00;18:00;19:00;20:00");
                t.Expect("period 08:00-12:00 13:00-18:00 19:00-20:00");

                admin.Command(CommandType.SetTimeZone, t.Id + "|" + tz3);
                Assert.Contains("Monday=08:00-18:00", t.Expect("timezone 3 "));
                Assert.True(admin.Receive<TimezoneStatus_SC>().Success);
                // Setting a zone also stores one DevicesTimeZones row linking the terminal and the
                // zone.
                Assert.Equal(1, Harness.Query("SELECT * FROM DevicesTimeZones WHERE idDevices = @p0 AND idTimeZones = @p1", t.Id, tz3).Rows.Count);

                // No restricted time zone on the terminal: the user gets the number of its own time zone.
                admin.Command(CommandType.SetUserTimeZone, tz3 + "|" + emp);
                t.Expect("usertz 7 3");
                Assert.Equal(offline, admin.Receive<UserTimezoneStatus_SC>().User); // the terminal not connected is reported
                // A second status message with Last set ends the reply to one SetUserTimeZone.
                Assert.True(admin.Receive<UserTimezoneStatus_SC>().Last);

                // SetDeviceTimeZone rewrites the users stored in the terminal; a restricted time zone wins.
                ((DeviceConnection)h.AcTrack.Devs.AllDevices[t.Id]).SetUserInfo(7, "Ana", "", 0, true, "", true, "", "", "");
                Harness.Sql("INSERT INTO DevicesRestrictTimezones VALUES (@p0, @p1, '0', '2025-01-01 00:00:00')", Guid.NewGuid().ToString(), t.Id); // "0": no restriction
                admin.Command(CommandType.SetDeviceTimeZone, t.Id + "|" + tz5);
                // With only the "0" restriction row, the requested zone 5 is written for user 7.
                t.Expect("usertz 7 5");
                Acknowledged(admin, t.Id, "Horário atribuído ao terminal com sucesso");
                // "0": each user gets its own time zone
                ((DeviceConnection)h.AcTrack.Devs.AllDevices[t.Id]).SetUserInfo(8, "Rui", "", 0, true, "", true, "", "", "");
                admin.Command(CommandType.SetDeviceTimeZone, t.Id + "|0");
                // Users are rewritten in the order 7 then 8, each with its own employee zone.
                Assert.Equal("usertz 7 3", t.Expect("usertz "));
                Assert.Equal("usertz 8 5", t.Expect("usertz "));
                // This restriction row names zone 3.
                Harness.Sql("INSERT INTO DevicesRestrictTimezones VALUES (@p0, @p1, @p2, '2024-01-01 00:00:00')", Guid.NewGuid().ToString(), t.Id, tz3);
                admin.Command(CommandType.SetDeviceTimeZone, t.Id + "|" + tz5);
                // Although zone 5 was requested, both stored users get zone 3 from the
                // restriction.
                t.Expect("usertz 7 3");
                t.Expect("usertz 8 3");

                // SetUserTimeZone: the restricted terminal keeps its zone, the others get the requested one, an IClocking its three slots
                admin.Command(CommandType.SetUserTimeZone, tz5 + "|" + emp8);
                t.Expect("usertz 8 3");
                plain.Expect("usertz 8 5");
                clocking.Expect("usertz 8 13,14,15,1");
            }
        }

        [Fact]
        public void InbioPanelSetupIsStoredInThePanel()
        {
            using (Harness h = new Harness())
            {
                // Both panels use zkC3 but differ in type, which decides below whether
                // ChangeInbioParameters writes anything.
                Terminal c3 = h.AddTerminal("c3", "zkC3");
                Terminal plus = h.AddTerminal("InbioPlus", "zkC3");
                h.Start();
                c3.Expect("time ");
                plus.Expect("time ");
                AdminClient admin = h.Admin();

                // Field two is a Name=Value pair, and it reaches the panel unchanged in a param
                // line.
                admin.Command(CommandType.ChangeInbioParameters, c3.Id + "|Door1MultiCardOpenDoor=1|1");
                c3.Expect("param Door1MultiCardOpenDoor=1");
                Acknowledged(admin, c3.Id, "Dados alterados com sucesso");
                // Tab-separated pairs in the data field arrive as space-separated in the line the
                // panel receives.
                admin.Command(CommandType.AddInbioData, c3.Id + "|1|userauthorize|Pin=7\tAuthorizeTimezoneId=1\tAuthorizeDoorId=3|||1");
                c3.Expect("inbio set userauthorize Pin=7 AuthorizeTimezoneId=1 AuthorizeDoorId=3");
                Acknowledged(admin, c3.Id, "Dados alterados com sucesso");
                admin.Command(CommandType.AddInbioDeviceEvents, c3.Id + "|5");
                c3.Expect("event add 5");
                Acknowledged(admin, c3.Id, "Evento enviado com sucesso");
                admin.Command(CommandType.DeleteInbioDeviceEvents, c3.Id + "|5");
                c3.Expect("event delete 5");

                // Fields are index, door and groups. Groups 10 and 20 appear, and the zero groups
                // are left out of the multicard line.
                admin.Command(CommandType.AddInbioMultiCard, plus.Id + "|1|2|10|20|0|0|0");
                plus.Expect("multicard set Index=1 DoorId=2 Group1=10 Group2=20");
                Acknowledged(admin, plus.Id, "Configuração enviada com sucesso");
                admin.Command(CommandType.DeleteInbioMultiCard, plus.Id + "|1");
                plus.Expect("multicard delete 1");
                // Parameters of a panel that is not a c3/inbio5: nothing is written.
                admin.Command(CommandType.ChangeInbioParameters, plus.Id + "|Door1MultiCardOpenDoor=1|1");
                Acknowledged(admin, plus.Id, "Não foi possível alterar dados");
            }
        }

        [Fact]
        public void TerminalInformationAndParametersAreReadAndWritten()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();

                admin.Command(CommandType.GetInfo, t.Id);
                ReadInfo_SC info = admin.Receive<ReadInfo_SC>();
                // Kind tells GetInfo replies (0) apart from GetTerminalParameters replies (1),
                // which share ReadInfo_SC.
                Assert.Equal(0, info.Kind);
                Assert.Contains("Type=ZkIclock", info.Info);

                // Eight ';' fields. The first three are parsed as booleans and written back
                // capitalized, so "true" becomes True.
                admin.Command(CommandType.SetTerminalParameters, t.Id + "|true;false;true;op;info;base;bell;warn");
                t.Expect("config True;False;True;op;info;base;bell;warn");
                Acknowledged(admin, t.Id, "Configuração enviada com sucesso");
                // One value has too few fields and one has a non-boolean first field; each is
                // refused with the failure acknowledge.
                foreach (string wrong in new[] { "true;false", "sim;false;true;op;info;base;bell;warn" })
                {
                    admin.Command(CommandType.SetTerminalParameters, t.Id + "|" + wrong);
                    Acknowledged(admin, t.Id, "Não foi possível alterar a configuração!");
                }
                admin.Command(CommandType.GetTerminalParameters, t.Id);
                info = admin.Receive<ReadInfo_SC>();
                Assert.Equal(1, info.Kind);
                // The values read back reflect the eight fields written above, for example warn as
                // WarnSchedule.
                Assert.Contains("EnableDuressFinger=True", info.Info);
                Assert.Contains("WarnSchedule=warn", info.Info);
            }
        }

        [Fact]
        public void ReleaseAndReleaseAllKeepTheServerServing()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();
                admin.Command(CommandType.Release, t.Id);
                // ReleaseAll takes an empty parameter.
                admin.Command(CommandType.ReleaseAll, "");
                admin.Command(CommandType.GetStatusDevice, t.Id);
                // After both releases the terminal is still reported online, so the server keeps
                // serving it.
                Assert.True(admin.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
            }
        }
    }
}

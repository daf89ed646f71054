/*
 * Checks which terminals a server start connects to. The enabled terminal receives a time line.
 * One switched off through the enable column and one flagged isAdms receive none, and an admin
 * status query reports the isAdms terminal offline.
 */
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartConnectsEveryEnabledNonAdmsTerminalOnly()
        {
            using (Harness h = new Harness())
            {
                Terminal enabled = h.AddTerminal("ZkIclock", "zkBiO");
                Terminal disabled = h.AddTerminal("ZkIclock", "zkBiO");
                Harness.Sql("UPDATE Devices SET enable = 0 WHERE idDevices = @p0", disabled.Id);
                Terminal adms = h.AddTerminal("ZkIclock", "zkBiO", "isAdms", 1);
                h.Start();
                // Waiting for this line first lets the start reach the other terminals before
                // their missing time lines are checked.
                enabled.Expect("time ");
                Assert.False(disabled.Got("time "));
                Assert.False(adms.Got("time "));
                AdminClient admin = h.Admin();
                admin.Command(CommandType.GetStatusDevice, adms.Id);
                Assert.False(admin.Receive<StatusDevice_SC>(s => s.DeviceId == adms.Id).IsOnline);
            }
        }
    }
}

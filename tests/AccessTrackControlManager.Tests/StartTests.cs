using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartConnectsTheTerminalAndAnswersItsStatus()
        {
            using (Harness h = new Harness())
            {
                Terminal t = h.AddTerminal("ZkIclock", "zkBiO");
                h.Start();
                t.Expect("time ");
                AdminClient admin = h.Admin();
                admin.Command(CommandType.GetStatusDevice, t.Id);
                Assert.True(admin.Receive<StatusDevice_SC>(s => s.DeviceId == t.Id).IsOnline);
            }
        }
    }
}

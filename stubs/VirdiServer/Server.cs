// Stand-in for the Virdi UNIS server SDK: one object per process, raising the log events of every terminal.
namespace VirdiServer
{
    public class Server
    {
        internal static readonly Server Instance = new Server();

        public event LogEventHandler OnLogEvent;

        private Server()
        {
        }

        internal void Raise(LogEventArgs e)
        {
            OnLogEvent?.Invoke(this, e);
        }
    }
}

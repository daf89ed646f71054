// Stand-in for the Virdi UNIS server SDK: one object per terminal, raising that terminal's log events.
namespace VirdiServer
{
    public class Server
    {
        public event LogEventHandler OnLogEvent;

        internal Server()
        {
        }

        internal void Raise(LogEventArgs e)
        {
            OnLogEvent?.Invoke(this, e);
        }
    }
}

using System.Threading;
using DLib;
using DLib.v2;

namespace DLibServer
{
    /// <summary>
    /// The DLib server: serves ServerInt over Remoting until ServerInt.Stop(), then shuts the
    /// databases down.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // arms the fault injection when the Crasher_Enabled setting is on
            Crasher crasher = Crasher.Instance;
            ServerMgr.StartListening();
            while (ServerMgr.KeepRunning)
            {
                Thread.Sleep(200);
            }
            DBMgr.ShutdownAllDBases();
        }
    }
}

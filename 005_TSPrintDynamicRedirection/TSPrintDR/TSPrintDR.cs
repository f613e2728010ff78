using System;
using System.Collections.Generic;

namespace TSPrintDynamicRedirection
{
    /// <summary>
    /// TSPrintDR.exe /connect|/disconnect /session:N, started by the service on a session change:
    /// maps the session's client printers, or removes them.
    /// </summary>
    static class TSPrintDR
    {
        static void Main(string[] args)
        {
            string session = Array.Find(args, a => a.StartsWith("/session:"));
            if (session == null) return;
            int sessionId = int.Parse(session.Substring("/session:".Length));
            var service = new TSPrintDynamicRedirection();

            if (Array.IndexOf(args, "/connect") >= 0)
            {
                TSPrintDynamicRedirection._activeConnections.Add(sessionId.ToString());
                service.MapLocalPrinters(new List<object> { TSManager.GetSessionInfo(sessionId).UserName, sessionId });
            }
            else if (Array.IndexOf(args, "/disconnect") >= 0)
            {
                service.UnMapLocalPrinters(sessionId);
            }
        }
    }
}

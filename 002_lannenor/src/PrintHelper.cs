using System;
using System.Collections.Generic;

namespace lannenor
{
    /// <summary>
    /// The ticket store of a product as TSPrintServerManager.GetPrintHelper reads it: its id, its
    /// issue date, the recorded tickets and the revoked ticket ids with their dates.
    /// </summary>
    internal class PrintHelper
    {
        internal string ja;
        internal DateTime iz;
        internal List<ToolbarQueue> currentContainer = new List<ToolbarQueue>();
        internal Dictionary<int, DateTime> iy = new Dictionary<int, DateTime>();
    }

    /// <summary>
    /// One recorded ticket, in the field order of FormatTicket / pw.
    /// </summary>
    internal class ToolbarQueue
    {
        internal int currentContainer;
        internal DateTime iv;
        internal string ir;
        internal int colorPosition;
        internal bool iq;
        internal int sessionCollection;
        internal bool caption;
        internal int it;
        internal int propStoreAvailable;
        internal bool iu;
    }

    /// <summary>
    /// Result of a station or access-limit check: its state, the number of stations and the
    /// index of this station.
    /// </summary>
    internal class ConditionScope
    {
        internal TSPrintServerManager.Connection currentContainer;
        internal int iw;
        internal int caption;
    }

    /// <summary>
    /// The saved state of the online check (OptionsInfo) and of the trial ticket
    /// (TSPrintServerManager.po): id, last check, failed checks, activated.
    /// </summary>
    internal class LicenseRecord
    {
        internal string jd;
        internal DateTime jc;
        internal int jb;
        internal bool currentContainer;
    }
}

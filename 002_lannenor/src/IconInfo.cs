using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace lannenor
{
    /// <summary>
    /// The stations that the product's licensing service has registered, read from the service's
    /// registry value (LicenseWarningStore.ReadRegistryValue). SelectVector is -1 when the value
    /// cannot be read.
    /// </summary>
    internal class ConditionInfo
    {
        internal int SelectVector = -1;
        internal List<string> currentContainer = new List<string>();
    }

    internal static class IconInfo
    {
        internal static ConditionInfo SelectVector(int product)
        {
            ConditionInfo info = new ConditionInfo();
            string value = LicenseWarningStore.ReadRegistryValue(product);
            if (!string.IsNullOrEmpty(value))
            {
                info.currentContainer.AddRange(DirectoryLayout.SelectVector(value, product).Split(new string[] { Utils.messageLength }, StringSplitOptions.RemoveEmptyEntries));
                info.SelectVector = info.currentContainer.Count;
            }
            return info;
        }

        /// <summary>The station id of an entry (session id, as TSPrintServerManager compares it).</summary>
        internal static string SelectVector(string entry)
        {
            return entry.Trim();
        }
    }

    /// <summary>
    /// Users of the product on this server: the sessions that are active.
    /// </summary>
    internal static class GroupSerializer
    {
        [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

        [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        internal static int qb(string server)
        {
            IntPtr sessions;
            int count, active = 0;
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count))
            {
                return 0;
            }
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr)) * 3;
            for (int i = 0; i < count; i++)
            {
                if (System.Runtime.InteropServices.Marshal.ReadInt32(sessions, i * size + 2 * System.Runtime.InteropServices.Marshal.SizeOf(typeof(IntPtr))) == 0)
                {
                    active++;
                }
            }
            WTSFreeMemory(sessions);
            return active;
        }
    }

    /// <summary>
    /// Whether this is a 64-bit Windows, whose 32-bit registry view is under Wow6432Node.
    /// </summary>
    internal static class ServerOptions
    {
        internal static bool OrderAspect()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}

/*
 * Declares native virtual-channel entry points from three libraries (Wtsapi32, vdp_rdpvcbridge and
 * wfapi), each with open, query, read, write and close calls. It builds session checks and stream
 * helpers on top of them. IsPCoIPSession reads the session's WinStation name and, when the name
 * lacks the expected prefix, defers to IsMacClientSession, which looks for a per-session value
 * name in the registry. The three query helpers, one per library, turn a channel handle into a
 * FileStream over the channel's file handle and record the byte count in a shared static field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.ConstrainedExecution;
using TreeNodeConverter = DaldeRex.TWLog;
using TemplateSite = DaldeRex.LogLevel;

namespace lannenor
{

    /*
     *      Wtsapi32.dll
     */
    class Win32ApiP
    {
        //function names
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelOpenEx", SetLastError = true)]
        public static extern IntPtr WTSVirtualChannelOpenEx(int w, [MarshalAs(UnmanagedType.LPStr)] string ch, int dw);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelOpen", SetLastError = true)]
        public static extern IntPtr WTSVirtualChannelOpen(IntPtr s, int id, [MarshalAs(UnmanagedType.LPStr)] string ch);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelQuery", SetLastError = true)]
        public static extern bool WTSVirtualChannelQuery(IntPtr s, BookmarkHelper i, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// The managed name differs from the export; calls go to VDP_IsPCoIPSession.
        /// </summary>
        [DllImport("vdp_rdpvcbridge.dll", EntryPoint = "VDP_IsPCoIPSession", SetLastError = true)]
        public static extern bool VDP_IsActiveDesktop(int s);

        [DllImport("vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelOpen", SetLastError = true)]
        public static extern IntPtr VDP_VirtualChannelOpen(IntPtr s, int id, [MarshalAs(UnmanagedType.LPStr)] string ch);

        [DllImport("vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelQuery", SetLastError = true)]
        public static extern bool VDP_VirtualChannelQuery(IntPtr s, BookmarkHelper i, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelWrite", SetLastError = true)]
       internal static extern bool VDP_VirtualChannelWrite( IntPtr wth, byte[] buffer,  int par, out int cur);
        
        [DllImport("vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelRead", SetLastError = true)]
       internal static extern bool VDP_VirtualChannelRead( IntPtr wth, int id, byte[] buffer, int ps, ref int k);

        [DllImport("vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelClose")]
        public static extern bool VDP_VirtualChannelClose(IntPtr s);

        /// <summary>
        /// CharSet.Ansi makes the runtime bind the ANSI export, so the returned buffer holds a
        /// single-byte string, read back with PtrToStringAnsi.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation", CharSet = CharSet.Ansi)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, Win32ApiP.FileToken wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Releases buffers returned by the query calls in this class; each helper calls it once
        /// the data it needs has been copied out.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        public static extern void WTSFreeMemory(IntPtr p);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelWrite", SetLastError = true)]
        public static extern bool WTSVirtualChannelWrite(IntPtr h, byte[] b, int s, out int bytesWritten);

        /// <summary>
        /// Overload for writing from unmanaged memory instead of a managed array.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelWrite", SetLastError = true)]
        public static extern bool WTSVirtualChannelWrite(IntPtr h, IntPtr b, int s, out int bytesWritten);

        /// <summary>
        /// Takes the byte count by ref, where the Wtsapi32 and VDP writes return it as out.
        /// </summary>
        [DllImport("wfapi.dll", EntryPoint = "WFVirtualChannelWrite", SetLastError = true)]
        internal static extern bool wfapiWTSVirtualChannelWrite(IntPtr wth, byte[] buffer, int par, ref int cur);

        [DllImport("wfapi.dll", EntryPoint = "WFVirtualChannelRead", SetLastError = true)]
        internal static extern bool wfapiWTSVirtualChannelRead(IntPtr wth, int id, byte[] buffer, int ps, ref int k);

        [DllImport("wfapi.dll", EntryPoint = "WFVirtualChannelQuery", SetLastError = true)]
        public static extern bool wfapiWTSVirtualChannelQuery(IntPtr s, BookmarkHelper i, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wfapi.dll", EntryPoint = "WFVirtualChannelOpen", SetLastError = true)]
        public static extern IntPtr wfapiWTSVirtualChannelOpen(IntPtr s, int id, string ch);

        [DllImport("wfapi.dll", EntryPoint = "WFVirtualChannelClose", SetLastError = true)]
        public static extern bool wfapiWTSVirtualChannelClose(IntPtr s);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelRead", SetLastError = true)]
        public static extern bool WTSVirtualChannelRead(IntPtr h, int id, byte[] b, int s, ref int k);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelClose")]
        public static extern bool WTSVirtualChannelClose(IntPtr wth);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelPurgeOutput")]
        public static extern bool WTSVirtualChannelPurgeOutput(IntPtr wth);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelPurgeInput")]
        public static extern bool WTSVirtualChannelPurgeInput( IntPtr wth );

        /// <summary>
        /// The values are sent to the native call by ordinal, so inserting or reordering members
        /// changes which info class the query asks for.
        /// </summary>
        public enum FileToken
        {
            currentContainer= 0,
            caption,
            sessionCollection,
            propStoreAvailable,
            colorPosition,
            nameInstance,
            WTSWinStationName,
            lastQuery,
            nodeInitialized,
            nextNode,
            optionsLength,
            handlerLength,
            nextCancel,
            firstLine,
            windowID, 
            activeFilter, 
            parentCategory 
        }

        /// <summary>
        /// Byte count from the most recent query helper call. It is stored before the success
        /// check, so a failed call also overwrites it.
        /// </summary>
        static int lastBytesReturned = 0;
        /// <summary>
        /// Computed once, when the class is first used: version 6.1 gives false, while 6.2 or 6.3
        /// gives true.
        /// </summary>
        internal static bool isNewerWindows = Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor > 1;

        /// <summary>
        /// Returns true when the session's queried name starts with the expected prefix; otherwise
        /// falls back to the registry check in IsMacClientSession. Any exception is logged and gives false.
        /// </summary>
        public static bool IsPCoIPSession(int sessionId)
        {
            try
            {
                IntPtr pContainer = IntPtr.Zero;
                int nNr = 0;
                string lastResult = "";

                // The info class is passed by its enum ordinal, and WTSWinStationName is 6. The
                // returned buffer is allocated by Wtsapi32 and must be released with
                // WTSFreeMemory.
                if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, FileToken.WTSWinStationName, out pContainer, out nNr))
                { 
                    // A length of 1 holds only the terminator, so there is no name to test. Both
                    // branches free the buffer.
                    if (nNr > 1)
                    {
                        // The string is copied into managed memory before the buffer is freed on
                        // the next line.
                        lastResult = Marshal.PtrToStringAnsi(pContainer);
                        WTSFreeMemory(pContainer);
                        if (lastResult != null)
                        {
                            // The prefix is compared against a lowercased copy of the name.
                            if (lastResult.ToLower().StartsWith(StubList.SelectVector(36262)))
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        WTSFreeMemory(pContainer);
                    }
                }
                // Reached when the query fails, when the name is too short, or when the prefix
                // does not match.
                return IsMacClientSession(sessionId);
            }
            catch (Exception ex)
            {
				// The exception is logged with its full text, and the method returns false.
				TreeNodeConverter.Instance.Log(StubList.SelectVector(36283) + ex, TemplateSite.currentContainer, true);
            }
            return false;
        }

        /// <summary>
        /// Returns true when a value named by a fixed prefix plus the session id exists under a
        /// fixed HKLM key; for session 3, the name searched for is that prefix followed by "3".
        /// </summary>
        internal static bool IsMacClientSession(int sessionId)
        {
            try
            {
                string pName = StubList.SelectVector(36338);
                string key = StubList.SelectVector(36409) + sessionId;
                List<string> q = new List<string>();
                // The key is opened read-only. If it is missing, the list stays empty and the
                // result is false.
                Microsoft.Win32.RegistryKey pk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(pName, false);
                if (pk != null)
                {
                    q = new List<string>(pk.GetValueNames());
                    pk.Close();
                }
                // List.Contains uses default string equality, so the value name must match
                // exactly, including case.
                return q.Contains(key);
            }
            catch (Exception ex)
            {
                // Any exception is logged with its message and the session id, and the method
                // returns false.
                TreeNodeConverter.Instance.Log(StubList.SelectVector(36422) + ex.Message + StubList.SelectVector(36489) + sessionId, TemplateSite.currentContainer, true);
            }

            return false;
        }

        /// <summary>
        /// Asks the VDP bridge for the channel's file handle and wraps it in an asynchronous
        /// read-write FileStream with a 4096-byte buffer. The stream owns the handle, so disposing
        /// the stream closes it. A failed query throws a Win32Exception built from the last Win32
        /// error.
        /// </summary>
        public static Stream VDPVirtualChannelQuery_VDPVirtualFileHandle(IntPtr channelHandle)
        {
            int bytesReturned = 0;
            IntPtr pNr;
            bool bOk = VDP_VirtualChannelQuery(channelHandle, BookmarkHelper.WTSVirtualFileHandle, out pNr, out bytesReturned);
            Win32ApiP.lastBytesReturned = bytesReturned;
            if (!bOk) throw new Win32Exception();
            // The query buffer holds a handle value, which must be read out here before
            // WTSFreeMemory releases the buffer on the next line.
            FileStream fs = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(Marshal.ReadIntPtr(pNr), true), FileAccess.ReadWrite, 4096, true);
            WTSFreeMemory(pNr);
            return fs;
        }

        /// <summary>
        /// Same steps as the VDP helper, but through the wfapi query.
        /// </summary>
        public static Stream WFVirtualChannelQuery_WFVirtualFileHandle(IntPtr channelHandle)
        {
            int bytesReturned = 0;
            IntPtr pNr;
            bool bOk = wfapiWTSVirtualChannelQuery(channelHandle, BookmarkHelper.WTSVirtualFileHandle, out pNr, out bytesReturned);
            Win32ApiP.lastBytesReturned = bytesReturned;
            if (!bOk) throw new Win32Exception();
            FileStream fs = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(Marshal.ReadIntPtr(pNr), true), FileAccess.ReadWrite, 4096, true);
            WTSFreeMemory(pNr);
            return fs;
        }

        /// <summary>
        /// Same steps, through the Wtsapi32 query.
        /// </summary>
        public static Stream WTSVirtualChannelQuery_WTSVirtualFileHandle(IntPtr channelHandle)
        {
            int bytesReturned = 0;
            IntPtr pNr;
            bool bOk = WTSVirtualChannelQuery(channelHandle, BookmarkHelper.WTSVirtualFileHandle, out pNr, out bytesReturned);
            Win32ApiP.lastBytesReturned = bytesReturned;
            if (!bOk) throw new Win32Exception();
            FileStream fs = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(Marshal.ReadIntPtr(pNr), true), FileAccess.ReadWrite, 4096, true);
            WTSFreeMemory(pNr);
            return fs;
        }
    }

    /// <summary>
    /// Values of Windows WTS_VIRTUAL_CLASS for the channel queries: client data, file handle.
    /// </summary>
    public enum BookmarkHelper
    {
        WTSVirtualClientData = 0,
        /// <summary>
        /// The only value passed by the three query helpers above.
        /// </summary>
        WTSVirtualFileHandle = 1
    }
}

/*
 * Reads Remote Desktop session details for the local server through wtsapi32 platform calls.
 * GetSessionInfo queries the user, domain and window-station names for one session number
 * directly. ResolveUserName first enumerates all sessions, then queries the user name only for the
 * entry whose number matches. Each string buffer the API returns is copied to managed memory and
 * then released with WTSFreeMemory.
 */
using System;
using System.Runtime.InteropServices;


namespace TSPrintDynamicRedirection
{
    class TSManager
    {
        /// <summary>
        /// Numbers match the native WTS_INFO_CLASS enumeration, so each member is passed unchanged
        /// as the information class.
        /// </summary>
        internal enum WTS_INFO_CLASS
        {
            WTSInitialProgram = 0,
            WTSApplicationName = 1,
            WTSWorkingDirectory = 2,
            WTSOEMId = 3,
            WTSSessionId = 4,
            WTSUserName = 5,
            WTSWinStationName = 6,
            WTSDomainName = 7,
            WTSConnectState = 8,
            WTSClientBuildNumber = 9,
            WTSClientName = 10,
            WTSClientDirectory = 11,
            WTSClientProductId = 12,
            WTSClientHardwareId = 13,
            WTSClientAddress = 14,
            WTSClientDisplay = 15,
            WTSClientProtocolType = 16,
            WTSIdleTime = 17,
            WTSLogonTime = 18,
            WTSIncomingBytes = 19,
            WTSOutgoingBytes = 20,
            WTSIncomingFrames = 21,
            WTSOutgoingFrames = 22,
            WTSClientInfo = 23,
            WTSSessionInfo = 24
            
        }

        IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;


        /// <summary>
        /// The name is marshalled as an ANSI string, and the returned handle is to be closed with
        /// WTSCloseServer.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        internal static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] string pServerName);

        [DllImport("wtsapi32.dll")]
        internal static extern void WTSCloseServer(IntPtr hServer);

        /// <summary>
        /// Enumerates total number of sessions.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        internal static extern Int32 WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        /// <summary>
        /// No CharSet is given, so default ANSI marshalling applies and the returned buffers hold
        /// ANSI text, which is why results are read with PtrToStringAnsi.
        /// </summary>
        [DllImport("Wtsapi32.dll", SetLastError = true)]
        //QuerySessionInformation
        internal static extern bool WTSQuerySessionInformation(
            System.IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);


        [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
        internal static extern void WTSFreeMemory(IntPtr memory);

        internal static IntPtr OpenServer(string name)
        {

            return WTSOpenServer(name);
        }

        internal static void CloseServer(IntPtr serverHandle)
        {
            WTSCloseServer(serverHandle);
        }

        /// <summary>
        /// Runs three separate queries on the current server. A query that fails leaves its field
        /// as an empty string rather than throwing, so an unknown session number yields a
        /// SessionInfo with only SessionID set.
        /// </summary>
        internal static SessionInfo GetSessionInfo(int sessionID)
        {
            IntPtr buffer = IntPtr.Zero;
            uint bytesReturned = 0;
            string UserName = "";
            string Domain = "";
            string WinStationName = "";



            if (WTSQuerySessionInformation(IntPtr.Zero, sessionID,
                WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned))
            {
                UserName = Marshal.PtrToStringAnsi(buffer);
                // The text is already copied into a managed string, so the native buffer can be
                // freed before the next query reuses the variable.
                WTSFreeMemory(buffer);
                buffer = System.IntPtr.Zero;


            }

            if (WTSQuerySessionInformation(IntPtr.Zero, sessionID,
                WTS_INFO_CLASS.WTSDomainName, out buffer, out bytesReturned))
            {
                Domain = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
                buffer = System.IntPtr.Zero;
            }

            if (WTSQuerySessionInformation(IntPtr.Zero, sessionID,
                    WTS_INFO_CLASS.WTSWinStationName, out buffer, out bytesReturned))
            {
                WinStationName = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
                buffer = System.IntPtr.Zero;
            }

            return new SessionInfo() 
            { 
                Domain = Domain, 
                UserName = UserName, 
                SessionID = sessionID, 
                WinStationName = WinStationName 
            };

        }

        #region TSManager methods

        /// <summary>
        /// Session Connection status constants
        /// </summary>
        internal enum WtsConnectstateClass
        {
            /// <summary>
            /// Ordinals 0 to 9 follow the native connect-state order, and State is read as that raw
            /// number, so the members must not be reordered.
            /// </summary>
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Information about a session.
        /// </summary>
        public struct WtsSessionInfo
        {
            /// <summary>
            /// Field order and types mirror the native session record (number, ANSI name pointer,
            /// state), so PtrToStructure can read each array element in place.
            /// </summary>
            public readonly Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            private readonly String pWinStationName;
            public readonly WtsConnectstateClass State;
        }

        /// <summary>
        /// Returns the trimmed user name of the session numbered sessionId. It returns an empty
        /// string when enumeration fails, when no session matches or when the name query fails. It
        /// walks the whole array even after a match.
        /// </summary>
        internal static string ResolveUserName(int sessionId)
        {

            var server = IntPtr.Zero;
            var ppSessionInfo = IntPtr.Zero;
            var count = 0;
            var userName = "";


            try
            {
                // Reserved must be 0 and version 1. On success the call returns nonzero, and
                // ppSessionInfo points at count consecutive WtsSessionInfo records.
                var enumSessionResult = WTSEnumerateSessions(
                    server,
                    0,
                    1,
                    ref ppSessionInfo,
                    ref count);

                // Element stride: in a 64-bit process this is 4 + 4 padding + 8 + 4 + 4 padding =
                // 24 bytes, and in a 32-bit process it is 12.
                var dataSize = Marshal.SizeOf(typeof(WtsSessionInfo));

                // Doing pointer arithmetic on a 64-bit integer works for both process widths.
                var current = ppSessionInfo.ToInt64();


                //If enumerate session API succeded
                if (enumSessionResult != 0)
                {

                    for (var i = 0; i < count; i++)
                    {
                        // initialize output parameters receiving result
                        var buffer = IntPtr.Zero;
                        uint numBytes = 0;

                        //then loop through all sessions
                        var si = (WtsSessionInfo)Marshal.PtrToStructure(
                            (IntPtr)current,
                            typeof(WtsSessionInfo));

                        // The cursor is advanced before the session test, so a skipped entry still
                        // moves it to the next record.
                        current += dataSize;

                        try
                        {
                            // continue still passes through the finally block below.
                            if (si.SessionID != sessionId) continue;

                            // acceded our session we where looking for dump some information about it
                            // see: http://msdn.microsoft.com/en-us/library/windows/desktop/aa383861%28v=vs.85%29.aspx

                            if (WTSQuerySessionInformation(
                                IntPtr.Zero,
                                si.SessionID,
                                WTS_INFO_CLASS.WTSUserName,
                                out buffer,
                                out numBytes))
                            {
                                // Only a successful query overwrites userName.
                                userName = Marshal.PtrToStringAnsi(buffer).Trim();
                            }
                        }
                        finally
                        {
                            // indispensable to avoid memory leaks - both structures are marshalled by Interop
                            WTSFreeMemory(buffer);
                        }
                    }
                }
            }
            finally
            {
                // optional but in general a memory leak has to be avoided
                WTSFreeMemory(ppSessionInfo);
            }

            return userName;
        }
        #endregion TSManager methods

    }
}

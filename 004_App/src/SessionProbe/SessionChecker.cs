/*
 * Decides whether a remote display session has a connected client and returns that result in
 * encoded form, which the caller uses as a process exit code. ProbeSession parses the session id
 * and asks the native bridge library whether it is a PCoIP session. It then opens a virtual
 * channel and attempts a zero-length write, and success means a client is attached. Any exception
 * is treated as a session with a client. EncodeState then turns the state into a number that
 * varies with a random multiplier and the day of the month.
 */
using System;
using System.Runtime.InteropServices;
using static LocalizedStrings;
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;


namespace SessionProbe
{
    internal class SessionChecker
    {
        [DllImport(@"vdp_rdpvcbridge.dll", EntryPoint = "VDP_IsPCoIPSession", SetLastError = true)]
        static extern bool IsPCoIPSession(int sessionId);

        [DllImport("vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelOpen", SetLastError = true)]
        public static extern IntPtr VirtualChannelOpen(IntPtr hWnd, int sessionId,
                                        [MarshalAs(UnmanagedType.LPStr)] string channelName);

        [DllImport(@"vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelWrite", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool VirtualChannelWrite(IntPtr vc, byte[] buffer, int len, out int written);

        [DllImport(@"vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelRead", SetLastError = true)]
        public static extern bool VirtualChannelRead(IntPtr vc, int timeout, byte[] buffer, int size, out int bytesRead);

        [DllImport(@"vdp_rdpvcbridge.dll", EntryPoint = "VDP_VirtualChannelClose")]
        public static extern bool VirtualChannelClose(IntPtr vc);

        [DllImport(@"vdp_rdpvcbridge.dll", EntryPoint = "VDP_FreeMemory")]
        public static extern void FreeMemory(IntPtr p);

        /// <summary>
        /// The result is the multiplier's digit followed by state*m + day + m. If the state's value
        /// is 1, m is 3 and the day is 15, the second part is 21, giving 321. Next only yields 2 to
        /// 8, so the first digit always gives back the multiplier.
        /// </summary>
        private static int EncodeState(SessionState state)
        {
            Random rnd = new Random();
            var multiplier = rnd.Next(2, 9);
            var encoded = (int)state * multiplier + DateTime.Today.Day + multiplier;
            return int.Parse(multiplier + "" + encoded);
        }
        public static int ProbeSession(string session)
        {
            var channel = IntPtr.Zero;
            var state = SessionState.NoSession;
            string channelName = qUAtulUkV3(0);
            int sessionId = -1;
            // If the argument does not parse, sessionId becomes 0, not -1, because TryParse writes 0
            // on failure.
            int.TryParse(session, out sessionId);

            TWLog.Instance.Debug(qUAtulUkV3(16) + session,
                            LogLevel.INFO, true);
            try
            {
                if (IsPCoIPSession(sessionId))
                {
                    channel = VirtualChannelOpen(IntPtr.Zero, sessionId, channelName);
                    TWLog.Instance.Log(qUAtulUkV3(68) + channel.ToString() + qUAtulUkV3(188) + sessionId + qUAtulUkV3(218) + channelName, LogLevel.INFO);
                    if (channel != IntPtr.Zero)
                    {
                        int written;
                        // The write carries no data, and only whether it succeeds separates a
                        // session with a client from one without.
                        byte[] buffer = new byte[0];
                        if (VirtualChannelWrite(channel, buffer, 0, out written))
                        {
                            state = SessionState.SessionWithClient;
                        }
                        else
                        {
                            state = SessionState.SessionWithNoClient;
                        }
                        VirtualChannelClose(channel);
                    }
                    else
                    {
                        state = SessionState.SessionWithNoClient;
                    }

                }
                else
                {
                    TWLog.Instance.Log(qUAtulUkV3(258), LogLevel.INFO);
                }
            }
            catch (Exception e)
            {
                // An exception, such as a failure to load the native library, gives
                // SessionWithClient rather than NoSession.
                state = SessionState.SessionWithClient;
                TWLog.Instance.Log(qUAtulUkV3(342) + e.Message, LogLevel.INFO);
            }

            return EncodeState(state);
            
        }
    }
}

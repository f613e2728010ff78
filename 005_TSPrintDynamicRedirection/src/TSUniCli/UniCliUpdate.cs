/*
 * Runs a check-and-update exchange with a remote client over a terminal-services virtual channel,
 * driven by a native updater library. TsPrint_CheckAndUpdateUnicli first tries DoFast, which sends
 * a library path stored in a per-session, per-product registry key and accepts one exact ready
 * reply. If that fails, it probes the client with TsPrint_IsClientUnicli and, on success, runs Do,
 * which relays packets between the library and the channel until one side stops, then asks the
 * library for the outcome. Otherwise MarkNonUnicli stores a marker under the same key, so a later
 * DoFast returns true without channel traffic.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using DaldeRex;

namespace TSUniCli
{
    public class UniCliUpdate
    {
        /// <summary>
        /// Passed nowhere: the channel opens give their flags as numbers.
        /// </summary>
        const int DVC_FLAG_ONLY = 3;
        /// <summary>
        /// Bytes skipped at the start of any reply that does not begin with the text UNICLI; Do and
        /// DoFast both apply this rule.
        /// </summary>
        const int SIZEOF_PDU_HEADDER = 8;

        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UniCliOverrideProc
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
            public byte[] class_name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
            public string main_dll_path;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
            public string reserved;

            public UniCliOverrideProc(string mainLibPath)
            {
                // The literal is 20 ASCII letters plus a null, which fills the 21-byte tag
                // exactly.
                class_name = ASCIIEncoding.Default.GetBytes("UNICLI_OVERRIDE_PROC\0");
                main_dll_path = mainLibPath;
                reserved = "";
            }
        }

        #region import DLL functions
        [DllImport("TWUniCliServerDll.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr UniCliInitializeByFile([MarshalAs(UnmanagedType.LPWStr)]string cfgFilePath,
                                                     bool doLog,
                                                     int sessionId);

        [DllImport("TWUniCliServerDll.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern bool UniCliWhatToSend(IntPtr handle, ref IntPtr data, ref IntPtr len);

        [DllImport("TWUniCliServerDll.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern bool UniCliReportAnswer(IntPtr handle, IntPtr data, IntPtr len);

        [DllImport("TWUniCliServerDll.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern bool UniCliIsSuccessfullyFinished(IntPtr handle, ref IntPtr token, IntPtr errStr, ref IntPtr len);

        [DllImport("TWUniCliServerDll.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern void UniCliClose(IntPtr handle);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSVirtualChannelWrite(IntPtr channelHandle, IntPtr data, IntPtr length, ref IntPtr bytesWritten);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSVirtualChannelRead(IntPtr channelHandle, int TimeOut, IntPtr data, IntPtr length, ref IntPtr bytesReaded);

        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelOpenEx")]
        public static extern IntPtr WTSVirtualChannelOpenEx([In] int sessionId, [In, MarshalAs(UnmanagedType.LPStr)] string virtualName, int flags);//WTS_CHANNEL_OPTION_DYNAMIC

        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelOpen")]
        public static extern IntPtr WTSVirtualChannelOpen(IntPtr server, int sessionId, [In, MarshalAs(UnmanagedType.LPStr)] string virtualName);

        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelClose")]
        public static extern bool WTSVirtualChannelClose(IntPtr channelHandle);

        #endregion import DLL functions

        /// <summary>
        /// Full update loop. Each round asks the native updater what to send, writes it, then waits
        /// for one reply and reports it back. The loop ends when the updater has nothing to send, a
        /// write or read fails, a reply is shorter than its header, or an answer is rejected.
        /// </summary>
        public static bool Do(IntPtr chHandle, string productName, int sessionId = -1, Action<string> logWrite = null, bool showGui = false)
        {
            if (logWrite != null) logWrite("UniCliUpdate.Do");

            string confFilePath = ConfigFilePath(productName);

            // The returned updater handle is passed to UniCliClose at the end.
            IntPtr updater = UniCliInitializeByFile(confFilePath, DaldeRex.TWLog.Instance.Settings.IsLoggingEnabled, sessionId);

            // One 2000-byte reply buffer is allocated before the loop and reused for every round.
            IntPtr packet_size = new IntPtr(2000);
            IntPtr mem_buffer = Marshal.AllocHGlobal(packet_size);
            
            while (true)
            {
                // Reset each round; the library fills in where its next outgoing packet is and how
                // long it is, and returns false when nothing is left to send.
                IntPtr data = IntPtr.Zero;
                IntPtr data_size = IntPtr.Zero;
                bool bRes = UniCliWhatToSend(updater, ref data, ref data_size);
                if (!bRes) break;

                IntPtr bytesWritten = IntPtr.Zero;
                bRes = WTSVirtualChannelWrite(chHandle, data, data_size, ref bytesWritten);
                if (logWrite != null) logWrite("Write to channel result: " + bRes.ToString() + ", bytesWritten: " + bytesWritten.ToInt32() + ", error: " + Marshal.GetLastWin32Error());

                // A failed write and a write that reports zero bytes both end the loop; the
                // logWrite check only decides whether the exit is logged first.
                if (!bRes || 0 == bytesWritten.ToInt32())
                {
                    if (logWrite == null) break;

                    logWrite("Write failed, exit...");
                    break;
                }

                IntPtr bytes_readed = IntPtr.Zero;
                // Waits for one reply for up to 300000 ms (five minutes), the same timeout DoFast
                // uses.
                bRes = WTSVirtualChannelRead(chHandle, 300000, mem_buffer, packet_size, ref bytes_readed);
                if (logWrite != null) logWrite("Read from channel result: " + bRes.ToString() + ", error: " + Marshal.GetLastWin32Error());
                if (!bRes) break;

                // The buffer start is read as an ANSI string up to its first null to test the
                // prefix; a matching reply goes to the library whole, with the byte count the read
                // reported.
                if (Marshal.PtrToStringAnsi(mem_buffer).StartsWith("UNICLI"))
                {
                    if (!UniCliReportAnswer(updater, mem_buffer, bytes_readed)) break;
                }
                else
                {
                    // Other replies lose an 8-byte header: a 120-byte read is reported as 112
                    // bytes from offset 8, while a 5-byte read gives -3 and ends the loop before
                    // any report.
                    IntPtr pdu_pointer = mem_buffer + SIZEOF_PDU_HEADDER;
                    IntPtr last_data_size = new IntPtr(bytes_readed.ToInt32() - SIZEOF_PDU_HEADDER);
                    if (last_data_size.ToInt32() < 0 || !UniCliReportAnswer(updater, pdu_pointer, last_data_size)) break;
                }
            }

            // Reached after the loop whatever the exit reason; the 10000-byte error buffer is 5000
            // two-byte characters and is read back as UTF-16 only when the result is false.
            IntPtr token = IntPtr.Zero;
            IntPtr errStr = Marshal.AllocHGlobal(10000);
            IntPtr errStrLen = new IntPtr(5000);
            bool res = UniCliIsSuccessfullyFinished(updater, ref token, errStr, ref errStrLen);
            string errorMsg = res ? "" : Marshal.PtrToStringUni(errStr);

            // The else binds to the inner if, so with showGui set exactly one message box appears,
            // on success or failure.
            if (showGui)
                if (res)
                    System.Windows.Forms.MessageBox.Show("The upadates are complete");
                else
                    System.Windows.Forms.MessageBox.Show("Problem! \n"+ errorMsg);

            if (!res && logWrite != null)
                logWrite("Problem!\n" + errorMsg);
            
            // Each break in the loop leads here, so both buffers are freed and the updater handle
            // is closed before returning.
            Marshal.FreeHGlobal(mem_buffer);
            Marshal.FreeHGlobal(errStr);
            UniCliClose(updater);
            return res;
        }

        private static string ConfigFilePath(string productName)
        {
            // ProgramFiles(x86) is set on 64-bit Windows, so there it wins; elsewhere the plain
            // Program Files folder is used.
            var env = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (env == null) env = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // For example, product name P gives <Program Files>\<fixed vendor folder>\P
            // Server\clientInstall\config.txt.
            return env + @"\TerminalWorks\" + productName + @" Server\clientInstall\config.txt";
        }

        public static bool DoFast(IntPtr chHandle, string productName, int sessionId = -1, Action<string> logWrite = null, bool tryFullUpdateIfFails = true)
        {
            if (logWrite != null) logWrite("UniCliUpdate.DoFast");

            // A negative sessionId means the caller's own session; the resolved id is used both in
            // the registry path and in any fallback call to Do.
            int curSessionId = sessionId < 0 ? Process.GetCurrentProcess().SessionId : sessionId;

            string mainLibPath = "";
            // The key is per session and per product:
            // SOFTWARE\QuaroRio\UniCli\<session>\<product>.
            using (RegistryKey UnicliKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaroRio\UniCli\" + curSessionId + "\\" + productName, false))
            {
                // A missing key or MainLibPath value means no stored result: Do then runs a full
                // update, or false is returned when tryFullUpdateIfFails is off.
                if (UnicliKey == null) return tryFullUpdateIfFails ? Do(chHandle, productName, curSessionId, logWrite) : false;
                var val = UnicliKey.GetValue("MainLibPath");
                if (val == null) return tryFullUpdateIfFails ? Do(chHandle, productName, curSessionId, logWrite) : false;
                mainLibPath = (string)val;
            }

            // MarkNonUnicli writes this marker, so a client already found not to take part is
            // accepted at once with no channel traffic.
            if (mainLibPath == "NOT_UNICLI") return true;

            var up = new UniCliOverrideProc(mainLibPath);
            // The marshalled struct size: 21 tag bytes, one byte of padding that aligns the two
            // 250-char Unicode fields, and those fields' 500 bytes each (1022 bytes).
            IntPtr mem_buff = Marshal.AllocHGlobal(Marshal.SizeOf(up));
            // The struct, path included, is copied into unmanaged memory and sent as one write of
            // Marshal.SizeOf bytes.
            Marshal.StructureToPtr(up, mem_buff, true);
            IntPtr bytesWritten = IntPtr.Zero;
            IntPtr bytesToWrite = new IntPtr(Marshal.SizeOf(up));
            bool bRes = WTSVirtualChannelWrite(chHandle, mem_buff, bytesToWrite, ref bytesWritten);
            if (!bRes)
            {
                if (!tryFullUpdateIfFails) return false;
                return Do(chHandle, productName, curSessionId, logWrite);
            }
            
            IntPtr packet_size = new IntPtr(2000);
            IntPtr mem_buffer = Marshal.AllocHGlobal(packet_size);
            IntPtr bytes_readed = IntPtr.Zero;
            bRes = WTSVirtualChannelRead(chHandle, 300000, mem_buffer, packet_size, ref bytes_readed);
            // A read failure takes the same branch as a failed write or a missing key: Do when
            // tryFullUpdateIfFails is set, otherwise false.
            if (!bRes)
            {
                if (!tryFullUpdateIfFails) return false;
                return Do(chHandle, productName, curSessionId, logWrite);
            }
            var pTarget = IntPtr.Zero;
            // Same header rule as in Do: a reply starting with UNICLI is read from offset 0, any
            // other from offset 8.
            if (Marshal.PtrToStringAnsi(mem_buffer).StartsWith("UNICLI"))
            {
                pTarget = mem_buffer;
            }
            else
            {
                pTarget = mem_buffer + SIZEOF_PDU_HEADDER;
            }

            string resStr = Marshal.PtrToStringAnsi(pTarget);
            if (logWrite != null) logWrite("Client response: " + resStr);
            
            // Only an exact match of the whole string counts as ready; any other reply, an empty
            // one included, falls back like a failed read.
            bool ret = (resStr == "UNICLI_READY_TO_GO");
            if(!ret)
            {
                if (!tryFullUpdateIfFails) return false;
                return Do(chHandle, productName, curSessionId, logWrite);
            }

            return true;
        }
        /// <summary>
        /// Walks the names below root one level at a time, opening each existing subkey and
        /// creating each missing one; returns the last key, or null if any level cannot be opened
        /// or created.
        /// </summary>
        private static RegistryKey CreateSubKey(RegistryKey root, params string[] subkeys)
        {
            RegistryKey curKey = root;
            foreach(var subkey in subkeys)
            {                
                RegistryKey tmp;
                // Compared by value, so the first name and any later name equal to it are opened
                // read-only when they exist; other existing levels are opened writable.
                bool writable = subkey != subkeys[0];
                if(new System.Collections.Generic.List<string>(curKey.GetSubKeyNames()).Contains(subkey))
                {
                    tmp = curKey.OpenSubKey(subkey, writable);
                }
                else
                {
                    tmp = curKey.CreateSubKey(subkey);
                }
                
                if(tmp == null) return null;

                // Each intermediate key is closed once its child is held, and root is never
                // closed, so the caller owns only the returned key.
                if(curKey != root) curKey.Close();
                curKey = tmp;
            }
            return curKey;
        }
        internal static bool MarkNonUnicli(string productName, int sessionId = -1)
        {
            int curSessionId = sessionId < 0 ? Process.GetCurrentProcess().SessionId : sessionId;

            RegistryKey UnicliKey = null;
            try
            {
                // These parts build the same path DoFast reads, so the marker written here is what
                // DoFast finds next time.
                UnicliKey = CreateSubKey(Registry.LocalMachine, "SOFTWARE", "QuaroRio", "UniCli", curSessionId.ToString(), productName);
                if (UnicliKey == null)
                    return false;
                UnicliKey.SetValue("MainLibPath", "NOT_UNICLI", RegistryValueKind.String);
            }
            catch(Exception)
            {
                // Any registry exception yields false; the finally still closes a key that was
                // opened.
                return false;
            }
            finally
            {
                if(UnicliKey != null)
                UnicliKey.Close();
            }
            return true;
        }
        
        private static bool IsWin2003()
        {
            // Major version 5 is Windows 2000, XP and Server 2003.
            return Environment.OSVersion.Version.Major == 5;
        }
        /// <summary>
        /// Makes up to connectRetries attempts, back to back with no delay; each opens a channel
        /// and tries a zero-byte write.
        /// </summary>
        public static bool TsPrint_IsClientUnicli(int sessionId = -1, int connectRetries = 3)
        {
            int curSessionId = sessionId < 0 ? Process.GetCurrentProcess().SessionId : sessionId;

            IntPtr channelHandle = IntPtr.Zero;

            try
            {
                for (int i = 0; i < connectRetries; ++i)
                {
                    // Outside major version 5, the dynamic channel name is tried first with flags
                    // 1; when that gives no handle, or on version 5, the static channel open is
                    // used.
                    if (!IsWin2003())
                    {
                        channelHandle = WTSVirtualChannelOpenEx(sessionId, "TSPRDRD", 1);
                    }

                    if (channelHandle == IntPtr.Zero)
                    {
                        channelHandle = WTSVirtualChannelOpen(IntPtr.Zero, sessionId, "TSPRDR");
                    }

                    if (channelHandle != IntPtr.Zero)
                    {
                        IntPtr bytesWritten = IntPtr.Zero;
                        // A successful zero-byte write counts as the client being there; the
                        // finally closes the handle before true reaches the caller.
                        if (WTSVirtualChannelWrite(channelHandle, IntPtr.Zero, IntPtr.Zero, ref bytesWritten))
                        {
                            return true;
                        }
                        WTSVirtualChannelClose(channelHandle);
                        // Reset after closing so the finally does not close the same handle again;
                        // with connectRetries of 0 or less the loop never runs and false is
                        // returned.
                        channelHandle = IntPtr.Zero;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (channelHandle != IntPtr.Zero)
                    WTSVirtualChannelClose(channelHandle);
            }

            return false;
        }
        
        public static bool TsPrint_CheckAndUpdateUnicli(IntPtr chHandle, int sessionId = -1, Action<string> logWrite = null)
        {
            // DoFast runs without its own full-update fallback, so false here means no stored
            // result or no ready reply.
            if (DoFast(chHandle, "TSPrint", sessionId, logWrite, false)) return true;

            // A client that answers the probe gets the full update, and Do's result is returned.
            if (TsPrint_IsClientUnicli(sessionId)) return Do(chHandle, "TSPrint", sessionId, logWrite);

            // Otherwise the client is recorded as not taking part, and true is returned whatever
            // MarkNonUnicli reports.
            MarkNonUnicli("TSPrint", sessionId);
            return true;
        }

    }
}

/*
 * Sends print output from this session over native channel handles opened through
 * AssistantManager. TestBitmap sends a short text message and LaunchIO sends a whole file.
 * TestBitmap first tries two shortcut routes: an install-folder handler, or a local TSPrintMac
 * print. Otherwise both entry points serialize on a per-session named mutex, open the main and
 * secondary handles through EnsureChannelOpen, gzip a zero-padded 1024-byte name header plus any
 * content, and write it to the main handle. If that write fails and the session handle is usable,
 * the chunked SelectVector(byte[]) resends the bytes; if every route fails an AddinProvider dialog
 * is shown. Handles, mode flags and the mutex are all static fields shared by both entry points,
 * so each call depends on what earlier calls left behind.
 */
namespace lannenor
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using TWUIFramework.Forms;
    using TSPrintMacDll;
    using TSUniCli;

    /// <summary>
    /// Holds no instance state, so every caller in the process shares the same handles, flags and
    /// mutex.
    /// </summary>
    internal class PackageHelper
    {
        /// <summary>
        /// Handle used only by the chunked sender SelectVector(byte[]); it is reopened each time
        /// TestBitmap or LaunchIO runs outside colorPosition mode.
        /// </summary>
        private static IntPtr sessionCollection;
        /// <summary>
        /// Main channel handle, where zero means closed. EnsureChannelOpen opens one only when this
        /// is zero, and LaunchIO closes and zeroes it after each file job.
        /// </summary>
        public static IntPtr currentContainer = IntPtr.Zero;
        /// <summary>
        /// Secondary handle, opened while secondaryChannelOpened is false; LaunchIO closes it and
        /// clears that flag, so the next call reopens it.
        /// </summary>
        private static IntPtr caption = IntPtr.Zero;
        /// <summary>
        /// Starts true and is only ever set to false here. Once the session handle fails to open,
        /// or colorPosition mode is seen, the chunked fallback stays off for the rest of the
        /// process.
        /// </summary>
        private static bool sessionChannelAvailable = true;
        private static bool secondaryChannelOpened = false;
        /// <summary>
        /// Set only by TestBitmap after every send route has failed; from then on TestBitmap and
        /// LaunchIO both return at once.
        /// </summary>
        private static bool printingDisabled = false;
        /// <summary>
        /// Set once a shortcut route (install-folder handler or local TSPrintMac print) has handled
        /// a message; after that, TestBitmap returns true and LaunchIO returns without sending
        /// anything.
        /// </summary>
        private static bool propStoreAvailable = false;
        /// <summary>
        /// Refreshed from AssistantManager.FindAssistant(cr) at the start of each TestBitmap and
        /// LaunchIO call; if that call throws, the previous value stays. It decides which
        /// AssistantManager variants are used to open, write and close.
        /// </summary>
        private static bool colorPosition = false;
        /// <summary>
        /// co, cp and cq, together with tray, nameInstance, containerList and lastQuery below, are
        /// copied into the PrintSettings for the local TSPrintMac route. co is also the file
        /// printed, and that route prints only when co is not blank.
        /// </summary>
        public static string co = "";
        public static string cp = "";
        public static string cq = "";
        /// <summary>
        /// Session id, where -1 means not yet read. TestBitmap fills it from the current process on
        /// first use; LaunchIO uses whatever value it holds, including -1 in the mutex name.
        /// </summary>
        public static int cr = -1;
        public static string tray = StubList.SelectVector(17904);
        public static string ct = StubList.SelectVector(17864);
        public static string nameInstance = StubList.SelectVector(23886);
        public static string containerList = "";
        public static string lastQuery = "";
        /// <summary>
        /// Per-session named mutex shared by both entry points. Null means it must be created and
        /// waited on again; LaunchIO releases and nulls it, and so does TestBitmap on total
        /// failure.
        /// </summary>
        private static Mutex sessionMutex = null;
        /// <summary>
        /// Public. TestBitmap clears it when it first reaches the mutex wait, and
        /// FindAssistant(string, string) sends the version line first only while it is still true.
        /// </summary>
        public static bool firstCall = true;
        /// <summary>
        /// Source of the per-transfer id in SelectVector(byte[]); it is only read inside that
        /// synchronized method.
        /// </summary>
        private static Random random = new Random();
        /// <summary>
        /// Set once the empty probe write in OpenAlternateChannel succeeds and never cleared here.
        /// While it is true the secondary handle is not opened, and the write to the main handle is
        /// followed by an extra call on the main handle.
        /// </summary>
        private static bool alternateChannel = false;
        
        /// <summary>
        /// Appends a fixed suffix to an environment variable's value, or to the Program Files
        /// folder when that variable is not set. An empty value still counts as set.
        /// </summary>
        public static string SelectVector()
        {
            string environmentVariable = Environment.GetEnvironmentVariable(StubList.SelectVector(2223));
            if (environmentVariable == null)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString() + StubList.SelectVector(21036);
            }
            return (environmentVariable + StubList.SelectVector(21036));
        }

        /// <summary>
        /// Tries the alternate route only when ToolbarInvoker.SearchPackage() returns true. A
        /// handle is kept only if a zero-length write to it succeeds; otherwise it is closed and
        /// currentContainer goes back to zero, so EnsureChannelOpen falls through to
        /// FindAssistant().
        /// </summary>
        private static void OpenAlternateChannel()
        {
            if (!ToolbarInvoker.SearchPackage())
            {
                return;
            }
            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21095), TemplateSite.currentContainer, true);
            currentContainer = AssistantManager.SelectVector(cr, StubList.SelectVector(21144), 1);
            if (currentContainer == IntPtr.Zero)
            {
                return;
            }
            int num = 0;
            // Zero-length write used as a probe that the handle actually accepts data.
            if (AssistantManager.FindAssistant(currentContainer, new byte[0], 0, out num))
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21157) + currentContainer.ToString(), TemplateSite.currentContainer, true);
                alternateChannel = true;
                return;
            }
            AssistantManager.TestBitmap(currentContainer);
            currentContainer = IntPtr.Zero;
        }

        /// <summary>
        /// Opens the standard main handle and keeps it only if an empty probe write succeeds. On
        /// failure the handle is closed and currentContainer is left at zero for the write that
        /// follows.
        /// </summary>
        private static void FindAssistant()
        {
            currentContainer = AssistantManager.SelectVector(IntPtr.Zero, cr, StubList.SelectVector(21224));
            if (currentContainer != IntPtr.Zero)
            {
                int num = 0;
                if (AssistantManager.FindAssistant(currentContainer, new byte[0], 0, out num))
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21237) + currentContainer.ToString(), TemplateSite.currentContainer, true);
                }
                else
                {
                    AssistantManager.TestBitmap(currentContainer);
                    currentContainer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Opens the main handle only when none is held. It returns true when it tried and false
        /// when a handle already existed; both callers ignore the result and check currentContainer
        /// instead.
        /// </summary>
        private static bool EnsureChannelOpen()
        {
            if (currentContainer == IntPtr.Zero)
            {
                // In colorPosition mode a different AssistantManager call opens the handle, and no
                // probe write is made.
                if (colorPosition)
                {
                    currentContainer = AssistantManager.FindAssistant(IntPtr.Zero, cr, StubList.SelectVector(21224));
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21302) + currentContainer.ToString(), TemplateSite.currentContainer, true);
                }
                else
                {
                    OpenAlternateChannel();
                    // Once alternateChannel has been set by any earlier call, the standard open is
                    // skipped. After LaunchIO zeroes the handle, only OpenAlternateChannel is
                    // retried.
                    if ((currentContainer == IntPtr.Zero) && !alternateChannel)
                    {
                        FindAssistant();
                    }
                }
                return true;
            }
            return false;
        }

        #region IntelliLock
        /// <summary>
        /// Optionally sends the version and checksum string first while firstCall is still true,
        /// then sends the given payload. It always returns true, whatever the send result.
        /// </summary>
        public static bool FindAssistant(string currentContainer, string caption)
        {
            if (firstCall)
            {
                TestBitmap(StubList.SelectVector(21365) + od(), StubList.SelectVector(12966));
            }
            TestBitmap(currentContainer, caption);
            return true;
        }
        #endregion

        #region IntelliLock
        /// <summary>
        /// Here currentContainer and caption are the string parameters, which hide the static
        /// fields of the same names; the handles are reached as PackageHelper.currentContainer and
        /// PackageHelper.caption. The two strings are joined into the header sent below.
        /// </summary>
        public static bool TestBitmap(string currentContainer, string caption)
        {
            if (cr == -1)
            {
                cr = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            }
            // Records whether this call created the mutex, which decides below whether to wait on
            // it.
            bool newMutex = sessionMutex == null;
            if (newMutex)
            {
                bool flag;
                MutexSecurity mutexSecurity = new MutexSecurity();
                // Modify and Synchronize are granted to the World SID so processes under other
                // accounts in the same session can open and wait on the mutex. The name ends with
                // the session id, so each session gets its own mutex.
                mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
                string mutexName = StubList.SelectVector(21400) + cr;
                // Created unowned; ownership comes only from the WaitOne further down.
                sessionMutex = new Mutex(false, mutexName, out flag, mutexSecurity);
            }
            try
            {
                // If this throws, colorPosition keeps its value from the previous call.
                colorPosition = AssistantManager.FindAssistant(cr);
            }
            catch (Exception)
            {
            }
            // These early returns come before the mutex wait, so the shortcut routes never block
            // on it.
            if (printingDisabled)
            {
                return false;
            }
            if (propStoreAvailable)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21433), TemplateSite.currentContainer, true);
                return true;
            }
            // Install-folder shortcut: passes cp and co to FormInvoker and sets
            // propStoreAvailable, so later calls skip all channel work.
            if (FormInvoker.HasInstallFolder())
            {
                FormInvoker.SelectVector(cp, co);
                propStoreAvailable = true;
                return true;
            }
            #region IntelliLock
            // Local print route for this session: logs each setting, then prints the file in co
            // with TSPrintMac. propStoreAvailable is set even when co is blank and nothing was
            // printed.
            if (BitmapScope.SelectVector(cr))
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21528), TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21545) + co, TemplateSite.currentContainer, true);
                if ((co != null) && (co.Trim().Length > 0))
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21572), TemplateSite.currentContainer, true);
                    TSPrintMac tsprintmac = new TSPrintMac();
                    PrintSettings hookPrintSettings = new PrintSettings()
                    {
                        Printer_Action = cq,
                        Title = cp,
                        Tray = tray,
                        Collate = containerList,
                        ColorMode = nameInstance,
                        Copies = lastQuery,
                        FileName = co
                    };
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21589) + cq, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21646) + cp, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21701) + tray, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21754) + containerList, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21813) + nameInstance, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21876) + lastQuery, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21933) + co, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(21994), TemplateSite.currentContainer, true);
                    tsprintmac.PrintMAC(co, hookPrintSettings);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22059), TemplateSite.currentContainer, true);
                }
                propStoreAvailable = true;
                return true;
            }
            #endregion
            // The mutex is waited on by the first call of the process, while firstCall is still
            // true, so a nested call from this same method cannot block on it a second time, and
            // again by the call that made a new one after a file job released and dropped the last.
            if (firstCall || newMutex)
            {
                firstCall = false;
                try
                {
                    sessionMutex.WaitOne();
                }
                catch (Exception)
                {
                }
            }
            // Remembers the handle before opening, so the UniCli update check runs only when a
            // different handle appears, including the first open from zero, and not on every call
            // that reuses one.
            IntPtr previousContainer = PackageHelper.currentContainer;
            EnsureChannelOpen();
            if (!colorPosition)
            {
                Action<string> f = delegate (string message)
                {
                    TreeNodeConverter.SelectVector.SelectVector(message, TemplateSite.currentContainer, true);
                };
                if ((PackageHelper.currentContainer != IntPtr.Zero) && (previousContainer != PackageHelper.currentContainer))
                {
                    UniCliUpdate.TsPrint_CheckAndUpdateUnicli(PackageHelper.currentContainer, -1, f);
                }
                // The secondary handle is opened once and kept until LaunchIO closes it. On the
                // alternate route it is not opened, and caption keeps its earlier value.
                if (!secondaryChannelOpened)
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22124), TemplateSite.currentContainer, true);
                    if (!alternateChannel)
                    {
                        PackageHelper.caption = AssistantManager.SelectVector(IntPtr.Zero, cr, StubList.SelectVector(22187));
                    }
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22202) + PackageHelper.caption.ToString(), TemplateSite.currentContainer, true);
                    secondaryChannelOpened = true;
                    // The warning box appears only when the main handle opened on the standard
                    // route but the secondary did not.
                    if (PackageHelper.caption == IntPtr.Zero)
                    {
                        if ((PackageHelper.currentContainer != IntPtr.Zero) && !alternateChannel)
                        {
                            TwMessageBox.Show(ImageToken.caption, StubList.SelectVector(22283), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                    }
                    if ((PackageHelper.caption != IntPtr.Zero) && !alternateChannel)
                    {
                        if (PackageHelper.caption != IntPtr.Zero)
                        {
                            UniCliUpdate.TsPrint_CheckAndUpdateUnicli(PackageHelper.caption, -1, f);
                        }
                    }
                }
            }
            else if (colorPosition && !secondaryChannelOpened)
            {
                // colorPosition mode opens the secondary with the other AssistantManager variant
                // and runs no update check.
                PackageHelper.caption = AssistantManager.FindAssistant(IntPtr.Zero, cr, StubList.SelectVector(22187));
                secondaryChannelOpened = true;
            }
            if (!colorPosition)
            {
                try
                {
                    // Unlike LaunchIO, a zero handle here does not clear sessionChannelAvailable;
                    // only an exception or colorPosition mode does.
                    sessionCollection = AssistantManager.TestBitmap(IntPtr.Zero, cr, StubList.SelectVector(2658));
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22314) + sessionCollection.ToString(), TemplateSite.currentContainer, true);
                }
                catch (Exception)
                {
                    sessionChannelAvailable = false;
                }
            }
            else
            {
                sessionChannelAvailable = false;
            }
            bool flag5 = false;
            try
            {
                // The payload text is caption followed by currentContainer (both string
                // parameters), plus a fixed suffix.
                string str = caption + currentContainer;
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                // leaveOpen true keeps memoryStream readable after the GZipStream closes. Closing
                // the GZipStream flushes the gzip trailer, so the bytes are read only after Close.
                GZipStream stream = new GZipStream(memoryStream, CompressionMode.Compress, true);
                // The UTF-8 text is zero-padded to exactly 1024 bytes before compression. Text
                // longer than 1024 bytes makes Array.Copy throw, which lands in the catch below,
                // so the method returns false.
                byte[] array = new byte[0x400];
                byte[] sourceArray = SelectVector(str + StubList.SelectVector(22393));
                Array.Copy(sourceArray, array, sourceArray.Length);
                stream.Write(array, 0, array.Length);
                stream.Close();
                byte[] buffer3 = new byte[memoryStream.Length];
                memoryStream.Position = 0L;
                memoryStream.Read(buffer3, 0, (int)memoryStream.Length);
                int propertyIndex = 0;
                stream = null;
                memoryStream.Close();
                GC.Collect();
                // Writes with the variant that matches the mode; propertyIndex receives the count
                // that is logged with it.
                if (colorPosition)
                {
                    flag5 = AssistantManager.SelectVector(PackageHelper.currentContainer, buffer3, buffer3.Length, out propertyIndex);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22404) + PackageHelper.currentContainer.ToString() + StubList.SelectVector(22469) + propertyIndex, TemplateSite.currentContainer, true);
                }
                else
                {
                    flag5 = AssistantManager.FindAssistant(PackageHelper.currentContainer, buffer3, buffer3.Length, out propertyIndex);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22492) + PackageHelper.currentContainer.ToString() + StubList.SelectVector(22469) + propertyIndex, TemplateSite.currentContainer, true);
                }
                // On the alternate route, the main handle gets a follow-up TestBitmap call with a
                // 1608-byte buffer, and the returned count is logged.
                if (alternateChannel)
                {
                    byte[] buffer4 = new byte[0x648];
                    int num4 = 0;
                    AssistantManager.TestBitmap(PackageHelper.currentContainer, 0x1388, buffer4, 0x648, ref num4);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22553) + num4, TemplateSite.currentContainer, true);
                }
                // After a successful standard-mode write, a zero-length write goes to the
                // secondary handle. Off the alternate route, that is followed by a call with a
                // 1600-byte buffer.
                if (flag5 && !colorPosition)
                {
                    if (PackageHelper.caption != IntPtr.Zero)
                    {
                        int num5 = 0;
                        bool flag7 = AssistantManager.FindAssistant(PackageHelper.caption, new byte[0], 0, out num5);
                        TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22610) + flag7.ToString() + StubList.SelectVector(22469) + num5, TemplateSite.currentContainer, true);
                        if (!alternateChannel)
                        {
                            byte[] parameters = new byte[0x640];
                            int num6 = 0;
                            AssistantManager.TestBitmap(PackageHelper.caption, 0x1388, parameters, 0x640, ref num6);
                        }
                    }
                }
                // Fallback: the same compressed bytes are resent in chunks, but only when the
                // direct write failed and the session handle is still usable.
                if (!flag5 & sessionChannelAvailable)
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22681), TemplateSite.currentContainer, true);
                    flag5 = SelectVector(buffer3);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22730), TemplateSite.currentContainer, true);
                }
                // Total failure: shows the dialog, disables printing for the process, and drops
                // the mutex so other waiters can proceed. Any exception from releasing or closing
                // it is ignored.
                if (!flag5)
                {
                    AddinProvider provider = new AddinProvider();
                    provider.ShowDialog();
                    printingDisabled = true;
                    try
                    {
                        sessionMutex.ReleaseMutex();
                        sessionMutex.Close();
                        sessionMutex = null;
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
            }
            catch (Exception exception2)
            {
                TwMessageBox.Show(StubList.SelectVector(22787) + exception2.Message, StubList.SelectVector(22810), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22821) + exception2.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22868) + exception2.StackTrace, TemplateSite.currentContainer, true);
            }
            // Each payload that is not already the version line triggers one more send of that
            // line through FindAssistant(string, string). That send contains the marker, so the
            // recursion stops after one level. This also runs after the catch above, but not after
            // the total-failure return.
            if (!currentContainer.Contains(StubList.SelectVector(21365)))
            {
                FindAssistant(StubList.SelectVector(21365) + od(), StubList.SelectVector(12966));
            }
            return flag5;
        }
        #endregion


        /// <summary>
        /// Synchronized on a static method locks the PackageHelper type, so concurrent transfers
        /// never interleave chunks on sessionCollection. Each call tags its chunks with a random id
        /// from 1000 to 99999, stored as 4 bytes in machine byte order. For 10000 bytes the chunks
        /// are 4996, 4996 and 20 bytes long (offsets 0, 4992 and 9984), followed by the 8-byte
        /// trailer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool SelectVector(byte[] currentContainer)
        {
            int windowWidth = 0;
            int startIndex = 0;
            byte[] destinationArray;
            byte[] bytes = BitConverter.GetBytes(random.Next(0x3e8, 100000));
            bool flag = false;
            // An empty array sends nothing, not even the trailer, and the method returns false.
            while (startIndex < currentContainer.Length)
            {
                int num4 = 0x1384;
                int num5 = currentContainer.Length - startIndex;
                destinationArray = new byte[0x1384];
                // When fewer than 4992 bytes remain, the chunk shrinks to the 4-byte id and the
                // remaining bytes.
                if (num5 < 0x1380)
                {
                    num4 = num5 + 4;
                    destinationArray = new byte[num5 + 4];
                }
                Buffer.BlockCopy(bytes, 0, destinationArray, 0, 4);
                Buffer.BlockCopy(currentContainer, startIndex, destinationArray, 4, num4 - 4);
                // The offset always advances by 4992, even after the short final chunk, and that
                // is what makes the end test below true.
                startIndex += 0x1380;
                // Only the result of the last send is returned, so a failure on an earlier chunk
                // is overwritten.
                flag = AssistantManager.TestBitmap(sessionCollection, destinationArray, destinationArray.Length, ref windowWidth);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22926) + sessionCollection.ToString() + StubList.SelectVector(22469) + windowWidth, TemplateSite.currentContainer, true);
                // Once the offset reaches the end, an 8-byte trailer follows: the same id plus a
                // fixed marker that tells the receiver this transfer is complete.
                if (startIndex >= currentContainer.Length)
                {
                    byte[] sourceArray = new byte[8];
                    Buffer.BlockCopy(bytes, 0, sourceArray, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(0x8772B), 0, sourceArray, 4, 4);
                    flag = AssistantManager.TestBitmap(sessionCollection, sourceArray, sourceArray.Length, ref windowWidth);
                }
            }
            return flag;
        }

        #region IntelliLock
        /// <summary>
        /// Hashes the running assembly's file with SHA-1. It returns the assembly version, a
        /// separator and the hex digest with a fixed substring removed from BitConverter's output.
        /// Any exception while opening or hashing returns a fixed fallback string instead.
        /// </summary>
        internal static string od()
        {
            try

            {
                using (var stream = System.IO.File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location))
                {
                    using (SHA1Managed sha = new SHA1Managed())
                    {
                        var checksum = BitConverter.ToString(sha.ComputeHash(stream)).Replace(StubList.SelectVector(8148), string.Empty);
                        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + StubList.SelectVector(22919) + checksum;
                    }
                }
            }
            catch (Exception)
            {
                return StubList.SelectVector(22810);
            }
        }
        #endregion

        /// <summary>
        /// UTF-8 bytes with no byte order mark; a null string throws ArgumentNullException.
        /// </summary>
        public static byte[] SelectVector(string currentContainer)
        {
            return new UTF8Encoding().GetBytes(currentContainer);
        }

        /// <summary>
        /// Sends a whole file: the document name forms a zero-padded 1024-byte header, and the file
        /// contents follow in the same gzip stream, written to the main handle. Unlike TestBitmap,
        /// it has no install-folder or TSPrintMac route and never sets printingDisabled. It closes
        /// its handles in finally and releases the mutex when the send finishes without an
        /// exception.
        /// </summary>
        public static void LaunchIO(string filePath, string docName)
		{
			try
			{
				colorPosition = AssistantManager.FindAssistant(cr);
			}
			catch (Exception)
			{
			}
			if (printingDisabled)
			{
				return;
			}
			if (propStoreAvailable)
			{
                return;
            }

			// The mutex is created and waited on only when it is null, which happens on the first
			// job or after a previous job or a failure dropped it. The firstCall flag plays no
			// part here.
			if (sessionMutex == null)
            {
                bool flag;
                MutexSecurity mutexSecurity = new MutexSecurity();
                mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
                string mutexName = StubList.SelectVector(21400) + cr;
                sessionMutex = new Mutex(false, mutexName, out flag, mutexSecurity);
                try
                {
                    sessionMutex.WaitOne();
                }
                catch (Exception)
                {
                }
            }
            IntPtr previousContainer = PackageHelper.currentContainer;
            EnsureChannelOpen();
            Action<string> f = delegate (string message)
            {
                TreeNodeConverter.SelectVector.SelectVector(message, TemplateSite.currentContainer, true);
            };
            if (!colorPosition)
            {
                if (PackageHelper.currentContainer != IntPtr.Zero)
                {
                    if (previousContainer != PackageHelper.currentContainer)
                    {
                        UniCliUpdate.TsPrint_CheckAndUpdateUnicli(PackageHelper.currentContainer, -1, f);
                    }
                }
                try
                {
                    sessionCollection = AssistantManager.TestBitmap(IntPtr.Zero, cr, StubList.SelectVector(2658));
                    // Here a zero session handle also turns off the chunked fallback for good.
                    if (sessionCollection == IntPtr.Zero)
                    {
                        sessionChannelAvailable = false;
                    }
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(22987) + sessionCollection.ToString(), TemplateSite.currentContainer, true);
                }
                catch (Exception)
                {
                    sessionChannelAvailable = false;
                }
            }
            else
            {
                sessionChannelAvailable = false;
            }
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                GZipStream stream = new GZipStream(memoryStream, CompressionMode.Compress, true);
                // A missing or unreadable file throws into the catch below, which shows a message
                // box; the finally block still closes the handles.
                FileStream stream2 = File.OpenRead(filePath);
                byte[] buffer = new byte[0x400];
                byte[] buffer2 = SelectVector(docName + StubList.SelectVector(22393));
                // Buffer.BlockCopy throws when the encoded name plus suffix is longer than 1024
                // bytes, which also ends in the catch.
                Buffer.BlockCopy(buffer2, 0, buffer, 0, buffer2.Length);
                byte[] buffer3 = new byte[0x400];
                int num = 0;
                stream.Write(buffer, 0, buffer.Length);
                int windowWidth = 0;
                // Copies the file in 1024-byte blocks and writes only the bytes actually read, so
                // the last partial block is not padded.
                while ((num = stream2.Read(buffer3, 0, 0x400)) != 0)
                {
                    stream.Write(buffer3, 0, num);
                }
                stream.Close();
                byte[] buffer5 = new byte[memoryStream.Length];
                memoryStream.Position = 0L;
                memoryStream.Read(buffer5, 0, (int)memoryStream.Length);
                windowWidth = 0;
                stream2.Close();
                stream2.Dispose();
                stream2 = null;
                stream = null;
                memoryStream.Close();
                // Both branches below assign flag7, so this initial true never survives.
                bool flag7 = true;
                if (colorPosition)
                {
                    flag7 = AssistantManager.SelectVector(PackageHelper.currentContainer, buffer5, buffer5.Length, out windowWidth);
                }
                else
                {
                    flag7 = AssistantManager.FindAssistant(PackageHelper.currentContainer, buffer5, buffer5.Length, out windowWidth);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23084) + PackageHelper.currentContainer.ToString() + StubList.SelectVector(22469) + windowWidth, TemplateSite.currentContainer, true);
                }
                if (alternateChannel)
                {
                    byte[] array = new byte[1608];
                    int num3 = 0;
                    AssistantManager.TestBitmap(PackageHelper.currentContainer, 0x1388, array, 1608, ref num3);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23161) + num3, TemplateSite.currentContainer, true);
                }
                // Standard mode, bytes were written (windowWidth > 0) and no session fallback
                // exists: the job is finished on the secondary handle, then the handles are closed
                // so the next job reopens them.
                if (!colorPosition && ((windowWidth > 0) && !sessionChannelAvailable))
                {
                    IntPtr intPtr2 = PackageHelper.caption;
                    if (!alternateChannel)
                    {
                        // If the secondary handle was never opened, or a previous job closed it,
                        // it is opened now, but only off the alternate route.
                        if (PackageHelper.caption == IntPtr.Zero)
                        {
                            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23232), TemplateSite.currentContainer, true);
                            PackageHelper.caption = AssistantManager.SelectVector(IntPtr.Zero, cr, StubList.SelectVector(22187));
                        }
                    }
                    int num5 = 0;
                    bool flag9 = AssistantManager.FindAssistant(PackageHelper.caption, new byte[0], 0, out num5);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23299) + flag9.ToString() + StubList.SelectVector(1971) + num5, TemplateSite.currentContainer, true);
                    if (PackageHelper.caption != IntPtr.Zero)
                    {
                        if (!alternateChannel)
                        {
                            if (PackageHelper.caption != IntPtr.Zero)
                            {
                                // The update check runs only for a secondary handle that was newly
                                // opened in this call.
                                if (PackageHelper.caption != intPtr2)
                                {
                                    UniCliUpdate.TsPrint_CheckAndUpdateUnicli(PackageHelper.caption, -1, f);
                                }
                            }
                            byte[] parameters = new byte[0x640];
                            int num7 = 0;
                            AssistantManager.TestBitmap(PackageHelper.caption, 0x1388, parameters, 0x640, ref num7);
                            if (!AssistantManager.TestBitmap(PackageHelper.currentContainer))
                            {
                                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23392) + PackageHelper.currentContainer.ToString(), TemplateSite.currentContainer, true);
                            }
                            // On the standard route the main handle is dropped here; on the
                            // alternate route it stays open and the finally block closes it.
                            PackageHelper.currentContainer = IntPtr.Zero;
                        }
                        if (!AssistantManager.TestBitmap(PackageHelper.caption))
                        {
                            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23483) + PackageHelper.currentContainer.ToString(), TemplateSite.currentContainer, true);
                        }
                        // Short pause after closing, before the secondary is zeroed and marked for
                        // reopening.
                        Thread.Sleep(100);
                        PackageHelper.caption = IntPtr.Zero;
                        secondaryChannelOpened = false;
                    }
                }
                else if (colorPosition)
                {
                    // colorPosition mode: one call with a 1600-byte buffer on the secondary, then
                    // both handles go to the single-argument AssistantManager.SelectVector and are
                    // zeroed. This is needed because the finally block only closes handles outside
                    // this mode.
                    byte[] buffer7 = new byte[0x640];
                    int num8 = 0;
                    AssistantManager.SelectVector(PackageHelper.caption, 0x7d0, buffer7, 0x640, ref num8);
                    AssistantManager.SelectVector(PackageHelper.caption);
                    AssistantManager.SelectVector(PackageHelper.currentContainer);
                    Thread.Sleep(100);
                    PackageHelper.caption = IntPtr.Zero;
                    PackageHelper.currentContainer = IntPtr.Zero;
                }
                try
                {
                    // The mutex is released before the fallback send, so the chunked resend runs
                    // without it but still under the type lock of SelectVector(byte[]).
                    sessionMutex.ReleaseMutex();
                    sessionMutex.Close();
                    sessionMutex = null;
                }
                catch (Exception)
                {
                    
                }
                if (!flag7 & sessionChannelAvailable)
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23574), TemplateSite.currentContainer, true);
                    flag7 = SelectVector(buffer5);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23637), TemplateSite.currentContainer, true);
                }
                // On failure only the dialog is shown; printing stays enabled, so the next job
                // tries again.
                if (!flag7)
                {
                    AddinProvider addinProvider = new AddinProvider();
                    addinProvider.ShowDialog();
                }
            }
            catch (Exception exception3)
            {
                System.Windows.Forms.MessageBox.Show(StubList.SelectVector(23708) + exception3.Message, StubList.SelectVector(23787), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23816) + exception3.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(23849) + exception3.StackTrace, TemplateSite.currentContainer, true);
            }
            finally
            {
                try
                {
                    // Cleanup for every path, exceptions included: handles still held in standard
                    // mode are closed and zeroed, and secondaryChannelOpened is cleared so
                    // TestBitmap will reopen the secondary. The mutex is not touched here, so if
                    // an exception skipped the release above, it stays held and non-null.
                    if ((PackageHelper.currentContainer != IntPtr.Zero) && !colorPosition)
                    {
                        AssistantManager.TestBitmap(PackageHelper.currentContainer);
                        PackageHelper.currentContainer = IntPtr.Zero;
                    }
                    if ((PackageHelper.caption != IntPtr.Zero) && !colorPosition)
                    {
                        AssistantManager.TestBitmap(PackageHelper.caption);
                        PackageHelper.caption = IntPtr.Zero;
                        secondaryChannelOpened = false;
                    }
                    Thread.Sleep(100);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

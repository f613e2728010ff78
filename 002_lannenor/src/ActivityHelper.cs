/*
 * Runs one print job from start to finish. SelectVector(string[]) reads its settings from
 * environment variables, passes a chain of license and policy checks, takes a named mutex, and
 * then hands a document file to PrintDocument. PrintDocument picks a view mode from the mode name
 * and a config file, and routes the file to PackageHelper by its PDF, ZIP or other header. The
 * static fields are the shared state: the main flow fills them, and PrintDocument, RunCommand,
 * ReleaseFiles and the delivery helpers read them. SearchPackage builds a Base64 message from a
 * file and delivers it either as files or through the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;

namespace lannenor
{
    /// <summary>
    /// All members are static and share the fields below, so values left by one call of
    /// SelectVector stay visible to any later call in the same process.
    /// </summary>
    static class ActivityHelper
    {
        /// <summary>
        /// RaiseException is used only on the copy-failure path of SelectVector, and FreeLibrary
        /// only by FreeModules to unload matching process modules.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern void RaiseException(uint exceptionCode, uint exceptionFlags, uint argumentCount, IntPtr arguments);
        [DllImport("kernel32", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr module);

        public const string currentContainer = "default";
        public const string caption = "printdialog";
        public const string sessionCollection = "";
        public static bool cy = false;
        public static bool cz = false;
        /// <summary>
        /// Command flags set from args[0] in PrintDocument. Any one of them makes PrintDocument
        /// call RunCommand and return before the normal routing, and RunCommand tests them in a
        /// fixed order.
        /// </summary>
        public static bool sendFile = false;
        public static bool printDialog = false;
        public static bool sendMail = false;
        public static bool openFile = false;
        public static bool showOptions = false;
        public static bool showLicense = false;
        /// <summary>
        /// Path that RunCommand passes to PackageHelper; its file-name part becomes the output name
        /// in each RunCommand branch that calls LaunchIO.
        /// </summary>
        public static string db = StubList.SelectVector(2562);
        public static string dc = StubList.SelectVector(2562);
        /// <summary>
        /// df is the base output name built in PrintDocument, and de is df plus an extension picked
        /// from the file header. dg is the path of the working file that PrintDocument opens and
        /// that SelectVector deletes afterwards.
        /// </summary>
        public static string de = null;
        public static string df = null;
        public static string dg = null;
        /// <summary>
        /// Mode name passed on to PackageHelper and XmlFileStream. PrintDocument replaces it with a
        /// fixed value for the three built-in mode names and keeps the raw mode when the config
        /// entry decides.
        /// </summary>
        public static string nodeInitialized = StubList.SelectVector(2562);
        public static string commandPassword = StubList.SelectVector(2562);
        /// <summary>
        /// Routing choice, set only by PrintDocument, which resets it to propStoreAvailable at the
        /// start of every call.
        /// </summary>
        static ViewQueue viewMode;
        static string addressHeader;
        public static string optionsLength = StubList.SelectVector(2562);
        public static long dh = 100;
        /// <summary>
        /// Path of an input file. It is read from an environment variable in the older mode or
        /// returned by diskList in the new mode. It can also become dg, and PrintDocument's finally
        /// deletes it.
        /// </summary>
        public static string handlerLength = StubList.SelectVector(2562);
        public static string nextCancel = StubList.SelectVector(2562);
        public static string firstLine = StubList.SelectVector(2562);
        public static string windowID = StubList.SelectVector(2562);
        public static string activeFilter = StubList.SelectVector(2562);
        public static string parentCategory = StubList.SelectVector(2562);
        /// <summary>
        /// Raw values of the new-mode environment variables. When the new mode is not detected,
        /// SelectVector overwrites all of them except childManager with the
        /// StubList.SelectVector(2562) value.
        /// </summary>
        public static string messageCache = StubList.SelectVector(2562);
        public static string keywordsMap = StubList.SelectVector(2562);
        public static string urlCount = StubList.SelectVector(2562);
        public static string childManager = StubList.SelectVector(2562);
        public static string parentUrl = StubList.SelectVector(2562);
        public static string uriSet = StubList.SelectVector(2562);

        /// <summary>
        /// A named mutex is shared by every process that opens the same name. SelectVector waits on
        /// it before printing, and both SelectVector and OnProcessExit release and close it.
        /// </summary>
        static Mutex exitMutex = new Mutex(false, StubList.SelectVector(28110));
        static object syncRoot = new object();

        /// <summary>
        /// Keeps the StubList.SelectVector(2562) value unless the ProcessResolver dialog returns
        /// OK. Any other value makes PrintDocument route by it ahead of viewMode.
        /// </summary>
        static string previousWindow = StubList.SelectVector(2562);

        /// <summary>
        /// Set only when messageCache matched one of the four accepted values; it gates the
        /// creation of diskList.
        /// </summary>
        static bool newPrintMode = false;

        /// <summary>
        /// Holds -1 until SelectVector reads the current process session. The ProcessResolver
        /// dialog can replace it, and the final value is passed to diskList.
        /// </summary>
        private static int sessionId = -1;

        /// <summary>
        /// Entry flow for one job, and its order matters: settings come first, then the license and
        /// policy checks (each failure shows a message, calls ReleaseFiles and returns), then the
        /// optional dialog, the copy step, the mutex and finally printing. The outer finally
        /// deletes the parentCategory file and runs FreeModules even after an early return.
        /// STAThread is required by the WinForms dialogs and clipboard use.
        /// </summary>
        [STAThread]
        static internal void SelectVector(string[] currentContainer)
        {
            try
            {
                LogEnvironmentInfo();

                //记录程序退出时间
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

                // The new-mode variables are read first, because messageCache decides below which
                // set of variables the run uses.
                messageCache = Environment.GetEnvironmentVariable(StubList.SelectVector(23889));
                keywordsMap = Environment.GetEnvironmentVariable(StubList.SelectVector(23902));
                urlCount = Environment.GetEnvironmentVariable(StubList.SelectVector(23927));
                childManager = Environment.GetEnvironmentVariable(StubList.SelectVector(23940));
                parentUrl = Environment.GetEnvironmentVariable(StubList.SelectVector(23957));
                uriSet = Environment.GetEnvironmentVariable(StubList.SelectVector(23984));

                parentCategory = Environment.GetEnvironmentVariable(StubList.SelectVector(24015));

                // New print mode requires messageCache to equal one of four values exactly. The
                // values are recorded and copied into the fields the rest of the flow reads
                // (firstLine, activeFilter, nextCancel, windowID). parentUrl is exported to
                // another environment variable, which processes started later by this one inherit.
                if (messageCache != null
                    && (messageCache.Equals(StubList.SelectVector(18051))
                    || messageCache.Equals(StubList.SelectVector(13918))
                    || messageCache.Equals(StubList.SelectVector(24040))
                    || messageCache.Equals(StubList.SelectVector(24061))))
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24082) + messageCache, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24101) + keywordsMap, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24132) + urlCount, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24151) + childManager, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24174) + parentUrl, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24207) + uriSet, TemplateSite.currentContainer, true);
                    firstLine = keywordsMap;
                    activeFilter = urlCount;
                    nextCancel = parentUrl;
                    windowID = messageCache;
                    Environment.SetEnvironmentVariable(StubList.SelectVector(24244), parentUrl);
                    newPrintMode = true;
                }
                else
                {
                    // Older mode: the new-mode fields are reset, and the same role fields are read
                    // from a second set of variables. handlerLength is read only here, so in the
                    // new mode it keeps its initial value until diskList supplies one.
                    messageCache = StubList.SelectVector(2562);
                    keywordsMap = StubList.SelectVector(2562);
                    urlCount = StubList.SelectVector(2562);
                    parentUrl = StubList.SelectVector(2562);
                    uriSet = StubList.SelectVector(2562);

                    handlerLength = Environment.GetEnvironmentVariable(StubList.SelectVector(24275));
                    nextCancel = Environment.GetEnvironmentVariable(StubList.SelectVector(24308));
                    firstLine = Environment.GetEnvironmentVariable(StubList.SelectVector(24341));
                    windowID = Environment.GetEnvironmentVariable(StubList.SelectVector(24372));
                    activeFilter = Environment.GetEnvironmentVariable(StubList.SelectVector(24401));
                    parentCategory = Environment.GetEnvironmentVariable(StubList.SelectVector(24015));
                }

                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24424) + handlerLength, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24455) + windowID, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24498) + firstLine, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24527) + parentCategory, TemplateSite.currentContainer, true);

                // In the new mode, windowID was copied from messageCache, which already passed the
                // same four-way test. So diskList is built, and its FindAssistant run, whenever
                // newPrintMode was set above; in the older mode diskList stays null.
                DiskList diskList = null;
                if(windowID != null)
                {
                    if (windowID.Equals(StubList.SelectVector(18051))
                    || windowID.Equals(StubList.SelectVector(13918))
                    || windowID.Equals(StubList.SelectVector(24040))
                    || windowID.Equals(StubList.SelectVector(24061)))
                    {
                        if (newPrintMode == true)
                        {
                            diskList = new DiskList(windowID, newPrintMode);
                            diskList.FindAssistant();
                        }
                    }
                }

                //获得当前用户会话sessionid
                sessionId = Process.GetCurrentProcess().SessionId;

                // A policy object is built only when TemplateQueue.qt(1) returns false. The same
                // test later decides whether a server is requested and whether the policy path can
                // run.
                ViewTable policy = null;
                if (!TemplateQueue.qt(1))
                {
                    policy = StoreFactory.pl();
                }

                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24576), TemplateSite.currentContainer, true);
                // errorCode is filled by reference. Code 16 here, or code 4 in the next block,
                // selects the ChangeContext text; any other code selects the FindAddin text. The
                // number is appended, so code 7 shows the FindAddin text, the 24605 value and "7",
                // and the run ends after ReleaseFiles.
                int errorCode = 0;
                if (!TemplateQueue.qu(1))
                {
                    if (!StoreFactory.FindAssistant(1, ref errorCode))
                    {
                        if (errorCode == 16)
                        {
                            WindowContext.SelectVector(TemplateQueue.ChangeContext(1) + StubList.SelectVector(24605) + errorCode, StubList.SelectVector(24632), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        }
                        else
                        {
                            WindowContext.SelectVector(TemplateQueue.FindAddin(1) + StubList.SelectVector(24605) + errorCode, StubList.SelectVector(24632), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        }
                        ReleaseFiles();
                        return;
                    }
                }

                StreamInvoker server = null;
                if (!TemplateQueue.qt(1))
                {

                    if (!StoreFactory.SelectVector(1, ref errorCode))
                    {
                        if (errorCode == 4)
                        {
                            WindowContext.SelectVector(TemplateQueue.ChangeContext(1) + StubList.SelectVector(24605) + errorCode, StubList.SelectVector(24632), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        }
                        else
                        {
                            WindowContext.SelectVector(TemplateQueue.FindAddin(1) + StubList.SelectVector(24605) + errorCode, StubList.SelectVector(24632), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        }
                        ReleaseFiles();
                        return;
                    }

                    // The server is requested only after the second check succeeds. A null result
                    // is reported with 128 appended and ends the run.
                    server = StoreFactory.SelectVector(1, "");

                    if (server == null)
                    {
                        WindowContext.SelectVector(TemplateQueue.ChangeContext(1) + StubList.SelectVector(24673) + 128, StubList.SelectVector(24632), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        ReleaseFiles();
                        return;
                    }

                }

                bool newPolicyMode = false;
                // StoreFactory sets newPolicyMode by reference and returns whether the server side
                // is supported. policyEnabled also requires the TemplateQueue.qt(1) test to be
                // false.
                bool serverSupported = StoreFactory.SelectVector(ref newPolicyMode, 1);

                bool policyEnabled = !TemplateQueue.qt(1) & serverSupported;

                bool denied = false;
                string message = StubList.SelectVector(2562);
                int remaining = -1;
                // With the policy path on and newPolicyMode set, the newer call is tried first. If
                // it fails, a fresh policy from StoreFactory.pl() is checked with the older call,
                // and only that second failure denies. The policy left at the end is stored in
                // MemoryStack.currentContainer either way.
                if (policyEnabled)
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24700), TemplateSite.currentContainer, true);
                    if (!newPolicyMode)
                    {
                        if (!StoreFactory.SelectVector(server, policy, ref message, 1, ref remaining, true))
                        {
                            denied = true;
                        }
                    }
                    else
                    {
                        if (!StoreFactory.SelectVector(server, ref message, 1, ref policy, ref remaining))
                        {
                            policy = StoreFactory.pl();
                            if (!StoreFactory.SelectVector(server, policy, ref message, 1, ref remaining, true))
                            {
                                denied = true;
                            }
                        }
                    }
                    MemoryStack.currentContainer = policy;
                }
                else
                {
                    // Without the policy path, MemoryStack.currentContainer is cleared and the
                    // local MemoryStack check decides; a false result from MemoryStack.qc(1)
                    // denies the run.
                    MemoryStack.currentContainer = null;
                    MemoryStack.FindAssistant(1);
                    if (!MemoryStack.qc(1))
                    {
                        denied = true;
                    }
                }
                // Contains is used here, so a windowID that merely includes one of the first two
                // values also counts as newMode.
                bool newMode = false;
                if(windowID != null)
                {
                    newMode = windowID.Contains(StubList.SelectVector(18051))
                                  || windowID.Contains(StubList.SelectVector(13918));
                }
                // This check is skipped only when firstLine equals the 24733 value and newMode is
                // false. Two specific messages end the run at once. Any other message except
                // FileLayout.firstLine marks the run denied, and FileLayout.firstLine itself lets
                // it go on.
                if (!(firstLine != null && firstLine.Equals(StubList.SelectVector(24733))) || newMode)
                {
                    bool allowed = false;
                    if (TemplateQueue.qt(1))
                    {
                        allowed = MemoryStack.FindAssistant(ref message, 1);
                    }
                    else
                    {
                        allowed = MemoryStack.FindAssistant(ref message, 1);
                    }

                    if (!allowed)
                    {
                        if (message.Equals(TemplateQueue.RegisterFile(1)) || message.Equals(TemplateQueue.UpdateMenuItem(1)))
                        {
                            WindowContext.SelectVector(message, StubList.SelectVector(18524), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                            ReleaseFiles();
                            return;
                        }

                        if (message != FileLayout.firstLine)
                        {
                            denied = true;
                        }
                    }

                    // When not denied, a second MemoryStack check runs. If it fails, ReleaseFiles
                    // runs, then MemoryStack.SelectVector with a new DiskManager, and the method
                    // returns.
                    if (!denied)
                    {
                        if (TemplateQueue.qt(1))
                        {
                            if (!MemoryStack.FindAssistant(1, new DiskManager()))
                            {
                                ReleaseFiles();
                                MemoryStack.SelectVector(new DiskManager(), 1, policyEnabled);
                                return;
                            }
                        }
                        else
                        {
                            if (!MemoryStack.SelectVector(1, new DiskManager()))
                            {
                                ReleaseFiles();
                                MemoryStack.SelectVector(new DiskManager(), 1, policyEnabled);
                                return;
                            }
                        }
                    }
                }

                if (!denied)
                {
                    // The reminder runs only for a non-query run whose remaining value is from 0
                    // up to TemplateQueue.jp; the initial -1 skips it. The stored counter shows
                    // the message at 0 and at each multiple of 5, so it appears on the 1st, 6th
                    // and 11th such run, and the counter is incremented after each check.
                    if (!IsQueryArgument(currentContainer) && remaining <= TemplateQueue.jp && remaining > -1)
                    {
                        int reminderCount = ConfigInvoker.SelectVector(1);
                        if (reminderCount == 0 || (reminderCount % 5) == 0)
                        {
                            WindowContext.SelectVector(TemplateQueue.DetachPlugin(remaining), StubList.SelectVector(22283), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        }
                        reminderCount = reminderCount + 1;
                        ConfigInvoker.SelectVector(1, reminderCount);
                    }
                }

                // A query argument or a denial ends here: MemoryStack.SelectVector gets
                // policyEnabled, then ReleaseFiles runs before the return.
                if (IsQueryArgument(currentContainer) || denied)
                {
                    MemoryStack.SelectVector(new DiskManager(), 1, policyEnabled);
                    ReleaseFiles();
                    return;
                }

                // The && binds before ||, so the null check guards only the Equals; IsDialogMode
                // handles null itself. On OK, the dialog's dw value replaces sessionId and
                // PackageHelper.cr, and its sessionCollection string becomes previousWindow.
                // Cancel ends the run after ReleaseFiles.
                if (firstLine != null && firstLine.Equals(StubList.SelectVector(24756)) || IsDialogMode(firstLine))
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24787) + firstLine, TemplateSite.currentContainer, true);
                    lannenor.ProcessResolver resolver = new lannenor.ProcessResolver();
                    resolver.propStoreAvailable = firstLine;
                    if (resolver.ShowDialog() == DialogResult.OK)
                    {
                        TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24888) + resolver.dw, TemplateSite.currentContainer, true);
                        PackageHelper.cr = resolver.dw;
                        sessionId = resolver.dw;
                        previousWindow = resolver.sessionCollection;
                    }
                    else
                    {
                        ReleaseFiles();
                        return;
                    }
                }
                else if (currentContainer.Length == 0 && windowID == null)
                {
                    // With no arguments and no windowID, the run returns here, before the copy
                    // step and the mutex.
                    return;
                }

                // The copy goes from a fixed source to a path built from the entry assembly's
                // directory. On failure, three role fields are reset and RaiseException with code
                // 124 runs on a new thread. No handler in this method can catch that exception,
                // and the main thread carries on meanwhile.
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(24957), TemplateSite.currentContainer, true);
                string source = StubList.SelectVector(25032);
                string target = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + StubList.SelectVector(25109);

                bool copied = new MenuItemConverter(source, target, StubList.SelectVector(2658)).CopyDomain();
                if (!copied)
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25130), TemplateSite.currentContainer, true);
                    handlerLength = StubList.SelectVector(2562);
                    firstLine = StubList.SelectVector(2562);
                    windowID = StubList.SelectVector(2562);
                    Thread crashThread = new Thread(delegate()
                    {
                        RaiseException(124u, 0u, 0u, IntPtr.Zero);
                    });
                    crashThread.Start();
                }

                // WaitOne blocks while another holder of the named mutex exists, so jobs in
                // processes that share the name run one at a time. An AbandonedMutexException
                // still grants ownership, and the empty catch swallows it.
                try
                {
                    exitMutex.WaitOne();
                }
                catch (Exception)
                {
                }

                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25209), TemplateSite.currentContainer, true);

                // Unlike the equality checks above, the first value is matched with Contains here.
                // diskList is only built for the new print mode; without it the run takes the
                // branch below.
                if (diskList != null && windowID != null
                    && (windowID.Contains(StubList.SelectVector(18051))
                    || windowID.Equals(StubList.SelectVector(13918))))
                {
                    // A trimmed childManager equal to the 9280 value selects
                    // diskList.SelectVector. Any other value, including null, selects
                    // FindAssistant; both calls receive the same seven values.
                    if (childManager != null && childManager.Trim().Equals(StubList.SelectVector(9280)))
                    {
                        diskList.SelectVector(firstLine, previousWindow, activeFilter, nextCancel, parentCategory, uriSet, sessionId);
                    }
                    else
                    {
                        diskList.FindAssistant(firstLine, previousWindow, activeFilter, nextCancel, parentCategory, uriSet, sessionId);
                    }
                }
                else
                {
                    // Here diskList, when present, supplies handlerLength. A fresh temp file
                    // becomes dg by default. The finally deletes both dg and the temp file, which
                    // may be the same path; DeleteFile skips a path that no longer exists.
                    if(diskList != null)
                    {
                        handlerLength = diskList.SelectVector();
                    }

                    string tempFile = Path.GetTempFileName();
                    dg = tempFile;
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25268) + dg, TemplateSite.currentContainer, true);
                    try
                    {
                        // windowID may be null here when arguments are given.
                        if (handlerLength != null && windowID != null && windowID.Contains(StubList.SelectVector(24040)))
                        {
                            // When windowID holds the 24040 value, XmlFileToken.SelectVector gets
                            // a GetFilePath-based string, dg, and dg wrapped in the 8759 value.
                            // Otherwise a non-null handlerLength replaces dg as the file to print.
                            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25313), TemplateSite.currentContainer, true);
                            XmlFileToken.SelectVector(StubList.SelectVector(25370) + GetFilePath(StubList.SelectVector(2562)) + StubList.SelectVector(25377), dg, StubList.SelectVector(8759) + dg + StubList.SelectVector(8759));
                            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25394), TemplateSite.currentContainer, true);
                        }
                        else if (handlerLength != null)
                        {
                            dg = handlerLength;
                        }
                        TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25268) + dg, TemplateSite.currentContainer, true);
                        TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25455), TemplateSite.currentContainer, true);
                        // PrintDocument reads dg, handlerLength, firstLine and previousWindow from
                        // the fields, so they must hold their final values before this call.
                        PrintDocument(firstLine, currentContainer);
                        TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25490), TemplateSite.currentContainer, true);
                    }
                    finally
                    {
                        DeleteFile(dg);
                        DeleteFile(tempFile);
                    }
                }

                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25529), TemplateSite.currentContainer, true);
                // Releasing after printing lets the next process waiting on the name go ahead.
                // ReleaseMutex throws when this thread does not own the mutex, and the catch
                // swallows it.
                try
                {
                    exitMutex.ReleaseMutex();
                    exitMutex.Close();
                }
                catch (Exception)
                {
                }

                Condition.TestBitmap();
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25608), TemplateSite.currentContainer, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(StubList.SelectVector(25673) + ex.ToString());
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18091) + ex.StackTrace, TemplateSite.currentContainer, true);
            }
            finally
            {
                // parentCategory is a path read from an environment variable. Because this finally
                // encloses every return above, the file is removed on each exit path.
                if (File.Exists(parentCategory))
                {
                    try
                    {
                        File.Delete(parentCategory);
                    }
                    catch (Exception)
                    {
                    }
                }

                FreeModules();
            }
        }
        /// <summary>
        /// Records the path, then deletes the file if it exists. An exception is recorded with its
        /// stack trace instead of being thrown, so callers in finally blocks keep going; a null
        /// path only makes File.Exists return false.
        /// </summary>
        static void DeleteFile(string path)
        {
            try
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25696) + path, TemplateSite.currentContainer, true);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25723) + ex.StackTrace, TemplateSite.currentContainer, true);
            }
        }
        /// <summary>
        /// Calls FreeLibrary on the base address of each loaded module whose name starts with the
        /// 25748 value, pausing 50 ms after each. An exception ends the loop and is recorded.
        /// </summary>
        static void FreeModules()
        {
            try
            {
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    if (module.ModuleName.StartsWith(StubList.SelectVector(25748)))
                    {

                        FreeLibrary(module.BaseAddress);
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18091) + ex.StackTrace, TemplateSite.currentContainer, true);
            }
        }
        /// <summary>
        /// True only for a non-null mode whose config entry, read from the GetFilePath(25779) file,
        /// contains the 24756 value. PrintDocument reads the same entry for its routing.
        /// </summary>
        static bool IsDialogMode(string mode)
        {
            if (mode != null)
            {
                EditorSite config = new EditorSite(GetFilePath(StubList.SelectVector(25779)));

                string configuredMode = config.nd(StubList.SelectVector(17620), mode, StubList.SelectVector(2562));
                if (configuredMode != null)
                {
                    if (configuredMode.Contains(StubList.SelectVector(24756)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only args[0] is compared, lower-cased and for exact equality; an empty array gives
        /// false. PrintDocument tests args[0] against the same value to set showLicense.
        /// </summary>
        static bool IsQueryArgument(string[] args)
        {
            if (args.Length != 0)
            {
                return args[0].ToLower().CompareTo(StubList.SelectVector(25804)) == 0;
            }
            return false;
        }
        /// <summary>
        /// Acts only when windowID contains the 18051 value. int.Parse(activeFilter) throws on null
        /// or non-numeric text, and the empty catch then also skips the deletions that follow, so
        /// handlerLength and parentCategory stay on disk in that case.
        /// </summary>
        static void ReleaseFiles()
        {
            //释放文件
            try
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25819), TemplateSite.currentContainer, true);
                if (windowID != null)
                {
                    if (windowID.Contains(StubList.SelectVector(18051)))
                    {
                        DiskList.FindAssistant(int.Parse(activeFilter), firstLine);
                        if (handlerLength != null)
                        {
                            if (File.Exists(handlerLength))
                            {
                                File.Delete(handlerLength);
                            }
                        }
                        if (parentCategory != null && File.Exists(parentCategory))
                        {
                            File.Delete(parentCategory);
                        }
                    }
                }
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(25880), TemplateSite.currentContainer, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These lines are written to the log at startup by LogEnvironmentInfo: product version, command
        /// line, OS version, user name and CLR version.
        /// </summary>
        public static List<string> Info()
        {
            // The product version comes from the executing assembly's file, and only the major and
            // minor parts of the CLR version are formatted.
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return new List<string>()
            {
                string.Format(StubList.SelectVector(25947), fileVersion.ProductVersion), string.Format(StubList.SelectVector(25986), Environment.CommandLine), string.Format(StubList.SelectVector(4614), Environment.OSVersion), string.Format(StubList.SelectVector(26021), Environment.UserName), string.Format(StubList.SelectVector(26046), Environment.Version.Major, Environment.Version.Minor)
            };
        }

        /// <summary>
        /// Runs first in SelectVector, so these environment lines are recorded before anything else
        /// in the run.
        /// </summary>
        public static void LogEnvironmentInfo()
        {
            foreach (var message in Info())
            {
                TreeNodeConverter.SelectVector.SelectVector(message, TemplateSite.currentContainer, true);
            }
        }

        /// <summary>
        /// When MemoryStack.qg() is true, StoreFactory fills the string and success, and then
        /// MemoryStack.SelectVector supplies a message. FileLayout.firstLine as the message forces
        /// success to true and leaves the string alone. Any other message is appended to a
        /// non-empty string, while success keeps MemoryStack's result; string "A" with message "B"
        /// gives "AB". Otherwise MemoryStack.SearchPackage fills the string.
        /// </summary>
        static internal bool SelectVector(ref string currentContainer)
        {
            if (MemoryStack.qg())
            {
                MemoryStack.SelectVector(false, false, new DiskManager());
                bool success = true;
                currentContainer = StoreFactory.SelectVector(MemoryStack.ji, ref success, Assembly.GetExecutingAssembly().Location, 1);
                if (success)
                {
                    string message = StubList.SelectVector(2562);
                    success = MemoryStack.SelectVector(ref message, 1);
                    if (message.Equals(FileLayout.firstLine))
                    {
                        success = true;
                    }
                    if (!message.Equals(FileLayout.firstLine))
                    {
                        if (!string.IsNullOrEmpty(currentContainer))
                        {
                            currentContainer = currentContainer + message;
                        }
                    }
                }
                return success;
            }
            else
            {
                return MemoryStack.SearchPackage(ref currentContainer, 1);
            }
        }

        /// <summary>
        /// Same shape as SelectVector(ref string), but gated by MemoryStack.qf(). It uses the
        /// four-argument setup call and MemoryStack.FindAssistant for the message, and falls back
        /// to MemoryStack.TestBitmap.
        /// </summary>
        static internal bool FindAssistant(ref string currentContainer)
        {
            if (MemoryStack.qf())
            {
                MemoryStack.SelectVector(false, false, 1, new DiskManager());
                bool success = true;
                currentContainer = StoreFactory.SelectVector(MemoryStack.ji, ref success, Assembly.GetExecutingAssembly().Location, 1);
                if (success)
                {
                    string message = StubList.SelectVector(2562);
                    success = MemoryStack.FindAssistant(ref message, 1);
                    if (message.Equals(FileLayout.firstLine))
                    {
                        success = true;
                    }

                    if (!message.Equals(FileLayout.firstLine))
                    {
                        if (!string.IsNullOrEmpty(currentContainer))
                        {
                            currentContainer = currentContainer + message;
                        }
                    }
                }
                return success;
            }
            else
            {
                return MemoryStack.TestBitmap(ref currentContainer, 1);
            }
        }

        /// <summary>
        /// Runs at process exit. If SelectVector already released and closed the mutex, these calls
        /// throw and the catch swallows them, so the final record is still written.
        /// </summary>
        static private void OnProcessExit(object sender, EventArgs e)
        {
            try
            {
                exitMutex.ReleaseMutex();
                exitMutex.Close();
            }
            catch (Exception)
            {
            }

            TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(26111), TemplateSite.currentContainer, true);
        }

        /// <summary>
        /// Chooses a view mode, handles the command flags, then opens dg to detect its type and
        /// route it. The finally runs the AssistantManager calls and deletes handlerLength on every
        /// path, including the early return after RunCommand.
        /// </summary>
        static void PrintDocument(string mode, string[] args)
        {
            viewMode = ViewQueue.propStoreAvailable;

            // A null mode becomes the 2562 value, so the ToLower calls below cannot throw.
            if (mode == null)
            {
                mode = StubList.SelectVector(2562);
            }

            try
            {
                nodeInitialized = mode;
                EditorSite config = new EditorSite(GetFilePath(StubList.SelectVector(25779)));

                string configuredMode = config.nd(StubList.SelectVector(17620), mode, StubList.SelectVector(2562));

                // The three built-in names are matched case-insensitively and set fixed
                // nodeInitialized values. The configuredMode tests run after them, so a config
                // entry wins: a mode matching 26174 with configuredMode equal to the 17558 value
                // ends with viewMode caption and the raw mode in nodeInitialized. With no match,
                // viewMode stays propStoreAvailable.
                if (mode.ToLower().CompareTo(StubList.SelectVector(26174)) == 0)
                {
                    viewMode = ViewQueue.currentContainer;
                    nodeInitialized = StubList.SelectVector(17589);
                }
                if (mode.ToLower().CompareTo(StubList.SelectVector(26205)) == 0)
                {
                    viewMode = ViewQueue.caption;
                    nodeInitialized = StubList.SelectVector(17558);
                }
                if (mode.ToLower().CompareTo(StubList.SelectVector(26236)) == 0)
                {
                    viewMode = ViewQueue.sessionCollection;
                    nodeInitialized = StubList.SelectVector(24733);
                }
                // In C#, == on strings compares values, so a null configuredMode simply matches
                // none of these tests.
                if (configuredMode == StubList.SelectVector(17589))
                {
                    viewMode = ViewQueue.currentContainer;
                    nodeInitialized = mode;
                }
                if (configuredMode == StubList.SelectVector(17558))
                {
                    viewMode = ViewQueue.caption;
                    nodeInitialized = mode;
                }
                if (configuredMode == StubList.SelectVector(24733))
                {
                    viewMode = ViewQueue.sessionCollection;
                    nodeInitialized = mode;
                }
                if (configuredMode == StubList.SelectVector(17637))
                {
                    viewMode = ViewQueue.propStoreAvailable;
                    nodeInitialized = mode;
                }

                if (configuredMode == StubList.SelectVector(26259))
                {
                    viewMode = ViewQueue.colorPosition;
                    nodeInitialized = mode;
                }
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(26284) + viewMode, TemplateSite.currentContainer, true);

                // Each flag test is independent and reads only args[0]. The password form uses
                // Contains, so it also matches when that text sits inside a longer argument.
                if (args.Length != 0)
                {
                    if (args[0].ToLower().CompareTo(StubList.SelectVector(26363)) == 0)
                    {
                        sendFile = true;
                    }
                    if (args[0].ToLower().CompareTo(StubList.SelectVector(26372)) == 0)
                    {
                        printDialog = true;
                    }

                    if (args[0].ToLower().Contains(StubList.SelectVector(26395)))
                    {
                        // The text after the first 9 characters of the argument is the value.
                        commandPassword = args[0].Substring(9);
                    }

                    if (args[0].ToLower().CompareTo(StubList.SelectVector(26414)) == 0)
                    {
                        sendMail = true;
                    }

                    if (args[0].ToLower().CompareTo(StubList.SelectVector(26423)) == 0)
                    {
                        openFile = true;
                    }

                    if (args[0].ToLower().CompareTo(StubList.SelectVector(26432)) == 0)
                    {
                        showOptions = true;
                    }

                    if (args[0].ToLower().CompareTo(StubList.SelectVector(25804)) == 0)
                    {
                        showLicense = true;
                    }
                }

                // AssistantManager.FindAssistant gets the process session id, and if it throws,
                // consoleSession stays false. The registration message appears only outside a
                // terminal-server session and when that check is false.
                bool consoleSession = false;
                try
                {
                    consoleSession = AssistantManager.FindAssistant(Process.GetCurrentProcess().SessionId);
                }
                catch (Exception)
                {

                }
                if (!SystemInformation.TerminalServerSession && !consoleSession)
                {
                    //是否注册
                    if (IsNotRegistered())
                    {
                        TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(26447), TemplateSite.currentContainer, true);
                        WindowContext.SelectVector(StubList.SelectVector(26447), StubList.SelectVector(23787), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                }

                // Every flag except showOptions and showLicense reads args[1] as the document
                // path, so these modes require at least two arguments. EditTemplate then runs
                // instead of the normal print path.
                if (sendFile || openFile || showOptions || showLicense || sendMail || printDialog)
                {
                    if (!showOptions && !showLicense)
                    {
                        db = args[1];
                    }
                    RunCommand();
                    return;
                }

                if (handlerLength == null || firstLine == null)
                {
                    Application.Exit();
                }

                // df is built in steps: the safe name from the environment variable or a fixed
                // default, a prefix when it starts with the 8128 value, and the default again when
                // it is blank. Then every 10658 value is removed and one is appended to form de,
                // so a name that already contained it ends with it exactly once.
                if (Environment.GetEnvironmentVariable(StubList.SelectVector(23957)) == null)
                {
                    df = StubList.SelectVector(26639);
                }
                else
                {
                    // The name is taken from the same environment variable that the main flow
                    // reads into parentUrl. Characters that are illegal in file names or paths are
                    // replaced first, through GetSafeFilename.
                    df = GetSafeFilename(Environment.GetEnvironmentVariable(StubList.SelectVector(23957)));
                }

                if (df != null)
                {
                    if (df.StartsWith(StubList.SelectVector(8128)))
                    {
                        df = StubList.SelectVector(26656) + df;
                    }
                }

                if (df == null || df.Trim().Equals(StubList.SelectVector(2562)))
                {
                    df = StubList.SelectVector(26656);
                }

                df = df.Replace(StubList.SelectVector(10658), StubList.SelectVector(2562));
                de = df + StubList.SelectVector(10658);

                // templateKey comes from XmlFileToken.propStoreAvailable through
                // GetPrintProperties, and only the PDF and ZIP routes send it.
                string templateKey = GetPrintProperties();

                string path = dg;
                string fileName = path.Substring(path.LastIndexOf('\\') + 1);

                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(26689) + dg, TemplateSite.currentContainer, true);
                // Only the first four bytes are read. A shorter file leaves the remaining header
                // bytes at 0 and counts as other. Closing the BinaryReader also closes the
                // FileStream, so dg can be deleted afterwards.
                FileStream stream = File.Open(dg, FileMode.Open);

                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(26732) + dg, TemplateSite.currentContainer, true);
                BinaryReader reader = new BinaryReader(stream);

                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(26761) + dg, TemplateSite.currentContainer, true);
                byte[] header = new byte[4];
                reader.Read(header, 0, 4);
                reader.Close();

                // The first test matches the PDF signature, and a PDF keeps the extension from the
                // df step. The second matches the four-byte ZIP local-file header and gives de the
                // 15978 extension; anything else gets 12993.
                bool isOther = false;
                bool isZip = false;
                bool isPdf = false;
                //判断文档类型
                if (header[0] == 37 && header[1] == 80 && header[2] == 68 && header[3] == 70)
                {
                    //PDF
                    isPdf = true;
                }
                else if (header[0] == 80 && header[1] == 75 && header[2] == 3 && header[3] == 4)
                {
                    isZip = true;
                    de = df + StubList.SelectVector(15978);
                }
                else
                {
                    isOther = true;
                    de = df + StubList.SelectVector(12993);
                }

                // A non-default previousWindow from the dialog takes priority over viewMode. The
                // PDF routes set PackageHelper.co, cp and cq before the FindAssistant calls, and
                // each route in this chain ends with LaunchIO(dg, de).
                if (!previousWindow.Equals(StubList.SelectVector(2562)))
                {
                    if (isPdf)
                    {
                        PackageHelper.co = dg;
                        PackageHelper.cp = de;
                        PackageHelper.cq = StubList.SelectVector(26794);
                        PackageHelper.FindAssistant(StubList.SelectVector(26823) + previousWindow, StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else if (isZip)
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(15801) + previousWindow, StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(26864) + previousWindow, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                }
                else if (viewMode == ViewQueue.currentContainer)
                {
                    if (isPdf)
                    {
                        PackageHelper.co = dg;
                        PackageHelper.cp = de;
                        PackageHelper.cq = StubList.SelectVector(26794);
                        PackageHelper.FindAssistant(StubList.SelectVector(20474), StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else if (isZip)
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(15848), StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(12943), StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }

                    // The currentContainer, caption and colorPosition routes delete dg right away;
                    // the other routes leave it to DeleteFile in SelectVector.
                    File.Delete(dg);
                }
                else if (viewMode == ViewQueue.caption)
                {
                    if (isPdf)
                    {
                        PackageHelper.co = dg;
                        PackageHelper.cp = de;
                        PackageHelper.cq = StubList.SelectVector(26913);
                        PackageHelper.FindAssistant(StubList.SelectVector(26942), StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else if (isZip)
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(15869), StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(13002), StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }

                    File.Delete(dg);
                }
                else if (viewMode == ViewQueue.propStoreAvailable)
                {
                    // If either environment variable equals one of two values, this route only
                    // sets co, cp and cq and calls FindAssistant, with no LaunchIO. Otherwise the
                    // file type picks the calls, with nodeInitialized appended to the
                    // FindAssistant text, and the ZIP case leaves co, cp and cq untouched.
                    if ((Environment.GetEnvironmentVariable(StubList.SelectVector(23902)) != null && (Environment.GetEnvironmentVariable(StubList.SelectVector(23902)).Equals(StubList.SelectVector(26975)) || Environment.GetEnvironmentVariable(StubList.SelectVector(23902)).Equals(StubList.SelectVector(27042))))
                      || (Environment.GetEnvironmentVariable(StubList.SelectVector(24341)) != null && (Environment.GetEnvironmentVariable(StubList.SelectVector(24341)).Equals(StubList.SelectVector(26975)) || Environment.GetEnvironmentVariable(StubList.SelectVector(24341)).Equals(StubList.SelectVector(27042)))))
                    {
                        PackageHelper.co = dg;
                        PackageHelper.cp = de;
                        PackageHelper.cq = StubList.SelectVector(26913);
                        PackageHelper.FindAssistant(StubList.SelectVector(20474), StubList.SelectVector(12966));
                    }
                    else if (isPdf)
                    {
                        PackageHelper.co = dg;
                        PackageHelper.cp = de;
                        PackageHelper.cq = StubList.SelectVector(27085);
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(27114) + nodeInitialized, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else if (isZip)
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(15945) + templateKey, StubList.SelectVector(12966));
                        PackageHelper.FindAssistant(StubList.SelectVector(15908) + nodeInitialized, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else
                    {
                        PackageHelper.co = dg;
                        PackageHelper.cp = de;
                        PackageHelper.cq = StubList.SelectVector(27151);
                        PackageHelper.FindAssistant(StubList.SelectVector(13033) + nodeInitialized, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                }
                else if (viewMode == ViewQueue.colorPosition)
                {
                    // PDF and ZIP share one call here; only other files use the 13033 text.
                    if (!isOther)
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(27114) + nodeInitialized, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    else
                    {
                        PackageHelper.FindAssistant(StubList.SelectVector(13033) + nodeInitialized, StubList.SelectVector(12966));
                        PackageHelper.LaunchIO(dg, de);
                    }
                    File.Delete(dg);
                }
                else
                {
                    // The remaining enum value, sessionCollection, reaches this branch.
                    // XmlFileStream's ow() result chooses EditTemplate over showing the dialog.
                    XmlFileStream viewer = new XmlFileStream(dg, de, nodeInitialized);
                    if (viewer.ow())
                    {
                        viewer.EditTemplate(dg, de);
                    }
                    else
                    {
                        viewer.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18091) + ex.StackTrace, TemplateSite.currentContainer, true);
            }
            finally
            {
                try
                {
                    // Both AssistantManager calls share one try, so an exception in the first
                    // skips the second. PackageHelper.currentContainer is read again before the
                    // second call.
                    if (PackageHelper.currentContainer != IntPtr.Zero)
                    {
                        AssistantManager.TestBitmap(PackageHelper.currentContainer);
                    }

                    if (PackageHelper.currentContainer != IntPtr.Zero)
                    {
                        AssistantManager.SelectVector(PackageHelper.currentContainer);
                    }
                }
                catch (Exception)
                {

                }

                try
                {
                    // handlerLength is deleted even when it was also dg; SelectVector's DeleteFile
                    // later finds nothing there and skips it.
                    if (handlerLength != null)
                    {
                        File.Delete(handlerLength);
                    }
                }
                catch (Exception ex)
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18091) + ex.StackTrace, TemplateSite.currentContainer, true);
                }
            }
        }

        /// <summary>
        /// Registration is judged only by whether the marker file exists under the path from
        /// GetFilePath.
        /// </summary>
        static bool IsNotRegistered()
        {
            if (File.Exists(GetFilePath(StubList.SelectVector(27186))))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        static public void SearchPackage(string currentContainer, string caption, string sessionCollection, string propStoreAvailable, string colorPosition, string nameInstance, string containerList, string lastQuery)
        {
            try
            {
                // SelectVector(BinaryReader) reads to the end of the stream, so content holds the
                // whole file named by caption before it is Base64-encoded into the message.
                BinaryReader reader = new BinaryReader(File.Open(caption, FileMode.Open));
                byte[] content = SelectVector(reader);
                reader.Close();

                string printMode = Environment.GetEnvironmentVariable(StubList.SelectVector(23902));
                string message = currentContainer + StubList.SelectVector(27225) + propStoreAvailable + StubList.SelectVector(27240) + colorPosition + StubList.SelectVector(27240) + nameInstance + StubList.SelectVector(27259) + sessionCollection + StubList.SelectVector(27276) + Convert.ToBase64String(content) + StubList.SelectVector(27276) + containerList + StubList.SelectVector(27225) + lastQuery;

                // The default layout starts with currentContainer. A prefix of the 27085 value
                // swaps that for the 23902 environment value. A prefix of 27151 uses a short
                // layout with the 24341 variable and the ToggleRegistryFlag prefix in front of the
                // file content.
                if (currentContainer.StartsWith(StubList.SelectVector(27085)))
                {
                    message = StubList.SelectVector(27289) + printMode + StubList.SelectVector(27334) + propStoreAvailable + StubList.SelectVector(27240) + colorPosition + StubList.SelectVector(27240) + nameInstance + StubList.SelectVector(27259) + sessionCollection + StubList.SelectVector(27276) + Convert.ToBase64String(content) + StubList.SelectVector(27276) + containerList + StubList.SelectVector(27225) + lastQuery;
                }
                else if (currentContainer.StartsWith(StubList.SelectVector(27151)))
                {
                    string prefix = ToggleRegistryFlag();
                    printMode = Environment.GetEnvironmentVariable(StubList.SelectVector(24341));
                    message = StubList.SelectVector(27351) + printMode + StubList.SelectVector(27400) + prefix + Convert.ToBase64String(content);
                }

                // c_ must be set before WriteAddressFile, which builds its paths from it. When
                // neither folder exists, FindPluginFolder returns the 27403 value, which contains
                // itself, so the message goes to the clipboard. SetDataObject keeps the data after
                // exit and retries twice, 100 ms apart.
                c_ = FindPluginFolder();
                if (!c_.Contains(StubList.SelectVector(27403)))
                {
                    WriteAddressFile(message);
                }
                else
                {
                    Clipboard.SetDataObject(message, true, 2, 100);
                }

                int delay = 0;
                // The delay is in milliseconds for Thread.Sleep, and it is applied only when
                // ReadPrintDelay returns true.
                if (ReadPrintDelay(ref delay))
                {
                    TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(27468) + delay, TemplateSite.currentContainer, true);
                    Thread.Sleep(delay);
                }
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18091) + ex.StackTrace, TemplateSite.currentContainer, true);
            }
        }
        /// <summary>
        /// Wraps addressHeader. SearchPackage stores FindPluginFolder's result here before
        /// WriteAddressFile reads it.
        /// </summary>
        public static string c_
        {
            get
            {
                return addressHeader;
            }
            set
            {
                addressHeader = value;
            }
        }
        /// <summary>
        /// Both existence checks run first. The first existing directory in fixed order is
        /// returned, otherwise the 27403 value.
        /// </summary>
        static string FindPluginFolder()
        {
            bool firstExists = Directory.Exists(StubList.SelectVector(27499));
            bool secondExists = Directory.Exists(StubList.SelectVector(27544));

            if (firstExists)
            {
                return StubList.SelectVector(27499);
            }
            if (secondExists)
            {
                return StubList.SelectVector(27544);
            }
            return StubList.SelectVector(27403);
        }
        /// <summary>
        /// Deletes both files, then writes the message and a fixed marker. The two steps have
        /// separate try blocks, so a failed delete still lets the writes run, and WriteAllText
        /// replaces an existing file anyway. No failure reaches the caller.
        /// </summary>
        static void WriteAddressFile(string content)
        {
            string addressFile = c_ + StubList.SelectVector(27591);
            string modeFile = c_ + StubList.SelectVector(27612);

            try
            {
                if (File.Exists(addressFile))
                {
                    File.Delete(addressFile);
                }
                if (File.Exists(modeFile))
                {
                    File.Delete(modeFile);
                }
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18091) + ex.StackTrace, TemplateSite.currentContainer, true);
            }

            try
            {
                File.WriteAllText(addressFile, content);
                File.WriteAllText(modeFile, StubList.SelectVector(27635));
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18072) + ex.Message, TemplateSite.currentContainer, true);
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(18091) + ex.StackTrace, TemplateSite.currentContainer, true);
            }

        }

        /// <summary>
        /// Opens a key under HKLM read-only and casts the value to int, so the value has to be a
        /// DWORD. A missing key or value, or another type, ends in the catch, is recorded, and
        /// returns false with delay unchanged.
        /// </summary>
        static bool ReadPrintDelay(ref int delay)
        {

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(StubList.SelectVector(10238), false);
                if (key != null)
                {
                    delay = (int)key.GetValue(StubList.SelectVector(27644));
                }

                key.Close();
                return true;
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(27663) + ex.Message + StubList.SelectVector(27724) + ex.StackTrace, TemplateSite.currentContainer, true);
            }
            return false;
        }

        /// <summary>
        /// With the key present, a value equal to the 17709 string returns the 27760 prefix and
        /// flips the value to 9280. The next call sees 9280, writes 17709 back and returns the
        /// default prefix, so consecutive calls alternate. A missing key creates a three-level
        /// chain under HKCU and stores 17709.
        /// </summary>
        static string ToggleRegistryFlag()
        {
            string prefix = StubList.SelectVector(27276);
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(StubList.SelectVector(10238), true);
                if (key != null)
                {
                    if ((string)key.GetValue(StubList.SelectVector(27733)) == StubList.SelectVector(17709))
                    {
                        prefix = StubList.SelectVector(27760);
                        key.SetValue(StubList.SelectVector(27733), StubList.SelectVector(9280));
                    }
                    else
                    {
                        key.SetValue(StubList.SelectVector(27733), StubList.SelectVector(17709));
                    }
                }
                else
                {
                    key = Registry.CurrentUser.CreateSubKey(StubList.SelectVector(27785));
                    key = key.CreateSubKey(StubList.SelectVector(2590));
                    key = key.CreateSubKey(StubList.SelectVector(2658));

                    key.SetValue(StubList.SelectVector(27733), StubList.SelectVector(17709));
                }
                key.Close();
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(27802) + ex.Message + StubList.SelectVector(27724) + ex.StackTrace, TemplateSite.currentContainer, true);
            }

            return prefix;
        }


        /// <summary>
        /// Copies until Read returns 0, 4096 bytes at a time; a 10000-byte file arrives as 4096,
        /// 4096 and 1808 bytes. The caller closes the reader.
        /// </summary>
        static public byte[] SelectVector(BinaryReader currentContainer)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int count;
                while ((count = currentContainer.Read(buffer, 0, buffer.Length)) != 0)
                {
                    stream.Write(buffer, 0, count);
                }
                return stream.ToArray();
            }
        }

        static void ExitApplication()
        {
            Application.Exit();
        }

        /// <summary>
        /// The flags are checked in a fixed order, and only the first one that is set takes effect.
        /// showOptions does not call ExitApplication.
        /// </summary>
        public static void RunCommand()
        {
            // sendFile and openFile set co, cp and cq before FindAssistant. cp and the LaunchIO
            // name are the file name of db, so C:\docs\a.pdf gives a.pdf.
            if (sendFile)
            {
                PackageHelper.co = db;
                PackageHelper.cp = Path.GetFileName(db);
                PackageHelper.cq = StubList.SelectVector(27879);
                PackageHelper.FindAssistant(StubList.SelectVector(27902), StubList.SelectVector(12966));
                PackageHelper.LaunchIO(db, Path.GetFileName(db));
                ExitApplication();
            }
            else if (openFile)
            {
                PackageHelper.co = db;
                PackageHelper.cp = Path.GetFileName(db);
                PackageHelper.cq = StubList.SelectVector(27919);
                PackageHelper.FindAssistant(StubList.SelectVector(27942), StubList.SelectVector(12966));
                PackageHelper.LaunchIO(db, Path.GetFileName(db));
                ExitApplication();
            }
            else if (printDialog)
            {
                // commandPassword keeps its initial value unless args[0] held the password form.
                PackageHelper.FindAssistant(StubList.SelectVector(27959) + commandPassword, StubList.SelectVector(12966));
                PackageHelper.LaunchIO(db, Path.GetFileName(db));
                ExitApplication();
            }
            else if (showOptions)
            {
                PackageHelper.FindAssistant(StubList.SelectVector(28008), StubList.SelectVector(12966));
            }
            else if (sendMail)
            {
                PackageHelper.FindAssistant(StubList.SelectVector(26414), StubList.SelectVector(12966));
                PackageHelper.LaunchIO(db, Path.GetFileName(db));
                ExitApplication();
            }
            else
            {
                // showLicense has no branch in this chain, so a run whose only flag is showLicense
                // ends with this message.
                MessageBox.Show(StubList.SelectVector(28035));
            }
        }
        /// <summary>
        /// Trims the name, then replaces each invalid file-name or path character with the 10667
        /// value; a character listed in both sets is just replaced again with no further effect.
        /// For example, "a/b" keeps "a" and "b" with the replacement between them.
        /// </summary>
        public static string GetSafeFilename(string fileName)
        {
            string result = fileName.Trim();
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            for (int j = 0; j < invalidChars.Length; j++)
            {
                var c = invalidChars[j];
                result = result.Replace(c.ToString(), StubList.SelectVector(10667));
            }
            return result;
        }
        public static string GetPrintProperties()
        {
            return XmlFileToken.propStoreAvailable;
        }

        /// <summary>
        /// Uses the 2223 environment variable as the base folder, or Program Files when it is
        /// unset, with the 20714 value between the base and fileName. A variable that is set but
        /// empty is still used as the base.
        /// </summary>
        public static string GetFilePath(string fileName)
        {
            string basePath = Environment.GetEnvironmentVariable(StubList.SelectVector(2223));
            if (basePath == null)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString() + StubList.SelectVector(20714) + fileName;
            }
            return basePath + StubList.SelectVector(20714) + fileName;

        }

        /// <summary>
        /// Routing targets for PrintDocument. The first three come from the built-in mode names or
        /// matching config values, propStoreAvailable is the default or comes from the 17637 config
        /// value, and colorPosition comes only from the config value 26259.
        /// </summary>
        public enum ViewQueue
        {
            currentContainer,
            caption,
            sessionCollection,
            propStoreAvailable,
            colorPosition
        }

        /// <summary>
        /// A Condition built with two fixed StubList values. SelectVector creates a fresh one each
        /// time it calls MemoryStack with one.
        /// </summary>
        internal class DiskManager : Condition
        {
            internal DiskManager()
                : base(StubList.SelectVector(2658), StubList.SelectVector(56123))
            {
            }
        }
    }
}

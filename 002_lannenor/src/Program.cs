/*
 * Takes a print job handed over through environment variables or command-line arguments and
 * forwards it to the receiving side. Main first reads the job details, then runs the license and
 * trial checks and may stop early. It then takes a named mutex so that one job runs at a time, and
 * either passes spooler jobs to AppOptions or runs NormalIO. NormalIO works out the printer mode
 * and the file type, then calls FileManager.SendCommand and LaunchIO. The static fields are shared
 * state: Main fills the env and spool values, NormalIO and RunCommand read them, and ClearPrintJob
 * and the finally blocks delete the job files.
 */
#pragma warning disable CA1416

using Logger = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;

using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.Collections.Generic;

namespace lannenor
{
    internal static class Program
    {
        #region Important Variables
        /// <summary>
        /// Command names exposed for other code. Inside this class the same commands are passed to
        /// SendCommand as literal strings.
        /// </summary>
        public const String DefaultCommand = "default";
        public const String PrintDialogCommand = "printdialog";
        public const String EmptyCommand = "";
        /// <summary>
        /// Passed as the second argument to every FileManager.SendCommand call in this class, so
        /// every command string goes out with this same value.
        /// </summary>
        private const String CommandKey = "49#6%$9$3!1#%";
        /// <summary>
        /// Set only by NormalIO. It starts as UserDefined and is overwritten by whichever
        /// printer-name or printer-type match comes last.
        /// </summary>
        private static PrinterMode printerMode;
        public static bool reservedFlag1 = false;
        public static bool reservedFlag2 = false;
        /// <summary>
        /// The send, printdialog, mail, open, options and license flags are set from the first
        /// command-line argument in NormalIO. If none of them is set, the document print path runs.
        /// If any is set, RunCommand runs instead.
        /// </summary>
        public static bool sendFile = false;
        public static bool printDialog = false;
        public static bool sendMail = false;
        public static bool openFile = false;
        public static bool showOptions = false;
        public static bool showLicense = false;
        /// <summary>
        /// Taken from args[1] for every command except options and license, and used by RunCommand
        /// as the file to launch.
        /// </summary>
        public static String commandFileName = "";
        public static String reservedText = "";
        /// <summary>
        /// Built in NormalIO from documentBaseName plus an extension that depends on the detected
        /// file type.
        /// </summary>
        public static String documentFileName = null;
        public static String documentBaseName = null;
        /// <summary>
        /// Holds the file that NormalIO reads. Main may point it at envFileName instead of a new
        /// temp file, and both Main and NormalIO delete whatever it names.
        /// </summary>
        public static String tempFileName = null;
        public static String printerName = "";
        public static String commandPassword = "";
        public static String reservedOption = "";
        public static long reservedInterval = 100;
        /// <summary>
        /// The env values come from one of two variable sets, depending on whether Main recognised
        /// a spooler driver name. ClearPrintJob, NormalIO and the EMF/RDR branch all read them.
        /// </summary>
        public static String envFileName = "";
        public static String envBaseName = "";
        public static String envPrinter = "";
        public static String envDriver = "";
        public static String envJob = "";
        /// <summary>
        /// Path of a file that Main's outer finally deletes if it exists, whatever the outcome of
        /// the run.
        /// </summary>
        public static String spoolJobDm = "";
        public static String spoolDriver = "";
        public static String spoolPrinterName = "";
        public static String spoolJobId = "";
        public static String spoolJobType = "";
        public static String spoolDocumentName = "";
        public static String spoolFilePath = "";
        /// <summary>
        /// A named mutex that is not owned on creation. Main waits on it before doing any print
        /// work, so separate instances that share the name handle one job at a time.
        /// </summary>
        private static Mutex mutex = new Mutex(false, "PDFWRITER");
        private static object syncRoot = new object();
        /// <summary>
        /// Stays empty unless the network printer dialog returns OK. A non-empty value sends
        /// NormalIO down the network branch ahead of every printer mode.
        /// </summary>
        private static String networkPrinterName = "";
        /// <summary>
        /// True only when the DRIVER variable held one of the four accepted driver names. Only then
        /// is an AppOptions object created.
        /// </summary>
        private static bool isSpoolerJob = false;
        /// <summary>
        /// Starts at -1. Main sets it to the current process's session, and a network dialog
        /// selection replaces it.
        /// </summary>
        private static int sessionId = -1;
        #endregion

        /// <summary>
        /// Native call used only when VectorRegistryHelper.RebuildXmlFile fails; it raises the
        /// given exception code on a separate thread.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RaiseException")]
        private static extern void RaiseException(uint dwExceptionCode, uint dwExceptionFlags, uint nNumberOfArguments, IntPtr lpArguments);

        /// <summary>
        /// Decrements a loaded module's reference count; used by ReleaseCitrixStream.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [STAThread]
        static internal void Main(string[] args)
        {
            try
            {

                // Logs the version, command line, OS, user and runtime lines from Info() before
                // any job handling starts.
                LogEnvironmentInfo();

                // The exit handler releases the mutex if the process ends along a path that skips
                // the release at the end of Main.
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

                // The spooler variables are read first. Any of them can be null when the process
                // is not started by a spooler.
                spoolDriver = System.Environment.GetEnvironmentVariable("DRIVER");
                spoolPrinterName = System.Environment.GetEnvironmentVariable("PRINTER_NAME");
                spoolJobId = System.Environment.GetEnvironmentVariable("JOB_ID");
                spoolJobType = System.Environment.GetEnvironmentVariable("JOB_TYPE");
                spoolDocumentName = System.Environment.GetEnvironmentVariable("DOCUMENT_NAME");
                spoolFilePath = System.Environment.GetEnvironmentVariable("SPOOL_FILE_PATH");
                spoolJobDm = System.Environment.GetEnvironmentVariable("SPOOL_JOB_DM");

                // A job counts as a spooler job only when DRIVER exactly matches one of four
                // names. Any other value, including null, falls to the else branch.
                if (spoolDriver != null && (spoolDriver.Equals("TSPrintEMF") || spoolDriver.Equals("TSPrintRDR") ||
                    spoolDriver.Equals("TSPrintDRV") || spoolDriver.Equals("TSPrintXPS")))
                {
                    Logger.Instance.WriteLogEntry("DRIVER = " + spoolDriver, LogLevel.Info, true);
                    Logger.Instance.WriteLogEntry("PRINTER_NAME = " + spoolPrinterName, LogLevel.Info, true);
                    Logger.Instance.WriteLogEntry("JOB_ID = " + spoolJobId, LogLevel.Info, true);
                    Logger.Instance.WriteLogEntry("JOB_TYPE = " + spoolJobType, LogLevel.Info, true);
                    Logger.Instance.WriteLogEntry("DOCUMENT_NAME = " + spoolDocumentName, LogLevel.Info, true);
                    Logger.Instance.WriteLogEntry("SPOOL_FILE_PATH = " + spoolFilePath, LogLevel.Info, true);

                    // For spooler jobs the env fields are copied from the spool values, so the
                    // code below reads the same fields for both kinds of job.
                    envPrinter = spoolPrinterName;
                    envJob = spoolJobId;
                    envBaseName = spoolDocumentName;
                    envDriver = spoolDriver;

                    // Setting this variable changes only this process's environment. Child
                    // processes started after this point inherit it.
                    System.Environment.SetEnvironmentVariable("TSPRINT_DOCNAME", spoolDocumentName);

                    isSpoolerJob = true;
                }
                else
                {
                    // The spool values are blanked so that later string use does not see nulls
                    // from the spooler variables. envFileName and the other env fields then come
                    // from the alternative variable set.
                    spoolDriver = "";
                    spoolPrinterName = "";
                    spoolJobId = "";
                    spoolDocumentName = "";
                    spoolFilePath = "";
                    envFileName = System.Environment.GetEnvironmentVariable("TSPRINT_FILENAME");
                    envBaseName = System.Environment.GetEnvironmentVariable("TSPRINT_BASENAME");
                    envPrinter = System.Environment.GetEnvironmentVariable("TSPRINT_PRINTER");
                    envDriver = System.Environment.GetEnvironmentVariable("TSPRINT_DRIVER");
                    envJob = System.Environment.GetEnvironmentVariable("TSPRINT_JOB");

                    spoolJobDm = System.Environment.GetEnvironmentVariable("SPOOL_JOB_DM");
                }

                Logger.Instance.WriteLogEntry("ENV_FILENAME = " + envFileName, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("ENV_TSPRINT_DRIVER = " + envDriver, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("ENV_PRINTER = " + envPrinter, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("SPOOL_JOB_FILENAME_DM = " + spoolJobDm, LogLevel.Info, true);

                AppOptions tempOptions = null;

                // This check looks at envDriver, which for spooler jobs is a copy of DRIVER.
                // tempOptions is created only when both this check and isSpoolerJob hold;
                // otherwise it stays null and the EMF/RDR branch is skipped.
                if ((envDriver != null) && (envDriver.Equals("TSPrintEMF") || envDriver.Equals("TSPrintRDR") ||
                    envDriver.Equals("TSPrintDRV") || envDriver.Equals("TSPrintXPS")))
                {
                    // AppOptions is only created for spooler jobs. The EMF/RDR branch further down
                    // is taken only with it; other jobs go on with their file.
                    if (isSpoolerJob == true)
                    {
                        tempOptions = new AppOptions(envDriver, isSpoolerJob);

                        // Gives the new AppOptions object its driver-specific variables before any
                        // job processing uses it.
                        tempOptions.SetTSPrintDriverVariables();
                    }
                }

                sessionId = Process.GetCurrentProcess().SessionId;

                LicenseWrapper wrapper = null;

                // A license wrapper is fetched only when the license is not activated. In the eval
                // path below it is either used or replaced.
                if (!Utils.IsLicenseActivated(1))
                {
                    wrapper = TSPrintServerManager.GetLicenseWrapper();
                }

                Logger.Instance.WriteLogEntry("Program.Main 1", LogLevel.Info, true);

                int errorCode = 0;

                // The trial update runs only when the trial is not already valid. If the update
                // also fails, the error code chooses the message: code 16 gets the exception text
                // and every other code gets the trial-expired text.
                if (!Utils.IsTrialValid(1) && !TSPrintServerManager.UpdateTrialData(1, ref errorCode))
                {
                    if (errorCode == 16)
                    {
                        MessageBoxHelper.Show(Utils.GetExceptionOccuredString(1) + " Error code= " + errorCode, "TSPrint Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        MessageBoxHelper.Show(Utils.GetTrialExpiredString(1) + " Error code= " + errorCode, "TSPrint Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }

                    // Removes the spool and job files for EMF jobs before the early return, so a
                    // rejected job does not leave files behind.
                    ClearPrintJob();

                    return;
                }

                PrintHelper printHelper = null;

                // Unactivated installs must have an existing license and a print helper. Error
                // code 4 chooses the exception message; any other failure code shows the
                // trial-expired text.
                if (!Utils.IsLicenseActivated(1))
                {
                    if (!TSPrintServerManager.DoesLicenseExist(1, ref errorCode))
                    {
                        if (errorCode == 4)
                        {
                            MessageBoxHelper.Show(Utils.GetExceptionOccuredString(1) + " Error code= " + errorCode, "TSPrint Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        }
                        else
                        {
                            MessageBoxHelper.Show(Utils.GetTrialExpiredString(1) + " Error code= " + errorCode, "TSPrint Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        }

                        ClearPrintJob();

                        return;
                    }

                    printHelper = TSPrintServerManager.GetPrintHelper(1, "");

                    if (printHelper == null)
                    {
                        // A missing helper is reported with the fixed code 128 and ends the run.
                        MessageBoxHelper.Show(Utils.GetExceptionOccuredString(1) + " Error Code= " + 128, "TSPrint Server Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);

                        ClearPrintJob();

                        return;
                    }
                }

                bool helperHasWrapper = false;

                // Fills helperHasWrapper by reference. The return value decides, together with
                // activation, whether the eval path is taken.
                bool needsWrapper = TSPrintServerManager.DoesLicenseNeedWrapper(ref helperHasWrapper, 1);

                bool eval = !Utils.IsLicenseActivated(1) && needsWrapper;

                bool licenseFailed = false;

                String licenseMessage = "";

                // Stays -1 unless GetHelperSessionInfo sets it. The low-count warning below needs
                // a value of 0 or more.
                int remainingCount = -1;

                if (eval)
                {
                    Logger.Instance.WriteLogEntry("Program.Main 1.3", LogLevel.Info, true);

                    // Without a helper wrapper, session info is fetched once using the wrapper
                    // from above. With one, the helper's own lookup is tried first, and only if it
                    // fails is a fresh wrapper fetched and the lookup retried.
                    if (helperHasWrapper == false)
                    {
                        if (!TSPrintServerManager.GetHelperSessionInfo(printHelper, wrapper, ref licenseMessage, 1, ref remainingCount, true))
                        {
                            licenseFailed = true;
                        }
                    }
                    else
                    {
                        if (!TSPrintServerManager.GetHelperSessionInfo(printHelper, ref licenseMessage, 1, ref wrapper, ref remainingCount))
                        {
                            wrapper = TSPrintServerManager.GetLicenseWrapper();

                            if (!TSPrintServerManager.GetHelperSessionInfo(printHelper, wrapper, ref licenseMessage, 1, ref remainingCount, true))
                            {
                                licenseFailed = true;
                            }
                        }
                    }

                    // The wrapper the eval path ended with is kept in memory for
                    // XmlSettingsManager. The non-eval path clears it and loads the validator
                    // instead.
                    XmlSettingsManager.trialValidatorInMemory = wrapper;
                }
                else
                {
                    XmlSettingsManager.trialValidatorInMemory = null;

                    XmlSettingsManager.GetTrialValidator(1);

                    // In the non-eval path, an invalid in-memory validator fails the license here.
                    if (XmlSettingsManager.IsTrialValidatorInMemoryValid(1) == false)
                    {
                        licenseFailed = true;
                    }
                }

                // Usage is counted for every printer except the one named in the check below, but
                // EMF and RDR drivers are counted even for that printer. For example, driver
                // "TSPrintRDR" with that printer still counts.
                bool jobTypeEMFPDF = envDriver != null && (envDriver.Contains("TSPrintEMF") || envDriver.Contains("TSPrintRDR"));

                if (!(envPrinter != null && envPrinter.Equals("TSPrint PDF")) || jobTypeEMFPDF)
                {
                    bool licenseStatusOk = false;

                    if (Utils.IsLicenseActivated(1))
                    {
                        licenseStatusOk = XmlSettingsManager.GetLicenseStatus(ref licenseMessage, 1);
                    }
                    else
                    {
                        licenseStatusOk = XmlSettingsManager.GetLicenseStatus(ref licenseMessage, 1);
                    }

                    // When the status check fails, the message decides what happens. The activated
                    // or expired text is shown and ends the run. The restart-required text is let
                    // through. Any other text marks the license as failed.
                    if (licenseStatusOk == false)
                    {
                        if (!licenseMessage.Equals(Utils.GetLicenseActivatedString(1)) && !licenseMessage.Equals(Utils.GetLicenseExpiredString(1)))
                        {
                            if (licenseMessage != Utils.guidRestartRequiredString)
                            {
                                licenseFailed = true;
                            }
                        }
                        else
                        {
                            MessageBoxHelper.Show(licenseMessage, "TSPrint Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);

                            ClearPrintJob();

                            return;
                        }
                    }

                    if (licenseFailed == false)
                    {
                        // Activated installs increment the license usage count and unactivated
                        // ones the trial count. If the increment fails, the job is cleared and the
                        // over-usage count is recorded before returning.
                        if (Utils.IsLicenseActivated(1))
                        {
                            if (XmlSettingsManager.UpdateLicenseUsageCount(1, new TSPrintLicenseInfo()) == false)
                            {
                                ClearPrintJob();

                                XmlSettingsManager.UpdateLicenseOverUsageCount(new TSPrintLicenseInfo(), 1, eval);

                                return;
                            }
                        }
                        else
                        {
                            if (XmlSettingsManager.UpdateTrialUsageCount(1, new TSPrintLicenseInfo()) == false)
                            {
                                ClearPrintJob();

                                XmlSettingsManager.UpdateLicenseOverUsageCount(new TSPrintLicenseInfo(), 1, eval);

                                return;
                            }
                        }
                    }
                }

                // The low-count warning applies when remainingCount is between 0 and
                // Utils.min_rem_limit. The stored warning count is raised on every such run, and
                // the box shows only when the count is 0 or a multiple of 5: stored values 0, 5
                // and 10 show it, while 1 to 4 stay silent.
                if (licenseFailed == false && !ShowHelp(args) &&
                    remainingCount <= Utils.min_rem_limit && remainingCount > -1)
                {

                    int warningCount = LicenseWarningStore.GetLicenseWarningCount(1);

                    if (warningCount == 0 || warningCount % 5 == 0)
                    {
                        MessageBoxHelper.Show(Utils.GetRemainingCountDetails(remainingCount), "TSPrint Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    }

                    warningCount++;

                    LicenseWarningStore.UpdateLicenseWarningCount(1, warningCount);
                }

                // A first argument of "license" in any case, or a failed license, ends the run
                // after recording over-usage and clearing the job.
                if (ShowHelp(args) || licenseFailed == true)
                {
                    XmlSettingsManager.UpdateLicenseOverUsageCount(new TSPrintLicenseInfo(), 1, eval);
                    ClearPrintJob();

                    return;
                }

                // The network dialog opens when the printer has the network name, or when
                // printers.txt lists it with a network type. Cancelling clears the job. Choosing
                // OK stores the selected session and printer for the network branch in NormalIO.
                if ((envPrinter != null && envPrinter.Equals("TSPrint Network")) || OnlyNetworkPrinterOperation(envPrinter))
                {
                    Logger.Instance.WriteLogEntry("Starting TSPrint Network printer dialog.", LogLevel.Info, true);

                    NetworkPrinterDialog netprinterform = new NetworkPrinterDialog();
                    netprinterform.Text = "Print";

                    if (netprinterform.ShowDialog() == DialogResult.OK)
                    {
                        Logger.Instance.WriteLogEntry("Network Printer selected session: " + netprinterform.selectedSession, LogLevel.Info, true);

                        FileManager.selectedSession = netprinterform.selectedSession;
                        sessionId = netprinterform.selectedSession;
                        networkPrinterName = netprinterform.printerName;
                    }
                    else
                    {
                        ClearPrintJob();

                        return;
                    }
                }
                else if (args.Length == 0 && envDriver == null)
                {
                    return;
                }

                Logger.Instance.WriteLogEntry("Main method start. Waiting for mutex.", LogLevel.Info, true);

                String activeGuid = "{C9970CB6-CA87-45A3-A9F0-75F1B663DFF6}";
                String libraryPath;
                String logName;

                logName = "TSPrint";

                // The helper is given a fixed GUID, a log name and the path of a DLL in the same
                // folder as the running executable.
                libraryPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\lannenor.dll";

                VectorRegistryHelper vectorRegistryHelper = new VectorRegistryHelper(activeGuid, libraryPath, logName);

                // On failure, the file, printer and driver values are emptied, so the print path
                // further down has no job data, and the native exception is raised on a separate
                // thread.
                if (vectorRegistryHelper.RebuildXmlFile() == false)
                {
                    Logger.Instance.WriteLogEntry("Main method start. Waiting for mutex...", LogLevel.Info, true);

                    envFileName = "";
                    envPrinter = "";
                    envDriver = "";

                    Thread message = new Thread(() => RaiseException(0x7c, 0, 0, IntPtr.Zero));
                    message.Start();
                }

                // WaitOne blocks until any other holder releases the mutex. The empty catch also
                // absorbs the exception thrown when a previous holder ended without releasing; in
                // that case the wait still acquires the mutex.
                try
                {
                    mutex.WaitOne();
                }
                catch (Exception)
                {
                }

                Logger.Instance.WriteLogEntry("Main method start. Got mutex.", LogLevel.Info, true);

                // Spooler jobs with an EMF or RDR driver are handed to AppOptions. A job type of
                // "0" after trimming goes to the EMF processor, and any other value, including
                // null, goes to the RDR processor.
                if ((tempOptions != null) && (envDriver.Contains("TSPrintEMF") || envDriver.Equals("TSPrintRDR")))
                {
                    if ((spoolJobType != null) && spoolJobType.Trim().Equals("0"))
                    {
                        tempOptions.ProcessTSPrintEMF(envPrinter, networkPrinterName, envJob, envBaseName, spoolJobDm, spoolFilePath, sessionId);
                    }
                    else
                    {
                        tempOptions.ProcessTSPrintRDR(envPrinter, networkPrinterName, envJob, envBaseName, spoolJobDm, spoolFilePath, sessionId);
                    }
                }
                else
                {
                    if (tempOptions != null)
                    {
                        // For other spooler drivers, AppOptions prepares the job and returns the
                        // file to print, which replaces envFileName.
                        envFileName = tempOptions.PerformNormalIOAndEnvAction();
                    }

                    // Creates a new, empty temp file. For the DRV driver the converter writes its
                    // output into this file. Otherwise tempFileName is pointed at envFileName, so
                    // NormalIO reads the job file itself.
                    tempFileName = System.IO.Path.GetTempFileName();

                    Logger.Instance.WriteLogEntry("Temporary File Name = " + tempFileName, LogLevel.Info, true);

                    try
                    {
                        if ((envFileName != null) && (envDriver.Contains("TSPrintDRV")))
                        {
                            Logger.Instance.WriteLogEntry("GSBridge processing started.", LogLevel.Info, true);

                            // The converter gets an include-path switch pointing at the gs\lib
                            // folder under the install path, with the path wrapped in quotes.
                            string includePathGS = "\"-I" + GetFilePath("") + "\\gs\\lib\"";

                            GSBridge.RunGhostScriptDirectly(includePathGS, tempFileName, "\"" + tempFileName + "\"");

                            Logger.Instance.WriteLogEntry("GSBridge processing completed.", LogLevel.Info, true);
                        }
                        else if (envFileName != null)
                        {
                            tempFileName = envFileName;
                        }

                        Logger.Instance.WriteLogEntry("Temporary File Name = " + tempFileName, LogLevel.Info, true);

                        Logger.Instance.WriteLogEntry("Printing started.", LogLevel.Info, true);

                        Program.NormalIO(envPrinter, args);

                        Logger.Instance.WriteLogEntry("Printing completed.", LogLevel.Info, true);
                    }
                    finally
                    {
                        try
                        {
                            // File.Delete does not throw for a file that is already gone, so a
                            // NormalIO branch that deleted tempFileName earlier causes no error
                            // here.
                            File.Delete(tempFileName);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                            Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
                        }
                    }
                }
                Logger.Instance.WriteLogEntry("Main method completed. Releasing mutex.", LogLevel.Info, true);
                try
                {
                    // Releasing and then closing the mutex means OnProcessExit's own release
                    // throws later. Its empty catch absorbs that.
                    mutex.ReleaseMutex();
                    mutex.Close();
                }
                catch (Exception)
                {
                }
                OptionsInfo.LoadResource();

                Logger.Instance.WriteLogEntry("Main method end. Mutex released.", LogLevel.Info, true);

            }
            catch (Exception ex)
            {
                // Any exception that reaches this level is shown in a message box with its full
                // text and logged; the outer finally still runs.
                MessageBox.Show("Exception: " + ex.ToString());

                Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
            }
            finally
            {
                // File.Exists returns false for a null path, so this is safe to run when
                // SPOOL_JOB_DM was never set.
                if (File.Exists(spoolJobDm))
                {
                    try
                    {
                        File.Delete(spoolJobDm);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Runs on every exit from Main that passes through this try block, including the
                // early returns after the license checks.
                ReleaseCitrixStream();
            }
        }

        /// <summary>
        /// Calls FreeLibrary on each loaded module whose name starts with the given prefix, waiting
        /// 50 ms after each call. Any failure while enumerating or freeing modules is logged and
        /// ignored.
        /// </summary>
        static void ReleaseCitrixStream()
        {
            try
            {
                ProcessModuleCollection processModules = Process.GetCurrentProcess().Modules;

                foreach (ProcessModule module in processModules)
                {
                    if (module.ModuleName.StartsWith("vdp_rdpvcbridge"))
                    {
                        FreeLibrary(module.BaseAddress);

                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
            }
        }

        /// <summary>
        /// Looks up the printer in the printers.txt file in the install folder and returns true
        /// only when its type text contains the network printer type. A missing entry gives the
        /// empty default, which yields false.
        /// </summary>
        static bool OnlyNetworkPrinterOperation(String printer)
        {
            if (printerName != null)
            {
                FlpFile fileDesc = new FlpFile(GetFilePath("printers.txt"));

                String printerType = fileDesc.GetValue("Printers", printer, "");

                if (printerType != null)
                {
                    if (printerType.Contains("TSPrint Network"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The first argument is lower-cased before the comparison, so "License" and "LICENSE" both
        /// match.
        /// </summary>
        static bool ShowHelp(string[] args)
        {
            return (args.Length != 0) &&
                    args[0].ToLower().CompareTo("license") == 0;
        }

        /// <summary>
        /// Deletes files only for drivers whose name contains the EMF name. The EMF spool files for
        /// the job number are deleted first, then the job file and the DM file. A job value that is
        /// not a number makes Int32.Parse throw, and the catch ends the cleanup with none of these
        /// files deleted.
        /// </summary>
        static void ClearPrintJob()
        {
            try
            {
                Logger.Instance.WriteLogEntry("Program.ClearPrintJob called! ", LogLevel.Info, true);
                if ((envDriver != null) && (envDriver.Contains("TSPrintEMF")))
                {
                    AppOptions.DeleteEMFSpoolFiles(Int32.Parse(envJob), envPrinter);

                    if (envFileName != null && File.Exists(envFileName))
                    {
                        File.Delete(envFileName);
                    }

                    if (spoolJobDm != null && File.Exists(spoolJobDm))
                    {
                        File.Delete(spoolJobDm);
                    }
                }
                Logger.Instance.WriteLogEntry("Program.ClearPrintJob completed! ", LogLevel.Info, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns five formatted lines: product version, full command line, OS version, user name
        /// and runtime major and minor version.
        /// </summary>
        public static List<String> Info()
        {
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

            return new List<String> {

                String.Format("Program Version={0}", fileVersionInfo.ProductVersion),
                String.Format("Command Line= {0}", Environment.CommandLine),
                String.Format("OSVersion={0}", Environment.OSVersion),
                String.Format("UserName={0}", Environment.UserName),
                String.Format(".NET version Major={0} Minor={1}", Environment.Version.Major, Environment.Version.Minor)
            };
        }

        public static void LogEnvironmentInfo()
        {
            foreach (String line in Info())
            {
                Logger.Instance.WriteLogEntry(line, LogLevel.Info, true);
            }
        }

        /// <summary>
        /// When settings come through the I/O hook, the value comes from the helper path. Unless
        /// the updater lookup returns the restart-required text, the GUID it finds is appended, and
        /// only when the value is non-empty. The restart-required text also forces the result to
        /// true. Otherwise the value is read from the registry settings.
        /// </summary>
        internal static bool GetLicenseInfo(ref String licenseInfo)
        {
            if (XmlSettingsManager.IsHKCUFromIOHook())
            {
                XmlSettingsManager.GetLicenseHelper(false, false, new TSPrintLicenseInfo());
                bool licenseInfoFound = true;

                licenseInfo = TSPrintServerManager.GetHelperPath(XmlSettingsManager.settingsRegistryPolicyHandle, ref licenseInfoFound, System.Reflection.Assembly.GetExecutingAssembly().Location, 1);

                if (licenseInfoFound == true)
                {
                    String guidFound = "";

                    licenseInfoFound = XmlSettingsManager.GetLatestUpdater(ref guidFound, 1);

                    if (guidFound.Equals(Utils.guidRestartRequiredString))
                    {
                        licenseInfoFound = true;
                    }

                    if ((!guidFound.Equals(Utils.guidRestartRequiredString)) && (!string.IsNullOrEmpty(licenseInfo)))
                    {
                        licenseInfo = licenseInfo + guidFound;
                    }
                }

                return licenseInfoFound;
            }
            else
            {
                return XmlSettingsManager.GetRegistryTSPrintInfo(ref licenseInfo, 1);
            }
        }

        /// <summary>
        /// Follows the same steps as GetLicenseInfo, except that the suffix and found flag come
        /// from GetLicenseStatus and the fallback reads the vendor version.
        /// </summary>
        internal static bool GetVendorVersion(ref String vendorVersion)
        {
            if (XmlSettingsManager.IsVendorFromIOHook())
            {
                XmlSettingsManager.GetLicenseHelper(false, false, 1, new TSPrintLicenseInfo());
                bool vendorVersionFound = true;

                vendorVersion = TSPrintServerManager.GetHelperPath(XmlSettingsManager.settingsRegistryPolicyHandle, ref vendorVersionFound, System.Reflection.Assembly.GetExecutingAssembly().Location, 1);

                if (vendorVersionFound == true)
                {
                    String guidFound = "";

                    vendorVersionFound = XmlSettingsManager.GetLicenseStatus(ref guidFound, 1);

                    if (guidFound.Equals(Utils.guidRestartRequiredString))
                    {
                        vendorVersionFound = true;
                    }

                    if ((!guidFound.Equals(Utils.guidRestartRequiredString)) && (!string.IsNullOrEmpty(vendorVersion)))
                    {
                        vendorVersion = vendorVersion + guidFound;
                    }
                }

                return vendorVersionFound;
            }
            else
            {
                return XmlSettingsManager.GetVendorVersion(ref vendorVersion, 1);
            }
        }

        /// <summary>
        /// Runs at process exit. If Main already released and closed the mutex, or this thread does
        /// not own it, the resulting exception is swallowed and only the log line is written.
        /// </summary>
        private static void OnProcessExit(Object sender, EventArgs e)
        {
            try
            {
                mutex.ReleaseMutex();
                mutex.Close();
            }
            catch (Exception)
            {
            }

            Logger.Instance.WriteLogEntry("OnProcessExit method completed.", LogLevel.Info, true);
        }

        /// <summary>
        /// Maps the printer to a mode, or to a command taken from the first argument. For
        /// documents, it reads the file's first four bytes to decide between PDF, XPS and text,
        /// then picks a command for the mode and file type. It sends that command through
        /// FileManager and launches the file. The finally block closes the helper channel and
        /// deletes envFileName.
        /// </summary>
        private static void NormalIO(String printer, String[] args)
        {
            printerMode = PrinterMode.UserDefined;

            if (printer == null)
            {
                printer = "";
            }

            try
            {
                printerName = printer;

                FlpFile fileDesc = new FlpFile(GetFilePath(@"printers.txt"));

                String printerType = fileDesc.GetValue("Printers", printer, "");

                // The three fixed names are matched case-insensitively and set a canonical
                // printerName. The type from printers.txt is checked afterwards and wins when
                // present. For example, printer "Office" listed with the PDF type becomes Pdf mode
                // with printerName "Office".
                if (printer.ToLower().CompareTo("tsprint default") == 0)
                {
                    printerMode = PrinterMode.Default;
                    printerName = "TSPrint Default";
                }
                if (printer.ToLower().CompareTo("tsprint printer") == 0)
                {
                    printerMode = PrinterMode.Printer;
                    printerName = "TSPrint Printer";
                }
                if (printer.ToLower().CompareTo("tsprint pdf") == 0)
                {
                    printerMode = PrinterMode.Pdf;
                    printerName = "TSPrint PDF";
                }
                // Type matches are exact and case-sensitive. A printer missing from the file gets
                // an empty type and keeps the mode set by the name checks, or UserDefined if no
                // name matched.
                if (printerType == "TSPrint Default")
                {
                    printerMode = PrinterMode.Default;
                    printerName = printer;
                }
                if (printerType == "TSPrint Printer")
                {
                    printerMode = PrinterMode.Printer;
                    printerName = printer;
                }
                if (printerType == "TSPrint PDF")
                {
                    printerMode = PrinterMode.Pdf;
                    printerName = printer;
                }
                if (printerType == "TSPrint User Defined")
                {
                    printerMode = PrinterMode.UserDefined;
                    printerName = printer;
                }
                if (printerType == "TSPrint TEXT")
                {
                    printerMode = PrinterMode.Text;
                    printerName = printer;
                }

                Logger.Instance.WriteLogEntry("Run method called. Executing Printer = " + printerMode, LogLevel.Info, true);

                if (args.Length != 0)
                {
                    if (args[0].ToLower().CompareTo("send") == 0)
                    {
                        sendFile = true;
                    }
                    if (args[0].ToLower().CompareTo("printdialog") == 0)
                    {
                        printDialog = true;
                    }
                    // Any first argument containing "passwordx" keeps everything after its first
                    // nine characters. For example, "passwordxabc" gives commandPassword "abc".
                    if (args[0].ToLower().Contains("passwordx"))
                    {
                        commandPassword = args[0].Substring(9);
                    }
                    if (args[0].ToLower().CompareTo("mail") == 0)
                    {
                        sendMail = true;
                    }
                    if (args[0].ToLower().CompareTo("open") == 0)
                    {
                        openFile = true;
                    }
                    if (args[0].ToLower().CompareTo("options") == 0)
                    {
                        showOptions = true;
                    }
                    if (args[0].ToLower().CompareTo("license") == 0)
                    {
                        showLicense = true;
                    }
                }

                bool isPCoIPSession = false;

                try
                {
                    // A failed session-type query leaves isPCoIPSession false, so the console
                    // warning below can still show.
                    isPCoIPSession = Win32ApiP.IsPCoIPSession(Process.GetCurrentProcess().SessionId);
                }
                catch (Exception)
                {
                }

                // The console warning is skipped in remote sessions, in PCoIP sessions, or when
                // ConsoleDisabled.ini exists in the install folder.
                if (!SystemInformation.TerminalServerSession && isPCoIPSession == false && ShowConsoleSessionWarning())
                {
                    Logger.Instance.WriteLogEntry("You started TSPrint in a console session. Please log-in to your terminal/remote desktop server.", LogLevel.Info, true);
                    MessageBoxHelper.Show("You started TSPrint in a console session. Please log-in to your terminal/remote desktop server.", "TSPrint Server", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }

                if (sendFile == false && openFile == false && showOptions == false && showLicense == false && sendMail == false && printDialog == false)
                {
                    if (envFileName == null || envPrinter == null)
                    {
                        Application.Exit();
                    }

                    // The base name comes from the DOCUMENT_NAME variable with invalid characters
                    // replaced, or "document" when the variable is unset.
                    if (Environment.GetEnvironmentVariable("DOCUMENT_NAME") == null)
                    {
                        documentBaseName = "document";
                    }
                    else
                    {
                        documentBaseName = GetSafeFilename(Environment.GetEnvironmentVariable("DOCUMENT_NAME"));
                    }

                    // Names that start with a dot are prefixed, and empty or blank names become
                    // "UntitledDocument". For example, ".pdf" becomes "UntitledDocument.pdf", then
                    // the replace below gives "UntitledDocument" and documentFileName
                    // "UntitledDocument.pdf".
                    if (documentBaseName != null && documentBaseName.StartsWith("."))
                    {
                        documentBaseName = "UntitledDocument" + documentBaseName;
                    }

                    if (documentBaseName == null || documentBaseName.Trim().Equals(""))
                    {
                        documentBaseName = "UntitledDocument";
                    }

                    // Every occurrence of ".pdf" is removed before the extension is added back, so
                    // "report.pdf" gives "report.pdf" rather than "report.pdf.pdf".
                    documentBaseName = documentBaseName.Replace(".pdf", "");

                    documentFileName = documentBaseName + ".pdf";

                    String printProperties = GetPrintProperties();

                    Logger.Instance.WriteLogEntry("Open bin file stream " + tempFileName, LogLevel.Info, true);
                    FileStream fileStreamBinFile = File.Open(tempFileName, FileMode.Open);
                    Logger.Instance.WriteLogEntry("Open bin file " + tempFileName, LogLevel.Info, true);
                    BinaryReader r = new BinaryReader(fileStreamBinFile);
                    Logger.Instance.WriteLogEntry("Opened bin file " + tempFileName, LogLevel.Info, true);

                    // Only the first four bytes are read. A file shorter than that leaves the rest
                    // of the array zero, and it is classed as text.
                    byte[] data = new byte[4];

                    r.Read(data, 0, 4);
                    r.Close();

                    bool isText = false;
                    bool isXPS = false;
                    bool isPDF = false;

                    // Two fixed four-byte signatures are checked. The first sets isPDF and keeps
                    // the .pdf name, the second sets isXPS and switches to .xps. Anything else is
                    // treated as text with a .txt name.
                    if(data[0] == 0x25 && data[1] == 0x50 && data[2] == 0x44 && data[3] == 0x46)
                    {
                        isPDF = true;
                    }
                    else if((data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04))
                    {
                        isXPS = true;
                        documentFileName = documentBaseName + ".xps";
                    }
                    else
                    {
                        isText = true;
                        documentFileName = documentBaseName + ".txt";
                    }

                    // A chosen network printer takes precedence over every printer mode. Each file
                    // type sends its own network command with the printer name after the
                    // separator; PDF and XPS jobs also send the print properties before launching.
                    if (!networkPrinterName.Equals(""))
                    {
                        if (isPDF == true)
                        {
                            FileManager.launchIOEnvFileName = tempFileName;
                            FileManager.launchIOEnvDocName = documentFileName;
                            FileManager.launchIOEnvExecName = "TSPrintDefault";

                            FileManager.SendCommand("networkprinter<$PN$>" + networkPrinterName, CommandKey);
                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else if (isXPS == true)
                        {
                            FileManager.SendCommand("networkprinterxps<$PN$>" + networkPrinterName, CommandKey);
                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else
                        {
                            FileManager.SendCommand("networkprintertext<$PN$>" + networkPrinterName, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                    }
                    else if (printerMode == PrinterMode.Default)
                    {
                        if (isPDF == true)
                        {
                            FileManager.launchIOEnvFileName = tempFileName;
                            FileManager.launchIOEnvDocName = documentFileName;
                            FileManager.launchIOEnvExecName = "TSPrintDefault";

                            FileManager.SendCommand("default", CommandKey);

                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else if (isXPS == true)
                        {
                            FileManager.SendCommand("defaultxps", CommandKey);

                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else
                        {
                            FileManager.SendCommand("defaulttext", CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }

                        File.Delete(tempFileName);
                    }
                    else if (printerMode == PrinterMode.Printer)
                    {
                        if (isPDF == true)
                        {
                            FileManager.launchIOEnvFileName = tempFileName;
                            FileManager.launchIOEnvDocName = documentFileName;
                            FileManager.launchIOEnvExecName = "TSPrintPrinter";

                            FileManager.SendCommand("adobeprintdialog", CommandKey);

                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else if (isXPS == true)
                        {
                            FileManager.SendCommand("adobeprintdialogxps", CommandKey);

                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else
                        {
                            FileManager.SendCommand("printdialogtext", CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }

                        File.Delete(tempFileName);
                    }
                    else if (printerMode == PrinterMode.UserDefined)
                    {
                        // Two specific client printer names, found in either PRINTER_NAME or the
                        // alternative printer variable, are handled first: the launch fields are
                        // set and the default command is sent. Otherwise the file type chooses the
                        // user-defined command, with printerName appended.
                        if ((Environment.GetEnvironmentVariable("PRINTER_NAME") != null &&
                            (Environment.GetEnvironmentVariable("PRINTER_NAME").Equals("TSPrint Printer (Mac OSX / Linux)") || Environment.GetEnvironmentVariable("PRINTER_NAME").Equals("TSPrint Printer (OSX)"))) ||
                            (Environment.GetEnvironmentVariable("TSPRINT_PRINTER") != null &&
                            (Environment.GetEnvironmentVariable("TSPRINT_PRINTER").Equals("TSPrint Printer (Mac OSX / Linux)") || Environment.GetEnvironmentVariable("TSPRINT_PRINTER").Equals("TSPrint Printer (OSX)"))))
                        {
                            FileManager.launchIOEnvFileName = tempFileName;
                            FileManager.launchIOEnvDocName = documentFileName;
                            FileManager.launchIOEnvExecName = "TSPrintPrinter";

                            FileManager.SendCommand("default", CommandKey);
                        }
                        else if (isPDF == true)
                        {
                            FileManager.launchIOEnvFileName = tempFileName;
                            FileManager.launchIOEnvDocName = documentFileName;
                            FileManager.launchIOEnvExecName = "UserDefinedPDF";

                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.SendCommand("userdefinedprinter" + printerName, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else if (isXPS == true)
                        {
                            FileManager.SendCommand("printpropertiesx" + printProperties, CommandKey);

                            FileManager.SendCommand("userdefinedxpsxpsr" + printerName, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else
                        {
                            FileManager.launchIOEnvFileName = tempFileName;
                            FileManager.launchIOEnvDocName = documentFileName;
                            FileManager.launchIOEnvExecName = "UserDefinedDriver";

                            FileManager.SendCommand("userdefinedtextter" + printerName, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                    }
                    else if (printerMode == PrinterMode.Text)
                    {
                        if (isText == false)
                        {
                            FileManager.SendCommand("userdefinedprinter" + printerName, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }
                        else
                        {
                            FileManager.SendCommand("userdefinedtextter" + printerName, CommandKey);

                            FileManager.LaunchIO(tempFileName, documentFileName);
                        }

                        File.Delete(tempFileName);
                    }
                    else
                    {
                        LaunchServices launchServices = new LaunchServices();

                        if (launchServices.HasOutputDirectory() == true)
                        {
                            launchServices.ProcessPDFJob(tempFileName, documentFileName);
                        }
                        else
                        {
                            PromptBox promptBox = new PromptBox(tempFileName, documentFileName);

                            promptBox.ShowDialog();
                        }
                    }
                }
                else
                {
                    // Options and license take no file argument. Every other command reads
                    // args[1], and with only one argument that index throws, which the catch below
                    // logs.
                    if (showOptions == false && showLicense == false)
                    {
                        commandFileName = args[1];
                    }

                    RunCommand();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
            }
            finally
            {
                try
                {
                    // The RDR helper's channel is closed through Wtsapi32 and through the PCoIP bridge.
                    if (FileManager.rdrHelperPipeHandle != IntPtr.Zero)
                    {
                        Win32ApiP.WTSVirtualChannelClose(FileManager.rdrHelperPipeHandle);
                    }

                    if (FileManager.rdrHelperPipeHandle != IntPtr.Zero)
                    {
                        Win32ApiP.VDP_VirtualChannelClose(FileManager.rdrHelperPipeHandle);
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // Deletes the job file named by the environment in all cases, including after
                    // an exception.
                    if (envFileName != null)
                    {
                        File.Delete(envFileName);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                    Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
                }
            }
        }

        /// <summary>
        /// Returns false only when ConsoleDisabled.ini exists in the install folder; every other
        /// case allows the warning.
        /// </summary>
        static bool ShowConsoleSessionWarning()
        {
            if (File.Exists(GetFilePath(@"ConsoleDisabled.ini")))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the whole file, Base64-encodes it and builds a delimited job text from the header,
        /// fields and document name. The text is written to the mapped client drive if that folder
        /// exists, and to the clipboard otherwise. An optional delay read from the registry
        /// follows. Any failure is logged and the method returns normally.
        /// </summary>
        public static void NetworkNormalIOProcessPrinter(String header, String filePath, String docName, String field1, String field2, String field3, String field4, String field5)
        {
            try
            {
                FileStream fileStream = File.Open(filePath, FileMode.Open);

                BinaryReader binaryReader = new BinaryReader(fileStream);

                byte[] data = ReadBytesAll(binaryReader);

                binaryReader.Close();

                String clientPrinterName = System.Environment.GetEnvironmentVariable("PRINTER_NAME");

                String tempText1 = header + "1!1!1!*" + field1 + "*!1!1!1!*" + field2 + "*!1!1!1!*" + field3 + "*!1!1!1!" +
                    docName + "1!1!1!" + Convert.ToBase64String(data) + "1!1!1!" + field4 + "1!1!1!*" + field5;

                // The two user-defined headers replace the generic layout. For example, the driver
                // form with printer "P1", data bytes 1,2,3 and a single separator gives
                // "UserDefinedDriver1!1!1!*P1*1!1!1!AQID".
                if (header.StartsWith(@"UserDefinedPDF"))
                {
                    tempText1 = "UserDefinedPDF*1!1!1!*" + clientPrinterName + "*1!1!1!*" + field1 + "*!1!1!1!*" + field2 + "*!1!1!1!*" + field3 + "*!1!1!1!" +
                    docName + "1!1!1!" + Convert.ToBase64String(data) + "1!1!1!" + field4 + "1!1!1!*" + field5;
                }
                else if (header.StartsWith(@"UserDefinedDriver"))
                {
                    // The separator alternates between calls through a registry flag, so
                    // consecutive jobs are told apart by separator length.
                    string separator = GetMACHeaderSeparator();

                    clientPrinterName = System.Environment.GetEnvironmentVariable("TSPRINT_PRINTER");

                    tempText1 = "UserDefinedDriver1!1!1!*" + clientPrinterName + "*" + separator + Convert.ToBase64String(data);
                }

                if (Directory.Exists(@"\\tsclient\TSPrintDrive"))
                {
                    WriteClipboardInVDCF(tempText1);
                }
                else
                {
                    // Copies the text so that it stays on the clipboard after this process exits,
                    // retrying twice at 100 ms intervals if the clipboard is busy.
                    Clipboard.SetDataObject(tempText1, true, 2, 100);
                }

                int delayVar = 0;

                if (CheckRegDelay(ref delayVar))
                {
                    Logger.Instance.WriteLogEntry("MAC job delay: " + delayVar, LogLevel.Info, true);
                    // The registry value is passed to Thread.Sleep as milliseconds.
                    Thread.Sleep(delayVar);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
            }
        }

        /// <summary>
        /// Removes any earlier job and marker files, then writes the job text before writing the
        /// marker. The marker therefore appears only after the job file has been written. A failure
        /// in either step is logged, and the method carries on.
        /// </summary>
        static void WriteClipboardInVDCF(String jobText)
        {
            String JTemp = @"\\tsclient\TSPrintDrive\pjob.data";
            String JTempDone = @"\\tsclient\TSPrintDrive\pjobd.data";

            try
            {
                if (File.Exists(JTemp))
                {
                    File.Delete(JTemp);
                }

                if (File.Exists(JTempDone))
                {
                    File.Delete(JTempDone);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
            }

            try
            {
                File.WriteAllText(JTemp, jobText);

                File.WriteAllText(JTempDone, "DONE");
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLogEntry("Message: " + ex.Message, LogLevel.Info, true);
                Logger.Instance.WriteLogEntry("StackTrace:" + ex.StackTrace, LogLevel.Info, true);
            }
        }

        /// <summary>
        /// Reads the ClipDelay value from the local-machine key into delay. Returns true only when
        /// the key opens and the value unboxes as an int. A missing value or key throws, the
        /// exception is logged, and the result is false.
        /// </summary>
        static bool CheckRegDelay(ref int delay)
        {
            try
            {
                RegistryKey UDTSPServerNet = Registry.LocalMachine.OpenSubKey(@"Software\QuaroRio\TSPrint", false);

                if (UDTSPServerNet != null)
                {
                    delay = (Int32) UDTSPServerNet.GetValue("ClipDelay");
                }

                UDTSPServerNet.Close();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLogEntry("Exception in CheckRegDelay -> " + ex.Message + " -> " + ex.StackTrace, LogLevel.Info, true);
            }

            return false;
        }

        /// <summary>
        /// Reads the ClipSeparator flag. When it is "1" the method returns the doubled separator
        /// and stores "0"; in every other case it returns the single separator and stores "1". For
        /// example, with no key the first call creates it and returns single, the second returns
        /// doubled, and the third returns single again.
        /// </summary>
        static String GetMACHeaderSeparator()
        {
            String separator = "1!1!1!";

            try
            {
                RegistryKey UDTSPServerNet = Registry.CurrentUser.OpenSubKey(@"Software\QuaroRio\TSPrint", true);

                if (UDTSPServerNet != null)
                {
                    if ((String) UDTSPServerNet.GetValue("ClipSeparator") == "1")
                    {
                        separator = "1!1!1!1!1!1!";
                        UDTSPServerNet.SetValue("ClipSeparator", "0");
                    }
                    else
                    {
                        UDTSPServerNet.SetValue("ClipSeparator", "1");
                    }
                }
                else
                {
                    // Creates the key path one level at a time. Each CreateSubKey returns the key,
                    // opening it if it already exists.
                    UDTSPServerNet = Registry.CurrentUser.CreateSubKey("Software");
                    UDTSPServerNet = UDTSPServerNet.CreateSubKey("QuaroRio");
                    UDTSPServerNet = UDTSPServerNet.CreateSubKey("TSPrint");

                    UDTSPServerNet.SetValue("ClipSeparator", "1");
                }

                UDTSPServerNet.Close();
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLogEntry("Exception in GetMACHeaderSeparator -> " + ex.Message + " -> " + ex.StackTrace, LogLevel.Info, true);
            }

            return separator;
        }

        /// <summary>
        /// Copies the reader's stream in 4096-byte chunks until Read returns 0. An empty stream
        /// gives an empty array.
        /// </summary>
        public static byte[] ReadBytesAll(BinaryReader binaryReader)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int count;
                while ((count = binaryReader.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStream.Write(buffer, 0, count);
                }
                return memStream.ToArray();
            }
        }

        static void ExitApplication()
        {
            Application.Exit();
        }

        /// <summary>
        /// The flags are checked in a fixed order: send, open, print dialog, options, mail. Only
        /// the first one set is acted on. If none is set, the invalid-option message is shown.
        /// </summary>
        public static void RunCommand()
        {
            if (sendFile)
            {
                // Send and open set the launch fields from the command file before sending their
                // command and launching it, then ask the application to exit.
                FileManager.launchIOEnvFileName = commandFileName;
                FileManager.launchIOEnvDocName = Path.GetFileName(commandFileName);
                FileManager.launchIOEnvExecName = "TSPrintSave";

                FileManager.SendCommand("sendfile", CommandKey);

                FileManager.LaunchIO(commandFileName, Path.GetFileName(commandFileName));

                ExitApplication();
                return;
            }


            if (openFile)
            {
                FileManager.launchIOEnvFileName = commandFileName;
                FileManager.launchIOEnvDocName = Path.GetFileName(commandFileName);
                FileManager.launchIOEnvExecName = "TSPrintOpen";

                FileManager.SendCommand("openfile", CommandKey);

                FileManager.LaunchIO(commandFileName, Path.GetFileName(commandFileName));

                ExitApplication();
                return;
            }


            if (printDialog)
            {
                // The password taken from the "passwordx" argument is appended directly to the
                // command text.
                FileManager.SendCommand("adobeprintdialogpassword" + commandPassword, CommandKey);

                FileManager.LaunchIO(commandFileName, Path.GetFileName(commandFileName));

                ExitApplication();
                return;
            }


            // Options only sends the command. It launches no file and does not call
            // ExitApplication.
            if (showOptions)
            {
                FileManager.SendCommand("clientoptions", CommandKey);
                return;
            }


            if (sendMail)
            {
                FileManager.SendCommand("mail", CommandKey);

                FileManager.LaunchIO(commandFileName, Path.GetFileName(commandFileName));

                ExitApplication();
                return;
            }

            MessageBox.Show("Invalid command line option specified");
        }

        /// <summary>
        /// Trims the name, then replaces each invalid file-name or path character with an
        /// underscore. For example, "a:b?.pdf" becomes "a_b_.pdf". A null argument throws on Trim.
        /// </summary>
        public static String GetSafeFilename(String fileName)
        {
            String safeFilename = fileName.Trim();

            String invalid = new String(Path.GetInvalidFileNameChars()) + new String(Path.GetInvalidPathChars());

            foreach (char c in invalid)
            {
                safeFilename = safeFilename.Replace(c.ToString(), "_");
            }

            return safeFilename;
        }

        public static String GetPrintProperties()
        {
            // Returns the print properties held by GSBridge, which NormalIO appends to the
            // print-properties command.
            return GSBridge.printProperties;
        }

        /// <summary>
        /// Builds a path inside a fixed install folder. It uses the ProgramFiles(x86) variable when
        /// that is set, and the Program Files special folder otherwise. An empty fileName returns
        /// the folder path ending in a backslash.
        /// </summary>
        public static String GetFilePath(String fileName)
        {
            String value = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            if (value == null)
            {
                return System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString() + "\\QuaroRio\\TSPrint Server\\" + fileName;
            }
            else
            {
                return value + "\\QuaroRio\\TSPrint Server\\" + fileName;
            }
        }

        // Licensing part
        internal class TSPrintLicenseInfo : OptionsInfo
        {
            /// <summary>
            /// Passes two fixed strings to the OptionsInfo base. A new instance is created for each
            /// license call in Main and in GetLicenseInfo and GetVendorVersion.
            /// </summary>
            internal TSPrintLicenseInfo() : base("TSPrint", "tspsl")
            {
            }
        }

        /// <summary>
        /// NormalIO picks the command for each mode; Pdf mode has no branch of its own and goes to
        /// the output-directory or prompt path.
        /// </summary>
        public enum PrinterMode
        {
            Default,
            Printer,
            Pdf,
            UserDefined,
            Text,
        }
    }
}

/*
 * Runs as a Windows service that reacts to session connect and disconnect notifications by
 * launching a helper executable with /connect or /disconnect and a session id. Each launch runs on
 * its own thread with a five-minute limit. Registry values decide whether redirection runs at all,
 * which client printers a session gets, and whether the client's first printer becomes the user's
 * default. MapLocalPrinters and UnMapLocalPrinters each hold a per-session global mutex. While
 * holding it, mapping stages each printer's DEVMODE and capability bytes in a temporary registry
 * key, adds the redirected printer, then deletes that key. The static _activeConnections list and
 * _isServiceStop flag are shared by the event handler and the mapping loop, so a disconnect or
 * stop can cut short mapping already under way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TSPrintDynamicRedirection
{
    public class TSPrintDynamicRedirection : ServiceBase
    {
        /// <summary>
        /// Designer component container; Dispose releases it only when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components = null; 

        /// <summary>
        /// Native export called at the end of MapLocalPrinters with the default printer name, the
        /// user name and the session id. Unicode marshalling passes both StringBuilders as wide
        /// strings. The declared cdecl convention must match the export's, or the stack is
        /// unbalanced after each call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("PrintHelperExt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public extern static int SetDefaultPrinterExt(System.Text.StringBuilder PrinterName, System.Text.StringBuilder UserName, int sessionId);
        

        /// <summary>
        /// Serves two roles. When started interactively it installs or uninstalls the service
        /// according to the first argument. Otherwise the service control manager is running it,
        /// and it hands control to ServiceBase.Run. An interactive run with no argument or an
        /// unknown one does nothing.
        /// </summary>
        static void Main(string[] args)
       {
            AppDomain.CurrentDomain.UnhandledException +=  new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            if (Environment.UserInteractive)
            {
				if (args.Length > 0)
			   {
                    switch (args[0])
                    {
                        case "-install":
                            try
                            {
                                // Runs the installer classes in this assembly. A failure is only
                                // shown in a message box, and execution still goes on to the start
                                // call below.
                                System.Configuration.Install.ManagedInstallerClass.InstallHelper(new String[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                            }
                            catch (Exception e)
                            {
                                System.Windows.Forms.MessageBox.Show(e.Message);
                            } 
                        
                            // The controller looks the service up by name, so this string must
                            // match the ServiceName set in the constructor.
                            System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("TSPrint Dynamic Redirection");
                            sc.Start(); 
                            break;

                        case "-uninstall":
                           try
                            {
                        
                                // "/u" makes the installer helper uninstall instead of install;
                                // any failure is swallowed without a message.
                                System.Configuration.Install.ManagedInstallerClass.InstallHelper(new String[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                            }
                            catch (Exception)
                            {
                            }
                            break;
                    }

                } 
            } 
            else { 
                // A new instance is handed to the service control manager, which then drives
                // OnStart, OnSessionChange and OnStop on it.
                System.ServiceProcess.ServiceBase.Run(new TSPrintDynamicRedirection()); 
           }

        } 

        private static void WriteException(Exception ex)
        {
        } 

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        } 

        /// <summary>
        /// Sets up event logging to the Application log under the service name and enables the
        /// handled control events. CanHandleSessionChangeEvent must be true, or OnSessionChange is
        /// never called. The event source is created on first run when it does not yet exist.
        /// </summary>
        public TSPrintDynamicRedirection()
        {
            InitializeComponent();
            this.ServiceName = "TSPrint Dynamic Redirection";
           
            this.EventLog.Source = ServiceName;
            this.EventLog.Log = "Application";
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;
            if (!EventLog.SourceExists("TSPrint Dynamic Redirection"))
                EventLog.CreateEventSource("TSPrint Dynamic Redirection", "Application"); 
        } 

        /// <summary>
        /// True for any OS whose major version number is 5; OnSessionChange acts on logoff events
        /// only when this holds.
        /// </summary>
        public static bool IsWin2003()
        {
            return System.Environment.OSVersion.Version.Major == 5;
        } 

        /// <summary>
        /// Dispatches each session notification. Connect-type reasons start printer mapping for the
        /// session on a worker thread. Disconnect-type reasons start unmapping and delete the
        /// session's per-session registry child. The two early returns at the top skip the base
        /// call. The disabled-redirection returns call the base class themselves before leaving.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                if (_isServiceStop) return;

                // The version check runs on every notification. A true result stops the whole
                // service, and nothing else is done for this event.
                if (IsOldTSPrintVersionInstalled())
                {
                    this.Stop();
                    return;
                }

                // Logging is initialised before the first Debug call of each notification. Session
                // info is looked up once and reused for every check below.
                DaldeRex.TWLog.Instance.Initialize();
                SessionInfo si = TSManager.GetSessionInfo(changeDescription.SessionId);
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                                        "Session changed, Reason: " + changeDescription.Reason + ", " +
                                        "SessionId: " + changeDescription.SessionId + ", " +
                                        "UserName: " + si.UserName + ", " +
                                        "WinStationName: " + si.WinStationName,
                                        DaldeRex.LogLevel.INFO, true);

                // Console connect, remote connect and logon share one path, so a single login can
                // arrive here more than once. The _activeConnections check below turns the later
                // arrivals into no-ops.
                switch (changeDescription.Reason)
                {
                    case SessionChangeReason.ConsoleConnect://wtsapi32.WTS_CONSOLECONNECT:
                    case SessionChangeReason.RemoteConnect://wtsapi32.WTS_REMOTECONNECT:
                    case SessionChangeReason.SessionLogon://wtsapi32.WTS_SESSION_LOGON:

                        // A console attach is acted on only for sessions IsPCoIPSession
                        // recognises; any other console connect leaves the switch.
                        if (SessionChangeReason.ConsoleConnect == changeDescription.Reason && !printManagement.WtsApi32.IsPCoIPSession(si.SessionID))                     
                        {
                             break;
                        }
                        
                        // Session ids are kept as strings. An id already in the list was mapped or
                        // is being mapped, so a repeat notification does not start a second
                        // mapping.
                        if (_activeConnections.Contains(si.SessionID.ToString()))
                            break;

                        // When redirection is off, the handler calls the base class and returns,
                        // skipping the completion log and base call after the switch.
                        if (IsDynamicRedirectionEnabled() == false)
                        {
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                                            "Dynamic Redirection is disabled, exiting...",
                                            DaldeRex.LogLevel.INFO, true);
                            
                            base.OnSessionChange(changeDescription);
                            return;
                        }

                        // Mapping needs a non-empty user name and a WinStation name accepted by
                        // IsWinStationSupported. Otherwise the id is not added to the list and
                        // nothing starts. The null test keeps IsWinStationSupported from being
                        // handed a null name.
                        if (!String.IsNullOrEmpty(si.UserName) && si.WinStationName != null && IsWinStationSupported(si.WinStationName, si.SessionID))
                        {
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                                                "RemoteConnect -> mapping local printers for session id " +
                                                changeDescription.SessionId + " started ...",
                                                DaldeRex.LogLevel.INFO, true);

                            // Added before the worker starts, so further connect notifications for
                            // this session are ignored while it runs; a disconnect removes it
                            // again.
                            _activeConnections.Add(si.SessionID.ToString());

                            // Two-item list: index 0 is the user name, index 1 the boxed int
                            // session id. MapLocalPrinters reads the same layout, while
                            // MapLocalPrintersInProcess reads only index 1.
                            List<object> parameters = new List<object>();
                            parameters.Add(si.UserName);
                            parameters.Add(changeDescription.SessionId);
                             
                            // A separate thread keeps the service callback from blocking while the
                            // helper process runs, which can take up to five minutes.
                            var newthread = new System.Threading.Thread(MapLocalPrintersInProcess);
                            newthread.Start(parameters); 
                            
                        } break;

                    case SessionChangeReason.ConsoleDisconnect://wtsapi32.WTS_CONSOLEDISCONNECT:
                    case SessionChangeReason.RemoteDisconnect://wtsapi32.WTS_REMOTEDISCONNECT:
                    case SessionChangeReason.SessionLogoff://WTS_SESSION_LOGOFF:
                        // Logoff is acted on only when IsWin2003 is true; on any other OS version
                        // it leaves the switch without unmapping.
                        if (SessionChangeReason.SessionLogoff == changeDescription.Reason && !IsWin2003())
                        {
                            break;
                        }

                        // As with connect, a console detach is handled only for sessions that
                        // IsPCoIPSession recognises.
                        if (SessionChangeReason.ConsoleDisconnect == changeDescription.Reason && !printManagement.WtsApi32.IsPCoIPSession(si.SessionID))
                        {
                            break;
                        }


                        // Same enabled check as on connect; when off, the session id stays in
                        // _activeConnections and nothing is unmapped.
                        if (IsDynamicRedirectionEnabled() == false)
                        {
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                                            "Dynamic Redirection is disabled, exiting...",
                                            DaldeRex.LogLevel.INFO, true);

                            base.OnSessionChange(changeDescription);
                            return;
                        }

                        DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                                            "RemoteDisconnect -> un-mapping local printers for session id " +
                                            changeDescription.SessionId + " started ...",
                                            DaldeRex.LogLevel.INFO, true);


                        // Removing the id lets a later reconnect map again, and it makes
                        // MapLocalPrinters, if running for this session, skip its remaining
                        // printers. The unmap helper is then started on its own thread with the
                        // boxed session id.
                        _activeConnections.Remove(si.SessionID.ToString());
                        (new Thread(UnMapLocalPrintersInProcess)).Start(changeDescription.SessionId);

                        // Opens the per-session child of the UniCli key writable and deletes its
                        // TSPrint subkey. Passing false means a missing subkey raises no
                        // exception, and a missing session key is simply skipped.
                        RegistryKey regkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\QuaroRio\\UniCli\\" + changeDescription.SessionId, true);
                        if (regkey != null)
                        {
                            try
                            {
                                regkey.DeleteSubKey("TSPrint", false);
                                regkey.Close();
                            }
                            catch(Exception ex)
                            {
                                DaldeRex.TWLog.Instance.Debug("Failed to delete unicli reg key " + ex.Message, DaldeRex.LogLevel.INFO, true);
                            }
                        }

                        DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                                            "OnSessionChange completed",
                                            DaldeRex.LogLevel.INFO, true);

                        break;

                }
            }
            catch (Exception ex)
            {
                // Any exception from the checks or thread start is logged and swallowed, so the
                // service keeps running. The completion log and base call below still run.
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                                        "Exception in SessionChange, message: " + ex.Message, 
                                        DaldeRex.LogLevel.INFO, true);
            }
            DaldeRex.TWLog.Instance.Debug("[SESSION=" + changeDescription.SessionId + "] " +
                            "OnSessionChange completed",
                            DaldeRex.LogLevel.INFO, true);

            base.OnSessionChange(changeDescription);
        } 

 

        /// <summary>
        /// Matches by WinStation name prefix. "rdp-", "rdp#" and a "local#" substring are compared
        /// ignoring case, while "Main#", "ICA-" and "Session#" must match case exactly. Failing
        /// those, a session IsPCoIPSession recognises is still accepted. For example, "RDP-Tcp#3"
        /// lowercases to "rdp-tcp#3" and passes, while "Console" passes only through the
        /// IsPCoIPSession fallback.
        /// </summary>
        private bool IsWinStationSupported(string WinStationName, int SessionID)
        {
           if (WinStationName.ToLower().StartsWith("rdp-") || WinStationName.ToLower().StartsWith("rdp#") || WinStationName.StartsWith("Main#") || 
               WinStationName.StartsWith("ICA-") || WinStationName.ToLower().Contains("local#") || WinStationName.StartsWith("Session#") || printManagement.WtsApi32.IsPCoIPSession(SessionID))
                return true;

          return false;

        }

        /// <summary>
        /// Thread body for disconnects. It runs the helper executable beside this assembly with
        /// "/disconnect /session:N" and waits at most 300000 ms (five minutes), killing the process
        /// if it has not exited by then. A failure to start or wait is logged, and the thread ends.
        /// </summary>
        private void UnMapLocalPrintersInProcess(object sessionId)
        {
            try
            {
                ProcessStartInfo pStart = new ProcessStartInfo();
                pStart.CreateNoWindow = false;
                pStart.UseShellExecute = false;
                pStart.FileName = System.IO.Path.Combine(ThisAssemblyDirectory, "TSPrintDR.exe");
                pStart.WindowStyle = ProcessWindowStyle.Hidden;
                pStart.Arguments = "/disconnect /session:" + sessionId;

                using (Process exeProcess = Process.Start(pStart))
                {
                    if (!exeProcess.WaitForExit(300000))
                    {
                        exeProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("Exception in start process, message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Thread body for connects, started from OnSessionChange with the two-item list. Only the
        /// session id at index 1 is used; it is passed as "/connect /session:N" with the same
        /// wait-then-kill rule. A list with another layout makes the cast throw inside the try,
        /// which is only logged.
        /// </summary>
        private void MapLocalPrintersInProcess(object parameters)
        {
            try
            {

                int sessionid = (int)((List<object>)parameters)[1];


                ProcessStartInfo pStart = new ProcessStartInfo();
                pStart.CreateNoWindow = false;
                pStart.UseShellExecute = false;
                pStart.FileName = System.IO.Path.Combine(ThisAssemblyDirectory, "TSPrintDR.exe");
                pStart.WindowStyle = ProcessWindowStyle.Hidden;
                pStart.Arguments = "/connect /session:" + sessionid;

                using (Process exeProcess = Process.Start(pStart))
                {
                    if (!exeProcess.WaitForExit(300000))
                    {
                        exeProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("Exception in start process, message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
        }


        /// <summary>
        /// Gets the directory this assembly was loaded from
        /// i.e. C:\Windows\system32
        /// </summary>
        private string ThisAssemblyDirectory
        {
            // CodeBase is a file URI whose path is percent-escaped. Unescaping turns sequences
            // such as %20 back into spaces before GetDirectoryName drops the file name, leaving
            // the folder the helper executables are looked up in.
            get
            {
                var urib = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(urib.Path));
            }
        }
		
		/// <summary>
		/// Reads the file version of pdfwriter.exe beside this assembly. It reports old when the
		/// major part is below 2, or when it is 2 with a minor part below 5: 1.9 and 2.4 are old,
		/// while 2.5 and 3.0 are not. A missing file or any read error is logged and treated as not
		/// old.
		/// </summary>
		private bool IsOldTSPrintVersionInstalled()
        {
            try
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(ThisAssemblyDirectory, "pdfwriter.exe"));
                DaldeRex.TWLog.Instance.Debug("Installed Version:" + fvi.FileMajorPart + "." + fvi.FileMinorPart, DaldeRex.LogLevel.INFO, true);
                if (fvi.FileMajorPart < 2) return true;
                if (fvi.FileMajorPart == 2 && fvi.FileMinorPart < 5) return true;
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("Exception in IsOldTSPrintVersionInstalled, message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
            return false;
        }

        /// <summary>
        /// Records a session by writing an empty string value, named after the session id, under
        /// the DynamicSupported staging key. Errors are logged, not thrown.
        /// </summary>
        private void SaveClientSupportDynamicRedirection(Int32 sessionId)
        {
            try
            {
                RegistryKey key = CreateTempRegKeys("DynamicSupported");
                key.SetValue(sessionId.ToString(), "");
                key.Close();
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "Exception in SaveClientSupportDynamicRedirection" +
                                        " (" + sessionId + "), message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Deletes the session's value from the DynamicSupported key when present.
        /// CreateTempRegKeys builds any missing key chain first, so a missing chain is created, not
        /// reported.
        /// </summary>
        private void RemoveClientSupportDynamicRedirection(Int32 sessionId)
        {
            try
            {

                RegistryKey key = CreateTempRegKeys("DynamicSupported");
                if (key.GetValue(sessionId.ToString()) != null)
                {
                    key.DeleteValue(sessionId.ToString());
                }
                key.Close();
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "Exception in RemoveClientSupportDynamicRedirection" +
                                        " (" + sessionId + "), message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Asks UniCliUpdate whether the session's client is a UniCli client, with a second
        /// argument of 3; an exception counts as false. On false the session is marked non-UniCli
        /// for TSPrint, and a failed mark is only logged. The returned value is the check's result,
        /// not the mark's.
        /// </summary>
        private bool ClientSupportDynamicRedirection(string userName, Int32 sessionId)
        {
            bool isUnicli = false;
            try
            {
                isUnicli = TSUniCli.UniCliUpdate.TsPrint_IsClientUnicli(sessionId, 3);
                DaldeRex.TWLog.Instance.Debug("Check if client support dynamic redirection, user: " + userName + ", sessionId: " + sessionId + ", result: " + isUnicli.ToString(), DaldeRex.LogLevel.INFO, true);
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                       "Exception in ClientSupportDynamicRedirection" +
                                       " (" + userName + ";" + sessionId + "), message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }

            if (isUnicli == false)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                      "MARKING NOT_UNICLI" , DaldeRex.LogLevel.INFO, true);
                if (TSUniCli.UniCliUpdate.MarkNonUnicli("TSPrint", sessionId) == false)
                {
                    DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                     "MARKING NOT_UNICLI failed", DaldeRex.LogLevel.INFO, true);
                }
            }
            
          
            return isUnicli;
        }


        /// <summary>
        /// Turns on debug logging for the process, ensures the shared key and its permissions
        /// exist, then calls DeleteRedirectedPrinter with -1, the same call OnStop makes. A failure
        /// of that call is logged, and start-up still completes.
        /// </summary>
        protected override void OnStart(string[] args)
        {  
            DaldeRex.TWLog.Instance.Settings.IsDebug = true;

            DaldeRex.TWLog.Instance.Debug("Service is starting...", DaldeRex.LogLevel.INFO, true);

            CreateSharedRegKeys();

            try
            {
                PrinterAPI.DeleteRedirectedPrinter(-1);
            }
            catch(Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("Exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }

            DaldeRex.TWLog.Instance.Debug("Service is started.", DaldeRex.LogLevel.INFO, true);

        } 

        /// <summary>
        /// Creates the key chain under HKLM\Software parent by parent, down to the UIDs key. It
        /// then adds an Allow rule for the World SID granting read and create-subkey rights,
        /// inherited by child keys and entries. Any failure along the way is logged, and start-up
        /// goes on.
        /// </summary>
        private   void CreateSharedRegKeys()
        {
            try
            {
                RegistryKey key;
                RegistrySecurity sec;

                // OpenSubKey returns null for a missing child, and a using block accepts null, so
                // the null branch creates the key; the same test repeats for each level.
                using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("QuaroRio", true))
                {
                    if (keytw == null)
                    {
                        Registry.LocalMachine.CreateSubKey("Software\\QuaroRio").Close();
                    }
                    else
                    {
                        keytw.Close();
                    }
                }

                using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint Server", true))
                {
                    if (keytw == null)
                    {
                        Registry.LocalMachine.CreateSubKey("Software\\QuaroRio\\TSPrint Server").Close();
                    }
                    else
                    {
                        keytw.Close();
                    }
                }
                // UIDs stays open because its ACL is changed below. CreateSubKey returns it
                // writable when it had to be created.
                key = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint Server\UIDs", true);
                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey("Software\\QuaroRio\\TSPrint Server\\UIDs");
                }

                // Let everyone create a subkey
                NTAccount account = new SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)) as NTAccount;
                // The World SID is translated to an account name because this RegistryAccessRule
                // overload takes the identity as a string, which stays correct where that
                // account's name is localised. The current ACL is read first, so the new rule is
                // added to the existing entries rather than replacing them.
                sec = key.GetAccessControl();
                System.Security.AccessControl.RegistryAccessRule regRule = new System.Security.AccessControl.RegistryAccessRule(
                account.ToString(), // Everyone
                System.Security.AccessControl.RegistryRights.ReadKey | System.Security.AccessControl.RegistryRights.CreateSubKey, // What rights should be applied
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, // Allowing everyone to see and create sub keys
                System.Security.AccessControl.PropagationFlags.None, // We want to set all entries in this directory
                System.Security.AccessControl.AccessControlType.Allow); // Allow

                sec.AddAccessRule(regRule);
                key.SetAccessControl(sec);

                key.Close();
            }
            catch(Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("Exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
        } 

        /// <summary>
        /// Sets the stop flag first, so OnSessionChange ignores further events and any
        /// MapLocalPrinters loop in this process skips its remaining printers. It then removes
        /// redirected printers with -1, then redirected ports. Each removal has its own try, so one
        /// failing does not stop the other.
        /// </summary>
        protected override void OnStop()
        {
            _isServiceStop = true;

            
            DaldeRex.TWLog.Instance.Debug("[SESSION=" + Process.GetCurrentProcess().SessionId + "] " +
                                "Service is stopping ...", DaldeRex.LogLevel.INFO, true);

            try
            {
                PrinterAPI.DeleteRedirectedPrinter(-1);
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + Process.GetCurrentProcess().SessionId + "] " +
                                     "Exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }

            try
            {
                PrinterAPI.DeleteRedirectedPorts();
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + Process.GetCurrentProcess().SessionId + "] " +
                                    "Exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }

            DaldeRex.TWLog.Instance.Debug("[SESSION=" + Process.GetCurrentProcess().SessionId + "] " +
                                "Service is stopped", DaldeRex.LogLevel.INFO, true);



        }


        /// <summary>
        /// Opens or creates the mutex "Global\tsprintsrv_&lt;id&gt;", visible to every session and
        /// process on the machine, and waits up to 900000 ms (15 minutes) for it. The mutex is
        /// returned after a timeout as well, and "Got mutex" is logged in every case. An
        /// AbandonedMutexException means ownership was taken after a previous holder ended without
        /// releasing; it is logged, and the mutex is still returned. If construction fails, null is
        /// returned.
        /// </summary>
        private Mutex GetMutex(object sessionId)
        {
            DaldeRex.TWLog.Instance.Debug("Try to get mutex started enter", DaldeRex.LogLevel.INFO, true);
            System.Threading.Mutex mutex = null;
            try
            {
                mutex = new System.Threading.Mutex(false, "Global\\tsprintsrv_" + sessionId);
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                              "Try to get mutex -> Global\\tsprintsrv_" + sessionId, DaldeRex.LogLevel.INFO, true);
                mutex.WaitOne(900000, false);
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "GetMutex -> Exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }

                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "Got mutex -> Global\\tsprintsrv_" + sessionId, DaldeRex.LogLevel.INFO, true);

            return mutex;
        } 

        /// <summary>
        /// Releases ownership taken by GetMutex. Mutex ownership belongs to a thread, so this must
        /// run on the thread that called GetMutex, as both callers do. A null mutex or one not
        /// owned throws inside the try and is logged, so callers can call this unconditionally;
        /// "Mutex released" is logged either way.
        /// </summary>
        private void ReleaseMutex(Mutex mutex, object sessionId)
        {

            try
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "Try to release mutex ->Global\\tsprintsrv_" + sessionId, DaldeRex.LogLevel.INFO, true);

                mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "ReleaseMutex -> Exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "Mutex released ->Global\\tsprintsrv_" + sessionId, DaldeRex.LogLevel.INFO, true);

        }

        /// <summary>
        /// Makes sure that there's no space in 31 characters
        /// Reduces chance of having 2 instances of same printers being redirected
        /// So, we will have {Printer Name} {#sssss}, instead of {Printer Name} #sssss, in case windows uses extra 32rd character.
        /// </summary>
        /// <param name="printerName"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        private string GetWindowsFriendlyPrinterName(string printerName, int sessionId)
        {
            // {1:000} pads the session id to at least three digits: "Office Laser" in session 5
            // becomes "Office Laser #005", while session 1234 gives "Office Laser #1234".
            string ret = string.Format("{0} #{1:000}", printerName, sessionId);

            try
            {
                
                // Only a result of exactly 31 characters is widened. For example, a 26-character
                // name plus " #005" is 31, and inserting a space before "#005" makes 32. Replace
                // changes every occurrence, so a name already containing that pattern gets a space
                // there too.
                if(ret.Length == 31)
                {
                    string sessPattern = string.Format("#{0:000}", sessionId);
                    string sessPatternWithSpace = " " + sessPattern;
                    ret = ret.Replace(sessPattern, sessPatternWithSpace);
                }

            }
            catch(Exception ex)
            {
                          DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                "GetWindowsFriendlyPrinterName -> " + ret + " -> Exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }

            return ret;
        }

        /// <summary>
        /// Maps one session's client printers while holding that session's global mutex; parameters
        /// is the two-item list built in OnSessionChange. First, each chosen printer's DEVMODE and
        /// capability bytes are fetched from the client and staged in the registry. Then each
        /// staged printer is added and its staged data deleted, and finally the first one added may
        /// become the user's default. The mutex is released after the catch, so a caught exception
        /// never leaves it held.
        /// </summary>
        internal void MapLocalPrinters(object parameters)
        {
            string userName = (string)((List<object>)parameters)[0];
            int sessionid = (int)((List<object>)parameters)[1];
            Mutex mutex = GetMutex(sessionid);

            try
            {
                    List<string> localPrinters = new List<string>();

                    List<string> localPrintersToUse = new List<string>();

                    StringBuilder defaultPrinter = new StringBuilder();

                    bool firstPrinter = false;



                    // Fetched once, before any printer is added, and passed by ref to each
                    // AddRedirectedPrinter call.
                    List<string> serverPorts = PrinterAPI.GetServerPrinterPorts();

                    // The mode is compared case-sensitively against three exact strings. Any other
                    // stored value matches no branch, so nothing is mapped and the default-printer
                    // step receives an empty name.
                    string rType = GetDynamicRedirectionType();

                    // Only the client's first listed printer is handled. Its DEVMODE and its
                    // capabilities must both be non-empty and stored for it to be used. Because of
                    // &&, the capabilities are not stored when the DEVMODE step fails.
                    if (rType == "Redirect Default Printer")
                    {
                        try
                        {
                            printManagement.ClientCommunication client = new printManagement.ClientCommunication(sessionid);
                            localPrinters = client.GetPrinters_Unicode();
                            if (localPrinters != null)
                                if (localPrinters.Count > 0)
                                {
                                    byte[] deviceMode = client.GetPrinterDefaultDevMode(localPrinters[0]);
                                    byte[] printerCaps = client.GetPrinterCapabilities(localPrinters[0]);
                                    



                                    string printerName = GetWindowsFriendlyPrinterName(localPrinters[0], sessionid);
                                     
                                    if (StorePrinterDevMode(printerName, ref deviceMode) && StorePrinterCapablities(printerName, ref printerCaps))
                                    {
                                        localPrintersToUse.Add(printerName);
                                    }
                                }
                                
                            // The client instance is unloaded only when nothing above threw; an
                            // exception goes straight to the catch, which only logs.
                            client.UnloadInstance();
                            client = null;
                        }
                        catch (System.Exception ex)
                        {
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " + "MapLocalPrinters communication exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
                        }

                      
                        
                     }
                    else if (rType == "Redirect All Printers")
                    {
                        // Every printer the client reports is staged the same way. A printer whose
                        // DEVMODE cannot be stored gets no capabilities stored either and is left
                        // out of localPrintersToUse. A null list from the client throws in the
                        // foreach, and the catch logs it.
                        firstPrinter = false;

                        try
                        {
                            printManagement.ClientCommunication client = new printManagement.ClientCommunication(sessionid);
                            localPrinters = client.GetPrinters_Unicode();
                            foreach (string printerName in localPrinters)
                            {
                                byte[] deviceMode = client.GetPrinterDefaultDevMode(printerName);
                                byte[] printerCaps = client.GetPrinterCapabilities(printerName);
                                
                                
                                string winPrinterName = GetWindowsFriendlyPrinterName(printerName, sessionid);
                                if (StorePrinterDevMode(winPrinterName, ref deviceMode) )
                                {
                                    if (StorePrinterCapablities(winPrinterName, ref printerCaps))
                                    {
                                        localPrintersToUse.Add(winPrinterName);
                                    }
                                }
                            }
                            client.UnloadInstance();
                            client = null;
                        }
                        catch (System.Exception ex)
                        {
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " + "MapLocalPrinters communication exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
                        }
                      
                    }
                    else if (rType == "Use Client Settings")
                    {
                        // Same staging as the all-printers branch, but the names come from
                        // GetClientRedirectedPrinters, the printers the client itself selected.
                        firstPrinter = false;
                        try
                        {
                            printManagement.ClientCommunication client = new printManagement.ClientCommunication(sessionid);
                            localPrinters = client.GetClientRedirectedPrinters();
                            foreach (string printerName in localPrinters)
                            {
                                byte[] deviceMode = client.GetPrinterDefaultDevMode(printerName);
                                byte[] printerCaps = client.GetPrinterCapabilities(printerName);
                               
                                string winPrinterName = GetWindowsFriendlyPrinterName(printerName, sessionid);
                                if (StorePrinterDevMode(winPrinterName, ref deviceMode) )
                                {
                                    if (StorePrinterCapablities(winPrinterName, ref printerCaps))
                                    {
                                        localPrintersToUse.Add(winPrinterName);
                                    }
                                }


                            }
                            client.UnloadInstance();
                            client = null;
                        }
                        catch (System.Exception ex)
                        {
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " + "MapLocalPrinters communication exception: " + ex.Message, DaldeRex.LogLevel.INFO, true);
                        }
                    }

                    // Second phase: printers are added from the staged data. Each name's staging
                    // key is deleted afterwards whether or not it was added, so staged data lasts
                    // only for this run.
                    if (rType == "Redirect Default Printer")
                    {
                        if (localPrinters != null && localPrinters.Count > 0)
                        {
                            // The friendly name is rebuilt with the same function so it matches
                            // the staged name; the printer added here becomes the default
                            // candidate.
                            string printerName = GetWindowsFriendlyPrinterName(localPrinters[0], sessionid);
                            if (localPrintersToUse.Contains(printerName))
                            {
                                PrinterAPI.AddRedirectedPrinter(localPrinters[0], printerName, ref serverPorts, "TSPrintRDR", sessionid);
                                defaultPrinter.Append(printerName);
                                
                            }

                            RemovePrinterData(printerName);
						}
                    }
                    else if (rType == "Redirect All Printers" || rType == "Use Client Settings")
                    {
                        // logDetails only enables extra logging in the all-printers mode; both
                        // modes share the loop below.
                        bool logDetails = rType == "Redirect All Printers";

                        if (logDetails && localPrinters != null)
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " + "MapLocalPrinters localPrinters Count: " + localPrinters.Count, DaldeRex.LogLevel.INFO, true);

                        // If the first phase threw before assigning, localPrinters is still the
                        // initial empty list and the loop does nothing. If the client returned
                        // null, this foreach throws, and the outer catch skips the default-printer
                        // step.
                        foreach (string lpr in localPrinters)
                        {
                            string printerName = GetWindowsFriendlyPrinterName(lpr, sessionid);
                          
                            // Checked for each printer, so a stop or a disconnect for this session
                            // halts further additions mid-loop. Staged data is still deleted for
                            // the skipped names.
                            if (_isServiceStop || !_activeConnections.Contains(sessionid.ToString()))
                            {
                                if (logDetails)
                                    DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " + "RemovePrinterData: " + printerName, DaldeRex.LogLevel.INFO, true);
                                RemovePrinterData(printerName);
                                continue;
                            }

                            if (localPrintersToUse.Contains(printerName))
                            {
                                PrinterAPI.AddRedirectedPrinter(lpr, printerName, ref serverPorts, "TSPrintRDR", sessionid);
                                // The first printer actually added, in client list order, becomes
                                // the default candidate; firstPrinter keeps later names out of the
                                // same buffer.
                                if (!firstPrinter)
                                {
                                    defaultPrinter.Append(printerName);
                                    firstPrinter = true;
                                }
                            }
						
						  if (logDetails)
						      DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " + "RemovePrinterData: " + printerName, DaldeRex.LogLevel.INFO, true);
                            RemovePrinterData(printerName);
                        }
                    }


            // The default is set only when RedirectionUseLocalDefault is true, the session is
            // still active and the service is not stopping. defaultPrinter is passed as is and is
            // empty when no printer was added.
            StringBuilder userNameBuffer = new StringBuilder(userName);
                    if (GetDynamicRedirectionLocalDefault() && !_isServiceStop && _activeConnections.Contains(sessionid.ToString()))
                    {
                       DaldeRex.TWLog.Instance.Debug("Set Default Printer -> " + defaultPrinter + ", user: " + userNameBuffer + ", id: " + sessionid, DaldeRex.LogLevel.INFO, true);
                        SetDefaultPrinterExt(defaultPrinter, userNameBuffer, sessionid);
                    }

            }
            catch (Exception ex)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " +
                                        "Exception -> message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }

                // Placed after the catch, so the mutex is given back even when mapping threw.
                ReleaseMutex(mutex, sessionid);


                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " +
                                       "Exit  thread", DaldeRex.LogLevel.INFO, true);

            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionid + "] " + "", DaldeRex.LogLevel.INFO, true);
        }

        /// <summary>
        /// Deletes the staging key for one printer name. It walks the parent keys first and returns
        /// quietly as soon as one is missing. Each parent is opened writable only to test that it
        /// exists and is closed at once.
        /// </summary>
        private void RemovePrinterData(string regKeyName)
        {
            using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("QuaroRio", true))
            {
                if (keytw == null)
                {
                    return;
                }
                else
                {
                    keytw.Close();
                }
            }

            using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint", true))
            {
                if (keytw == null)
                {
                    return;
                }
                else
                {
                    keytw.Close();
                }
            }

            using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint\TEMP", true))
            {
                if (keytw == null)
                {
                    return;
                }
                else
                {
                    keytw.Close();
                }
            }

            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint\TEMP\" + regKeyName, true);

            if (key != null)
            {
                key.Close();
                // The handle is closed before DeleteSubKey removes the key by its full path from
                // HKLM; nothing happens when the printer's key does not exist.
                Registry.LocalMachine.DeleteSubKey(@"Software\QuaroRio\TSPrint\TEMP\" + regKeyName);
            }

        }

        /// <summary>
        /// Ensures each key down to TEMP exists, creating missing ones in order. It then returns
        /// TEMP\&lt;regKeyName&gt; opened writable, creating it if needed. The caller owns the
        /// returned key and must Close it.
        /// </summary>
        private RegistryKey CreateTempRegKeys(string regKeyName)
        {
            using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("QuaroRio", true))
            {
                if (keytw == null)
                {
                    Registry.LocalMachine.CreateSubKey("Software\\QuaroRio").Close();
                }
                else
                {
                    keytw.Close();
                }
            }

            using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint", true))
            {
                if (keytw == null)
                {
                    Registry.LocalMachine.CreateSubKey(@"Software\QuaroRio\TSPrint").Close();
                }
                else
                {
                    keytw.Close();
                }
            }

            using (RegistryKey keytw = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint\TEMP", true))
            {
                if (keytw == null)
                {
                    Registry.LocalMachine.CreateSubKey(@"Software\QuaroRio\TSPrint\TEMP").Close();
                }
                else
                {
                    keytw.Close();
                }
            }

            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey(@"QuaroRio\TSPrint\TEMP\" + regKeyName, true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(@"Software\QuaroRio\TSPrint\TEMP\" + regKeyName);
            }

            return key;
        } 

        /// <summary>
        /// Writes the capability bytes as the binary value CAPS under the printer's staging key and
        /// returns true only when it wrote. A null or empty name, or null or empty data, writes
        /// nothing and returns false, which keeps that printer out of localPrintersToUse.
        /// </summary>
        private bool StorePrinterCapablities(string printerName, ref byte[] printerCaps)
        {
            if (printerName != null && !printerName.Equals(""))
            {
                if (printerCaps != null)
                {
                    if (printerCaps.Length > 0)
                    {
                        RegistryKey key;
                        key = CreateTempRegKeys(printerName);
                        key.SetValue("CAPS", printerCaps);

                        key.Close();

                        return true;
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Same rules as StorePrinterCapablities, writing the bytes as the binary value DEVMODE;
        /// both values share one staging key per friendly printer name.
        /// </summary>
        private bool StorePrinterDevMode(string printerName, ref byte[] printerDevMode)
        {
            if (printerName != null && !printerName.Equals(""))
            {
                if (printerDevMode != null)
                {
                    if (printerDevMode.Length > 0)
                    {
                        RegistryKey key;
                        key = CreateTempRegKeys(printerName);
                        key.SetValue("DEVMODE", printerDevMode);

                        key.Close();

                        return true;
                    }
                }
               
            }
            return false;
        }

        /// <summary>
        /// Removes the session's redirected printers while holding the mutex MapLocalPrinters uses.
        /// Mapping and unmapping of one session therefore wait for each other, up to the 15-minute
        /// limit in GetMutex. sessionId must be a boxed int; another boxed type makes the cast
        /// throw inside the try, which is only logged, and the mutex is still released.
        /// </summary>
        internal void UnMapLocalPrinters(object sessionId)
        {
            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                    "UnMapLocalPrinters started for session: " + sessionId, DaldeRex.LogLevel.INFO, true);

            

            Mutex mutex = GetMutex(sessionId);

            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "UnMapLocalPrinters got mutex for session: " + sessionId, DaldeRex.LogLevel.INFO, true);
            
            try
            {
                PrinterAPI.DeleteRedirectedPrinter((int)sessionId);

                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "UnMapLocalPrinters completed for session: " + sessionId, DaldeRex.LogLevel.INFO, true);
            }
            catch (Exception ex)
            {
                 DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] " +
                                        "Exception -> message: " + ex.Message, DaldeRex.LogLevel.INFO, true);
            }
            ReleaseMutex(mutex, sessionId);
         }

        /// <summary>
        /// Reads RedirectionEnabled from the settings key. When the key exists but the value does
        /// not, true is written, stored as the string "True", and returned. Otherwise only text
        /// equal to "True" ignoring case enables redirection, so "1" or "yes" disables it. A
        /// missing key or any exception gives false without creating anything.
        /// </summary>
        private bool IsDynamicRedirectionEnabled()
        {
            try
            {

                RegistryKey oSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint", true);
                if (oSubKey != null)
                {
                    if (oSubKey.GetValue("RedirectionEnabled") == null)
                    {
                        oSubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\QuaroRio\\TSPrint");
                        oSubKey.SetValue("RedirectionEnabled", true);
                        oSubKey.Close();
                        return true;
                    }
                    else
                    {
                        if (oSubKey.GetValue("RedirectionEnabled").ToString().Equals("True", StringComparison.CurrentCultureIgnoreCase))
                        {
                            oSubKey.Close();
                            return true;
                        }
                    }
                }


                if (oSubKey != null) oSubKey.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return false;
        }        private bool GetDynamicRedirectionLocalDefault()
        {
            // Same pattern for RedirectionUseLocalDefault, except that a missing value is written
            // as false and false is returned. Only "True", ignoring case, turns on setting the
            // default printer.
            try
            {

                RegistryKey oSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint", true);
                if (oSubKey != null)
                {
                    if (oSubKey.GetValue("RedirectionUseLocalDefault") == null)
                    {
                        oSubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\QuaroRio\\TSPrint");
                        oSubKey.SetValue("RedirectionUseLocalDefault", false);
                        oSubKey.Close();
                        return false;
                    }
                    else
                    {
                        if (oSubKey.GetValue("RedirectionUseLocalDefault").ToString().Equals("True", StringComparison.CurrentCultureIgnoreCase))
                        {
                            oSubKey.Close();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return false;
        }

        private string GetDynamicRedirectionType()
        {
            // Returns the RedirectionType string; a missing value is written as "Use Client
            // Settings" and returned. An empty value, a missing key or an exception yields that
            // mode without writing anything. Any other text is returned as stored, and
            // MapLocalPrinters acts only on its three exact spellings.
            try
            {
                RegistryKey oSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint", true);
                if (oSubKey != null)
                {
                    if (oSubKey.GetValue("RedirectionType") == null)
                    {
                        oSubKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\QuaroRio\\TSPrint");
                        oSubKey.SetValue("RedirectionType", "Use Client Settings");
                        oSubKey.Close();
                        return "Use Client Settings";
                    }
                    else
                    {
                        if (oSubKey.GetValue("RedirectionType").ToString() != "")
                        {
                            string retValue = oSubKey.GetValue("RedirectionType").ToString();
                            oSubKey.Close();
                            return retValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return "Use Client Settings";
        }


        /// <summary>
        /// Releases the container only on an explicit Dispose, then lets the base class dispose the
        /// rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Sets the service name and two event flags; the constructor calls this first and sets the
        /// same values again afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.ServiceName = "TSPrint Dynamic Redirection";
        } internal static List<String> _activeConnections = new List<String>();

        /// <summary>
        /// Set by OnStop and never cleared. OnSessionChange and MapLocalPrinters read it, and like
        /// the static _activeConnections list it is shared between the service callback thread and
        /// the worker threads.
        /// </summary>
        internal static bool _isServiceStop = false;
    } 
} 

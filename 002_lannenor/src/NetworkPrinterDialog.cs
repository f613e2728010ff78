/*
 * Shows a dialog that lists user sessions on this computer and the printers loaded for the chosen
 * session, then hands back the session id and printer name. The constructor reads the last choice
 * from the registry. On load, ListUsers enumerates sessions through the WTS API and preselects a
 * row. Each user selection starts a background worker that fetches or reuses that session's
 * printer list under loadLock and marshals the result back to the UI thread. OK or double-click
 * stores the choice in the registry under the caller's identity; closing the form disposes the
 * lock and unloads the config instance.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace lannenor
{
    /// <summary>
    /// displays a window to specify user and client printer to send print job to
    /// </summary>
    internal class NetworkPrinterDialog : Form
    {
        /// <summary>
        /// wts api functions
        /// </summary>
        [DllImport("wtsapi32.dll")]
        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] string pServerName);

        /// <summary>
        /// Releases a handle from WTSOpenServer; CloseServer wraps it.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr pServerHandle);

        /// <summary>
        /// Reserved must be 0 and Version 1; on success ppSessionInfo points to pCount consecutive
        /// session records.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        static extern int WTSEnumerateSessions(IntPtr hServer,
                                        [MarshalAs(UnmanagedType.U4)] int Reserved,
                                        [MarshalAs(UnmanagedType.U4)] int Version,
                                        ref IntPtr ppSessionInfo,
                                        [MarshalAs(UnmanagedType.U4)] ref int pCount);

        /// <summary>
        /// Frees buffers returned by the WTS enumerate and query calls.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Allocates a buffer for each query that must be freed with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass,
                                out IntPtr ppBuffer, out UInt32 pBytesReturned);

        /// <summary>
        /// Field order and types must match the native session record, because ListUsers walks the
        /// array by Marshal.SizeOf of this struct.
        /// </summary>
        private struct SessionInfo
        {
            public int SessionId;
            [MarshalAs(UnmanagedType.LPStr)]
            public String WinStationName;
            /// <summary>
            /// Matched against WTSActive and WTSConnected to decide which sessions are listed.
            /// </summary>
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Declaration order gives each name its native numeric value, starting at 0.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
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
        };

        /// <summary>
        /// The ordinal is the info-class number sent to WTSQuerySessionInformation, so entries must
        /// not be reordered.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
        }

        /// <summary>
        /// delegates
        /// </summary>
        private delegate void PrinterListCallback(List<string> printerList);

        /// <summary>
        /// Used to run ShowClientError on the UI thread from the loader thread.
        /// </summary>
        private delegate void ClientErrorCallback(String userName, String machineName);

        /// <summary>
        /// Set by OK or double-click; the caller reads it after the dialog returns.
        /// </summary>
        public string printerName; //selected printer name
        /// <summary>
        /// Also set when a user row starts a printer load, before OK is pressed.
        /// </summary>
        public int selectedSession; // session Id

        /// <summary>
        /// Y coordinate of the separator lines drawn by DrawSeparator.
        /// </summary>
        private int lineY = 380;
        /// <summary>
        /// Filled from the registry by LoadPreviousSelection; stays empty when nothing was saved.
        /// </summary>
        private string previousUser = ""; //previously selected user name
        private string previousPrinter = ""; //previously selected printer name

        /// <summary>
        /// Maps session id to its List&lt;string&gt; of printers; filled only by the loader thread
        /// while it holds loadLock.
        /// </summary>
        private System.Collections.Hashtable installedPrinters = new System.Collections.Hashtable(); //array to store list of user's installed printer
        /// <summary>
        /// Starts signalled, so the first WaitOne passes and resets it; each later load waits until
        /// the previous worker calls Set.
        /// </summary>
        private EventWaitHandle loadLock = new AutoResetEvent(true);
        /// <summary>
        /// Keyed by session id. Hashtable.Add throws on a duplicate key, so calling ListUsers a
        /// second time on the same form would fail on the first session already listed.
        /// </summary>
        private System.Collections.Hashtable sessionUsers = new System.Collections.Hashtable();

        public NetworkPrinterDialog()
        {
            InitializeComponent();
            System.Windows.Forms.ImageList userImageList = new ImageList();
            userImageList.ImageSize = new Size(32, 32);
            userImageList.Images.Add(printManagement.Properties.Resources.Printer);

            btnOK.ImageList = userImageList;

            btnOK.ImageIndex = 0;

            System.Windows.Forms.ImageList cancelImageList = new ImageList();
            cancelImageList.ImageSize = new Size(24, 24);
            cancelImageList.Images.Add(printManagement.Properties.Resources._1402332138_cross);

            btnCancel.ImageList = cancelImageList;

            btnCancel.ImageIndex = 0;


            //adding line under listview1
            this.Paint += new PaintEventHandler(DrawSeparator);

            // Must run before ListUsers (called from OnFormLoad), because ListUsers and
            // ShowPrinters compare against previousUser and previousPrinter to restore the last
            // choice.
            LoadPreviousSelection();
            // Both lists are still empty here, so the OK button starts disabled.
            UpdateOkButton();
        }

        private void DrawSeparator(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // A dark-gray line with a white line one pixel below it.
            g.DrawLine(Pens.DarkGray, new Point(listView2.Left, this.lineY), new Point(listView2.Width + listView2.Margin.Left * 2, this.lineY));
            g.DrawLine(Pens.White, new Point(listView2.Left, this.lineY + 1), new Point(listView2.Width + listView2.Margin.Left * 2, this.lineY + 1));
        }
        // Creates a handle to the RD Session Host server.
        public IntPtr OpenServer(string serverName)
        {
            // The handle must be closed with CloseServer; ListUsers does this in its finally
            // block.
            return WTSOpenServer(serverName);
        }

        // Frees memory used for the server handle.
        public void CloseServer(IntPtr serverHandle)
        {
            WTSCloseServer(serverHandle);
        }

        /// <summary>
        /// Fills listView2 with one row per session that has a user name, is not the console
        /// station, and is active or connected. Columns hold user, client name, domain and session
        /// id. It then selects the previous user's row, else the row matching the caller's
        /// identity, else the first row.
        /// </summary>
        public void ListUsers(string serverName)
        {
            IntPtr hServer = OpenServer(serverName);
            try
            {
                IntPtr pSessionInfo = IntPtr.Zero;
                IntPtr pUserName = IntPtr.Zero;
                IntPtr clientDomain = IntPtr.Zero;
                IntPtr clientSessionId = IntPtr.Zero;
                IntPtr pClientName = IntPtr.Zero;

                int sessionCount = 0;

                // A nonzero return means success; on failure no rows are added and there is no
                // session array to free.
                int retVal = WTSEnumerateSessions(hServer, 0, 1, ref pSessionInfo, ref sessionCount);
                int dataSize = Marshal.SizeOf(typeof(SessionInfo));
                // Each entry is read at current, then current moves on by the marshalled struct
                // size.
                IntPtr current = pSessionInfo;

                uint bytes = 0;

                System.Windows.Forms.ImageList userImageList = new ImageList();
                userImageList.ImageSize = new Size(24, 24);
                userImageList.Images.Add(printManagement.Properties.Resources._1402332057_User);

                listView2.SmallImageList = userImageList;

                int currentItemIndex = -1;
                int winNtUserItemIndex = -1;

                //try to match the PRINTER_USER for current user
                string winNtUser = Environment.GetEnvironmentVariable("TSPRINT_USER");

                if (winNtUser == null)
                {
                    winNtUser = WindowsIdentity.GetCurrent().Name;
                }

                if (retVal != 0)
                {

                    for (int i = 0; i < sessionCount; i++)
                    {
                        SessionInfo si = (SessionInfo)Marshal.PtrToStructure(current, typeof(SessionInfo));
                        current = IntPtr.Add(current, dataSize);

                        // Each query allocates its own buffer; the results are not checked, and
                        // all four buffers are freed below for every session, listed or not.
                        WTSQuerySessionInformation(hServer, si.SessionId, WTS_INFO_CLASS.WTSUserName, out pUserName, out bytes);
                        WTSQuerySessionInformation(hServer, si.SessionId, WTS_INFO_CLASS.WTSDomainName, out clientDomain, out bytes);
                        WTSQuerySessionInformation(hServer, si.SessionId, WTS_INFO_CLASS.WTSSessionId, out clientSessionId, out bytes);
                        WTSQuerySessionInformation(hServer, si.SessionId, WTS_INFO_CLASS.WTSClientName, out pClientName, out bytes);

                        string userName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pUserName);
                        string domainName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(clientDomain);
                        string stationName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pClientName);
                        // The session-id buffer holds a 4-byte integer.
                        int sessionID = System.Runtime.InteropServices.Marshal.ReadInt32(clientSessionId);

                        TWLog.Instance.Debug("userName: " + userName + ", si.pWinStationName: " + si.WinStationName + ", si.State: " + si.State, LogLevel.INFO, true);

                        //check for print only session
                        if (userName != null && userName.Trim().Length > 0 && !si.WinStationName.ToLower().Equals("console"))
                        {
                            if ((si.State == WTS_CONNECTSTATE_CLASS.WTSActive || si.State == WTS_CONNECTSTATE_CLASS.WTSConnected))
                            {
                                ListViewItem lvItem = new ListViewItem();
                                lvItem.Text = userName;
                                lvItem.ImageIndex = 0;

                                lvItem.SubItems.Add(stationName);
                                lvItem.SubItems.Add(domainName);
                                // Stored as text; LoadUserPrinters and the OK handlers parse it
                                // back from column 3.
                                lvItem.SubItems.Add("" + sessionID);

                                listView2.Items.Add(lvItem);

                                // Case-insensitive; when several rows match, the last one wins.
                                if (userName.ToLower().Equals(previousUser.ToLower()))
                                {
                                    //if the current user is the last selected user, store the index for future use
                                    currentItemIndex = (listView2.Items.Count - 1);
                                }

                                //check   <domain>\\<user>, and also <machine name>\\<user>
                                if (winNtUser.Contains(userName) && winNtUser.Contains(domainName))
                                {
                                    //set the index of item to select
                                    winNtUserItemIndex = (listView2.Items.Count - 1);
                                }
                                else if (winNtUser.Equals(userName))
                                {
                                    // Fallback when the identity holds no domain part. For
                                    // "CORP\alice", user "alice" and domain "CORP", the branch
                                    // above already matched.
                                    winNtUserItemIndex = (listView2.Items.Count - 1);
                                }

                                sessionUsers.Add(sessionID, userName);

                            }
                        }

                        WTSFreeMemory(pUserName);
                        WTSFreeMemory(clientDomain);
                        WTSFreeMemory(clientSessionId);
                        WTSFreeMemory(pClientName);
                    }

                    // Freed once after the loop, since it is a single allocation.
                    WTSFreeMemory(pSessionInfo);
                }

                // Selecting a row raises listView2_SelectedIndexChanged, which starts the printer
                // load for that session.
                if (currentItemIndex > -1)
                {
                    listView2.Items[currentItemIndex].Selected = true;
                }
                else if (winNtUserItemIndex > -1)
                {
                    listView2.Items[winNtUserItemIndex].Selected = true;
                }
                //  if we still have not selected an item, then by default select the first item
                else if (listView2.Items.Count > 0)
                {
                    listView2.Items[0].Selected = true;
                }

                // Keeps the selected row highlighted after focus moves to another control.
                listView2.HideSelection = false;
            }
            finally
            {
                // Runs even if enumeration throws, so the server handle is always released.
                CloseServer(hServer);
            }
        }
   
        private void OnFormLoad(object sender, EventArgs e)
        {
            // Sessions are listed for this computer by its own name.
            ListUsers(SystemInformation.ComputerName);
            btnOK.Select();
        }

        /// <summary>
        /// Runs on the UI thread through Invoke from LoadPrintersWorker and replaces listView1's
        /// items with large-icon entries.
        /// </summary>
        private void ShowPrinters(List<string> printers)
        {
            try
            {
                System.Windows.Forms.ImageList printersImageList = new ImageList();
                printersImageList.ImageSize = new Size(48, 48);
                printersImageList.Images.Add(printManagement.Properties.Resources.Printer);


                listView1.View = View.LargeIcon;
                listView1.LargeImageList = printersImageList;

                listView1.Items.Clear();

                int previousItemIndex = -1;

                foreach (String item in printers)
                {
                    listView1.Items.Add(item, 0);

                    //check if this is previously selected printer
                    if (item.Equals(previousPrinter) && previousUser.Equals(listView2.SelectedItems[0].Text))
                    {
                        // The saved printer is restored only when the selected user equals the
                        // saved user exactly; the last matching item wins.
                        previousItemIndex = listView1.Items.Count - 1;
                    }
                }

                if (previousItemIndex > -1)
                {
                    listView1.Items[previousItemIndex].Selected = true;
                }
                else if (listView1.Items.Count > 0)
                {
                    // Otherwise the first printer is selected, which raises
                    // listView1_SelectedIndexChanged and enables OK.
                    listView1.Items[0].Selected = true;
                }

                listView1.HideSelection = false;

                // Clears the wait text that LoadUserPrinters set.
                labelStatus.Text = "";
                labelStatus.Refresh();

            }
            catch (Exception ex)
            {
                // Any error, including having no user selected when the check above runs, is shown
                // in a message box.
                MessageBox.Show(ex.ToString());
            }

        }

        /// <summary>
        /// This method shows a message when unable to talk to TSPrint Client.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="machineName"></param>
        private void ShowClientError(string userName, string machineName)
        {
            // The message names the user and client machine taken from the selected row.
            ConfigEventArgs mb = new ConfigEventArgs("A client communication error occurred. Please check if user " + userName + " has the latest TSPrint Client installed on " + machineName + " machine." + "Please contact our support department for more help:\n\nsupport@vendor.example");

            mb.ShowDialog();
        }


        /// <summary>
        /// Thread entry point. state is an object[] of owner control, session id, user name and
        /// client name, in that order.
        /// </summary>
        private void LoadPrintersWorker(object state)
        {
            try
            {
                // Blocks until any earlier load has released the lock.
                loadLock.WaitOne();

                //get the printers
                object[] args = state as object[];

                List<string> printers = new List<string>();


                try
                {
                    // if we contain key, we already have installed printers
                    bool getPrinters = true;

                    // A cached list is reused only when it has entries; an empty cached list
                    // triggers another fetch.
                    if (installedPrinters.ContainsKey((Int32)args[1]))
                    {
                        printers = (System.Collections.Generic.List<string>)installedPrinters[(int)args[1]];

                        if (printers.Count > 0)
                        {
                            getPrinters = false;
                        }
                    }

                    if (getPrinters)
                    {
                        // The config instance is loaded for this session only long enough to read
                        // its printers, then unloaded.
                        printers = ConfigLoader.LoadInstance((Int32)args[1], 1).GetPrinters();

                        installedPrinters.Add((int)args[1], printers);

                        ConfigLoader.UnloadInstance();
                    }
                }
                catch (MenuItemProvider)
                {
                    // On the worker thread InvokeRequired is true, so the error dialog is
                    // marshalled through the owner control.
                    if (InvokeRequired)
                    {
                        ((Control)args[0]).Invoke(new ClientErrorCallback(ShowClientError), new object[] { (string)args[2], (string)args[3] });
                    }
                    else
                    {
                        this.ShowClientError((string)args[2], (string)args[3]);
                    }
                }
                catch (Exception)
                {
                }

                // Printers are shown even after a failure, in which case the list may be empty.
                if (InvokeRequired)
                {
                    ((Control)args[0]).Invoke(new PrinterListCallback(ShowPrinters), new object[] { printers });
                }
                else
                {
                    this.ShowPrinters(printers);
                }

                // On the UI thread through the owner control, as the list is.
                ((Control)args[0]).Invoke(new MethodInvoker(btnOK.Select));
            }

            catch (Exception)
            {
                //ignore.
            }
            finally
            {
                // Signalled however the load ends, so later loads do not block forever in WaitOne;
                // once the dialog has closed the lock is gone.
                try
                {
                    loadLock.Set();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Called on each user selection change. It shows a wait message, clears the printer list
        /// and starts a worker thread for the selected session.
        /// </summary>
        private void LoadUserPrinters()
        {
            try
            {
                labelStatus.Text = "Please wait while loading data...";
                // Refresh repaints the label right away, since loading continues on another
                // thread.
                labelStatus.Refresh();

                listView1.Items.Clear();

                // The event also fires when a row is deselected; then nothing loads and the
                // printer list stays empty.
                if (listView2.SelectedItems.Count > 0)
                {
                    // Column 3 holds the session id written by ListUsers as text; it is parsed
                    // back here.
                    int sessionId = int.Parse(listView2.SelectedItems[0].SubItems[3].Text);

                    // Matches the layout LoadPrintersWorker expects: owner, session id, user name,
                    // client name.
                    object[] args = new object[] { this, sessionId, listView2.SelectedItems[0].Text, listView2.SelectedItems[0].SubItems[1].Text };

                    // store session id
                    selectedSession = int.Parse(listView2.SelectedItems[0].SubItems[3].Text);

                    Thread loaderThread = new Thread(new ParameterizedThreadStart(LoadPrintersWorker));
                    // A background thread does not keep the process alive after the dialog closes.
                    loaderThread.IsBackground = true;

                    loaderThread.Start(args);

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }


        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Releases any loaded config instance before the dialog returns Cancel.
            ConfigLoader.UnloadInstance();

            DialogResult = DialogResult.Cancel;

            Close();
        }


        /// <summary>
        /// The OK button has no DialogResult of its own, so this handler supplies it.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // With no selection, DialogResult is still OK, but selectedSession and printerName
            // keep whatever values they had before.
            if (listView2.SelectedItems.Count > 0 && listView1.SelectedItems.Count > 0)
            {
                //get the selected user and printer
                selectedSession = int.Parse(listView2.SelectedItems[0].SubItems[3].Text);

                printerName = listView1.SelectedItems[0].Text;

                // Saving happens only when both a user and a printer are selected.
                SaveSelection();
            }

            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }



        ///<summary>
        /// Save chosen printer
        ///</summary>
        private void SaveSelection()
        {
            // Writes "user<$$>printer" (e.g. "alice<$$>Printer 1") as a value named after the
            // caller's identity under HKLM; any failure, such as missing write access, is ignored.
            try
            {
                string winNtUserVariable = Environment.GetEnvironmentVariable("TSPRINT_USER");

                if (winNtUserVariable == null)
                {
                    winNtUserVariable = WindowsIdentity.GetCurrent().Name;
                }

                // Create key if it does not exist.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint\\NetworkPrinter", true);

                if (key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\QuaroRio\\TSPrint\\NetworkPrinter");
                }

                // The saved user is the row's user name, not the session id, so the choice can be
                // restored in a later session.
                key.SetValue(winNtUserVariable, listView2.SelectedItems[0].Text + "<$$>" + printerName);
                key.Close();



            }
            catch (Exception)
            {
                //ignore
            }

        }
        ///<summary>
        /// return previous user and printer
        ///</summary>
        private void LoadPreviousSelection()
        {
            // Reads the value written by SaveSelection and splits it into previousUser and
            // previousPrinter; errors leave both empty.
            try
            {

                string winNtUserVariable = Environment.GetEnvironmentVariable("TSPRINT_USER");

                if (winNtUserVariable == null)
                {
                    winNtUserVariable = WindowsIdentity.GetCurrent().Name;
                }

                // Create key if it does not exist.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint\\NetworkPrinter", true);

                if (key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\QuaroRio\\TSPrint\\NetworkPrinter");
                }

                // Null when no choice has been saved for this identity.
                string prevStr = (string)key.GetValue(winNtUserVariable);

                if (prevStr != null)
                {
                    // .+ is greedy, so the split is at the last "<$$>"; "alice<$$>HP" gives user
                    // "alice" and printer "HP".
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"(?<user>.+)<\$\$>(?<printer>.+)");

                    System.Text.RegularExpressions.Match match = regex.Match(prevStr);

                    // The count is fixed by the pattern at 3 even when the match fails; then both
                    // groups give empty strings, the same as the defaults.
                    if (match.Groups.Count >= 3)
                    {
                        previousUser = match.Groups["user"].Value;
                        previousPrinter = match.Groups["printer"].Value;

                    }
                }

                key.Close();
            }
            catch (Exception)
            {
                //ignore
            }

        }

        private void listView2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // UpdateOkButton runs before the worker fills the printer list; OK is enabled later,
            // when ShowPrinters selects a printer.
            LoadUserPrinters();
            UpdateOkButton();
        }

        /// <summary>
        /// OK needs both a user and a printer selected.
        /// </summary>
        private void UpdateOkButton()
        {
            if (listView1.SelectedItems.Count > 0 && listView2.SelectedItems.Count > 0)
            {
                btnOK.Enabled = true;
            }
            else
            {
                btnOK.Enabled = false;
            }
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateOkButton();
        }

        /// <summary>
        /// Accepts the double-clicked printer at once, assuming a user row is selected, since it
        /// reads column 3 of that row.
        /// </summary>
        private void listView1_DoubleClick(object sender, EventArgs e)
        {
            //get the selected user and printer
            selectedSession = int.Parse(listView2.SelectedItems[0].SubItems[3].Text);

            printerName = listView1.SelectedItems[0].Text;

            SaveSelection();

            DialogResult = DialogResult.OK;

            Close();
        }

        /// <summary>
        /// closing and closed handlers
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // After this, a worker still running gets an exception from Set, which its finally
                // block ignores.
                loadLock.Close();
                loadLock = null;
            }
            catch (Exception)
            {

            }

            // Releases the config instance however the dialog was closed.
            ConfigLoader.UnloadInstance();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {

        }

        /// <summary>
        /// required designer variable
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// clean up any resources being used
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in the code shown, so only the base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// required method for Designer support - do not modify
        /// the contents of this method with the code editor
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.listView1 = new System.Windows.Forms.ListView();
            this.listView2 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.labelStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnOK.Location = new System.Drawing.Point(334, 391);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(116, 43);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "Print";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.Location = new System.Drawing.Point(456, 391);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(118, 43);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Select User:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 151);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(127, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Select User Local Printer:";
            // 
            // listView1
            // 
            this.listView1.Location = new System.Drawing.Point(12, 167);
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(562, 199);
            this.listView1.TabIndex = 6;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
            // 
            // listView2
            // 
            this.listView2.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.listView2.FullRowSelect = true;
            this.listView2.GridLines = true;
            this.listView2.Location = new System.Drawing.Point(12, 29);
            this.listView2.MultiSelect = false;
            this.listView2.Name = "listView2";
            this.listView2.Size = new System.Drawing.Size(562, 115);
            this.listView2.TabIndex = 7;
            this.listView2.UseCompatibleStateImageBehavior = false;
            this.listView2.View = System.Windows.Forms.View.Details;
            this.listView2.SelectedIndexChanged += new System.EventHandler(this.listView2_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "User";
            this.columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Client Name";
            this.columnHeader2.Width = 150;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Domain Name";
            this.columnHeader3.Width = 150;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Session ID";
            this.columnHeader4.Width = 100;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(10, 399);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(0, 13);
            this.labelStatus.TabIndex = 8;
            // 
            // NetworkPrinterForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(584, 449);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.listView2);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkPrinterForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TSPrint Network";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosed);
            this.Load += new System.EventHandler(this.OnFormLoad);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        /// <summary>
        /// Printer list for the selected session, filled by ShowPrinters.
        /// </summary>
        private System.Windows.Forms.ListView listView1;
        /// <summary>
        /// Session list filled by ListUsers; column 3 holds the session id as text.
        /// </summary>
        private System.Windows.Forms.ListView listView2;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
    }
}

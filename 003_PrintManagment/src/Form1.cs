/*
 * Lists the local printers that use one of two given port names, and lets the user create, edit
 * and delete them and see which accounts their security descriptors name. Each read helper follows
 * the same spooler sequence: OpenPrinter, a GetPrinter level 2 call with no buffer to learn the
 * size, a second call into an unmanaged buffer, PtrToStructure, then freeing the buffer and
 * closing the handle. ReadPrinter rebuilds the printer list from the installed printers. It looks
 * up each printer's function, keyed by printer name, in printers.txt in the install folder.
 * CreatePrinter writes that same entry after adding a printer, and the Create dialog is followed
 * by a ReadPrinter refresh. Selecting a printer fills the users list from the SIDs in its
 * descriptor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrintManagment
{
    public class Form1 : System.Windows.Forms.Form
    {
        public Form1()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Reads the security descriptor of the printer named "UniPrint" and turns it into its
        /// string form, using the same two-call GetPrinter sequence as the helpers below.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            //Open printer
            IntPtr hPrinter = new IntPtr();

            // A newly created PRINTER_DEFAULTS has every field at its default value, so no access
            // mask is set here, unlike the delete paths.
            PrintSpoolerAPI.PRINTER_DEFAULTS dCreateHPrinter = new PrintSpoolerAPI.PRINTER_DEFAULTS();
            PrintSpoolerAPI.OpenPrinter("UniPrint", out hPrinter, ref dCreateHPrinter);

            int nDataNeeded = 0;
            // This first call passes a null buffer of size 0 only to learn in nDataNeeded how many
            // bytes the level 2 record needs; its return value is not checked.
            PrintSpoolerAPI.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out nDataNeeded);

            // nDataNeeded stays 0 when the open or the size probe fails, so nothing is allocated
            // and no structure is read.
            if (nDataNeeded > 0)
            {
                // The buffer must hold the PRINTER_INFO_2 record and the strings and descriptor it
                // points into, which is why the probed size is used instead of Marshal.SizeOf.
                IntPtr printerinfoout = Marshal.AllocHGlobal(nDataNeeded);

                if (PrintSpoolerAPI.GetPrinter(hPrinter, 2, printerinfoout, nDataNeeded, out nDataNeeded))
                {

                    PrintSpoolerAPI.PRINTER_INFO_2 newPrinter = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(printerinfoout, typeof(PrintSpoolerAPI.PRINTER_INFO_2));
                    // The descriptor pointer refers into printerinfoout, so the conversion has to
                    // happen before the FreeHGlobal below.
                    string texttoshow = SecurityAPI.ConvertSDToStringSD(newPrinter.pSecurityDescriptor, 1);
                }
                Marshal.FreeHGlobal(printerinfoout);
            }
        }

        /// <summary>
        /// Returns true only when the printer's level 2 data can be read, its port matches one of
        /// the two names and its driver is not "TSPrintRDR". For example, port "tsprintport:" with
        /// driver "X" gives true, while the same port with driver "TSPrintRDR" gives false. Every
        /// return path closes the handle.
        /// </summary>
        public static bool istwprinters(string printername)
        {
            //Open printer
            IntPtr hPrinter = new IntPtr();

            PrintSpoolerAPI.PRINTER_DEFAULTS dCreateHPrinter = new PrintSpoolerAPI.PRINTER_DEFAULTS();
            PrintSpoolerAPI.OpenPrinter(printername, out hPrinter, ref dCreateHPrinter);

            int nDataNeeded = 0;
            PrintSpoolerAPI.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out nDataNeeded);

            if (nDataNeeded > 0)
            {
                IntPtr printerinfoout = Marshal.AllocHGlobal(nDataNeeded);

                if (PrintSpoolerAPI.GetPrinter(hPrinter, 2, printerinfoout, nDataNeeded, out nDataNeeded))
                {

                    PrintSpoolerAPI.PRINTER_INFO_2 newPrinter = new PrintSpoolerAPI.PRINTER_INFO_2();
                    newPrinter = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(printerinfoout, typeof(PrintSpoolerAPI.PRINTER_INFO_2));

                    // A printer counts as one of this server's only when its port is one of the
                    // two TSPrint ports and its driver is not TSPrintRDR. Port names are compared
                    // ignoring case, as the spooler does.
                    if (string.Equals(newPrinter.pPortName, "TSPRINTPort:", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(newPrinter.pPortName, "TSPrintPrt01:", StringComparison.OrdinalIgnoreCase))
                    {

                        // The driver name is compared case-sensitively, unlike the port names
                        // above.
                        if (!newPrinter.pDriverName.Equals("TSPrintRDR"))
                        {
                            Marshal.FreeHGlobal(printerinfoout);
                            PrintSpoolerAPI.ClosePrinter(hPrinter);
                            return true;
                        }
                    }

                    // Reached when the port is neither of the two, or when the driver is the
                    // excluded one.
                    Marshal.FreeHGlobal(printerinfoout);
                    PrintSpoolerAPI.ClosePrinter(hPrinter);
                    return false;

                }
                Marshal.FreeHGlobal(printerinfoout);
            }

            // Reached when the size probe reported nothing or the second GetPrinter call failed.
            PrintSpoolerAPI.ClosePrinter(hPrinter);
            return false;


        }

        /// <summary>
        /// Returns the driver name from the level 2 data, or "" when the printer cannot be opened
        /// or read. ReadPrinter uses it for the Driver column.
        /// </summary>
        public static string GetPrinterDriverName(string printername)
        {
            //Open printer
            IntPtr hPrinter = new IntPtr();

            PrintSpoolerAPI.PRINTER_DEFAULTS dCreateHPrinter = new PrintSpoolerAPI.PRINTER_DEFAULTS();
            PrintSpoolerAPI.OpenPrinter(printername, out hPrinter, ref dCreateHPrinter);

            int nDataNeeded = 0;
            PrintSpoolerAPI.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out nDataNeeded);

            if (nDataNeeded > 0)
            {
                IntPtr printerinfoout = Marshal.AllocHGlobal(nDataNeeded);

                if (PrintSpoolerAPI.GetPrinter(hPrinter, 2, printerinfoout, nDataNeeded, out nDataNeeded))
                {
                    PrintSpoolerAPI.PRINTER_INFO_2 newPrinter = new PrintSpoolerAPI.PRINTER_INFO_2();
                    newPrinter = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(printerinfoout, typeof(PrintSpoolerAPI.PRINTER_INFO_2));

                    Marshal.FreeHGlobal(printerinfoout);
                    PrintSpoolerAPI.ClosePrinter(hPrinter);
                    return newPrinter.pDriverName;

                }
                Marshal.FreeHGlobal(printerinfoout);
            }


            PrintSpoolerAPI.ClosePrinter(hPrinter);
            return "";

        }

        //Members of printer
        private ArrayList userss(string printername)
        {
            //Open printer
            IntPtr hPrinter = new IntPtr();

            // Collects the distinct account SIDs named in the printer's descriptor, or an empty
            // list when the printer cannot be read. listView1_SelectedIndexChanged turns them into
            // account names.
            PrintSpoolerAPI.PRINTER_DEFAULTS dCreateHPrinter = new PrintSpoolerAPI.PRINTER_DEFAULTS();
            PrintSpoolerAPI.OpenPrinter(printername, out hPrinter, ref dCreateHPrinter);

            int nDataNeeded = 0;
            PrintSpoolerAPI.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out nDataNeeded);

            if (nDataNeeded > 0)
            {
                IntPtr printerinfoout = Marshal.AllocHGlobal(nDataNeeded);

                if (PrintSpoolerAPI.GetPrinter(hPrinter, 2, printerinfoout, nDataNeeded, out nDataNeeded))
                {

                    PrintSpoolerAPI.PRINTER_INFO_2 newPrinter = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(printerinfoout, typeof(PrintSpoolerAPI.PRINTER_INFO_2));
                    string texttoshow = SecurityAPI.ConvertSDToStringSD(newPrinter.pSecurityDescriptor, 1);
                    // Matches each parenthesized ACE with six semicolon-separated fields and
                    // captures the last field, the SID. For example, "(A;;SWRC;;;S-1-1-0)" yields
                    // "S-1-1-0". Owner and group parts outside parentheses are not matched.
                    string LABELED_ACE_PATTERN =
                        @"\([^\)]*;[^\)]*;[^\)]*;[^\)]*;[^\)]*;([^\)]+)\)";
                    RegexOptions OPTIONS = RegexOptions.IgnoreCase | RegexOptions.Singleline;

                    //Create on list for memebers with no repeat
                    ArrayList list = new ArrayList();

                    // The same account can appear in several ACEs, such as
                    // "(A;;SWRC;;;S-1-1-0)(A;CIIO;RC;;;S-1-1-0)", and the list then keeps one
                    // "S-1-1-0", in first-seen order.
                    foreach (Match m in Regex.Matches(texttoshow, LABELED_ACE_PATTERN, OPTIONS))
                    {
                        //New Group if not exits on list
                        if (!list.Contains(m.Groups[1].Value))
                        {
                            list.Add(m.Groups[1].Value);
                        }                        
                    }

                    Marshal.FreeHGlobal(printerinfoout);
                    PrintSpoolerAPI.ClosePrinter(hPrinter);
                    return list; 
                    
                }
                Marshal.FreeHGlobal(printerinfoout);
            }

            PrintSpoolerAPI.ClosePrinter(hPrinter);
            // An empty list leaves the users pane empty for a printer whose data could not be
            // read.
            return new ArrayList(); 
        }

        //to create a win printer
        public static void CreatePrinters(string sid, string printername, string port, string driver, string function)
        {
            //
            //https://msdn.microsoft.com/en-us/library/cc248695.aspx
            //
            PrintSpoolerAPI.PRINTER_INFO_2 printerinfo =
                    new PrintSpoolerAPI.PRINTER_INFO_2();

            // The sid argument is parsed as a complete descriptor string, not a single SID, and
            // the result becomes the new printer's descriptor.
            IntPtr sd = new IntPtr();
            int sizeSD = 0;
            SecurityAPI.ConvertStringSecurityDescriptorToSecurityDescriptor(sid,
                1, out sd, out sizeSD);

            // Clears the whole structure so that every field not assigned below, including
            // Attributes before the OR, starts at zero.
            PrintSpoolerAPI.ZeroMemory(ref printerinfo, Marshal.SizeOf(printerinfo));
            printerinfo.pPrinterName = printername;
            printerinfo.pPortName = port;
            printerinfo.pDriverName = driver;

            //When Driver is TSPrintxps or TSPrint DRV Raw is only
            if (driver.Contains("TSPrintDRV") || driver.Contains("TSPrintXPS"))
            {
                // Matching is by substring, so any driver name containing either text is marked
                // raw-only.
                printerinfo.Attributes = printerinfo.Attributes
                    | PrintSpoolerAPI.PRINTER_ATTRIBUTES.PRINTER_ATTRIBUTE_RAW_ONLY;
            }

            // Three driver families get the "tsprintpp" print processor; every other driver gets
            // the standard "winprint".
            if (driver.Contains("TSPrintDRV") || driver.Contains("TSPrintXPS") || driver.Contains("TSPrintEMF"))
            {
                printerinfo.pPrintProcessor = "tsprintpp";
            }
            else
            {
                printerinfo.pPrintProcessor = "winprint";
            }

            printerinfo.pSecurityDescriptor = sd;

            if (function.Contains("TSPrint Network"))
            {
                printerinfo.pComment = "TSPrint Network";
            }


            // A zero handle means the spooler did not add the printer.
            int hPrinter = PrintSpoolerAPI.AddPrinter("", 2, ref printerinfo);
            if (hPrinter == 0)
            {
                int getlasterr = PrintSpoolerAPI.GetLastError();
            }

            PrintSpoolerAPI.ClosePrinter(hPrinter);

        }

        /// <summary>
        /// Edit and delete stay disabled and flat until a printer is selected;
        /// listView1_SelectedIndexChanged switches them back.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            buttonDelete.Enabled = false;
            buttonEdit.Enabled = false;
            buttonEdit.FlatStyle = FlatStyle.Flat;
            buttonDelete.FlatStyle = FlatStyle.Flat;
            ReadPrinter();
        }
        
        /// <summary>
        /// Rebuilds the printer list. For every installed printer that istwprinters accepts, it
        /// reads the function stored under [Printers] for that name and picks an icon index in
        /// imageList1. For example, "TSPrint PDF" gets image 2 and "TSPrint Network" shares image 9
        /// with "TSPrint User Defined".
        /// </summary>
        public void ReadPrinter()
        {
            listView1.Items.Clear();

            IniPdfwriter.IniFile iniFile =
                            new IniPdfwriter.IniFile(installdir("printers.txt"));
            // This opens each installed printer several times, once in istwprinters and once or
            // twice in GetPrinterDriverName.
            foreach (string fPrinterName in PrinterSettings.InstalledPrinters)
            {
                string driver = GetPrinterDriverName(fPrinterName);
                if (istwprinters(fPrinterName))
                {
                    listView1.View = View.Details;
                    listView1.SmallImageList = imageList1;
                    listView1.LargeImageList = imageList1;

                    string functions = iniFile.IniReadValue("Printers", fPrinterName);

                    if (functions == "TSPrint Default")
                    {
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, functions, GetPrinterDriverName(fPrinterName) }, 0));
                    }
                    else if (functions == "TSPrint Printer")
                    {
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, functions, GetPrinterDriverName(fPrinterName) }, 12));

                    }
                    else if (functions == "TSPrint PDF")
                    {
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, functions, GetPrinterDriverName(fPrinterName) }, 2));
                    }
                    else if (functions == "TSPrint User Defined")
                    {
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, functions, GetPrinterDriverName(fPrinterName) }, 9));
                    }
                    else if (functions == "TSPrint Network")
                    {
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, functions, GetPrinterDriverName(fPrinterName) }, 9));
                    }
                    else if (functions == "TSPrint TEXT")
                    {
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, functions, GetPrinterDriverName(fPrinterName) }, 10));
                    }
                    else if (functions == "Windows Driver")
                    {
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, functions, GetPrinterDriverName(fPrinterName) }, 11));
                    }
                    else
                        if (!(fPrinterName == "TSPrint Printer" ||
                        fPrinterName == "TSPrint Default" ||
                        fPrinterName == "TSPrint PDF" ||
                        fPrinterName == "TSPrint Network" ||
                        fPrinterName == "TSPrint Workflow" ||
                        fPrinterName == "TSPrint Printer (Mac OSX / Linux)" ||
                        fPrinterName == "TSPrint Printer (OSX)"))
                    {
                        // A printer with no recognised function is shown as user defined, unless
                        // its name is one of the seven names listed, in which case it is left out.
                        listView1.Items.Add(new ListViewItem(new string[]
                        { fPrinterName, "TSPrint User Defined", GetPrinterDriverName(fPrinterName) }, 9));
                    }

                }
            }
        }

        /// <summary>
        /// The ProgramFiles(x86) variable exists only on 64-bit Windows, so 32-bit systems fall
        /// back to the Program Files folder. Either way the fixed install subfolder and the file
        /// name are appended.
        /// </summary>
        public string installdir(string file)
        {
            string progFiles86 = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (progFiles86 == null)
            {
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).ToString()
                                            + @"\QuaroRio\TSPrint Server\" + file;
            }
            else
            {
                return progFiles86 + @"\QuaroRio\TSPrint Server\" + file;
            }
        }
        private void button3_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens the Create dialog for a new printer with "TSPrint Default" as its function. The
        /// only preset member is the account for the well-known SID S-1-1-0 (Everyone), translated
        /// to its local name.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            ListViewItem[] list = new ListViewItem[1];
            // This ListView is never shown; it only turns the account name into a ListViewItem
            // that CopyTo can place in the array Create expects.
            ListView listn = new ListView();

            string everyonesid = new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
            listn.Items.Add(everyonesid);

            listn.Items.CopyTo(list, 0);
            Create x = new Create("", list, "TSPrint Default");
            if (x.ShowDialog() == DialogResult.OK)
            {
                listView1.Items.Clear();
                ReadPrinter();
            }
        }

        /// <summary>
        /// Opens the Create dialog for the selected printer. It passes the current users pane,
        /// which listView1_SelectedIndexChanged filled for that printer, and the function stored in
        /// printers.txt.
        /// </summary>
        private void button1_Click_1(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count > 0)
            {
                IniPdfwriter.IniFile iniFile =
                            new IniPdfwriter.IniFile(installdir("printers.txt"));

                string printername = "";
                string typeprinter;

                // MultiSelect is off, so this loop leaves at most one name, that of the selected
                // row.
                foreach (object o in listView1.SelectedItems)
                {
                    printername = ((ListViewItem)o).Text;
                }

                typeprinter = iniFile.IniReadValue("Printers", printername);

                ListViewItem[] list = new ListViewItem[listViewUsers.Items.Count];
                listViewUsers.Items.CopyTo(list, 0);

                // An empty stored function is handled as "TSPrint User Defined", matching how
                // ReadPrinter shows such printers.
                if (typeprinter == "")
                { typeprinter = "TSPrint User Defined"; }


                Create x = new Create(printername, list, typeprinter);
                if (x.ShowDialog() == DialogResult.OK)
                { 
                    ReadPrinter();
                    listViewUsers.Items.Clear();
                }
            }

        }

        /// <summary>
        /// Fills the users pane with account names for the selected printer and enables edit and
        /// delete. When nothing is selected, it disables them and clears the pane.
        /// </summary>
        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {   
            if (listView1.SelectedItems.Count > 0)
            {
                string printername = "";
                listViewUsers.Items.Clear();

                foreach (object o in listView1.SelectedItems)
                {
                    printername = ((ListViewItem)o).Text;
                }

                foreach (string fmemb in userss(printername))
                {
                    try
                    {
                        SecurityIdentifier id = new SecurityIdentifier(fmemb);
                        listViewUsers.SmallImageList = imageListUsersGroups;

                        // Translate throws when a SID cannot be mapped to an account; the catch
                        // below skips that entry, so the pane can list fewer names than userss
                        // returned.
                        string lsidn = id.Translate(typeof(NTAccount)).Value;
                        listViewUsers.Items.Add(new ListViewItem(new string[] { lsidn }, 0));
                    }
                    catch (Exception ex) { }
                }

                buttonDelete.Enabled = true;
                buttonEdit.Enabled = true;
                buttonEdit.FlatStyle = FlatStyle.Standard;
                buttonDelete.FlatStyle = FlatStyle.Standard;
            }
            else
            {
                buttonDelete.Enabled = false;
                buttonEdit.Enabled = false;
                buttonEdit.FlatStyle = FlatStyle.Flat;
                buttonDelete.FlatStyle = FlatStyle.Flat;
                listViewUsers.Items.Clear();
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count > 0)
            {
                string printername = "";
                foreach (object o in listView1.SelectedItems)
                {
                    printername = ((ListViewItem)o).Text;
                }

                if (MessageBox.Show("Are you sure you want to delete |" + printername + "| printer?", 
                                    "Delete Printer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    //Open printer
                    IntPtr hprinter = new IntPtr();
                    PrintSpoolerAPI.PRINTER_DEFAULTS dCreateHPrinter = new PrintSpoolerAPI.PRINTER_DEFAULTS();
                    // DeletePrinter needs a handle opened with enough rights, so unlike the read
                    // helpers this path sets DesiredAccess.
                    dCreateHPrinter.DesiredAccess = 0x000F000C;
                    PrintSpoolerAPI.OpenPrinter(printername, out hprinter, ref dCreateHPrinter);
                    PrintSpoolerAPI.DeletePrinter(hprinter);
                    PrintSpoolerAPI.ClosePrinter(hprinter);
                    ReadPrinter();
                    listViewUsers.Items.Clear();
                }
            }
        }

        private void listViewUsers_Click(object sender, EventArgs e)
        {
        }

        private void listViewUsers_MouseDown(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Clearing the selection right away keeps the users pane display-only. The nested event
        /// that follows finds nothing selected, so it does nothing more.
        /// </summary>
        private void listViewUsers_SelectedIndexChanged(object sender, EventArgs e)
        {
            listViewUsers.SelectedItems.Clear();
        }

        private void button3_Click_1(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Deletes a printer by name, with the same access mask as the delete button, but only when
        /// OpenPrinter returned a nonzero handle.
        /// </summary>
        internal static void DeletePrinter(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            PrintSpoolerAPI.PRINTER_DEFAULTS dCreateHPrinter = new PrintSpoolerAPI.PRINTER_DEFAULTS();
            dCreateHPrinter.DesiredAccess = 0x000F000C;
            PrintSpoolerAPI.OpenPrinter(printerName, out hPrinter, ref dCreateHPrinter);


            if (hPrinter != IntPtr.Zero)
            {
                PrintSpoolerAPI.DeletePrinter(hPrinter);
                PrintSpoolerAPI.ClosePrinter((int)hPrinter);
            }
        }

        /// <summary>
        /// Adds a printer with a fixed descriptor, chooses its port and print processor from the
        /// function, applies default properties and records the function in printers.txt. It
        /// returns false when AddPrinter fails or any step throws. The ini entry is written only
        /// after the printer has been added.
        /// </summary>
        internal static bool CreatePrinter(string printerName, string printerDriver, string printerFunction)
        {
            try
            {
                //
                //https://msdn.microsoft.com/en-us/library/cc248695.aspx
                //
                PrintSpoolerAPI.PRINTER_INFO_2 printerinfo = new PrintSpoolerAPI.PRINTER_INFO_2();

                IntPtr sd = new IntPtr();
                int sizeSD = 0;

                //https://technet.microsoft.com/es-es/library/cc780628(v=ws.10).aspx

                string SdConvert = "D:(A;;LCSWSDRCWDWO;;;BA)" +
                                   "(A;OIIO;RPWPSDRCWDWO;;;BA)" +
                                   "(A;;SWRC;;;S-1-1-0)" +
                                   "(A;CIIO;RC;;;S-1-1-0)" +
                                   "(A;OIIO;RPWPSDRCWDWO;;;S-1-1-0)";

                // "D:" holds the DACL only. Each "(A;flags;rights;;;sid)" entry allows access to
                // BA (built-in Administrators) or S-1-1-0 (Everyone), and the OI, CI and IO flags
                // control inheritance.
                SecurityAPI.ConvertStringSecurityDescriptorToSecurityDescriptor(SdConvert,
                            1, out sd, out sizeSD);

                PrintSpoolerAPI.ZeroMemory(ref printerinfo, Marshal.SizeOf(printerinfo));


                printerinfo.pPrinterName = printerName;

                //Driver TX if raw printer
                if (printerFunction.Contains("Windows Driver"))
                {
                    // Both ports chosen here match istwprinters ignoring case, so a printer
                    // created here shows in the list unless its driver is "TSPrintRDR".
                    printerinfo.pPortName = "TSPrintPrt01:";
                    printerinfo.pPrintProcessor = "winprint";
                }
                else
                {
                    printerinfo.pPortName = "TSPRINTport:";
                    printerinfo.pPrintProcessor = "tsprintpp";
                }

                printerinfo.pDriverName = printerDriver;
                printerinfo.pSecurityDescriptor = sd;

                if (printerFunction.Contains("TSPrint Network"))
                {
                    printerinfo.pComment = "TSPrint Network";
                }

                int hPrinter = PrintSpoolerAPI.AddPrinter("", 2, ref printerinfo);
                if (hPrinter == 0)
                {
                    int getlasterr = PrintSpoolerAPI.GetLastError();
                    return false;
                }

                PrintSpoolerAPI.ClosePrinter(hPrinter);

                // This runs only after the printer has been added and its handle closed.
                PrinterProperties.SetDefaultPrinterProperties(printerName, printerDriver, "");

                IniPdfwriter.IniFile iniFile =
                            new IniPdfwriter.IniFile(Create.installdir("printers.txt"));

                // ReadPrinter and the edit button read this value back to choose the icon and the
                // dialog mode.
                iniFile.IniWriteValue("Printers", printerName, printerFunction);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one after AddPrinter succeeded, is reported only as
                // false.
                return false;
            }

        }



        /// <summary>
        /// Clean up any resources being used.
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
        /// Builds the layout and wires the handlers: buttonCreate to button5_Click, buttonEdit to
        /// button1_Click_1, buttonDelete to button2_Click and button3 to button3_Click_1. The order
        /// of imageList1 here fixes the icon indices ReadPrinter uses.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrintManagment.Form1));
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.imageListUsersGroups = new System.Windows.Forms.ImageList(this.components);
            this.listViewUsers = new System.Windows.Forms.ListView();
            this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.button3 = new System.Windows.Forms.Button();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.buttonEdit = new System.Windows.Forms.Button();
            this.buttonCreate = new System.Windows.Forms.Button();
            this.columnHeader4 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader4});
            this.listView1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(12, 12);
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(387, 342);
            this.listView1.TabIndex = 12;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.VirtualListSize = 3;
            this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "PrinterName";
            this.columnHeader1.Width = 138;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Function";
            this.columnHeader2.Width = 108;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "1316706967_Printer_Green.png");
            this.imageList1.Images.SetKeyName(1, "1316706964_Printer_Red.png");
            this.imageList1.Images.SetKeyName(2, "1316706697_pdf.png");
            this.imageList1.Images.SetKeyName(3, "1316691342_document-print.ico");
            this.imageList1.Images.SetKeyName(4, "1316691338_Printer.ico");
            this.imageList1.Images.SetKeyName(5, "1316706703_pdf.png");
            this.imageList1.Images.SetKeyName(6, "1316706674_gnome-default-printer.png");
            this.imageList1.Images.SetKeyName(7, "1316706678_cups.png");
            this.imageList1.Images.SetKeyName(8, "2 printers.png");
            this.imageList1.Images.SetKeyName(9, "3.png");
            this.imageList1.Images.SetKeyName(10, "1327370656_file-txt.png");
            this.imageList1.Images.SetKeyName(11, "1329234305_windows.ico");
            this.imageList1.Images.SetKeyName(12, "1337937057_app_48.ico");
            // 
            // imageListUsersGroups
            // 
            this.imageListUsersGroups.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListUsersGroups.ImageStream")));
            this.imageListUsersGroups.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListUsersGroups.Images.SetKeyName(0, "1316643202_group.png");
            this.imageListUsersGroups.Images.SetKeyName(1, "1316643217_Profile.png");
            // 
            // listViewUsers
            // 
            this.listViewUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3});
            this.listViewUsers.LargeImageList = this.imageListUsersGroups;
            this.listViewUsers.Location = new System.Drawing.Point(405, 12);
            this.listViewUsers.MultiSelect = false;
            this.listViewUsers.Name = "listViewUsers";
            this.listViewUsers.Size = new System.Drawing.Size(200, 342);
            this.listViewUsers.SmallImageList = this.imageListUsersGroups;
            this.listViewUsers.TabIndex = 14;
            this.listViewUsers.UseCompatibleStateImageBehavior = false;
            this.listViewUsers.View = System.Windows.Forms.View.Details;
            this.listViewUsers.SelectedIndexChanged += new System.EventHandler(this.listViewUsers_SelectedIndexChanged);
            this.listViewUsers.Click += new System.EventHandler(this.listViewUsers_Click);
            this.listViewUsers.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listViewUsers_MouseDown);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Users/Groups";
            this.columnHeader3.Width = 200;
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(533, 362);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(72, 27);
            this.button3.TabIndex = 15;
            this.button3.Text = "Close";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click_1);
            // 
            // buttonDelete
            // 
            this.buttonDelete.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonDelete.BackgroundImage")));
            this.buttonDelete.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.buttonDelete.Location = new System.Drawing.Point(48, 360);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(30, 30);
            this.buttonDelete.TabIndex = 13;
            this.buttonDelete.UseVisualStyleBackColor = true;
            this.buttonDelete.Click += new System.EventHandler(this.button2_Click);
            // 
            // buttonEdit
            // 
            this.buttonEdit.BackgroundImage = global::PrintManagment.Properties.Resources._1316691191_configure;
            this.buttonEdit.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.buttonEdit.Location = new System.Drawing.Point(84, 360);
            this.buttonEdit.Name = "buttonEdit";
            this.buttonEdit.Size = new System.Drawing.Size(30, 30);
            this.buttonEdit.TabIndex = 11;
            this.buttonEdit.UseVisualStyleBackColor = true;
            this.buttonEdit.Click += new System.EventHandler(this.button1_Click_1);
            // 
            // buttonCreate
            // 
            this.buttonCreate.BackgroundImage = global::PrintManagment.Properties.Resources._1316637303_plus_64;
            this.buttonCreate.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.buttonCreate.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonCreate.Location = new System.Drawing.Point(12, 360);
            this.buttonCreate.Name = "buttonCreate";
            this.buttonCreate.Size = new System.Drawing.Size(30, 30);
            this.buttonCreate.TabIndex = 10;
            this.buttonCreate.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.buttonCreate.UseVisualStyleBackColor = true;
            this.buttonCreate.Click += new System.EventHandler(this.button5_Click);
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Driver";
            this.columnHeader4.Width = 127;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(617, 401);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.listViewUsers);
            this.Controls.Add(this.buttonDelete);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.buttonEdit);
            this.Controls.Add(this.buttonCreate);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Printer Manager";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Owns the image lists created with it and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonCreate;
        private System.Windows.Forms.Button buttonEdit;
        /// <summary>
        /// Printer rows with name, function and driver columns; each item's Text is the printer
        /// name that the other handlers use as the key.
        /// </summary>
        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button buttonDelete;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ImageList imageListUsersGroups;
        /// <summary>
        /// Accounts taken from the selected printer's descriptor; its selection is always cleared
        /// at once.
        /// </summary>
        private System.Windows.Forms.ListView listViewUsers;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.ColumnHeader columnHeader4;


    }

}

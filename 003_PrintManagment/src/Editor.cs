/*
 * A dialog that creates or replaces a spooler printer from a name, a function, a driver and a list
 * of domain\name accounts. On save, each account is turned into a SID and appended to an SDDL
 * string, and a port is picked from the function. An existing printer of that name that
 * PrintManagerForm.IsTwPrinter accepts is deleted; any other one blocks the save. The printer is
 * then created through PrintManagerForm, given default properties and recorded in an INI file.
 * Choosing a function rebuilds the driver list, which for Windows drivers comes from the spooler's
 * list of installed drivers.
 */
namespace PrintManagment
{
    using IniPdfwriter;
    using ObjectPickerHelper2Lib;
    using PrintManagment.Properties;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Windows.Forms;
    using TwLanguage;
    using TWUIFramework.Controls;
    using TWUIFramework.Forms;
    using TWUIFramework.Styles;

    public class Editor : TwForm
    {
        /// <summary>
        /// Items passed in by the caller; only their Text is read, in Editor_Load, to fill the
        /// security list.
        /// </summary>
        private object[] users;
        private IContainer components;
        private Label label1;
        private Label label2;
        private Label label3;
        private TwButton applyButton;
        private TwButton closeButton;
        private TwComboBox printerDriverComboBox;
        /// <summary>
        /// Function of the printer being edited, which Editor_Load selects in the function list.
        /// </summary>
        private string printerFunction = "";
        /// <summary>
        /// Name of the printer being edited, or empty for a new one. When it is set,
        /// applyButton_Click opens and may delete the printer by this name rather than by the text
        /// box value, and the driver lookups also use it.
        /// </summary>
        private string printerName = "";
        private TwTextBox printerNameTextBox;
        private TwComboBox tsprintFunctionComboBox;
        private ImageList userIcon;
        private TwListBox usersListBox;

        /// <summary>
        /// GetInstalledPrinterDrivers calls this twice: first with no buffer to learn the size,
        /// then with a buffer of that size. SetLastError lets Marshal.GetLastWin32Error read the
        /// failure code.
        /// </summary>
        [DllImport("winspool.drv", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern bool EnumPrinterDrivers(string pName, string pEnvironment, uint level, IntPtr pDriverInfo, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        public Editor()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The fields are stored before InitializeComponent so Editor_Load can read them. The list
        /// box event and the menu buttons need the controls, so they are set up after it.
        /// </summary>
        public Editor(string printerName, ListViewItem[] users, string printerFunction)
        {
            this.printerName = printerName;
            this.printerFunction = printerFunction;
            this.users = users;
            this.InitializeComponent();
            this.usersListBox.OnMenuButtonClick += new EventHandler<TwListEventArgs>(this.PrinterSecurityListBox_OnMenuButtonClick);
            this.AddListButtons();
            // Selecting index 0 gives both lists a value before Editor_Load replaces it with the
            // printer's own settings.
            this.printerDriverComboBox.SelectedIndex = 0;
            this.tsprintFunctionComboBox.SelectedIndex = 0;
        }

        private void AddListButtons()
        {
            this.usersListBox.AddMenuButton("Add", Resources.plus);
            this.usersListBox.AddMenuButton("Remove", Resources.minus);
        }

        /// <summary>
        /// Shows the directory object picker and adds each chosen object to the list as
        /// domain\name.
        /// </summary>
        private void AddUser()
        {
            ADObjectPickerClass picker = new ADObjectPickerClass();
            picker.DownLevelFilterFlags = 0x801fffff;
            picker.UplevelFilterFlags_Both = 0x3fa;
            picker.InvokeDialog(Form.ActiveForm.Handle.ToInt32());
            foreach (IADObjectInfo info in (IADObjectColl) picker.ADObjectsColl)
            {
                string domain = "";
                string name = "";
                string aDPath = "";
                // The first 8 characters of ADPath are dropped. A shorter path leaves aDPath
                // empty, which splits into one part and falls to the machine-name case.
                if (info.ADPath.Length > 8)
                {
                    aDPath = info.ADPath.Substring(8);
                }
                string[] parts = aDPath.Split(new char[] { '/' });
                if (parts.Length == 2)
                {
                    domain = parts[0];
                    name = parts[1];
                }
                else if (parts.Length == 3)
                {
                    domain = parts[1];
                    name = parts[2];
                }
                else
                {
                    domain = Environment.MachineName;
                    name = info.Name;
                }
                // Items is copied to a list only for the Contains check, so an account already
                // listed is not added twice.
                List<string> items = new List<string>(usersListBox.Items);
                if (!items.Contains(domain + @"\" + name))
                {
                    usersListBox.AddItem(domain + @"\" + name);
                }
            }
        }

        /// <summary>
        /// Builds the printer's security descriptor from the list, picks a port, checks the name
        /// against the spooler, then creates and records the printer. The dialog closes with OK
        /// only when both checks pass.
        /// </summary>
        private void applyButton_Click(object sender, EventArgs e)
        {
            // Base DACL in SDDL, granting access to the built-in administrators (BA). Each
            // resolved account below appends three more allow entries, one of them inherited by
            // objects only (OIIO).
            string sddl = "D:(A;;LCSWSDRCWDWO;;;BA)(A;OIIO;RPWPSDRCWDWO;;;BA)";
            foreach (string entry in this.usersListBox.Items)
            {
                // Entries have the form domain\name. An entry whose domain is the local machine is
                // resolved with an empty domain, so the local account is looked up.
                string[] parts = entry.Split(new char[] { '\\' });
                SecurityIdentifier identifier = null;
                NTAccount account = null;
                if (Environment.MachineName == parts[0])
                {
                    account = new NTAccount(@"", parts[1]);
                }
                else if (parts.Length == 1)
                {
                    account = new NTAccount(parts[0]);
                }
                else
                {
                    account = new NTAccount(parts[0], parts[1]);
                }
                // If the name does not translate, the first part alone is tried. If that also
                // fails, the entry is skipped and gets no access entries.
                try
                {
                    identifier = (SecurityIdentifier) account.Translate(typeof(SecurityIdentifier));
                }
                catch (Exception)
                {
                    account = new NTAccount(parts[0]);
                    try
                    {
                        identifier = (SecurityIdentifier) account.Translate(typeof(SecurityIdentifier));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
                // Each account adds three entries keyed by its SID string, so two resolved
                // accounts add six entries after the two base ones.
                string sid = identifier.ToString();
                sddl += "(A;;SWRC;;;" + sid + ")(A;CIIO;RC;;;" + sid + ")(A;OIIO;RPWPSDRCWDWO;;;" + sid + ")";
            }
            // Only the text function and Windows Driver change the port. Every other function
            // keeps the default port, including the Network one, which has no branch here.
            string port = @"TSPRINTPort:";
            if (this.tsprintFunctionComboBox.Text == "TSPrint Printer")
            {
                port = @"TSPRINTPort:";
            }
            else if (this.tsprintFunctionComboBox.Text == "TSPrint Default")
            {
                port = @"TSPRINTPort:";
            }
            else if (this.tsprintFunctionComboBox.Text == "TSPrint PDF")
            {
                port = @"TSPRINTPort:";
            }
            else if (this.tsprintFunctionComboBox.Text == "TSPrint User Defined")
            {
                port = @"TSPRINTPort:";
            }
            else if (this.tsprintFunctionComboBox.Text == "TSPrint TEXT")
            {
                port = @"TSPrintPrt01:";
            }
            else if (this.tsprintFunctionComboBox.Text == "Windows Driver")
            {
                port = @"TSPrintPrt01:";
            }
            IntPtr printerHandle = IntPtr.Zero;
            PrintSpoolerAPI.PRINTER_DEFAULTS defaults = new PrintSpoolerAPI.PRINTER_DEFAULTS();
            defaults.DesiredAccess = 0xf000c;
            // When editing, the stored name is used, so the old printer is found even if the name
            // was changed in the text box. A new printer uses the typed name.
            string prnName = "";
            if (this.printerName != "")
            {
                prnName = this.printerName;
            }
            else
            {
                prnName = this.printerNameTextBox.Text;
            }
            // The code treats a result of 1 as an existing printer with an open handle; that
            // handle is closed after the checks below.
            int openResult = PrintSpoolerAPI.OpenPrinter(prnName, out printerHandle, ref defaults);
            bool canSave = true;
            if (this.printerNameTextBox.Text == "")
            {
                canSave = false;
                TwMessageBox.Show("Please enter printer name", "Printer Editor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            // An existing printer is deleted only if it belongs to the product and the name check
            // above passed; it is removed before creation so the new one can take the name. Any
            // other printer with that name blocks the save.
            if (openResult == 1)
            {
                if (PrintManagerForm.IsTwPrinter(prnName))
                {
                    if (canSave)
                    {
                        PrintSpoolerAPI.DeletePrinter(printerHandle);
                    }
                }
                else
                {
                    TwMessageBox.Show("Printer allready exist", "Printer Editor", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    canSave = false;
                }
                PrintSpoolerAPI.ClosePrinter(printerHandle);
            }
            // Creation uses the typed name even when the printer under the old stored name was
            // deleted, so an edit can rename a printer. printers.txt maps each printer name to its
            // function under the Printers section.
            if (canSave)
            {
                PrintManagerForm.CreatePrinters(sddl, this.printerNameTextBox.Text, port, this.printerDriverComboBox.Text, this.tsprintFunctionComboBox.Text);
                PrinterProperties.SetDefaultPrinterProperties(this.printerNameTextBox.Text, this.printerDriverComboBox.Text, this.tsprintFunctionComboBox.Text);
                IniFile file = new IniFile(PrintManagerForm.GetInstallDir("printers.txt"));
                file.IniWriteValue("Printers", this.printerNameTextBox.Text, this.tsprintFunctionComboBox.Text);
                base.DialogResult = DialogResult.OK;
                base.Close();
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// Returns every installed driver by calling EnumPrinterDrivers at level 2, passing null
        /// for the server and the environment so the local defaults are used.
        /// </summary>
        private DRIVER_INFO_2[] GetInstalledPrinterDrivers()
        {
            uint bytesNeeded = 0;
            uint driverCount = 0;
            // The call with a zero-size buffer must fail, so success here is treated as an error.
            // Only error 0x7a, with bytesNeeded filled in, lets the method go on.
            if (EnumPrinterDrivers(null, null, 2, IntPtr.Zero, 0, ref bytesNeeded, ref driverCount))
            {
                throw new Exception("EnumPrinters should fail!");
            }
            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error != 0x7a)
            {
                throw new Win32Exception(lastWin32Error);
            }
            // The buffer holds the DRIVER_INFO_2 records back to back, followed by the strings
            // they point to. Each record is marshalled by stepping the size of the struct.
            IntPtr pDriverInfo = Marshal.AllocHGlobal((int) bytesNeeded);
            if (EnumPrinterDrivers(null, null, 2, pDriverInfo, bytesNeeded, ref bytesNeeded, ref driverCount))
            {
                DRIVER_INFO_2[] drivers = new DRIVER_INFO_2[driverCount];
                long ptr = pDriverInfo.ToInt64();
                Type structureType = typeof(DRIVER_INFO_2);
                int driverInfoSize = Marshal.SizeOf(structureType);
                // driverCount is a uint, so the bound is computed as a long. With zero drivers it
                // is -1, and the loop does not run.
                for (int i = 0; i <= (driverCount - 1L); i++)
                {
                    drivers[i] = (DRIVER_INFO_2) Marshal.PtrToStructure(new IntPtr(ptr), structureType);
                    ptr += driverInfoSize;
                }
                Marshal.FreeHGlobal(pDriverInfo);
                return drivers;
            }
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private void InitializeComponent()
        {
            TwDefaultStyle style = new TwDefaultStyle();
            this.components = new Container();
            ComponentResourceManager manager = new ComponentResourceManager(typeof(Editor));
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.tsprintFunctionComboBox = new TwComboBox();
            this.printerDriverComboBox = new TwComboBox();
            this.printerNameTextBox = new TwTextBox();
            this.userIcon = new ImageList(this.components);
            this.applyButton = new TwButton();
            this.closeButton = new TwButton();
            this.usersListBox = new TwListBox();
            base.ContainterForm.SuspendLayout();
            base.SuspendLayout();
            base.ContainterForm.BackColor = Color.White;
            base.ContainterForm.ClientSize = new Size(680, 0x14f);
            base.ContainterForm.Controls.Add(this.usersListBox);
            base.ContainterForm.Controls.Add(this.closeButton);
            base.ContainterForm.Controls.Add(this.applyButton);
            base.ContainterForm.Controls.Add(this.printerNameTextBox);
            base.ContainterForm.Controls.Add(this.printerDriverComboBox);
            base.ContainterForm.Controls.Add(this.tsprintFunctionComboBox);
            base.ContainterForm.Controls.Add(this.label3);
            base.ContainterForm.Controls.Add(this.label2);
            base.ContainterForm.Controls.Add(this.label1);
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0xee);
            this.label1.Location = new Point(0x21, 30);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x48, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Printer name";
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0xee);
            this.label2.Location = new Point(0x21, 0x62);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x59, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "TSPrint function";
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0xee);
            this.label3.Location = new Point(0x21, 0xa1);
            this.label3.Name = "label3";
            this.label3.Size = new Size(0x49, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Printer driver";
            this.tsprintFunctionComboBox.BackColor = Color.Silver;
            this.tsprintFunctionComboBox.BackgroundImageLayout = ImageLayout.None;
            this.tsprintFunctionComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            this.tsprintFunctionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.tsprintFunctionComboBox.Font = new Font("Segoe UI", 9f);
            this.tsprintFunctionComboBox.ForeColor = SystemColors.ControlText;
            this.tsprintFunctionComboBox.FormattingEnabled = true;
            this.tsprintFunctionComboBox.ItemHeight = 0x1a;
            this.tsprintFunctionComboBox.Items.AddRange(new object[] { "TSPrint Default", "TSPrint Printer", "TSPrint PDF", "TSPrint User Defined", "TSPrint Network", "TSPrint TEXT", "Windows Driver" });
            this.tsprintFunctionComboBox.Location = new Point(0x24, 0x73);
            this.tsprintFunctionComboBox.Name = "tsprintFunctionComboBox";
            this.tsprintFunctionComboBox.Size = new Size(0x121, 0x20);
            this.tsprintFunctionComboBox.TabIndex = 3;
            this.tsprintFunctionComboBox.SelectedIndexChanged += new EventHandler(this.tsprintFunctionComboBox_SelectedIndexChanged);
            this.printerDriverComboBox.BackColor = Color.Silver;
            this.printerDriverComboBox.BackgroundImageLayout = ImageLayout.None;
            this.printerDriverComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            this.printerDriverComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.printerDriverComboBox.Font = new Font("Segoe UI", 9f);
            this.printerDriverComboBox.ForeColor = SystemColors.ControlText;
            this.printerDriverComboBox.FormattingEnabled = true;
            this.printerDriverComboBox.ItemHeight = 0x1a;
            this.printerDriverComboBox.Items.AddRange(new object[] { "TSPrintDRV", "TSPrintXPS", "TSPrintEMF" });
            this.printerDriverComboBox.Location = new Point(0x24, 0xb1);
            this.printerDriverComboBox.Name = "printerDriverComboBox";
            this.printerDriverComboBox.Size = new Size(0x121, 0x20);
            this.printerDriverComboBox.TabIndex = 4;
            this.printerNameTextBox.BackColor = Color.White;
            this.printerNameTextBox.Font = new Font("Segoe UI", 8.25f);
            this.printerNameTextBox.Location = new Point(0x24, 0x2f);
            this.printerNameTextBox.Name = "printerNameTextBox";
            this.printerNameTextBox.ReadOnly = false;
            this.printerNameTextBox.Size = new Size(0x121, 0x20);
            this.printerNameTextBox.Style = style;
            this.printerNameTextBox.TabIndex = 5;
            this.userIcon.ImageStream = (ImageListStreamer) manager.GetObject("userIcon.ImageStream");
            this.userIcon.TransparentColor = Color.Transparent;
            this.userIcon.Images.SetKeyName(0, "user.png");
            this.applyButton.BackColor = Color.FromArgb(0, 120, 0xd7);
            this.applyButton.ConfirmButtonStyle = true;
            this.applyButton.FlatAppearance.BorderSize = 0;
            this.applyButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 120, 0xd7);
            this.applyButton.FlatStyle = FlatStyle.Flat;
            this.applyButton.Font = new Font("Segoe UI", 9f);
            this.applyButton.ForeColor = Color.White;
            this.applyButton.Location = new Point(0x225, 0x11c);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new Size(100, 0x20);
            this.applyButton.TabIndex = 7;
            this.applyButton.Text = "Save";
            this.applyButton.UseVisualStyleBackColor = false;
            this.applyButton.Click += new EventHandler(this.applyButton_Click);
            this.closeButton.BackColor = Color.Silver;
            this.closeButton.ConfirmButtonStyle = false;
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.FlatAppearance.MouseOverBackColor = Color.Silver;
            this.closeButton.FlatStyle = FlatStyle.Flat;
            this.closeButton.Font = new Font("Segoe UI", 9f);
            this.closeButton.ForeColor = Color.Black;
            this.closeButton.Location = new Point(0x1bb, 0x11c);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(100, 0x20);
            this.closeButton.TabIndex = 8;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = false;
            this.closeButton.Click += new EventHandler(this.closeButton_Click);
            this.usersListBox.CheckboxEnabled = false;
            this.usersListBox.DefaultItemIcon = Resources.user;
            this.usersListBox.HeaderName = "Printer security";
            this.usersListBox.HeaderVisible = true;
            this.usersListBox.Items = new string[0];
            this.usersListBox.Location = new Point(0x167, 30);
            this.usersListBox.Name = "usersListBox";
            this.usersListBox.Size = new Size(0x122, 0xed);
            this.usersListBox.TabIndex = 9;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x2aa, 0x171);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.Name = "Editor";
            base.ShowIcon = false;
            base.Text = "Printer Editor";
            base.Load += new EventHandler(this.Editor_Load);
            base.ContainterForm.ResumeLayout(false);
            base.ContainterForm.PerformLayout();
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Fills the controls from the constructor values, then translates the form's text. The
        /// driver is set before the function; the function's change handler, when it runs, rebuilds
        /// the driver list and reselects the printer's driver itself.
        /// </summary>
        private void Editor_Load(object sender, EventArgs e)
        {
            this.printerNameTextBox.Text = this.printerName;
            foreach (ListViewItem item in this.users)
            {
                this.usersListBox.AddItem(item.Text);
            }
            this.printerDriverComboBox.Text = PrintManagerForm.GetPrinterDriverName(this.printerName);
            this.tsprintFunctionComboBox.Text = this.printerFunction;
            LanguageManager.TranslateControls(this);
        }

        /// <summary>
        /// Rebuilds the driver choices for the chosen function, then selects the driver the current
        /// printer already uses.
        /// </summary>
        private void tsprintFunctionComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.printerDriverComboBox.Items.Clear();
            // The Printer, Default, PDF, User Defined and Network functions all offer the DRV and
            // XPS drivers, and all of them except PDF also offer the EMF one.
            if ((((this.tsprintFunctionComboBox.Text == "TSPrint Printer") || (this.tsprintFunctionComboBox.Text == "TSPrint Default")) || ((this.tsprintFunctionComboBox.Text == "TSPrint PDF") || (this.tsprintFunctionComboBox.Text == "TSPrint User Defined"))) || (this.tsprintFunctionComboBox.Text == "TSPrint Network"))
            {
                this.printerDriverComboBox.Items.Clear();
                this.printerDriverComboBox.Items.Add("TSPrintDRV");
                this.printerDriverComboBox.Items.Add("TSPrintXPS");
                if ((this.tsprintFunctionComboBox.Text == "TSPrint Printer") || (this.tsprintFunctionComboBox.Text == "TSPrint Default") || (this.tsprintFunctionComboBox.Text == "TSPrint User Defined") || (this.tsprintFunctionComboBox.Text == "TSPrint Network"))
                {
                    this.printerDriverComboBox.Items.Add("TSPrintEMF");
                }
                this.printerDriverComboBox.SelectedIndex = 0;
                this.printerDriverComboBox.Enabled = true;
            }
            else if (this.tsprintFunctionComboBox.Text == "TSPrint TEXT")
            {
                // The text function has a single fixed driver, so the list is disabled.
                this.printerDriverComboBox.Items.Add("Generic / Text Only");
                this.printerDriverComboBox.SelectedIndex = 0;
                this.printerDriverComboBox.Enabled = false;
            }
            else if (this.tsprintFunctionComboBox.Text == "Windows Driver")
            {
                // Windows Driver lists the names of the spooler's installed drivers. An
                // enumeration error from GetInstalledPrinterDrivers propagates out of this
                // handler.
                DRIVER_INFO_2[] drivers = this.GetInstalledPrinterDrivers();
                this.printerDriverComboBox.Enabled = true;
                foreach (DRIVER_INFO_2 driver in drivers)
                {
                    this.printerDriverComboBox.Items.Add(driver.pName);
                }
                this.printerDriverComboBox.SelectedIndex = 0;
            }
            // Replaces the default choice with the printer's current driver, looked up by the
            // stored printer name.
            this.printerDriverComboBox.Text = PrintManagerForm.GetPrinterDriverName(this.printerName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a path under a fixed install subfolder, followed by the file name. The folder is
        /// the ProgramFiles(x86) variable when it is set, as on 64-bit Windows, and the
        /// ProgramFiles special folder otherwise.
        /// </summary>
        public static string installdir(string file)
        {
            string environmentVariable = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (environmentVariable == null)
            {
                return (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\TerminalWorks\TSPrint Server\" + file);
            }
            return (environmentVariable + @"\TerminalWorks\TSPrint Server\" + file);
        }

        /// <summary>
        /// Acts on the list box menu buttons registered in AddListButtons, matched by name. Remove
        /// deletes the selected row; null or unknown names do nothing.
        /// </summary>
        private void PrinterSecurityListBox_OnMenuButtonClick(object sender, TwListEventArgs e)
        {
            string buttonName = e.ButtonName;
            if (buttonName != null)
            {
                if (!(buttonName == "Add"))
                {
                    if (buttonName == "Remove")
                    {
                        this.usersListBox.RemoveItem(this.usersListBox.SelectedIndex);
                    }
                    return;
                }
                this.AddUser();
            }
        }

        /// <summary>
        /// Managed copy of the spooler's level-2 driver record. Its field order and sequential
        /// layout must match the native struct, because GetInstalledPrinterDrivers steps through
        /// the buffer by its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        public struct DRIVER_INFO_2
        {
            public uint cVersion;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pConfigFile;
        }
    }
}

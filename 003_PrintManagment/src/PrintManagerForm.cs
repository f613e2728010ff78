/*
 * Manages the machine's printers from a form: it lists installed printers that sit on the
 * product's two ports, shows the accounts named in each printer's security descriptor, and adds,
 * edits or deletes printers through the Windows print spooler. On load and after every change,
 * ReadPrinter rebuilds the list from the installed printers, the spooler's port and driver data,
 * and the function names stored in printers.txt under the install folder. Selecting a row fills
 * the users list from that printer's descriptor, and ModifyPrinter hands those users to the Editor
 * dialog. The static helpers and PrintSpoolerAPI wrap the Win32 spooler calls, and the helpers
 * open and close their own printer handles.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Collections;
using IniPdfwriter;
using TWUIFramework.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.RegularExpressions;
using TWUIFramework.Controls;

namespace PrintManagment
{
	public partial class PrintManagerForm : TwForm
    {
		/// <summary>
		/// Creates the form and wires the list's events. The handlers are attached after
		/// InitializeComponent because the list control only exists once that call has run.
		/// </summary>
		public PrintManagerForm()
		{
			InitializeComponent();            
			this.printerDriverFunctionList.OnMenuButtonClick += new EventHandler<TwListEventArgs>(PrinterDriverFunctionList_OnMenuButtonClick);
			this.printerDriverFunctionList.SelectionIndexChanged += new System.EventHandler(PrinterDriverFunctionList_SelectionIndexChanged);
			this.printerDriverFunctionList.DoubleClick += new EventHandler(PrinterDriverFunctionList_OnDoubleClick);
			// The button names registered here are the exact strings the menu-button switch
			// compares against.
			AddListMenuButtons();
		}

		/// <summary>
		/// Double-clicking a row opens the same editor as the Settings button.
		/// </summary>
		private void PrinterDriverFunctionList_OnDoubleClick(object sender, EventArgs e)
		{
			ModifyPrinter();
		}

		private void PrinterDriverFunctionList_OnMenuButtonClick(object sender, TwListEventArgs e)
		{
			// The cases must match the names passed to AddMenuButton exactly. Any other button
			// name falls through and does nothing.
			switch (e.ButtonName)
			{
				case "Add":
					{
						AddNewPrinter();
						break;
					}
				case "Remove":
					{
						RemovePrinter();
						break;
					}
				case "Settings":
					{
						ModifyPrinter();
						break;
					}
			}
		}

		/// <summary>
		/// Opens the Editor for the selected printer and does nothing when no row is selected. The
		/// loop keeps the last selected row, so with several rows selected, the last one in
		/// SelectedItems is edited. The function is read from printers.txt, and an empty value (a
		/// printer with no entry) is shown to the editor as the user-defined function.
		/// </summary>
		private void ModifyPrinter()
		{
			if (this.printerDriverFunctionList.SelectedItems.Count > 0)
			{
				IniFile iniSettings = new IniFile(GetInstallDir(@"printers.txt"));
				String selectedPrinterName = "";
				foreach (ListViewItem lvi in this.printerDriverFunctionList.SelectedItems)
				{
					selectedPrinterName = lvi.Text;
				}
				String type = iniSettings.IniReadValue("Printers", selectedPrinterName);

				// The users passed to the editor are whatever the selection handler last put in
				// usersListBox, one ListViewItem per account name. An empty list gives a
				// zero-length array.
				ListViewItem[] users = new ListViewItem[usersListBox.Items.Length];
				int count = 0;
				foreach (String item in usersListBox.Items)
				{
					users[count] = new ListViewItem(item);
					count++;
				}

				if (type == "")
                {
					type = "TSPrint User Defined";
                }

				Editor edit = new Editor(selectedPrinterName, users, type);
				if (edit.ShowDialog() == DialogResult.OK)
				{
					// After the dialog reports OK, the printer list is rebuilt and the users list
					// is cleared, because the selection it showed may no longer exist.
					ReadPrinter();
					usersListBox.ClearAll();
				}
			}
		}

		/// <summary>
		/// Starts the editor for a new printer with an empty name and the default function. The
		/// only preset user is the Everyone group (well-known SID S-1-1-0), translated to its local
		/// account name.
		/// </summary>
		private void AddNewPrinter()
		{

			ListView list = new ListView();
			var sid = new SecurityIdentifier(@"S-1-1-0"); // well-known SID
			var user = sid.Translate(typeof(NTAccount)).ToString();
			list.Items.Add(user);
			// A temporary ListView creates the item, and CopyTo moves it into a one-element array
			// in the form the Editor constructor takes.
			ListViewItem[] users = new ListViewItem[1];
			list.Items.CopyTo(users, 0);
			
			Editor edit = new Editor("", users, "TSPrint Default");
			if (edit.ShowDialog() == DialogResult.OK)
			{
				this.printerDriverFunctionList.Items.Clear();
				ReadPrinter();
			}
		}

		/// <summary>
		/// Deletes the selected printer after a Yes/No confirmation. As in ModifyPrinter, the last
		/// selected row decides the name.
		/// </summary>
		private void RemovePrinter()
		{
			if (this.printerDriverFunctionList.SelectedItems.Count > 0)
			{
				String selectedPrinterName = "";
				foreach (ListViewItem lvi in this.printerDriverFunctionList.SelectedItems)
				{
					selectedPrinterName = lvi.Text;
				}

				if (TwMessageBox.Show("Are you sure you want to delete '" + selectedPrinterName + "' printer?", "Delete Printer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{

					// The handle is opened with the access value below so that DeletePrinter can
					// act on it. The handle is closed after the delete.
					PrintSpoolerAPI.PRINTER_DEFAULTS defaults = new PrintSpoolerAPI.PRINTER_DEFAULTS();
					defaults.DesiredAccess = 0x000F000C;  //STANDARD_RIGHTS_REQUIRED;

					IntPtr printerHandle = IntPtr.Zero;
					PrintSpoolerAPI.OpenPrinter(selectedPrinterName, out printerHandle, ref defaults);
					PrintSpoolerAPI.DeletePrinter(printerHandle);
					PrintSpoolerAPI.ClosePrinter(printerHandle);

					// Rebuilding the list removes the deleted row, and clearing the users list
					// drops the accounts that were shown for it.
					ReadPrinter();
					usersListBox.ClearAll();
				}
			}
		}

		/// <summary>
		/// Shows the accounts allowed on the selected printer. The users list is cleared first, so
		/// it never mixes accounts from two printers.
		/// </summary>
		private void PrinterDriverFunctionList_SelectionIndexChanged(object sender, EventArgs e)
		{
			if (this.printerDriverFunctionList.SelectedItems.Count > 0)
			{
				String selectedPrinterName = "";
				usersListBox.ClearAll();
				foreach (ListViewItem lvi in this.printerDriverFunctionList.SelectedItems)
				{
					selectedPrinterName = lvi.Text;
				}

				//ok this is the sid records
				foreach (string sidString in GetPrinterUserSids(selectedPrinterName))
				{
					// A SID that fails to parse or translate to an account name throws. That SID
					// is skipped, and the remaining ones are still listed.
					try
					{
						string Username = new SecurityIdentifier(sidString).Translate(typeof(NTAccount)).Value;
						usersListBox.AddItem(Username);
					}
					catch (Exception) { }					
				}
			}
			else
			{	usersListBox.ClearAll(); }

		}

		/// <summary>
		/// Registers the three menu buttons and their icons on the printer list.
		/// </summary>
		private void AddListMenuButtons()
		{
			printerDriverFunctionList.AddMenuButton("Add", Properties.Resources.plus);
			printerDriverFunctionList.AddMenuButton("Remove", Properties.Resources.minus);
			printerDriverFunctionList.AddMenuButton("Settings", Properties.Resources.gear);
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Builds a path inside the fixed install subfolder. On 64-bit Windows the
		/// ProgramFiles(x86) variable is set, so with C:\Program Files (x86) and "printers.txt" the
		/// result is that folder, then the subfolder, then printers.txt. When the variable is
		/// absent, the ProgramFiles special folder is used instead.
		/// </summary>
		public static string GetInstallDir(string file)
		{
			string programFilesPath = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
			if (programFilesPath == null)
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\QuaroRio\TSPrint Server\" + file;
			}
			return programFilesPath + @"\QuaroRio\TSPrint Server\" + file;
		}

		/// <summary>
		/// Adds a printer from a caller-supplied SDDL string, port, driver and function. Unlike
		/// CreatePrinter, it returns nothing and does not write printers.txt.
		/// </summary>
		public static void CreatePrinters(string sddl, string printername, string port, string driver, string function)
		{
			PrintSpoolerAPI.PRINTER_INFO_2 printerInfo = new PrintSpoolerAPI.PRINTER_INFO_2();
			IntPtr pSecurityDescriptor = new IntPtr();
			int size = 0;
			// Turns the SDDL text into a security descriptor pointer that is stored in
			// pSecurityDescriptor below.
			SecurityAPI.ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SecurityAPI.SDDL_REVISION_1, out pSecurityDescriptor, out size);
			PrintSpoolerAPI.ZeroMemory(ref printerInfo, Marshal.SizeOf(printerInfo));

			printerInfo.pPrinterName = printername;
			printerInfo.pPortName = port;
			printerInfo.pDriverName = driver;

			// Two of the driver-name patterns mark the printer as accepting raw data only.
			// Matching is by substring, so any driver name containing the pattern qualifies.
			if (driver.Contains("TSPrintDRV") || driver.Contains("TSPrintXPS"))
			{
				printerInfo.Attributes |= PrintSpoolerAPI.PRINTER_ATTRIBUTES.PRINTER_ATTRIBUTE_RAW_ONLY;
			}

			// Three driver-name patterns select the tsprintpp print processor, and every other
			// driver gets winprint.
			if (driver.Contains("TSPrintDRV") || driver.Contains("TSPrintXPS") || driver.Contains("TSPrintEMF"))
			{
				printerInfo.pPrintProcessor = "tsprintpp";
			} else {
				printerInfo.pPrintProcessor = "winprint";
			}			

			printerInfo.pSecurityDescriptor = pSecurityDescriptor;

			if (function.Contains("TSPrint Network"))
			{
				printerInfo.pComment = "TSPrint Network";
			}

			// AddPrinter is called with an empty server name and level 2, so it uses the filled
			// PRINTER_INFO_2. A result of 0 means the add failed.
			int newPrinterHandle = PrintSpoolerAPI.AddPrinter("", 2, ref printerInfo);
			if (newPrinterHandle == 0)
			{
				int error = PrintSpoolerAPI.GetLastError();
			}
			PrintSpoolerAPI.ClosePrinter(newPrinterHandle);
		}

		/// <summary>
		/// Returns the distinct trustee SIDs from the printer's security descriptor, or an empty
		/// list when GetPrinter cannot size or fill its buffer.
		/// </summary>
		ArrayList GetPrinterUserSids(String printername)
		{
			IntPtr hPrinter;
			PrintSpoolerAPI.PRINTER_DEFAULTS pd = new PrintSpoolerAPI.PRINTER_DEFAULTS();
			PrintSpoolerAPI.OpenPrinter(printername, out hPrinter, ref pd);
			int dwBytesNeeded = 0;
			// The first GetPrinter() tells you how big our buffer should
			// be in order to hold all of PRINTER_INFO_2. Don't forget to
			// Free it up later.
			PrintSpoolerAPI.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out dwBytesNeeded);
			if (dwBytesNeeded > 0)
			{
				// Allocate enough space for PRINTER_INFO_2.
				IntPtr pAddr = Marshal.AllocHGlobal(dwBytesNeeded);
				// The second GetPrinter() fills in all the current
				// settings, so all you need to do is modify what
				// you're interested in.

				if (PrintSpoolerAPI.GetPrinter(hPrinter, 2, pAddr, dwBytesNeeded, out dwBytesNeeded))
				{
					PrintSpoolerAPI.PRINTER_INFO_2 pi2 = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(pAddr, typeof(PrintSpoolerAPI.PRINTER_INFO_2));
					// Turns the descriptor back into SDDL text so the access entries can be read
					// with a regular expression.
					string CurrentSDDL = SecurityAPI.ConvertSDToStringSD(pi2.pSecurityDescriptor, SecurityAPI.SDDL_REVISION_1);

					// Matches one parenthesised access entry with six semicolon-separated fields
					// and captures the sixth field, the trustee. For "(A;;SWRC;;;S-1-1-0)" the
					// capture is "S-1-1-0". Each field excludes ')', so a match never runs into
					// the next entry.
					string pattern = @"\([^\)]*;[^\)]*;[^\)]*;[^\)]*;[^\)]*;([^\)]+)\)";
					RegexOptions rxOptions = RegexOptions.Singleline | RegexOptions.IgnoreCase;
					ArrayList list = new ArrayList();
					MatchCollection matches = Regex.Matches(CurrentSDDL, pattern, rxOptions);
					foreach (Match match in matches)
					{
						// A trustee that appears in several entries is added once. For example,
						// the default descriptor in CreatePrinter names S-1-1-0 three times but
						// yields one entry.
						if (!list.Contains(match.Groups[1].Value))
						{
							list.Add(match.Groups[1].Value);
						}
					}
					// The buffer and the handle are released before returning on the success path.
					Marshal.FreeHGlobal(pAddr);
					PrintSpoolerAPI.ClosePrinter(hPrinter);
					return list;
				}
				// Take care of cleanup.
				Marshal.FreeHGlobal(pAddr);
			}
			PrintSpoolerAPI.ClosePrinter(hPrinter);
			return new ArrayList();
		}

		/// <summary>
		/// Returns the printer's driver name from PRINTER_INFO_2, or an empty string when the
		/// printer data cannot be read.
		/// </summary>
		public static string GetPrinterDriverName(string printername)
		{
			IntPtr hPrinter;
			PrintSpoolerAPI.PRINTER_DEFAULTS pd = new PrintSpoolerAPI.PRINTER_DEFAULTS();
			PrintSpoolerAPI.OpenPrinter(printername, out hPrinter, ref pd);
			int dwBytesNeeded = 0;
			// The first GetPrinter() tells you how big our buffer should
			// be in order to hold all of PRINTER_INFO_2. Don't forget to
			// Free it up later.
			PrintSpoolerAPI.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out dwBytesNeeded);
			if (dwBytesNeeded > 0)
			{
				// Allocate enough space for PRINTER_INFO_2.
				IntPtr pAddr = Marshal.AllocHGlobal(dwBytesNeeded);
				// The second GetPrinter() fills in all the current
				// settings, so all you need to do is modify what
				// you're interested in.
				if (PrintSpoolerAPI.GetPrinter(hPrinter, 2, pAddr, dwBytesNeeded, out dwBytesNeeded))
				{
					PrintSpoolerAPI.PRINTER_INFO_2 pi2 = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(pAddr, typeof(PrintSpoolerAPI.PRINTER_INFO_2));
					// PtrToStructure has already copied the strings into managed memory, so the
					// buffer can be freed before pDriverName is returned.
					Marshal.FreeHGlobal(pAddr);
					PrintSpoolerAPI.ClosePrinter(hPrinter);
					return pi2.pDriverName;
				}
				// Take care of cleanup.
				Marshal.FreeHGlobal(pAddr);
			}
			PrintSpoolerAPI.ClosePrinter(hPrinter);
			return "";
		}

		/// <summary>
		/// Reports whether the printer belongs in the manager's list, using the same two-call
		/// GetPrinter pattern as the other helpers.
		/// </summary>
		public static bool IsTwPrinter(string printername)
		{
			IntPtr hPrinter;
			PrintSpoolerAPI.PRINTER_DEFAULTS pd = new PrintSpoolerAPI.PRINTER_DEFAULTS();
			PrintSpoolerAPI.OpenPrinter(printername, out hPrinter, ref pd);
			int dwBytesNeeded = 0;
			// The first GetPrinter() tells you how big our buffer should
			// be in order to hold all of PRINTER_INFO_2. Don't forget to
			// Free it up later.
			PrintSpoolerAPI.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out dwBytesNeeded);
			if (dwBytesNeeded > 0)
			{
				// Allocate enough space for PRINTER_INFO_2.
				IntPtr pAddr = Marshal.AllocHGlobal(dwBytesNeeded);
				// The second GetPrinter() fills in all the current
				// settings, so all you need to do is modify what
				// you're interested in.
				if (PrintSpoolerAPI.GetPrinter(hPrinter, 2, pAddr, dwBytesNeeded, out dwBytesNeeded))
				{
					PrintSpoolerAPI.PRINTER_INFO_2 pi2 = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(pAddr, typeof(PrintSpoolerAPI.PRINTER_INFO_2));
					// Only printers on the two product ports count, and the TSPrintRDR driver is
					// excluded even there. Port names are compared ignoring case, as the spooler
					// does, so "TSPRINTport:" (the spelling CreatePrinter uses) is matched too.
					if (string.Equals(pi2.pPortName, "TSPRINTPort:", StringComparison.OrdinalIgnoreCase) || string.Equals(pi2.pPortName, "TSPrintPrt01:", StringComparison.OrdinalIgnoreCase))
					{
						// The driver name is compared exactly and with case sensitivity, unlike
						// the port names above.
						if (!pi2.pDriverName.Equals("TSPrintRDR"))
						{
							Marshal.FreeHGlobal(pAddr);
							PrintSpoolerAPI.ClosePrinter(hPrinter);
							return true;
						}
					}

				}
				// Take care of cleanup.
				Marshal.FreeHGlobal(pAddr);
			}
			PrintSpoolerAPI.ClosePrinter(hPrinter);
			return false;
		}

		/// <summary>
		/// Rebuilds the list from every installed printer. Each printer is opened twice, once by
		/// GetPrinterDriverName and once by IsTwPrinter.
		/// </summary>
		public void ReadPrinter()
		{
			// The list is cleared before refilling, so calling this repeatedly never duplicates
			// rows.
			this.printerDriverFunctionList.Items.Clear();

			//Reading printers.txt file
			IniFile iniSettings = new IniFile(GetInstallDir(@"printers.txt"));

			foreach (String printer in PrinterSettings.InstalledPrinters)
			{
				// Each row's columns follow the headers: printer name, function, driver. The
				// second constructor argument is the row's image index.
				string driver = GetPrinterDriverName(printer);

				// Printers that fail IsTwPrinter are never listed, even if printers.txt has an
				// entry for them.
				if (IsTwPrinter(printer))
				{
					string type = iniSettings.IniReadValue("Printers", printer);

					if (type == "TSPrint Default")
					{
						printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "TSPrint Default", driver }, 0));
					}
					else if (type == "TSPrint Printer")
					{
						printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "TSPrint Printer", driver }, 12));
					}
					else if (type == "TSPrint PDF")
					{
						printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "TSPrint PDF", driver }, 2));
					}
					else if (type == "TSPrint User Defined")
					{
						printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "TSPrint User Defined", driver }, 9));
					}
					else if (type == "TSPrint Network")
					{
						printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "TSPrint Network", driver }, 9));
					}
					else if (type == "TSPrint TEXT")
					{
						printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "TSPrint TEXT", driver }, 10));
					}                                    
                    else if (type == "Windows Driver")
                    {
                        printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "Windows Driver", driver }, 11));
                    }
                    else
					{
						// A printer whose function is missing or unrecognised in printers.txt is
						// shown as user defined, unless its name is one of the reserved names
						// below. Printers with those names are hidden from the list.
						if ((printer != "TSPrint Printer") &&
							(printer != "TSPrint Default") &&
							(printer != "TSPrint PDF") &&
							(printer != "TSPrint Network") &&
                            (printer != "TSPrint Workflow") &&
                            (printer != "TSPrint Printer (Mac OSX / Linux)") &&
                            (printer != "TSPrint Printer (Cloud)") &&
                            (printer != "TSPrint Printer (OSX)"))
						{
							printerDriverFunctionList.Items.Add(new ListViewItem(new string[] { printer, "TSPrint User Defined", driver }, 9));
                        }
					}
				}
			}
		}

        /// <summary>
        /// Fills the list before the controls are translated.
        /// </summary>
        private void PrintManagerForm_Load(object sender, EventArgs e)
		{
			ReadPrinter();
            TwLanguage.LanguageManager.TranslateControls(this);
        }

		/// <summary>
		/// Deletes a printer by name without asking. If OpenPrinter returns no handle, nothing is
		/// deleted or closed, and the caller is not told.
		/// </summary>
		internal static void DeletePrinter(string printerName)
		{           
			PrintSpoolerAPI.PRINTER_DEFAULTS defaults = new PrintSpoolerAPI.PRINTER_DEFAULTS();
			defaults.DesiredAccess = 0x000F000C;  //STANDARD_RIGHTS_REQUIRED;
			
			IntPtr printerHandle = IntPtr.Zero;
			PrintSpoolerAPI.OpenPrinter(printerName, out printerHandle, ref defaults);
			if(printerHandle != IntPtr.Zero)
			{
				PrintSpoolerAPI.DeletePrinter(printerHandle);                
				PrintSpoolerAPI.ClosePrinter(printerHandle);
			}
        }

        /// <summary>
        /// Creates a printer with the default descriptor, applies default properties, then records
        /// its function in printers.txt. Returns false when AddPrinter fails or a step throws.
        /// </summary>
        internal static bool CreatePrinter(string printerName, string printerDriver, string printerFunction)
		{
			// Any exception in these steps makes the method return false.
			try
			{
				PrintSpoolerAPI.PRINTER_INFO_2 printerInfo = new PrintSpoolerAPI.PRINTER_INFO_2();
				IntPtr pSecurityDescriptor = new IntPtr();
				// Default security descriptor for new printers. BA gets full printer and document
				// control. S-1-1-0 gets print rights plus inherited rights over its own jobs.
				// GetPrinterUserSids later lists the trustee SIDs parsed from a descriptor like this one.
				string sddl = "D:(A;;LCSWSDRCWDWO;;;BA)(A;OIIO;RPWPSDRCWDWO;;;BA)(A;;SWRC;;;S-1-1-0)(A;CIIO;RC;;;S-1-1-0)(A;OIIO;RPWPSDRCWDWO;;;S-1-1-0)";
				int size = 0;
				SecurityAPI.ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SecurityAPI.SDDL_REVISION_1, out pSecurityDescriptor, out size);
				PrintSpoolerAPI.ZeroMemory(ref printerInfo, Marshal.SizeOf(printerInfo));

				// The function decides the port and print processor. "Windows Driver" uses the
				// second product port with winprint, and any other function uses the first port
				// with tsprintpp. Both ports are the ones IsTwPrinter accepts, so either kind is
				// listed.
				printerInfo.pPrinterName = printerName;

				if (printerFunction.Contains("Windows Driver"))
				{
					printerInfo.pPortName = "TSPrintPrt01:";
					printerInfo.pPrintProcessor = "winprint";
				} else {
					printerInfo.pPortName = "TSPRINTport:";
					printerInfo.pPrintProcessor = "tsprintpp";
				}

				printerInfo.pDriverName = printerDriver;
				printerInfo.pSecurityDescriptor = pSecurityDescriptor;
				// Only network functions set the comment field, and the text is the same for every
				// network printer.
				if (printerFunction.Contains("TSPrint Network"))
				{
					printerInfo.pComment = "TSPrint Network";
				}

				// AddPrinter returns 0 on failure, which stops here; a handle it returns is closed.
				int newPrinterHandle = PrintSpoolerAPI.AddPrinter("", 2, ref printerInfo);
				if (newPrinterHandle == 0)
				{
					int error = PrintSpoolerAPI.GetLastError();
					return false;
				}
				PrintSpoolerAPI.ClosePrinter(newPrinterHandle);                

				// This runs after the printer already exists. If it throws, the method returns
				// false with the printer still installed and no printers.txt entry, and
				// ReadPrinter will then show that printer as user defined.
				PrinterProperties.SetDefaultPrinterProperties(printerName, printerDriver, "");
                
				// printers.txt is written only after AddPrinter succeeded.
				IniFile tsprintingSettings = new IniFile(GetInstallDir(@"printers.txt"));
				// The printer's function is stored under the Printers section keyed by printer
				// name. ReadPrinter and ModifyPrinter read it back from there.
				tsprintingSettings.IniWriteValue("Printers", printerName, printerFunction);
				return true;
			}
			catch (Exception) { return false; }
		}        
	}

	/// <summary>
	/// Holds the P/Invoke declarations for the Windows spooler. CharSet.Auto selects the Unicode
	/// entry points on Windows NT systems.
	/// </summary>
	internal class PrintSpoolerAPI
	{
		/// <summary>
		/// These are bit flags, so several values can be combined with |, as CreatePrinters does
		/// with the raw-only flag.
		/// </summary>
		[Flags]
		public enum PRINTER_ATTRIBUTES
		{
			PRINTER_ATTRIBUTE_NONE = 0x0, //not a winapi enum, using for Attributes=0
			PRINTER_ATTRIBUTE_QUEUED = 0x01,
			PRINTER_ATTRIBUTE_DIRECT = 0x02,
			PRINTER_ATTRIBUTE_DEFAULT = 0x04,
			PRINTER_ATTRIBUTE_SHARED = 0x08,
			PRINTER_ATTRIBUTE_NETWORK = 0x10,
			PRINTER_ATTRIBUTE_HIDDEN = 0x20,
			PRINTER_ATTRIBUTE_LOCAL = 0x40,
			PRINTER_ATTRIBUTE_ENABLE_DEVQ = 0x80,
			PRINTER_ATTRIBUTE_KEEPPRINTEDJOBS = 0x100,
			PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST = 0x200,
			PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x400,
			PRINTER_ATTRIBUTE_ENABLE_BIDI = 0x800,
			PRINTER_ATTRIBUTE_RAW_ONLY = 0x1000,
			PRINTER_ATTRIBUTE_PUBLISHED = 0x2000,
			PRINTER_ATTRIBUTE_FAX = 0x4000,
			PRINTER_ATTRIBUTE_TS = 0x8000,
			PRINTER_ATTRIBUTE_PUSHED_USER = 0x20000,
			PRINTER_ATTRIBUTE_PUSHED_MACHINE = 0x40000,
			PRINTER_ATTRIBUTE_MACHINE = 0x0,
			PRINTER_ATTRIBUTE_FRIENDLY_NAME = 0x100000,
			PRINTER_ATTRIBUTE_TS_GENERIC_DRIVER = 0x200000
		}

		//https://msdn.microsoft.com/en-us/library/windows/desktop/dd183539(v=vs.85).aspx
		public struct PRINTER_DEFAULTS
		{
			/// <summary>
			/// When a zero-initialised instance is passed to OpenPrinter, the data type and device
			/// mode are null and the desired access is 0.
			/// </summary>
			public IntPtr pDatatype;
			public IntPtr pDevMode;
			public uint DesiredAccess;
		}

		//https://msdn.microsoft.com/en-us/library/windows/desktop/dd162844(v=vs.85).aspx
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct PRINTER_INFO_2
		{
			/// <summary>
			/// The field order must match the native PRINTER_INFO_2 layout, because the struct is
			/// both marshalled from GetPrinter buffers and passed to AddPrinter.
			/// </summary>
			public string pServerName;
			public string pPrinterName;
			public string pShareName;
			public string pPortName;
			public string pDriverName;
			public string pComment;
			public string pLocation;
			public IntPtr pDevMode;
			public string pSepFile;
			public string pPrintProcessor;
			public string pDatatype;
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public PRINTER_ATTRIBUTES Attributes;
			/// <summary>
			/// These numeric fields are typed as the int-based enum. That keeps each field 32 bits
			/// wide, which preserves the native layout.
			/// </summary>
			public PRINTER_ATTRIBUTES Priority;
			public PRINTER_ATTRIBUTES DefaultPriority;
			public PRINTER_ATTRIBUTES StartTime;
			public PRINTER_ATTRIBUTES UntilTime;
			public PRINTER_ATTRIBUTES Status;
			public PRINTER_ATTRIBUTES cJobs;
			public PRINTER_ATTRIBUTES AveragePPM;
		}

		//https://msdn.microsoft.com/en-us/library/windows/desktop/dd182296(v=vs.85).aspx
		[DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern Int32 OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

		//https://msdn.microsoft.com/en-us/library/windows/desktop/dd162844(v=vs.85).aspx
		[DllImport("winspool.drv", EntryPoint = "GetPrinter", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pPrinter, int dwBuf, out int dwNeeded);

		/// <summary>
		/// RtlZeroMemory clears the marshalled structure in place, given its byte size from
		/// Marshal.SizeOf.
		/// </summary>
		[DllImport("KERNEL32.dll", EntryPoint = "RtlZeroMemory")]
		public static extern void ZeroMemory(ref PRINTER_INFO_2 pPrinter, int length);

		/// <summary>
		/// This overload takes the int handle that AddPrinter returns.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
		public static extern int ClosePrinter(int hPrinter);

		/// <summary>
		/// This overload takes the IntPtr handle that OpenPrinter returns.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
		public static extern int ClosePrinter(IntPtr hPrinter);

		//https://msdn.microsoft.com/en-us/library/windows/desktop/dd144876(v=vs.85).aspx
		[DllImport("winspool.drv", EntryPoint = "AddPrinter", CharSet = CharSet.Auto)]
		public static extern int AddPrinter(string pName, uint Level, [In] ref PRINTER_INFO_2 pPrinter);

		/// <summary>
		/// Deletes the printer identified by an open handle. The handle must still be closed
		/// separately afterwards.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "DeletePrinter", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern long DeletePrinter(IntPtr hPrinter);

		/// <summary>
		/// Reads the calling thread's last Win32 error code.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetLastError")]
		public static extern int GetLastError();
	}
}

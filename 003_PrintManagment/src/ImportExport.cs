/*
 * Copies printer definitions between an XML file and the local print spooler, and logs progress to
 * a text file. On import, the XML is deserialized into a Printers list. Each complete entry is
 * added to the spooler with an access descriptor built from encoded user entries, and each printer
 * created this way is recorded as name=function in printers.txt. On export, printers.txt is read
 * back, each listed printer's driver and access list are queried from the spooler, and the result
 * is serialized to XML. printers.txt is the shared record linking the two directions.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

using System.Runtime.InteropServices;
using System.Security.Principal;
using TWUIFramework;

namespace PrintManagment
{
    class ImportExport
    {
        /// <summary>
        /// Every Log call appends here, so the constructor must receive a writable path.
        /// </summary>
        private string logFileName;
        public ImportExport(string logFileName)
        {
            this.logFileName = logFileName;
        }

		/// <summary>
		/// Write failures go to the console and are swallowed, so logging cannot interrupt an
		/// import or export.
		/// </summary>
		private void Log(string message)
        {
            try
            {
                File.AppendAllText(logFileName, message + "\r\n");
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }

		/// <summary>
		/// A missing or invalid file yields null or an empty list, and nothing is created. The
		/// completion line is logged even after an exception.
		/// </summary>
		internal void ImportPrinters(string importFileName)
		{
			try
			{
				Log("Import printers started...");
				Printers lstPrinters = ReadFromXML(importFileName);
				if(lstPrinters != null && lstPrinters.PrinterDataList.Count > 0)
				{
					CreatePrinters(lstPrinters);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				Log("Error: " + e.Message);
			}

			Log("Import printers completed...");
		}

		private void CreatePrinters(Printers printerList)
		{
			foreach(PrinterData data in printerList.PrinterDataList)
			{
				// Only printers created in this run are recorded. Existing or skipped entries
				// leave printers.txt unchanged.
				if(CreatePrinter(data.Name, data.Driver, data.Function, data.UsersList))
				{
					UpdatePrintersIni(data.Name, data.Function);
				}
			}
		}

		private void UpdatePrintersIni(string printerName, string printerFunction)
		{
			// This is the same file that ReadConfigIni parses on export, with the name as key and
			// the function as value under the Printers section.
			IniPdfwriter.IniFile printerIniFile = new IniPdfwriter.IniFile(InstallDirectory("printers.txt"));
			printerIniFile.IniWriteValue("Printers", printerName, printerFunction);
		}

		private bool CreatePrinter(string printerName, string printerDriver, string printerFunction, List<string> usersList)
		{
			// Incomplete entries are skipped without a log line. A null usersList throws here, and
			// ImportPrinters catches it, which stops the remaining printers.
			if(String.IsNullOrEmpty(printerName) || String.IsNullOrEmpty(printerDriver) || String.IsNullOrEmpty(printerFunction) || usersList.Count==0)
			{
				return false;
			}

			bool success = false;
			IntPtr printerHandle = IntPtr.Zero;
			PrintSpoolerAPI.PRINTER_DEFAULTS defaults = new PrintSpoolerAPI.PRINTER_DEFAULTS();
			defaults.DesiredAccess = 0xF000C;
			Console.WriteLine("");

			// A zero result means the name could not be opened, which is treated as "not present".
			// A printer that opens is left untouched.
			if(PrintSpoolerAPI.OpenPrinter(printerName, out printerHandle, ref defaults) == 0)
			{				
				PrintSpoolerAPI.ClosePrinter(printerHandle);
				Log("Creating printer \"" + printerName + "\"...");
				PrintSpoolerAPI.PRINTER_INFO_2 printerInfo = new PrintSpoolerAPI.PRINTER_INFO_2();
				IntPtr pSecurityDescriptor = IntPtr.Zero;
				int dwSecurity = 0;
				// The resulting descriptor is assigned to the new printer as its access rules.
				SecurityAPI.ConvertStringSecurityDescriptorToSecurityDescriptor(GenerateSecurityDescriptorString(usersList), SecurityAPI.SDDL_REVISION_1, out pSecurityDescriptor, out dwSecurity);
				// Clearing the struct leaves every field not assigned below at zero or null.
				PrintSpoolerAPI.ZeroMemory(ref printerInfo, Marshal.SizeOf(printerInfo));
				printerInfo.pPrinterName = printerName;
				printerInfo.pDriverName = printerDriver;
				printerInfo.pPortName = "TSPRINTport:";
				printerInfo.pPrintProcessor = "WinPrint";
				
				// The processor depends only on the driver and the port only on the function. For
				// example, a function containing "Windows Driver" selects the second port name
				// whatever the driver is.
				if(printerDriver.Equals("TSPrintEMF"))
				{
					printerInfo.pPrintProcessor = "tsprintpp";
				}
				if(printerFunction.Contains("TSPrint Network"))
				{
					printerInfo.pComment = "TSPrint Network";
				}
				if(printerFunction.Contains("Windows Driver"))
				{
					printerInfo.pPortName = "TSPrintPrt01:";
				}

				printerInfo.Attributes |= PrintSpoolerAPI.PRINTER_ATTRIBUTES.PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST;
				printerInfo.pSecurityDescriptor = pSecurityDescriptor;
				int newPrinterHandle = PrintSpoolerAPI.AddPrinter("", 2, ref printerInfo);
				// The descriptor buffer is released after AddPrinter, whether or not the printer
				// was created.
				SecurityAPI.LocalFree(pSecurityDescriptor);
				if(newPrinterHandle != 0)
				{
					success = true;
					Log("Printer \"" + printerName + "\" created...");
				}
				else
				{
					Log("Create Printer \"" + printerName + "\" failed...");
				}

				PrintSpoolerAPI.ClosePrinter(newPrinterHandle);
			}
			else
			{
				Log("Printer \"" + printerName + "\" already exist...");
			}

			return success;
		}

		/// <summary>
		/// Returns true for 6.0 and 6.1 and for any major version below 6. For example, 6.1 gives
		/// true, while 6.2 and 10.0 give false.
		/// </summary>
		bool IsWindows2008R2OrOlder()
		{
			if(Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 2)
			{
				return true;
			}

			if(Environment.OSVersion.Version.Major < 6)
			{
				return true;
			}


			return false;
		}

		/// <summary>
		/// Builds a DACL-only SDDL string by appending each user's decoded entry after "D:". An
		/// account between ### markers just before the closing parenthesis is replaced by its SID.
		/// For example, "(A;;X;;;###dom\bob###)" becomes "(A;;X;;;S-1-5-21-…)". Entries whose
		/// account cannot be resolved, and entries ending ";AC)" on older systems, are dropped
		/// entirely.
		/// </summary>
		private string GenerateSecurityDescriptorString(List<string> usersList)
		{
			string securityDescriptorString = "D:";
			foreach(var userItem in usersList)
			{
				// Invalid base64 throws FormatException, which ImportPrinters catches. The
				// remaining printers are then not processed.
				byte[] userData = System.Convert.FromBase64String(userItem);
				string decodedString = System.Text.Encoding.UTF8.GetString(userData);
				var regex = new System.Text.RegularExpressions.Regex(@";###(.+)###\)");
				var match = regex.Match(decodedString);

				if (match.Success)
				{
					var account = match.Groups[1].Value; // ex. abc\xyz or abc
					var placeholder = "###" + account + "###";
					var sid = GetUserSID(account);
					if(!sid.Equals(""))
					{
						decodedString = decodedString.Replace(placeholder, sid);
					}
					else
					{
						decodedString = "";
					}
				}

				if(decodedString.EndsWith(";AC)") && IsWindows2008R2OrOlder())
				{
					decodedString = "";
				}

				securityDescriptorString += decodedString;
			}

			return securityDescriptorString;
		}

		private string GetUserSID(string userAndDomain)
		{
			string userSID = "";
			try
			{
				NTAccount account;
				if (userAndDomain.Contains("\\"))
				{
					string[] accountParts = userAndDomain.Split('\\');
					account = new NTAccount(accountParts[0], accountParts[1]);
				}
				else
				{
					account = new NTAccount(userAndDomain);
				}

				userSID = account.Translate(typeof(SecurityIdentifier)).ToString();
			}
			catch( Exception ex ) {
				Log(ex.Message);
			}

			// An empty string signals failure. The reason has already been logged.
			return userSID;
		}

		/// <summary>
		/// Returns null after logging when the file is missing or its XML does not match Printers.
		/// </summary>
		private Printers ReadFromXML(string importFileName)
		{
			try
			{
				System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(Printers));
				return (Printers)x.Deserialize(System.Xml.XmlReader.Create(importFileName));
			}
			catch(Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				Log(e.Message);
			}
			return null;
		}

		internal void ExportPrinters(string exportFileName)
		{
			try
			{
				Log("Export printers started...");
				Printers listPrinterData	= ReadConfigIni();
				// Printers listed in printers.txt but absent from the spooler are dropped here.
				listPrinterData				= GetPrinterDriverAndUsers(listPrinterData);
				WriteToXML(listPrinterData, exportFileName);
			}
			catch(Exception ex)
			{
				Console.WriteLine("Error: " + ex.Message);
				Log(ex.Message);
			}
			Log("Export printers completed...");
		}

		private void WriteToXML(Printers listPrinterData, string exportFileName)
		{
			var x = new System.Xml.Serialization.XmlSerializer(listPrinterData.GetType());
			// File.Create overwrites any existing export file.
			var o = File.Create(exportFileName);
			x.Serialize(o, listPrinterData);
			o.Flush();
			o.Close();
		}

		/// <summary>
		/// Returns a new list holding only the printers that could be opened and queried. Entries
		/// that fail are omitted silently.
		/// </summary>
		private Printers GetPrinterDriverAndUsers(Printers listPrinterData)
		{
			Printers printers		= new Printers();

			foreach (PrinterData printerData in listPrinterData.PrinterDataList)
			{
				int dwNeeded = 0;
				IntPtr printerHandle;
				PrintSpoolerAPI.PRINTER_DEFAULTS defaults = new PrintSpoolerAPI.PRINTER_DEFAULTS();
				if (PrintSpoolerAPI.OpenPrinter(printerData.Name, out printerHandle, ref defaults) > 0)
				{
					// The first call passes no buffer just to learn the required size in dwNeeded.
					// The second call fills a buffer of that size.
					PrintSpoolerAPI.GetPrinter(printerHandle, 2, IntPtr.Zero, 0, out dwNeeded);
					if (dwNeeded > 0)
					{
						IntPtr pPrinterEnumAddress = Marshal.AllocHGlobal(dwNeeded);
						if (PrintSpoolerAPI.GetPrinter(printerHandle, 2, pPrinterEnumAddress, dwNeeded, out dwNeeded))
						{
							// The struct's strings and descriptor point into the allocated buffer,
							// so they are read before FreeHGlobal releases it.
							var pi2 = (PrintSpoolerAPI.PRINTER_INFO_2)Marshal.PtrToStructure(pPrinterEnumAddress, typeof(PrintSpoolerAPI.PRINTER_INFO_2));

							printerData.Driver = pi2.pDriverName;
							string sddl = SecurityAPI.ConvertSDToStringSD(pi2.pSecurityDescriptor, SecurityAPI.SDDL_REVISION_1);
							printerData.UsersList = SecurityAPI.ConvertSIDsToNames(sddl);
							printerData.IsValid = true;
							printers.PrinterDataList.Add(printerData);
							Log("Export printer \"" + printerData.Name + "\"");
						}
						Marshal.FreeHGlobal(pPrinterEnumAddress);
					}
					PrintSpoolerAPI.ClosePrinter(printerHandle);
				}
			}
			return printers;

		}

        /// <summary>
        /// Uses the ProgramFiles(x86) environment variable when it is set, and otherwise falls back
        /// to the ProgramFiles folder.
        /// </summary>
        internal string InstallDirectory(string file)
        {
            string InstallDir = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (InstallDir == null)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                    + "\\QuaroRio\\TSPrint Server\\" + file;
            }
            else
            {
                return InstallDir + "\\QuaroRio\\TSPrint Server\\" + file;
            }
        }

		/// <summary>
		/// A missing file gives an empty list. Each non-blank line containing '=' is split at the
		/// first '='. For example, "Office=Windows Driver" gives name "Office" and function
		/// "Windows Driver", and "a=b=c" gives "a" and "b=c". Section headers and other lines
		/// without '=' are ignored.
		/// </summary>
		private Printers ReadConfigIni()
		{
			Printers printers = new Printers();
			string printersFile = InstallDirectory("printers.txt");
			StreamReader sr = null;

			if( File.Exists( printersFile ) )
			{
				try
				{
					sr = new StreamReader( printersFile );
					string line = sr.ReadLine();
					while( line != null )
					{
						line = line.Trim();
						if( ( line != "" ) && line.Contains( "=" ) )
						{
							string[] split = line.Split ( new char[] { '=' }, 2 );
							printers.PrinterDataList.Add( new PrinterData(split[0], split[1]) );
						}
						line = sr.ReadLine();
					}
				}
				catch(Exception e)
				{
					// Read errors are rethrown so that ExportPrinters logs them. The finally block
					// still closes the reader.
					throw e;
				}
				finally
				{
					if( sr != null )
					{
						sr.Close();
					}
				}
			}

			return printers;
		}
    }
}

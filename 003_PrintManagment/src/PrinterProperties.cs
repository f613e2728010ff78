using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static PrintManagment.PrintSpoolerAPI;

namespace PrintManagment
{
    class PrinterProperties
    {

		#region Declaration - Externs / dll imports

		/// <summary>
		/// OpenPrinter - Opens and retrieves the handle of the specified printer. The object created is a printer object. The application may use the handle in a price function that accepts a printer handle.
		/// </summary>
		/// <param name="pPrinterName"></param>
		/// <param name="phPrinter"></param>
		/// <param name="pDefault"></param>
		/// <returns></returns>
		[System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

		/// <summary>
		/// GetPrinter - Retrieves the current configuration information for the specified printer or print server.
		/// </summary>
		/// <param name="hPrinter"></param>
		/// <param name="dwLevel"></param>
		/// <param name="pPrinter"></param>
		/// <param name="dwBuf"></param>
		/// <param name="dwNeeded"></param>
		/// <returns></returns>
		[System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool GetPrinter(IntPtr hPrinter, uint dwLevel, IntPtr pPrinter, uint dwBuf, ref uint dwNeeded);

		/// <summary>
		/// SetPrinter - Sets the data for a specified printer. This data includes the configuration data that is stored in the PRINTER_INFO_1, PRINTER_INFO_2, PRINTER_INFO_3, PRINTER_INFO_4, PRINTER_INFO_5, PRINTER_INFO_6, PRINTER_INFO_7, and PRINTER_INFO_8 structures
		/// </summary>
		/// <param name="hPrinter"></param>
		/// <param name="Level"></param>
		/// <param name="pPrinter"></param>
		/// <param name="Command"></param>
		/// <returns></returns>
		[System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool SetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint Command);

		/// <summary>
		/// ClosePrinter - Closes a handle to a specific printer object, the handle opened by a previous call to the OpenPrinter function
		/// </summary>
		/// <param name="hPrinter"></param>
		/// <returns></returns>
		[System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
		public static extern int ClosePrinter(IntPtr hPrinter);

		#endregion

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_5
		{
			public string pPrinterName;
			public string pPortName;
			public PRINTER_ATTRIBUTES Attributes;
			public uint DeviceNotSelectedTimeout;
			public uint TransmissionRetryTimeout;
		}

		/// <summary>
		/// Any failure is swallowed, so callers get no signal when attributes were not changed.
		/// </summary>
		public static void SetDefaultPrinterProperties(string PrinterName, string driverName, string printerFunction)
		{
			try
			{
				IntPtr printerHandle;
				PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
				defaults.pDatatype = IntPtr.Zero;
				defaults.pDevMode = IntPtr.Zero;
				// 0xF000C combines full standard rights with printer administer and use access,
				// which SetPrinter needs to change attributes.
				defaults.DesiredAccess = 0xF000C;

				OpenPrinter(PrinterName, out printerHandle, ref defaults);

				uint dwNeeded = 0;
				const uint dwLevel = 5;
				// This first call only sizes the buffer; the second fills it.
				GetPrinter(printerHandle, dwLevel, IntPtr.Zero, 0, ref dwNeeded);
				if (dwNeeded > 0)
				{
					IntPtr pPrinterInfo = Marshal.AllocHGlobal((int)dwNeeded);
					if (GetPrinter(printerHandle, dwLevel, pPrinterInfo, dwNeeded, ref dwNeeded))
					{
						//Inspect PRINTER_INFO_5 structure
						PRINTER_INFO_5 pi5 = (PRINTER_INFO_5)Marshal.PtrToStructure(pPrinterInfo, typeof(PRINTER_INFO_5));
				
						PRINTER_ATTRIBUTES attributes = pi5.Attributes;
						attributes |= PRINTER_ATTRIBUTES.PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST;

						// This is an exact match here, while the import code uses Contains for the
						// same value.
						if (printerFunction.Equals("Windows Driver"))
						{
							// Bidi is switched off through an external printui process that is
							// started and not waited on, so it can finish after SetPrinter.
							DisablePrinterBidirectional(PrinterName);
						}
						pi5.Attributes = attributes;

						// This buffer receives the edited PRINTER_INFO_5 and is sized like the one
						// read back.
						IntPtr pEditedPrinterInfo = Marshal.AllocHGlobal((int)dwNeeded);
						Marshal.StructureToPtr(pi5, pEditedPrinterInfo, false);
						// Command 0 applies the structure's settings instead of running a printer
						// control command such as pause or purge.
						SetPrinter(printerHandle, dwLevel, pEditedPrinterInfo, 0);
						Marshal.DestroyStructure(pEditedPrinterInfo, typeof(PRINTER_INFO_5));
						Marshal.FreeHGlobal(pEditedPrinterInfo);
					}
					Marshal.FreeHGlobal(pPrinterInfo);
				
				}
				ClosePrinter(printerHandle);
				
			}
			catch (Exception)
			{

			}
		}

		private static void DisablePrinterBidirectional(string printerName)
		{

			try
			{
				// Quotes are stripped so the name cannot end the quoted /n argument early.
				string safePrinterName				= (printerName ?? "").Replace("\"", "");
				ProcessStartInfo psInfo				= new ProcessStartInfo("rundll32");
				// /Xs sets printer settings; "attributes -EnableBidi" clears the bidirectional
				// support flag.
				psInfo.Arguments					= "printui.dll,PrintUIEntry /Xs /n \"" + safePrinterName + "\" attributes -EnableBidi";
				psInfo.WindowStyle					= ProcessWindowStyle.Hidden;
				System.Diagnostics.Process.Start(psInfo);
			}
			catch(Exception ex)
			{
				Console.WriteLine("DisablePrinterBidirectional exception, message: " + ex.Message);
			}
		}
    }
}

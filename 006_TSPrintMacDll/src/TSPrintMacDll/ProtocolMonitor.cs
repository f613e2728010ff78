using System;
using System.IO;
using System.Windows.Forms;


using Microsoft.Win32;
using DaldeRex;

namespace TSPrintMacDll          
{
    /// <summary>
    /// Finds the shared folder on the client and writes job files into it.
    /// </summary>
    internal class ProtocolMonitor
    {
        /// <summary>
        /// Checks for known locations of the shared folder for federated printing
        /// </summary>
        /// <returns>Returns the shared path if found or an error message if not</returns>
        public static string RedirectFolderExist()
        {
            bool TSDataDriveMRDP = Directory.Exists(@"\\tsclient\TSDataDrive");
            bool TSPrintDriveMRDP = Directory.Exists(@"\\tsclient\TSPrintDrive");
            bool TSDataDriveParallels = Directory.Exists(@"\\tsclient\Drives\TSDataDrive");
            bool TSPrintDriveParallels = Directory.Exists(@"\\tsclient\Drives\TSPrintDrive");

            TWLog.Instance.Debug("TSDataDriveMRDP: " + TSDataDriveMRDP + "TSDataDriveParallels " + TSDataDriveParallels, LogLevel.INFO,true);

            // Precedence is Parallels data drive, RDP data drive, RDP print drive, then Parallels
            // print drive. Two of the probe results are not logged.
            if (TSDataDriveParallels == true)
                return @"\\tsclient\Drives\TSDataDrive";
            else if (TSDataDriveMRDP == true)
                return @"\\tsclient\TSDataDrive";
            else if (TSPrintDriveMRDP == true)
                return @"\\tsclient\TSPrintDrive";
            else if (TSPrintDriveParallels == true)
                return @"\\tsclient\Drives\TSPrintDrive";
            else
            {
                TWLog.Instance.Debug("Redirected folder does not exist: ", LogLevel.INFO,true);
                // This text must stay equal to Print.rdpFolderError, because callers test for it
                // by substring.
                return "Redirected folder does not exist";
            }
        }

        public static void DataToSharedMacFolder(string pdfstring)
        {
            string printJobFilePath;
            string printJobCreatedFilePath;

            // This probes the share again instead of reusing the caller's result. If the share
            // vanishes meanwhile, the path becomes the error text plus a file name.
            printJobFilePath = ProtocolMonitor.RedirectFolderExist() + @"\" + "pjob.data";
            printJobCreatedFilePath = ProtocolMonitor.RedirectFolderExist() + @"\" + "pjobd.data";

            TWLog.Instance.Debug("DataToSharedMacFolder: ", LogLevel.INFO,true);
            TWLog.Instance.Debug("printJobFilePath: " + printJobFilePath, LogLevel.INFO,true);
            TWLog.Instance.Debug("printJobCreatedFilePath: " + printJobCreatedFilePath, LogLevel.INFO,true);

            // Old files are removed first so the reader never sees a stale "DONE" marker next to
            // new data. A failure here or in the writes below is logged and handed to the caller,
            // so a job that did not reach the share is not taken as delivered.
            try
            {
                if (File.Exists(printJobFilePath))
                    File.Delete(printJobFilePath);

                if (File.Exists(printJobCreatedFilePath))
                    File.Delete(printJobCreatedFilePath);
            }
            catch (Exception e)
            {
                TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO,true);
                TWLog.Instance.Debug("InnerException: " + e.InnerException, LogLevel.INFO,true);
                TWLog.Instance.Debug("StackTrace:" + e.StackTrace, LogLevel.INFO,true);
                throw;
            }


            try
            {
                TWLog.Instance.Debug("WriteAllText: lenght" + pdfstring.Length, LogLevel.INFO,true);
                File.WriteAllText(printJobFilePath, pdfstring);
                // The marker is written only after the data file, so its presence signals that
                // pjob.data is complete.
                File.WriteAllText(printJobCreatedFilePath, "DONE");
            }
            catch (Exception e)
            {
                TWLog.Instance.Debug("InnerException: " + e.InnerException, LogLevel.INFO,true);
                TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO,true);
                TWLog.Instance.Debug("StackTrace:" + e.StackTrace, LogLevel.INFO,true);
                throw;
            }

        }
    }
}

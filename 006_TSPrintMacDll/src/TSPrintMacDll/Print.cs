/*
 * Turns one print job into a single delimited text payload and sends it to the client side. The
 * payload goes to a file pair on a redirected share when one is found, and to the clipboard
 * otherwise. The Printer_Action prefix picks the payload layout. The URL layout carries FileName
 * itself, while the others carry the file's bytes as Base64. After delivery the code may pause for
 * a delay read from the registry. All exceptions, including those DataToSharedMacFolder rethrows,
 * are caught and logged here, so PrintToMac returns normally whether or not the job was sent.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;

using DaldeRex;
using Microsoft.Win32;

namespace TSPrintMacDll         
{
    internal class Print
    {
        const string tsPrintOpenUrl = "TSPrintOpenUrl";
        const string userDefinedPDF = "UserDefinedPDF";
        const string userDefinedDriver = "UserDefinedDriver";
        const string envVariablePrinter = "PRINTER_NAME";

        const string rdpFolderError = "Redirected folder does not exist";

        
        /// <summary>
        /// Static, so it is shared by all calls; each job overwrites it with either a share path or
        /// the error text from RedirectFolderExist.
        /// </summary>
        private static string pathRF;

        public static string RedirectedPath
        {
            get { return pathRF; }
            set { pathRF = value; }
        }

        public static void PrintToMac(PrintSettings setting, string dataJob)
        {
            try
            {
                string pdfstring = "";

                TWLog.Instance.Debug("URL? " + tsPrintOpenUrl, LogLevel.INFO,true);
                // Prefix tests let action strings that carry extra text after the known prefix
                // still select their layout.
                if (!setting.Printer_Action.StartsWith(tsPrintOpenUrl))
                {
                    TWLog.Instance.Debug("PrintToMac", LogLevel.INFO, true);

                    TWLog.Instance.Debug("File  " + setting.FileName, LogLevel.INFO, true);
                    // The whole file is loaded and later Base64-encoded into the payload, which
                    // grows it by a third: a 3000-byte file becomes 4000 characters.
                    BinaryReader reader = new BinaryReader(File.Open(setting.FileName, FileMode.Open));
                    TWLog.Instance.Debug("PrintToMac 1 ", LogLevel.INFO, true);
                    byte[] buffer = PrintUtil.ReadAllBytes(reader);
                    reader.Close();
                    TWLog.Instance.Debug("PrintToMac 2 ", LogLevel.INFO, true);

                    string envPrinter = Environment.GetEnvironmentVariable(envVariablePrinter);
                    if (setting.Printer_Action.StartsWith(userDefinedPDF))
                    {

                        // The log line copies the payload layout but writes the literal word Data
                        // where the Base64 would go, which keeps the log small.
                        TWLog.Instance.Debug("PrintToMac " + userDefinedPDF + "*1!1!1!*" + envPrinter + "*1!1!1!*" + setting.Tray + "*!1!1!1!*" + setting.Duplex + "*!1!1!1!*" + setting.ColorMode + "*!1!1!1!" + setting.Title + "1!1!1!Data" + "1!1!1!" + setting.Collate + "1!1!1!*" + setting.Copies, LogLevel.INFO, true);
                        pdfstring = userDefinedPDF + "*1!1!1!*" + envPrinter + "*1!1!1!*" + setting.Tray + "*!1!1!1!*" + setting.Duplex + "*!1!1!1!*" + setting.ColorMode + "*!1!1!1!" + setting.Title + "1!1!1!" + Convert.ToBase64String(buffer) + "1!1!1!" + setting.Collate + "1!1!1!*" + setting.Copies;
                    }
                    else if (setting.Printer_Action.StartsWith(userDefinedDriver))
                    {
                        
                        TWLog.Instance.Debug("PrintToMac userDefinedDriver", LogLevel.INFO, true);

                        string separator = PrintUtil.GetMACHeaderSeparator();

                        envPrinter = Environment.GetEnvironmentVariable("TSPRINT_PRINTER");
                        // This layout holds only the prefix, the printer from TSPRINT_PRINTER
                        // (replacing the PRINTER_NAME value read above), the alternating separator
                        // and the Base64 data, with no tray, duplex or other options.
                        pdfstring = userDefinedDriver + "1!1!1!*" + envPrinter + "*" + separator+ Convert.ToBase64String(buffer);
                    }
                    else
                    {
                        TWLog.Instance.Debug("PrintToMac " + setting.Printer_Action + "1!1!1!*" + setting.Tray + "*!1!1!1!*" + setting.Duplex + "*!1!1!1!*" + setting.ColorMode + "*!1!1!1!" + setting.Title + "1!1!1!Data" + "1!1!1!" + setting.Collate + "1!1!1!*" + setting.Copies, LogLevel.INFO, true);
                        pdfstring = setting.Printer_Action + "1!1!1!*" + setting.Tray + "*!1!1!1!*" + setting.Duplex + "*!1!1!1!*" + setting.ColorMode + "*!1!1!1!" + setting.Title + "1!1!1!" + Convert.ToBase64String(buffer) + "1!1!1!" + setting.Collate + "1!1!1!*" + setting.Copies;
                    }
                }
                else // Print PDF URL through internet
                {
                    TWLog.Instance.Debug("PrintToMacURL " + setting.Printer_Action + "1!1!1!*" + setting.Tray + "*!1!1!1!*" + setting.Duplex + "*!1!1!1!*" + setting.ColorMode + "*!1!1!1!" + setting.Title + "1!1!1!Data" + "1!1!1!" + setting.Collate + "1!1!1!*" + setting.Copies, LogLevel.INFO, true);
                    // Same layout as the default branch, but FileName goes into the data slot as
                    // text and no file is opened.
                    pdfstring = setting.Printer_Action + "1!1!1!*" + setting.Tray + "*!1!1!1!*" + setting.Duplex + "*!1!1!1!*" + setting.ColorMode + "*!1!1!1!" + setting.Title + "1!1!1!" + setting.FileName + "1!1!1!" + setting.Collate + "1!1!1!*" + setting.Copies;
                }
                
                // Obtain the path that we presume the redirected folder is in
                RedirectedPath = ProtocolMonitor.RedirectFolderExist();
                // RedirectFolderExist returns either a share path or exactly the text held in
                // rdpFolderError, so a Contains test on that text tells the two cases apart.
                if (!RedirectedPath.Contains(rdpFolderError))
                {
                    // Then write the print job to that location
                    ProtocolMonitor.DataToSharedMacFolder(pdfstring);
                }
                else
                {

                    // If there are no shared folder for federated printing
                    // use the clipboard
                    Clipboard.SetDataObject(pdfstring, true, 2, 100);
                }

                TWLog.Instance.Debug("PrintToMac " + RedirectedPath, LogLevel.INFO, true);

                int delay = 0;
                // The delay is in milliseconds; if the registry read succeeds without setting it,
                // the sleep is 0.
                if (PrintUtil.CheckRegDelay(ref delay))
                    Thread.Sleep (delay);
            }
            catch (Exception e)
            {
                 // The exception is logged and not rethrown, so the caller gets no sign of the
                 // failure.
                 TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO, true);
                 TWLog.Instance.Debug("StackTrace:" +e.StackTrace, LogLevel.INFO, true);
            }
        }

    }
}

/*
 * Handles one spooled print job read from Program.envFileName. The first 4096 bytes are scanned
 * for a custom option header and for DSC comments, which fill FileManager's static fields and a
 * '!'-separated string in printProperties. PostScript input is passed to
 * TSPrintConverter.DocumentConverter with Ghostscript arguments to write a PDF, sometimes followed
 * by a pswrite/pdfwrite round trip. Any other input is copied unchanged to the target file.
 * RunGhostScriptDirectly must run first, because it sets the static paths that ConvertJob reads.
 * All state is static, so successive jobs in one process share it.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Collections;
using TSPrintConverter;
using Microsoft.Win32;

namespace lannenor
{
    class GSBridge
    {
        /// <summary>
        /// Holds the first 4096 bytes of the job while the type is detected. After a successful
        /// first conversion it holds the whole job file.
        /// </summary>
        static byte[] tempByte;

        public GSBridge()
        {
        }

        private static char[] complete = new char[200];

        private static String pdfOutputFile = "";

        /// <summary>
        /// Stored by RunGhostScriptDirectly, but the conversion below builds its own paths with
        /// GetPdfmarkPath instead.
        /// </summary>
        private static String gsIncludePath = "";

        private static String targetFile = "";

        /// <summary>
        /// Grows by one record per PostScript job through AppendPrintProperties and is never
        /// cleared in this class.
        /// </summary>
        public static string printProperties = "";
        
        /// <summary>
        /// Entry point for one job. The arguments are stored as gsIncludePath, targetFile (the
        /// plain-copy target and the base for the ".1" and "Properties" names) and pdfOutputFile
        /// (the PDF output path). Any exception from the conversion is logged here and not rethrown.
        /// </summary>
        public static void RunGhostScriptDirectly(String gsIncludePath, String targetFile, String pdfOutputFile)
        {
            // These static fields are shared by every job in the process, so a later call replaces
            // the paths that ConvertJob will read.
            GSBridge.gsIncludePath = gsIncludePath;

            GSBridge.pdfOutputFile = pdfOutputFile;

            GSBridge.targetFile = targetFile;

            try
            {
                ConvertJob();

            }
            catch (Exception reasonPhrase)
            {
                TWLog.Instance.Debug("Message: " + reasonPhrase.Message, LogLevel.INFO, true);

                TWLog.Instance.Debug("StackTrace:" + reasonPhrase.StackTrace, LogLevel.INFO, true);
            }

        }

        /// <summary>
        /// Reads a stream to its end into an exactly sized array, and always closes the stream,
        /// even when reading throws.
        /// </summary>
        public static byte[] ReadToEnd(Stream BenchmarkMethod)
        {
            try
            {
                byte[] criticalClient = new byte[4096];

                int akaID = 0;

                while (true)
                {
                    // Fills only the free part of the buffer, starting at offset akaID, which
                    // counts the bytes read so far.
                    int clientFilter = BenchmarkMethod.Read(criticalClient, akaID, criticalClient.Length - akaID);

                    if (clientFilter <= 0)
                        break;

                    akaID += clientFilter;

                    // When the buffer is full, one extra byte is read to tell a stream that ended
                    // exactly at the boundary from one with more data. Example: 4096 bytes fill
                    // the buffer; if ReadByte gives -1, the next Read asks for 0 bytes, returns 0
                    // and the loop ends.
                    if (akaID == criticalClient.Length)
                    {
                        int directItemsFor = BenchmarkMethod.ReadByte();

                        if (directItemsFor != -1)
                        {
                            // If there is more data, the capacity doubles, for example 4096 to
                            // 8192. The probe byte goes at index 4096 and akaID becomes 4097.
                            byte[] mimeTypes = new byte[criticalClient.Length * 2];

                            Buffer.BlockCopy(criticalClient, 0, mimeTypes, 0, criticalClient.Length);

                            Buffer.SetByte(mimeTypes, akaID, (byte)directItemsFor);

                            criticalClient = mimeTypes;

                            akaID++;
                        }
                    }
                }

                byte[] contigousData = criticalClient;

                // Trims the array to the count actually read. If the data filled the buffer
                // exactly, the buffer is returned without a copy.
                if (criticalClient.Length != akaID)
                {
                    contigousData = new byte[akaID];

                    Buffer.BlockCopy(criticalClient, 0, contigousData, 0, akaID);
                }

                return contigousData;

            }
            finally
            {
                BenchmarkMethod.Close();
            }
        }

        /// <summary>
        /// Detects the job type from its first bytes. It reads the header options when present,
        /// then turns PostScript into PDF or copies any other job unchanged. At the end, the
        /// options are appended to printProperties.
        /// </summary>
        private static void ConvertJob()
        {
            string pageSize = "";

            string inputSlot = "";

            string duplex = "";

            string resolution = "";

            string paperLength = "";

            string pageWidth = "";

            string collate = "";

            string colorMode = "";

            string scale = "";

            string copies = "";

            string username = "";

            string orientation = "";

            int copyNum = 0;

            TWLog.Instance.Debug("Spool process started..", LogLevel.INFO, true);
           
            // Picks a number from 10000 to 999999 to name the temporary .ps file used by the
            // second conversion pass, for example "123456.ps" in the temp folder.
            Random number = new Random();

            int sayi = number.Next(10000, 1000000);

            TWLog.Instance.Debug("Spool process started. Get temp path.", LogLevel.INFO, true);

            String tempPath = Path.GetTempPath();

            TWLog.Instance.Debug("Spool process started. Get temp path: " + tempPath, LogLevel.INFO, true);

            String fileName = tempPath + sayi + ".ps";

            string pipedText = "";
            
            try
            {
                TWLog.Instance.Debug("Spool process started. Read bin file: " + Program.envFileName, LogLevel.INFO, true);

                // Only the first 4096 bytes are read, because type detection and header parsing
                // look only at the start of the job. A shorter file yields fewer bytes.
                using (BinaryReader read = new BinaryReader(File.Open(Program.envFileName, FileMode.Open)))
                {
                    tempByte = read.ReadBytes(4096);
                }
                
                TWLog.Instance.Debug("Read bytes (" + tempByte.Length + ") from file : " + Program.envFileName, LogLevel.INFO, true);

            }
            catch (Exception readError)
            {
                // If the job file cannot be opened, the user is shown the path, whether it exists
                // and its size, and then the process is ended.
                MessageBox.Show("Temporary File could not be created!" + Program.envFileName + " "
                + File.Exists(Program.envFileName).ToString() + " " + new System.IO.FileInfo(Program.envFileName).Length, "TSPrint Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                TWLog.Instance.Debug("Temporary File could not be created!" + Program.envFileName + " "
                + File.Exists(Program.envFileName).ToString() + " " + new System.IO.FileInfo(Program.envFileName).Length, LogLevel.INFO, true);

                Process.GetCurrentProcess().Kill();

                LogFile("OpenStandardInput " + readError.Message);

            }

            // UTF-8 is enough here, because the markers and header lines being searched for are
            // plain ASCII.
            pipedText = Encoding.UTF8.GetString(tempByte);

            Process.GetCurrentProcess().StartInfo.RedirectStandardInput = true;
            
            bool isTSPheader = false;
            
            // The header marker may appear anywhere in the first 4096 bytes, not only at the
            // start.
            if (pipedText.Contains("%%!?!TSPRINTHEADERSTART"))
                isTSPheader = true;

            if (isTSPheader)
            {
                try
                {
                    // Header parsing runs top to bottom and stops at the end marker. A malformed
                    // line throws into the catch below, so the remaining options keep their empty
                    // defaults.
                    System.Collections.Hashtable htTSP = ReadTSPrintHeader(pipedText);

                    // A key missing from the header casts to null, so any of these options can be
                    // null from here on.
                    pageSize = (String)htTSP["PageSize"];

                    inputSlot = (String)htTSP["InputSlot"];

                    duplex = (String)htTSP["Duplex"];

                    resolution = (String)htTSP["Resolution"];

                    paperLength = (String)htTSP["PaperLenght"];

                    pageWidth = (String)htTSP["PageWidth"];

                    collate = (String)htTSP["Collate"];

                    colorMode = (String)htTSP["ColorMode"];

                    scale = (String)htTSP["Scale"];

                    copies = (String)htTSP["Copies"];

                    System.Collections.Hashtable htHeader = ReadDscComments(pipedText);

                    // The user name and orientation come from standard DSC lines such as "%%For:
                    // name" rather than from the custom header.
                    username = (String)htHeader["For"];

                    orientation = (String)htHeader["Orientation"];

                    // A missing or non-numeric Copies value leaves copyNum at 0, so separate
                    // copies are never requested in that case.
                    int.TryParse(copies, out copyNum);

                    // Only the tray number is kept. For example, "Tray2" becomes "2". A slot
                    // without "Tray" leaves FileManager.tray unchanged.
                    if (inputSlot.Contains("Tray"))
                        FileManager.tray = inputSlot.Replace("Tray", "");

                    FileManager.duplex = duplex;

                    FileManager.colorMode = colorMode;

                    FileManager.copies = copies;

                    // Only the exact string "1" counts as collated. Null, "0" or any other value
                    // gives "false".
                    if (collate == "1")
                        FileManager.collate = "true";
                    else
                        FileManager.collate = "false";


                    TWLog.Instance.Debug("Page Size: " + pageSize, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Tray: " + inputSlot, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Duplex: " + duplex, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Resolution: " + resolution, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Paper Length: " + paperLength, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Page Width: " + pageWidth, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Collate: " + collate, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Color Mode: " + colorMode, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Scale: " + scale, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Copies: " + copies, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Username: " + username, LogLevel.INFO, true);

                    TWLog.Instance.Debug("Orientation: " + orientation, LogLevel.INFO, true);

                    TWLog.Instance.Debug("MAC Tray: " + FileManager.tray, LogLevel.INFO, true);

                }
                catch(Exception e)
                {
                    LogFile("SetPrintPriperties" + e.Message);

                    TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO, true);

                    TWLog.Instance.Debug("StackTrace:" + e.StackTrace, LogLevel.INFO, true);
                }
            }
            try
            {

                // From here on, isTSPheader means "treat as PostScript". It is true if the custom
                // header was found or the text begins with the 14-character DSC signature.
                if (pipedText.Length > 14)
                {
                    TWLog.Instance.Debug("Checking if is PS file.", LogLevel.INFO, true);

                    if (pipedText.Substring(0, 14) == "%!PS-Adobe-3.0")
                        isTSPheader = true;
                }
                TWLog.Instance.Debug("Checking if is PS file. Result: " + isTSPheader.ToString(), LogLevel.INFO, true);

                if (isTSPheader)
                {
                    int trimIndex;
                    try
                    {
                        // A header placed before the PostScript signature is dropped from the
                        // text, so the signature starts the string.
                        trimIndex = pipedText.IndexOf("%!PS-Adobe-3.0");

                        pipedText = pipedText.Substring(trimIndex);

                    }
                    catch(Exception e)
                    {
                        LogFile("pipedText.IndexOf(%!PS-Adobe-3.0);" + e.Message);

                        TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO, true);

                        TWLog.Instance.Debug("StackTrace:" + e.StackTrace, LogLevel.INFO, true);
                    }
                    StreamWriter writer;

                    TWLog.Instance.Debug("Starting ps converter...", LogLevel.INFO, true);
                       
                    // Read once and reused by both pdfwrite passes, so both PDFs use the same
                    // quality preset.
                    String PDFSETTINGS = GetPdfSettings();

                    TSPrintConverter.DocumentConverter converter = new TSPrintConverter.DocumentConverter();

                    List<string> parameters = new List<string>();
                    
                    bool success = false;
                    
                    pdfOutputFile = pdfOutputFile.Replace("\"", "");

                    // The rotation switch is added only when pdfcustom.ini enables it. Without it,
                    // the converter uses its default rotation handling.
                    if (IsRotatePageByPage())
                    {
                        parameters.Add("-dAutoRotatePages=/PageByPage");
                    }

                    // NOPAUSE and BATCH make the run finish without waiting for input, and -q
                    // suppresses the startup messages.
                    parameters.Add("-dNOPAUSE");

                    parameters.Add("-q");

                    parameters.Add("-dBATCH");

                    parameters.Add("-dPDFSETTINGS=/" + PDFSETTINGS + "");

                    // Limits the PDF to version 1.3 features.
                    parameters.Add("-dCompatibilityLevel=1.3");

                    // Separate copies are requested only for an uncollated job of more than one
                    // copy. collate is null when the header has no Collate entry.
                    if (copyNum > 1 && collate != null && collate.Trim().Equals("0"))
                    {
                         parameters.Add("-dDoNumCopies");
                    }

                    parameters.Add("-sDEVICE=pdfwrite");

                    // The PDF path comes from the caller, with its double quotes already stripped.
                    parameters.Add("-sOutputFile=" + pdfOutputFile);

                    parameters.Add("-f");

                    // The converter reads the whole original job file, not the 4096 bytes examined
                    // above.
                    parameters.Add(Program.envFileName);

                    // pdfmarks.txt from the install folder is processed after the job, so the
                    // marks it holds apply to the finished PDF.
                    parameters.Add(GetPdfmarkPath("") + "pdfmarks.txt");

                    TWLog.Instance.Debug("TSPrintConverter paramaters:", LogLevel.INFO, true);

                    TWLog.Instance.Debug("Out: " + pdfOutputFile, LogLevel.INFO, true);

                    TWLog.Instance.Debug("In: " + Program.envFileName, LogLevel.INFO, true);
                    
                    // success is set by the converter. When it stays false, no exception is thrown
                    // and the properties are still appended below.
                    converter.Start(parameters.ToArray(), ref success);

                    TWLog.Instance.Debug("TSPrintConverter start executed...", LogLevel.INFO, true);

                    if (success == true)
                    {
                        // The full file is reread, because the marker may lie beyond the first
                        // 4096 bytes.
                        tempByte = File.ReadAllBytes(Program.envFileName);

                        // One character a byte, so binary data comes back unchanged when written.
                        pipedText = Encoding.GetEncoding(28591).GetString(tempByte);

                        // When this marker is present, a fixed 584-character span starting 23
                        // characters before it is cut out. The result is then converted to
                        // PostScript and back to PDF, overwriting the first PDF at pdfOutputFile.
                        // A marker fewer than 23 characters from the start makes Remove throw, and
                        // the properties step is skipped.
                        if (pipedText.Contains("54dc5232e897cbaaa7584b7da7c23a6c59e7451851159cdbf40334cc2600"))
                        {
                            int indexOfCloseDict = pipedText.IndexOf("54dc5232e897cbaaa7584b7da7c23a6c59e7451851159cdbf40334cc260");

                            pipedText = pipedText.Remove(indexOfCloseDict - 23, 584);

                            // The edited text is written back one byte a character. This file is
                            // the input to the pswrite pass.
                            writer = new StreamWriter(fileName, false, Encoding.GetEncoding(28591));

                            writer.Write(pipedText);

                            writer.Close();

                            // Quotes are stripped so that targetFile + "1" forms a usable path for
                            // the intermediate PostScript file.
                            targetFile = targetFile.Replace("\"", "");

                            TWLog.Instance.Debug("TSPrintConverter start executed (1)...", LogLevel.INFO, true);

                            TWLog.Instance.Debug("Out: " + targetFile + "1", LogLevel.INFO, true);

                            TWLog.Instance.Debug("In: " + fileName, LogLevel.INFO, true);

                            parameters.Clear();

                            parameters.Add("-dBATCH");

                            parameters.Add("-dNOPAUSE");

                            parameters.Add("-q");

                            // The intermediate pass writes PostScript to targetFile with "1"
                            // appended. That file is then the input of the final pdfwrite pass.
                            parameters.Add("-sDEVICE=pswrite");

                            parameters.Add("-sOutputFile=" + targetFile + "1");

                            parameters.Add(fileName);

                            converter.Start(parameters.ToArray(), ref success);

                            TWLog.Instance.Debug("TSPrintConverter start executed (2)...", LogLevel.INFO, true);

                            TWLog.Instance.Debug("Out: " + pdfOutputFile, LogLevel.INFO, true);

                            TWLog.Instance.Debug("In: " + targetFile + "1", LogLevel.INFO, true);

                            parameters.Clear();

                            if (IsRotatePageByPage())
                            {
                                parameters.Add("-dAutoRotatePages=/PageByPage");
                            }

                            parameters.Add("-dPDFSETTINGS=/" + PDFSETTINGS + "");

                            parameters.Add("-dCompatibilityLevel=1.3");

                            parameters.Add("-dBATCH");

                            parameters.Add("-dNOPAUSE");

                            parameters.Add("-q");

                            // The same copy rule as the first pass: more than one copy and Collate
                            // exactly "0" after trimming.
                            if (copyNum > 1 && collate != null && collate.Trim().Equals("0"))
                            {
                                parameters.Add("-dDoNumCopies");
                            }

                            parameters.Add("-sDEVICE=pdfwrite");

                            // Same output path as the first pass, so this PDF replaces the first
                            // one.
                            parameters.Add("-sOutputFile=" + pdfOutputFile);

                            parameters.Add("-f");

                            parameters.Add(targetFile + "1");

                            parameters.Add(GetPdfmarkPath("") + "pdfmarks.txt");

                            converter.Start(parameters.ToArray(), ref success);

                            // Both intermediate files are removed once the final PDF has been
                            // written.
                            File.Delete(targetFile + "1");

                            File.Delete(fileName);
                        }
                    }

                    TWLog.Instance.Debug("Deleting ps file: " + fileName, LogLevel.INFO, true);

                    // Deleting a file that does not exist does not throw, so this is harmless when
                    // no second pass ran.
                    File.Delete(fileName);

                    // Runs whether or not the conversion succeeded. The "Properties" path argument
                    // is built here but not used in the method body.
                    AppendPrintProperties(targetFile + "Properties", pageSize, duplex, inputSlot, resolution, orientation, colorMode, pageWidth, paperLength, copies, collate);

                }
                else
                {
                    try
                    {

                        // The old target is deleted first because File.Copy without overwrite
                        // throws if the destination exists.
                        File.Delete(targetFile);

                        File.Copy(Program.envFileName, targetFile);

                        TWLog.Instance.Debug("Copy file " + Program.envFileName + " to " + targetFile, LogLevel.INFO, true);
                    }
                    catch (Exception e)
                    {
                        TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO, true);

                        TWLog.Instance.Debug("StackTrace:" + e.StackTrace, LogLevel.INFO, true);
                    }
                }

            }
            catch (Exception e)
            {
                TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO, true);

                TWLog.Instance.Debug("StackTrace:" + e.StackTrace, LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Maps the PDFQuality registry value to a pdfwrite preset: Lowest to screen, Low to
        /// default, High to printer, and Highest to prepress.
        /// </summary>
        private static String GetPdfSettings()
        {
            string pdfQuality = "Highest";

            try
            {
                    // Opened read-only under HKLM. A null key leaves the default "Highest".
                    RegistryKey readBenchMarker = Registry.LocalMachine.OpenSubKey(@"Software\QuaroRio\TSPrint", false);

                    if (readBenchMarker != null)
                        pdfQuality = (string)readBenchMarker.GetValue("PDFQuality");
               
                    readBenchMarker.Close(); 

                    // A value with no matching case, including null, falls through to the prepress
                    // return below.
                    switch (pdfQuality)
                    {
                        case "Lowest":
                        {
                            return "screen";
                        }
                        case "Low":
                        {
                            return "default";
                        }
                        case "High":
                        {
                            return "printer";
                        }
                        case "Highest":
                        {
                           return "prepress";
                        }
                    }
                
            }
            catch (Exception e)
            {
                // Any registry failure is logged, and the method then returns the prepress
                // default.
                TWLog.Instance.Debug("Exception while reading PDFQuality registry value, message: " + e.Message, LogLevel.INFO, true);
            }

            return "prepress";
        }

        /// <summary>
        /// Builds a table from lines in the "%%!?!key=value" form, reading from the top of the text
        /// until a line starts with the end marker.
        /// </summary>
        private static System.Collections.Hashtable ReadTSPrintHeader(String pipedText)
        {
            System.Collections.Hashtable htTSP = new System.Collections.Hashtable();

            System.IO.StringReader r = new System.IO.StringReader(pipedText);

            String fLine;

            while ((fLine = r.ReadLine()) != null)
            {
                if (fLine.StartsWith("%%!?!TSPRINTHEADEREND"))
                    break;

                // Every line other than the start marker is parsed, so a line above the start
                // marker is also treated as a key=value pair.
                if (!fLine.StartsWith("%%!?!TSPRINTHEADERSTART"))
                {
                    // Drops the 5-character "%%!?!" prefix. For example, "%%!?!Copies=2" becomes
                    // "Copies=2", giving the key "Copies" and the value "2".
                    fLine = fLine.Substring(5, fLine.Length - 5);

                    // A line without '=' gives IndexOf of -1, and Substring throws. This is
                    // outside the inner try, so parsing stops and the exception reaches
                    // ConvertJob.
                    String key = fLine.Substring(0, fLine.IndexOf('='));

                    String value = fLine.Substring(fLine.IndexOf("=") + 1, fLine.Length - (fLine.IndexOf("=") + 1));

                    try
                    {
                        // Hashtable.Add throws on a duplicate key, so the first value for a key is
                        // kept and later ones are only logged.
                        htTSP.Add(key, value);
                    }
                    catch (Exception more)
                    {
                        TWLog.Instance.Debug("Message: " + more.Message, LogLevel.INFO, true);

                        TWLog.Instance.Debug("StackTrace:" + more.StackTrace, LogLevel.INFO, true);

                    }
                }
            }
            return htTSP;
        }

        /// <summary>
        /// Collects DSC comments of the form "%%Key: value", with the key and value trimmed, until
        /// "%%EndComments". Custom header lines starting "%%!?!" are skipped.
        /// </summary>
        private static System.Collections.Hashtable ReadDscComments(String pipedText)
        {
            System.Collections.Hashtable htHeader = new System.Collections.Hashtable();

            System.IO.StringReader h = new System.IO.StringReader(pipedText);

            String hLine;

            while ((hLine = h.ReadLine()) != null)
            {
                if (!hLine.StartsWith("%%!?!"))
                {
                    if (hLine.StartsWith("%%EndComments"))
                        break;

                    // Requiring ':' filters out bare comments such as "%%EndProlog", which would
                    // otherwise break the split below.
                    if (hLine.StartsWith("%%") && hLine.Contains(":"))
                    {
                        hLine = hLine.Substring(2, hLine.Length - 2);

                        // The split is at the first colon, so a value may itself contain colons.
                        // For example, "%%Title: a:b" gives key "Title" and value "a:b".
                        String key = hLine.Substring(0, hLine.IndexOf(':'));

                        String value = hLine.Substring(hLine.IndexOf(":") + 1, hLine.Length - (hLine.IndexOf(":") + 1));

                        try
                        {
                            // As with the header table, a repeated key keeps its first value.
                            htHeader.Add(key.Trim(), value.Trim());
                        }
                        catch (Exception more)
                        {

                            TWLog.Instance.Debug("Message: " + more.Message, LogLevel.INFO, true);

                            TWLog.Instance.Debug("StackTrace:" + more.StackTrace, LogLevel.INFO, true);
                        }

                    }
                }
            }
            return htHeader;
        }

        /// <summary>
        /// Returns the install folder with a trailing backslash, followed by fileName. Passing ""
        /// gives the folder itself, ready for "pdfmarks.txt" to be appended.
        /// </summary>
        public static String GetPdfmarkPath(String fileName)
        {
            // This variable exists only on 64-bit Windows. When it is null, the plain Program
            // Files folder is used.
            string programFilesx86 = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            if (programFilesx86 == null)
            {
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).ToString() + "\\QuaroRio\\TSPrint Server\\" + fileName;
            }
            
            return programFilesx86 + "\\QuaroRio\\TSPrint Server\\" + fileName;
        }

        private static void LogFile(String Message)
        {

        }

        /// <summary>
        /// Appends ten '!'-separated fields to printProperties in the order sides, orientation,
        /// pageSize, resolution, inputslot, colorMode, copies, paperLength, pageWidth, collate. Six
        /// empty fields follow, one per trailing "!". Null values become empty fields. For example:
        /// "2!Portrait!A4!600!Tray1!Color!1!!!1!!!!!!". The static field is never reset here, so
        /// each job appends to what earlier jobs left.
        /// </summary>
        private static void AppendPrintProperties(String originalFileName, String pageSize, String sides, String inputslot, String resolution, String orientation, String colorMode, String pageWidth, String paperLength, String copies, string collate)
        {
            try
            {
                // The first field has no leading separator, and each later field adds "!" before
                // itself. This keeps exactly ten value fields before the six trailing separators.
                GSBridge.printProperties = GSBridge.printProperties + sides;

                GSBridge.printProperties = GSBridge.printProperties + "!" + orientation;

                GSBridge.printProperties = GSBridge.printProperties + "!" + pageSize;

                GSBridge.printProperties = GSBridge.printProperties + "!" + resolution;

                GSBridge.printProperties = GSBridge.printProperties + "!" + inputslot;

                GSBridge.printProperties = GSBridge.printProperties + "!" + colorMode;

                GSBridge.printProperties = GSBridge.printProperties + "!" + copies;

                GSBridge.printProperties = GSBridge.printProperties + "!" + paperLength;

                GSBridge.printProperties = GSBridge.printProperties + "!" + pageWidth;

                GSBridge.printProperties = GSBridge.printProperties + "!" + collate;

                GSBridge.printProperties = GSBridge.printProperties + "!";

                GSBridge.printProperties = GSBridge.printProperties + "!";

                GSBridge.printProperties = GSBridge.printProperties + "!";
                
                GSBridge.printProperties = GSBridge.printProperties + "!";
                
                GSBridge.printProperties = GSBridge.printProperties + "!";

                GSBridge.printProperties = GSBridge.printProperties + "!";
                
                
            }
            catch (Exception e)
            {
                LogFile("SetPrintPripertiesInside " + e.Message);

                TWLog.Instance.Debug("Message: " + e.Message, LogLevel.INFO, true);

                TWLog.Instance.Debug("StackTrace:" + e.StackTrace, LogLevel.INFO, true);
            }

        }

        /// <summary>
        /// Reads RotatePageByPage from the Settings section of pdfcustom.ini in the install folder,
        /// with an empty default.
        /// </summary>
        private static bool IsRotatePageByPage()
        {
                 
            try
            {
                string iniPath = GetPdfmarkPath("pdfcustom.ini");

                if (System.IO.File.Exists(iniPath))
                {
                    FlpFile iniUtilClass = new FlpFile(iniPath);
                  
                    string rotatePageByPage = iniUtilClass.GetValue("Settings", "RotatePageByPage", "");
                   
                    // The match is case-sensitive and by substring, so "True" and "IsTrue" enable
                    // rotation but "true" does not.
                    if (rotatePageByPage != null && rotatePageByPage.Contains("True"))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                TWLog.Instance.Debug("IsRotatePageByPage -> Message: " + e.Message, LogLevel.INFO, true);

                TWLog.Instance.Debug("IsRotatePageByPage -> StackTrace:" + e.StackTrace, LogLevel.INFO, true);
            }

            // A missing ini file, a missing value or a read error all leave rotation off.
            return false;
        }
    }

}//Namespace

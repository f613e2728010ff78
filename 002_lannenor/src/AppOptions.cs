/*
 * Receives a print job's spool data, either from a printer queue read on a worker thread or from a
 * named pipe, appends it to a temporary file, and forwards the job to a remote client through
 * ConfigLoader. The reader callbacks append to the file through _writeStream while the processing
 * code reads it through _readStream, polling until a callback flags the end of data; two
 * AutoResetEvents and the _spoolReadCompleted flag carry that end signal between threads. The EMF
 * path walks the file record by record and sends the session settings once. It then ships each
 * page after optional JPEG and SevenZip compression, along with any fonts the client lacks, and
 * holds one page back so the first, middle, last or single message can be chosen. XPS data and raw
 * jobs go out as whole files instead. For pipe input, SetTSPrintDriverVariables must run before
 * processing; both processing methods delete the spool file when done, and the EMF path also
 * deletes the printer job.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SevenZip;

namespace lannenor
{
    /// <summary>
    /// The spool file path, both streams, the end signals and the pending page queue are instance
    /// fields shared between the reader thread and the processing method, so one instance follows
    /// one job's data through reading and forwarding.
    /// </summary>
    class AppOptions
    {
        private const int activeKeywords = 8;
        /// <summary>
        /// Set by LoadRegistrySettings at the start of EMF processing; when on, each page is
        /// re-encoded by CompressEmf at _jpegCompressionQuality before zip compression.
        /// </summary>
        private bool _jpegCompression;
        /// <summary>
        /// When on, each page's EMF bytes are also left in the temp folder under a GUID name, and
        /// the JPEG step's temp files are not deleted.
        /// </summary>
        private bool _keepEmfFile;
        /// <summary>
        /// When on, the finished spool file is copied to a fixed name in the temp folder before the
        /// job is cleared.
        /// </summary>
        private bool _saveSpoolCopy;
        /// <summary>
        /// Written by the reader callbacks, or by the printer reader's exception handler, on
        /// another thread, and polled by the EMF read loop; the loop only stops on it once no
        /// unread bytes remain.
        /// </summary>
        private bool _spoolReadCompleted;
        /// <summary>
        /// Chooses the input source: true means a pipe reader started by SetTSPrintDriverVariables,
        /// false means a printer-queue reader started inside ProcessTSPrintEMF.
        /// </summary>
        private bool _isSpoolerJob;
        /// <summary>
        /// Append-only writer used by the callbacks; it shares the file for reading so _readStream
        /// can follow it while data is still arriving.
        /// </summary>
        private FileStream _writeStream;
        /// <summary>
        /// Second handle on the same file, opened with FileShare.ReadWrite so it can coexist with
        /// the open writer; only ProcessTSPrintEMF opens it, so other paths may find it null when
        /// closing.
        /// </summary>
        private FileStream _readStream;
        /// <summary>
        /// Holds the path of the one compressed page not yet sent; each later page dequeues the
        /// previous path before enqueuing its own, so the count never exceeds one.
        /// </summary>
        private Queue _metafileQueue = new Queue();

        /// <summary>
        /// Default when the registry gives no usable value; ZipCompression only overrides it on
        /// exactly "1" or "0".
        /// </summary>
        private bool _zipCompression = true;
        /// <summary>
        /// This and _zipCompressionType are passed as they are to CompressToFile, which maps
        /// unknown strings to Fast and Lzma.
        /// </summary>
        private string _zipCompressionLevel = "Fast";
        private string _zipCompressionType = "Lzma";
        /// <summary>
        /// Passed to CompressEmf; LoadRegistrySettings replaces it with any integer found in
        /// JpegCompressionQuality and uses 50 when that text does not parse.
        /// </summary>
        private int _jpegCompressionQuality = 50;
        /// <summary>
        /// The mode string checked throughout ProcessTSPrintEMF selects a mapped-printer mode: the
        /// client printer comes from LocalPrinterName, SetPaperSize is skipped, and later devmode
        /// changes are forwarded.
        /// </summary>
        private string _printerMode = "TSPrintEMF";
        /// <summary>
        /// Empty until SetTSPrintDriverVariables or ProcessTSPrintEMF creates the GUID-named temp
        /// file.
        /// </summary>
        private string _spoolFile = "";
        /// <summary>
        /// Signalled when the end of spool data arrives from either reader, or when the printer
        /// reader fails; the XPS branch waits on it before handing the file over.
        /// </summary>
        private EventWaitHandle _gotReadSpoolComplete = new AutoResetEvent(false);
        /// <summary>
        /// Signalled only by PipeDataReceived. As an AutoResetEvent, one Set releases one WaitOne,
        /// so only one of the methods waiting on it passes per end-of-data signal.
        /// </summary>
        private EventWaitHandle _readSpoolComplete = new AutoResetEvent(false);
        /// <summary>
        /// Shared compressor; CompressToFile sets its level, method and FastCompression again
        /// before every use.
        /// </summary>
        private SevenZipCompressor _compressor = new SevenZipCompressor();
        /// <summary>
        /// Font structures already sent by this instance, so a font used on several pages goes out
        /// once; checked by IsFontSent.
        /// </summary>
        private List<IconTree.OptionsService> _sentFontsToClient = new List<IconTree.OptionsService>();

        public AppOptions(string printerMode, bool isSpoolerJob)
        {
            _printerMode = printerMode;
            _isSpoolerJob = isSpoolerJob;
        }

        private AppOptions()
        { }

        /// <summary>
        /// Native pipe reader: it receives the pipe name and delivers each block of data to the
        /// callback, which treats a negative size as the end of data.
        /// </summary>
        [DllImport("PrintHelper.dll", EntryPoint = "ReadSpoolFileFromPP")]
        public static extern void ReadSpoolFileFromPP(StringBuilder pipeName, PackageTable callback);

        /// <summary>
        /// StdCall callback signature for the native pipe reader: a pointer to the received bytes
        /// and their count.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PackageTable(IntPtr value, int size);

        /// <summary>
        /// Runs on the worker thread started by ProcessTSPrintEMF; both arguments must be strings
        /// and jobId must parse as an int, or the cast or parse throws into the catch below.
        /// </summary>
        private void ReadSpoolFromPrinter(object printer, object jobId)
        {
            try
            {
                // The delegate feeds each received block to SpoolDataReceived, which appends it to
                // _writeStream.
                NativeMethods.SpoolDataCallback tableInfo = new NativeMethods.SpoolDataCallback(this.SpoolDataReceived);
                StringBuilder printerName = new StringBuilder();
                printerName.Append((string)printer);
                NativeMethods.ReadSpoolFile(printerName, int.Parse((string)jobId), tableInfo);
            }
            catch (Exception ex)
            {
                // Signals the end on failure so the EMF read loop, which polls
                // _spoolReadCompleted, and the XPS branch, which waits on _gotReadSpoolComplete,
                // stop waiting for data that will not come; _readSpoolComplete is not set here.
                _gotReadSpoolComplete.Set();
                _spoolReadCompleted = true;
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        //synchronous method
        private void ClearPrintJob(int jobId, string printerName)
        {
            try
            {
                // Removes the job from the printer queue first, which can take up to 6 seconds,
                // then closes both streams; if a close throws, the catch logs it and the file
                // delete below still runs.
                DeleteEMFSpoolFiles(jobId, printerName);

                _spoolReadCompleted = true;

                _writeStream.Close();
                _readStream.Close();

            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("ClearPrintJob -> Exception message: " + ex.Message, LogLevel.INFO, true);
            }

            try
            {
                // In its own try so the file is deleted even when closing a stream failed above; a
                // failure here is ignored, and ProcessTSPrintEMF's finally block tries the delete
                // again.
                File.Delete(_spoolFile);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Static and independent of instance state: opens the printer, then repeats up to 30 times
        /// asking for the job's level-1 size and requesting deletion while that size is above zero.
        /// A printer that cannot be opened is only logged, and any exception is caught and logged.
        /// </summary>
        public static void DeleteEMFSpoolFiles(int jobId, string printerName)
        {
            try
            {
                TWLog.Instance.Debug("PrinterSpoolHandler -> ClearPrinterJobFromQueue called for job " + jobId + " on " + printerName + ".", LogLevel.INFO, true);

                IntPtr printerHandle = IntPtr.Zero;

                NativeMethods.PrinterDefaults defaults = new NativeMethods.PrinterDefaults();

                if (NativeMethods.OpenPrinter(printerName, out printerHandle, ref defaults))
                {
                    for (int i = 1; i <= 30; i++)
                    {
                        int jobSize = 0;
                        // Called with no buffer only to learn the required size; zero or less
                        // means the job is no longer found, which ends the loop.
                        NativeMethods.GetJob(printerHandle, jobId, 1, IntPtr.Zero, 0, out jobSize);
                        if (jobSize <= 0)
                            break;

                        bool bSetJob = NativeMethods.SetJob(printerHandle, jobId, 0, IntPtr.Zero, NativeMethods.JobControl.Delete);
                        TWLog.Instance.Debug("PrinterSpoolHandler -> ClearPrinterJobFromQueue called (" + i + ") for job " + jobId + " on " + printerName + ", set job delete: " + Marshal.GetLastWin32Error() + ", bSetJob: " + bSetJob.ToString() + ", jobSize: " + jobSize, LogLevel.INFO, true);
                        // Pauses 200 ms between attempts, so 30 attempts span at most 30 × 200 ms
                        // = 6 seconds.
                        Thread.Sleep(200);
                    }

                    //remember to close printer
                    NativeMethods.ClosePrinter(printerHandle);
                }
                else
                    TWLog.Instance.Debug("PrinterSpoolHandler -> Unable to open printer for job " + jobId + " on " + printerName + ".", LogLevel.INFO, true);
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("ClearPrinterJobFromQueue -> Exception message: " + ex.Message, LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Runs on the thread started by SetTSPrintDriverVariables, and the native call delivers
        /// data to PipeDataReceived. If it throws, only a message box is shown: neither end event
        /// is set and _spoolReadCompleted stays false.
        /// </summary>
        private void ReadSpoolFromPipe(object pipeName)
        {
            try
            {
                PackageTable tableInfo = new PackageTable(this.PipeDataReceived);//callback;

                StringBuilder printerName = new StringBuilder();
                printerName.Append((string)pipeName);
                ReadSpoolFileFromPP(printerName, tableInfo);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }


        /// <summary>
        /// Waits for the pipe reader's end signal, closes both streams and returns the path of the
        /// complete spool file. The empty catch also absorbs a _readStream that was never opened,
        /// after _writeStream has already been closed.
        /// </summary>
        internal string PerformNormalIOAndEnvAction()
        {
            _readSpoolComplete.WaitOne();
            try
            {
                _writeStream.Close();
                _readStream.Close();
            }
            catch (Exception) { }

            return _spoolFile;
        }

        /// <summary>
        /// Call before processing on an instance built with isSpoolerJob true; with false it does
        /// nothing.
        /// </summary>
        public void SetTSPrintDriverVariables()
        {
            // Only in pipe mode is the spool file created and the reader started here. The
            // processing method skips those steps when _isSpoolerJob is set.
            if (_isSpoolerJob)
            {
                string tempFile = Guid.NewGuid().ToString();
                // A GUID name gives a new file on each call, so FileMode.Append creates it empty.
                _spoolFile = Path.GetTempPath() + "\\" + tempFile + ".tsp";

                // Opened before the reader thread starts so PipeDataReceived has a writer from its
                // first callback on.
                _writeStream = new FileStream(_spoolFile, FileMode.Append, FileAccess.Write, FileShare.Read);

                _spoolReadCompleted = false;

                TWLog.Instance.Debug("Read from printer -> starting native read spool thread", LogLevel.INFO, true);
                // The pipe name is the local pipe prefix plus the SPOOL_ID environment variable;
                // when that variable is unset, the concatenation treats it as empty and the name
                // ends at the underscore.
                string pipeName = "\\\\.\\pipe\\tsprintpp_" + Environment.GetEnvironmentVariable("SPOOL_ID");
                // The lambda passes pipeName as object to match ReadSpoolFromPipe; the thread is a
                // foreground thread by default, so it keeps the process alive until the native
                // read returns.
                Thread readThread = new Thread(new ThreadStart(() => ReadSpoolFromPipe((object)pipeName)));
                readThread.Start();
                TWLog.Instance.Debug("Read from printer -> native read spool thread started", LogLevel.INFO, true);
            }
        }


        /// <summary>
        /// Forwards a raw job: waits for the pipe reader to finish, then sends the whole file to
        /// the client, or hands it over through FileManager as a .txt for older clients. Of its
        /// parameters only printerName, documentName and sessionId are read.
        /// SetTSPrintDriverVariables must have started the pipe reader, since only PipeDataReceived
        /// sets _readSpoolComplete.
        /// </summary>
        internal void ProcessTSPrintRDR(string printerName, string networkPrinterName, string jobId, string documentName, string devModeFile, string spoolFilePath, int sessionId)
        {
            try
            {
                TWLog.Instance.Debug("Processing raw job started.", LogLevel.INFO, true);

                _readSpoolComplete.WaitOne();


                // Sanitised first because the name becomes part of a file name in the older-client
                // branch.
                documentName = Program.GetSafeFilename(documentName);

                try
                {
                    // This method never opens _readStream, so its Close may throw; the empty catch
                    // absorbs that after _writeStream is closed, and the file is then complete for
                    // reading below.
                    _writeStream.Close();
                    _readStream.Close();
                }
                catch (Exception) { }


                // Loads the client connection for this session; the finally block unloads it on
                // every exit from this try.
                ConfigLoader.LoadInstance(sessionId, 3);
                string clientVersion = ConfigLoader.GetInstance().GetClientVersion();

                TWLog.Instance.Debug("Read from printer -> TSPrint Client version: " + clientVersion, LogLevel.INFO, true);

                // new Version throws on a version text it cannot parse; that lands in the catch
                // below and nothing is sent.
                if (new Version(clientVersion) >= new Version("2.0.7.9"))
                {
                    //client version 2.0.7.9 and newer
                    int jobID = new Random().Next(0, 100);
                    // The job id is the second, millisecond and a random 0–99 written one after
                    // another as digits and parsed: second 7, millisecond 45, random 12 give
                    // "74512", i.e. 74512. The longest text, 59, 999 and 99, is 5999999, which
                    // fits an int.
                    jobID = int.Parse(DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + jobID);

                    // The token is the ASCII bytes of FileManager.GetVersionAndHash() and goes out
                    // before any job data.
                    byte[] userToken = Encoding.ASCII.GetBytes(FileManager.GetVersionAndHash());
                    ConfigLoader.GetInstance().SendUserToken(jobID, userToken);

                    ConfigLoader.GetInstance().SetPrinterFunction(jobID, printerName, GetPrinterType(printerName), SolutionOptions.RawJob);

                    //send job name
                    TWLog.Instance.Debug("Read from printer -> sending document name to client", LogLevel.INFO, true);
                    // Encoding.ASCII replaces every non-ASCII character with '?', so such names
                    // reach the client altered.
                    byte[] docName = Encoding.ASCII.GetBytes(documentName);
                    ConfigLoader.GetInstance().SetDocumentName(jobID, docName, SolutionOptions.RawJob);

                    //send raw job to client
                    byte[] rawSpool = File.ReadAllBytes(_spoolFile);
                    // The whole spool file is read into memory and sent as one message, so its
                    // length equals the file size logged below.
                    ConfigLoader.GetInstance().SendRawJob(jobID, rawSpool);
                    TWLog.Instance.Debug("Read from printer -> sent raw job, length: " + rawSpool.Length, LogLevel.INFO, true);
                }
                else
                {
                    //client version 2.0.7.8 and older - compatibility
                    switch (GetPrinterType(printerName))
                    {
                        // GetPrinterType only returns 1, 2 or 3, so each job takes one of these
                        // cases: send a mode command, then launch the file under the document name
                        // with a .txt extension.
                        case 1:
                            FileManager.SendCommand("defaulttext", "49#6%$9$3!1#%");
                            FileManager.LaunchIO(_spoolFile, documentName + ".txt");
                            break;
                        case 2:
                            FileManager.SendCommand("printdialogtext", "49#6%$9$3!1#%");
                            FileManager.LaunchIO(_spoolFile, documentName + ".txt");
                            break;
                        case 3:
                            // The printer name is appended directly to the command word, with no
                            // separator.
                            FileManager.SendCommand("userdefinedtextter" + printerName, "49#6%$9$3!1#%");
                            FileManager.LaunchIO(_spoolFile, documentName + ".txt");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad version text or a failed send, is only logged; the
                // spool file is still deleted below.
                TWLog.Instance.Debug("Exception while processing raw job. Message: " + ex.Message, LogLevel.INFO, true);
            }
            finally
            {
                try
                {
                    // Unloaded in finally so the client connection is released whether sending
                    // succeeded or not.
                    ConfigLoader.UnloadInstance();
                }
                catch (Exception) { }
            }

            try
            {
                // Runs after the try/finally, so the spool file is removed after success and after
                // a logged failure alike; a failed delete is only logged.
                File.Delete(_spoolFile);
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("Exception while deleting raw job file. Message: " + ex.Message, LogLevel.INFO, true);
            }

            TWLog.Instance.Debug("Processing raw job completed.", LogLevel.INFO, true);
        }

        /// <summary>
        /// Reads the spool file record by record while a reader fills it, forwarding EMF pages,
        /// fonts and devmode data, or the whole file if it turns out to be XPS. Each record starts
        /// with an 8-byte header: a 4-byte type and a 4-byte body size. The method ends by clearing
        /// the printer job. The finally block closes both streams, unloads the client connection
        /// and deletes the spool file on every exit from the try.
        /// </summary>
        public unsafe void ProcessTSPrintEMF(string printerName, string networkPrinterName, string jobId, string documentName, string devModeFile, string spoolFilePath, int sessionId)
        {
            TWLog.Instance.Debug("Read from printer -> Printer name: " + printerName + ", Job ID: " + jobId + ", Document name: " + documentName + ", DevMode file: " + devModeFile, LogLevel.INFO, true);
            // Captured from the first DevMode record that arrives while it is still empty and at
            // most one page has been read; it stays empty if none does.
            byte[] devModeFromPrinter = new byte[0];
            int jobID;
            // Set when the first page is queued; that page is only sent once a second page or the
            // end of data decides between the first and single messages.
            bool sentFirstToClient;
            // Set once a first or single message has gone out; later pages then use the middle and
            // last messages.
            bool sentFileToClient;
            bool isXPS;
            // Set right after the session setup on the first full header, so the setup runs once
            // even when that header is re-read after a seek back.
            bool sentSizeInChars;
            // Filled from the client during setup and used by SendFonts to skip fonts the client
            // already has.
            string clientFontList;
            if (!this._isSpoolerJob)
            {
                string tempFile = Guid.NewGuid().ToString();
                _spoolFile = Path.GetTempPath() + "\\" + tempFile + ".tsp";

                _writeStream = new FileStream(_spoolFile, FileMode.Append, FileAccess.Write, FileShare.Read);

            }

            // Opened in both modes; in pipe mode it relies on _spoolFile from
            // SetTSPrintDriverVariables, and an empty path makes this constructor throw. It sits
            // outside the try, so such a failure reaches the caller without the cleanup in
            // finally.
            _readStream = new FileStream(_spoolFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);


            if (!this._isSpoolerJob)
            {
                // Reset before the reader starts so the loop below cannot take a leftover true for
                // the end of this job's data.
                this._spoolReadCompleted = false;

                TWLog.Instance.Debug("Read from printer -> starting native read spool thread", LogLevel.INFO, true);
                // The reader begins filling the file while this thread goes on to parse it; the
                // two meet only through the file and the end signals.
                Thread readThread = new Thread(new ThreadStart(() => ReadSpoolFromPrinter((object)printerName, (object)jobId)));
                readThread.Start();
                TWLog.Instance.Debug("Read from printer -> native read spool thread started", LogLevel.INFO, true);
            }



            jobID = new Random().Next(0, 100);
            // Built as in ProcessTSPrintRDR: second 30, millisecond 120 and random 5 give 301205.
            jobID = int.Parse(DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + jobID);

            sentFirstToClient = false;
            sentFileToClient = false;
            isXPS = false;
            sentSizeInChars = false;
            clientFontList = "";

            try
            {
                TWLog.Instance.Debug("Read from printer -> loading registry settings", LogLevel.INFO, true);
                // Loads the compression, logging and keep-EMF switches before the first page; with
                // no registry key the field defaults stay.
                LoadRegistrySettings();

                NativeMethods.HelperCode type = NativeMethods.HelperCode.Code0;
                int size = 0;
                // Counts MetafileData records, including those with a faked size; the DevMode
                // handling and the final log use it.
                int pageCount = 0;

                TWLog.Instance.Debug("Read from printer -> started reading spool file", LogLevel.INFO, true);

                while (true)
                {
                    // Stops once every written byte has been consumed and a reader has flagged the
                    // end; while the reader is still running, reaching the end only leads to the
                    // short-read wait below.
                    if (_readStream.Position >= _readStream.Length && this._spoolReadCompleted)
                        break;

                    byte[] iTypeAndSize = new byte[8];
                    int bytesRead = _readStream.Read(iTypeAndSize, 0, iTypeAndSize.Length);

                    // A partial header means the writer has not finished it: the bytes just read
                    // are rewound, so after reading 5 of 8 the position moves back 5, and the loop
                    // waits 100 ms. Once the reader has finished, trailing bytes shorter than a
                    // header end the loop instead.
                    if (bytesRead < 8)
                    {
                        _readStream.Seek(_readStream.Position - bytesRead, SeekOrigin.Begin);
                        if (this._spoolReadCompleted)
                        {
                            TWLog.Instance.Debug("Stopping read from spool file (1). _readStream.Length - _readStream.Position: " + (_readStream.Length - _readStream.Position) + ", iSize: " + size + ", iType: " + type, LogLevel.INFO, true);
                            break;
                        }

                        Thread.Sleep(100);
                        continue;
                    }


                    // Only the first full header is tested; on a match the loop ends before any
                    // client setup, leaving the whole file to the XPS branch.
                    if (!sentSizeInChars)
                    {
                        if (IsXps(ref iTypeAndSize))
                        {
                            TWLog.Instance.Debug("Spool file is in XPS format.", LogLevel.INFO, true);
                            isXPS = true;
                            break;
                        }
                    }

                    if (!sentSizeInChars)
                    {
                        // Session setup runs on the first full header whether or not its body has
                        // arrived yet; the flag set after this block keeps a re-read of the header
                        // from repeating it.
                        ConfigLoader.LoadInstance(sessionId, 3);
                        TWLog.Instance.Debug("Read from printer -> TSPrint Client version: " + ConfigLoader.GetInstance().GetClientVersion(), LogLevel.INFO, true);

                        //send user token
                        byte[] userToken = Encoding.ASCII.GetBytes(FileManager.GetVersionAndHash());
                        ConfigLoader.GetInstance().SendUserToken(jobID, userToken);

                        clientFontList = ConfigLoader.GetInstance().GetClientFontList();

                        // In this printer mode the job goes to the client printer named in the
                        // printer's LocalPrinterName data, using type 5. A non-empty networkPrinterName
                        // selects type 4. Otherwise the type comes from GetPrinterType.
                        if (_printerMode.Trim().Equals("TSPrintRDR"))
                        {
                            string printerMapped = GetLocalPrinterName(printerName);
                            TWLog.Instance.Debug("Print to mapped printer: " + printerMapped, LogLevel.INFO, true);
                            ConfigLoader.GetInstance().SetPrinterFunction(jobID, printerMapped, (ushort)5, SolutionOptions.EmfJob);
                        }
                        else if (networkPrinterName.Trim().Length > 0)
                            ConfigLoader.GetInstance().SetPrinterFunction(jobID, networkPrinterName, (ushort)4, SolutionOptions.EmfJob);
                        else
                            ConfigLoader.GetInstance().SetPrinterFunction(jobID, printerName, GetPrinterType(printerName), SolutionOptions.EmfJob);


                        //send compression settings
                        TWLog.Instance.Debug("Read from printer -> sending jpeg compression settings to client", LogLevel.INFO, true);
                        // Both compression flags are sent once per job, before any page data.
                        ConfigLoader.GetInstance().SetJpegCompression(jobID, _jpegCompression);
                        TWLog.Instance.Debug("Read from printer -> jpeg compression settings to client sent", LogLevel.INFO, true);

                        TWLog.Instance.Debug("Read from printer -> sending  zip compression settings to client", LogLevel.INFO, true);
                        ConfigLoader.GetInstance().SetZipCompression(jobID, _zipCompression);
                        TWLog.Instance.Debug("Read from printer -> zip compression settings to client sent", LogLevel.INFO, true);

                        //send job name
                        TWLog.Instance.Debug("Read from printer -> sending document name to client", LogLevel.INFO, true);
                        byte[] docName = Encoding.ASCII.GetBytes(documentName);
                        ConfigLoader.GetInstance().SetDocumentName(jobID, docName, SolutionOptions.EmfJob);
                    }

                    sentSizeInChars = true;

                    // Marks a record whose header gave a size of zero or less; if it is a
                    // MetafileData record, its body is read but nothing is sent for it.
                    bool fakeTheHeader = false;

                    type = (NativeMethods.HelperCode)BitConverter.ToInt32(iTypeAndSize, 0);
                    // Both fields are Int32 in the machine's byte order; on a little-endian
                    // machine, bytes 10 00 00 00 in the second half mean a 16-byte body.
                    size = BitConverter.ToInt32(iTypeAndSize, 4);
                    // The body is not fully written yet: the stream rewinds to the header start
                    // (bytesRead is 8 here) and retries at once, without sleeping, until enough
                    // bytes arrive or the reader has finished.
                    if (_readStream.Length - _readStream.Position < size)
                    {
                        //seek back if nothing can be read and print job is not completed
                        if (this._spoolReadCompleted)
                        {
                            TWLog.Instance.Debug("Stopping read from spool file (2). _readStream.Length - _readStream.Position: " + (_readStream.Length - _readStream.Position) + ", iSize: " + size + ", iType: " + type, LogLevel.INFO, true);
                            break;
                        }
                        _readStream.Seek(_readStream.Position - bytesRead, SeekOrigin.Begin);
                        continue;
                    }

                    //size <= 0 is not expected, set a valid value and skip the record
                    if (size <= 0)
                    {
                        // With a size of 8, the MetafileExt, MetafileData and DevMode handlers
                        // below consume the next 8 bytes as the body.
                        size = 8;
                        fakeTheHeader = true;
                    }

                    if (type == NativeMethods.HelperCode.Extended)
                    {
                        byte[] headerData = new byte[size];
                        _readStream.Read(headerData, 0, headerData.Length);
                        // The body is read and dropped, then the stream moves to the absolute
                        // offset equal to size, counted from the start of the file rather than
                        // from this record.
                        _readStream.Seek(size, SeekOrigin.Begin);
                    }

                    // Type 0 ends the loop even while the reader may still be writing; any bytes
                    // after it stay unread.
                    if ((int)type == 0)
                    {
                        TWLog.Instance.Debug("End of spool file, position: " + _readStream.Position + ", length: " + _readStream.Length, LogLevel.INFO, true);
                        break;
                    }

                    // The body is skipped without reading, so the next read starts on the
                    // following header.
                    if (type == NativeMethods.HelperCode.MetafileExt)
                        _readStream.Seek(size, SeekOrigin.Current);

                    // Each page is split into fonts and EMF bytes, optionally JPEG re-encoded and
                    // zipped into a .emfc temp file, then passed through a one-page delay queue.
                    // With three pages: page 1 is queued; page 2 sends page 1 as first, after the
                    // devmode; page 3 sends page 2 as middle; after the loop page 3 goes as last.
                    // A one-page job goes out as single after the loop.
                    if (type == NativeMethods.HelperCode.MetafileData)
                    {
                        // Counted before the body is read, so a DevMode record that follows page 1
                        // sees pageCount 1.
                        pageCount++;

                        //send EMF file
                        byte[] emfFile = new byte[size];
                        _readStream.Read(emfFile, 0, emfFile.Length);

                        if (!fakeTheHeader)
                        {
                            string emfName = Guid.NewGuid().ToString();
                            byte[] serializedData = emfFile;

                            PackageService unSerializer = new PackageService();
                            // GetFonts takes the page bytes by reference and returns font names
                            // mapped to their structures; serializedData as it stands after the
                            // call is what gets stored and sent.
                            Hashtable fonts = unSerializer.GetFonts(ref serializedData);

                            // Fonts go out ahead of the message carrying this page, which is only
                            // sent when the next page or the end of data is reached.
                            SendFonts(jobID, clientFontList, fonts);

                            if (_keepEmfFile)
                            {
                                // Saved under the same GUID name the JPEG step uses, so with both
                                // options on, that file is written twice with the same bytes.
                                File.WriteAllBytes(Path.GetTempPath() + "\\" + emfName + ".emf", serializedData);
                            }

                            if (_jpegCompression)
                            {
                                //JpegCompressionQuality
                                string tempFileO = Path.GetTempPath() + "\\" + emfName + ".emf";
                                string tempFileC = Path.GetTempPath() + "\\" + emfName + "-C.emf";

                                //write temp file
                                File.WriteAllBytes(tempFileO, serializedData);
                                // CompressEmf takes pointers to ANSI path strings in unmanaged
                                // memory; both are freed right after the call.
                                void* pathO = Marshal.StringToHGlobalAnsi(tempFileO).ToPointer();
                                void* pathC = Marshal.StringToHGlobalAnsi(tempFileC).ToPointer();

                                int fallback0 = NativeMethods.CompressEmf(pathO, pathC, _jpegCompressionQuality, 0);
                                Marshal.FreeHGlobal((IntPtr)pathO);
                                Marshal.FreeHGlobal((IntPtr)pathC);

                                // A return of 0 means the compressed file replaces the page bytes;
                                // any other value is logged and the original bytes are kept.
                                if (fallback0 == 0)
                                {
                                    TWLog.Instance.Debug("JPEG compression, original file: " + new FileInfo(tempFileO).Length + ", compressed file: " + new FileInfo(tempFileC).Length, LogLevel.INFO, true);
                                    serializedData = File.ReadAllBytes(tempFileC);
                                }
                                else
                                {
                                    TWLog.Instance.Debug("JPEG compression error occured: " + fallback0, LogLevel.INFO, true);
                                    serializedData = File.ReadAllBytes(tempFileO);
                                }

                                try
                                {
                                    // Both temp files stay when _keepEmfFile is on and are removed
                                    // otherwise; a failure is only logged.
                                    if (File.Exists(tempFileO) && !_keepEmfFile)
                                        File.Delete(tempFileO);

                                    if (File.Exists(tempFileC) && !_keepEmfFile)
                                        File.Delete(tempFileC);
                                }
                                catch (Exception ex)
                                {
                                    TWLog.Instance.Debug("Exception when deleting help spool files: " + ex.Message, LogLevel.INFO, true);

                                }
                            }

                            // The .emfc file holds the page either compressed with the registry
                            // settings or written as it is; only its path is queued.
                            string tempFile = Path.GetTempPath() + "\\" + emfName + ".emfc";

                            if (_zipCompression)
                                CompressToFile(tempFile, serializedData, _zipCompressionLevel, _zipCompressionType);
                            else
                                WriteToFile(tempFile, serializedData);

                            if (!sentFirstToClient)
                            {
                                _metafileQueue.Enqueue(tempFile);
                                sentFirstToClient = true;
                            }
                            else
                            {
                                // Takes the previous page; the current page is enqueued after that
                                // one is sent, which keeps one page in the queue.
                                string deQueuedFile = (string)_metafileQueue.Dequeue();

                                if (!sentFileToClient)
                                {
                                    TWLog.Instance.Debug("emfdevmode sending for Job ID: " + jobID, LogLevel.INFO, true);

                                    // Devmode source, in order of preference: the one embedded in
                                    // the spool, then the file whose path is in devModeFile,
                                    // then an empty array. An empty message is still sent so the
                                    // client always receives a devmode message before the first
                                    // page.
                                    if (devModeFromPrinter != null && devModeFromPrinter.Length > 0)
                                    {
                                        // SetPaperSize rewrites the paper length and width in the
                                        // array from the local printer's paper list; the
                                        // mapped-printer mode sends the devmode unchanged.
                                        if (!_printerMode.Trim().Equals("TSPrintRDR"))
                                            SetPaperSize(printerName, ref devModeFromPrinter);

                                        ConfigLoader.GetInstance().SendDevMode(jobID, devModeFromPrinter);
                                    }
                                    else if (File.Exists(devModeFile))
                                    {
                                        byte[] devMode = File.ReadAllBytes(devModeFile);
                                        if (!_printerMode.Trim().Equals("TSPrintRDR"))
                                            SetPaperSize(printerName, ref devMode);

                                        ConfigLoader.GetInstance().SendDevMode(jobID, devMode);
                                    }
                                    else
                                    {
                                        byte[] devMode = new byte[0];
                                        ConfigLoader.GetInstance().SendDevMode(jobID, devMode);
                                    }
                                    TWLog.Instance.Debug("emfdevmode message sent for Job ID: " + jobID, LogLevel.INFO, true);

                                    // The first-page message follows the devmode message for the
                                    // same job id.
                                    byte[] firstFile = File.ReadAllBytes(deQueuedFile);
                                    ConfigLoader.GetInstance().SendEMFFirst(jobID, firstFile);

                                    TWLog.Instance.Debug("emffirst message sent for Job ID: " + jobID, LogLevel.INFO, true);

                                    sentFileToClient = true;
                                }
                                else
                                {
                                    byte[] firstFile = File.ReadAllBytes(deQueuedFile);
                                    ConfigLoader.GetInstance().SendEMFMiddle(jobID, firstFile);

                                    TWLog.Instance.Debug("emf message sent for Job ID: " + jobID, LogLevel.INFO, true);
                                }

                                try
                                {
                                    File.Delete(deQueuedFile);
                                }
                                catch (Exception ex)
                                {
                                    TWLog.Instance.Debug("Could not delete compressed EMF file (" + tempFile + "). Message: " + ex.Message, LogLevel.INFO, true);
                                }

                                _metafileQueue.Enqueue(tempFile);
                            }
                        }
                    }

                    if (type == NativeMethods.HelperCode.DevMode)
                    {
                        // The end of the body is saved before any read (the 8-byte header is
                        // already read). The stream is then repositioned to the same place
                        // whether or not the body was read, or whether reading it threw.
                        long position = _readStream.Position + size;
                        try
                        {
                            // The first DevMode record is captured while devModeFromPrinter is
                            // empty and at most one page has been read. After that, records are
                            // forwarded as changes only in the mapped-printer mode, when at least
                            // 220 bytes long and past the first page, tagged with pageCount;
                            // others are skipped. A DevMode between pages 1 and 2 is captured; one
                            // after page 3 goes out as a change for page 3.
                            if (devModeFromPrinter != null && (devModeFromPrinter.Length != 0 || pageCount > 1))
                            {
                                if (_printerMode.Trim().Equals("TSPrintRDR") && size >= 220 && pageCount > 1)
                                {
                                    TWLog.Instance.Debug("DevMode changed -> sending to client, length: " + size, LogLevel.INFO, true);

                                    //in TSPrintRDR mode send modified devmode values
                                    byte[] devMode = new byte[size];
                                    _readStream.Read(devMode, 0, size);
                                    ConfigLoader.GetInstance().SendDevModeChange(jobID, devMode, pageCount);
                                }
                            }
                            else
                            {
                                devModeFromPrinter = new byte[size];
                                _readStream.Read(devModeFromPrinter, 0, devModeFromPrinter.Length);

                                TWLog.Instance.Debug("DevMode changed -> size: " + size + " at page: " + pageCount, LogLevel.INFO, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            TWLog.Instance.Debug("Error reading devmode from spool file, message : " + ex.Message, LogLevel.INFO, true);
                        }

                        _readStream.Seek(position, SeekOrigin.Begin);
                    }
                }

                // Waits for a reader's end signal so the file handed to FileManager is complete,
                // then closes both streams before it is launched.
                if (isXPS)
                {
                    _gotReadSpoolComplete.WaitOne();

                    try
                    {
                        _writeStream.Close();
                        _readStream.Close();
                    }
                    catch (Exception) { }

                    TWLog.Instance.Debug("Read from printer -> received XPS event, printing to client XPS printer...", LogLevel.INFO, true);

                    // A network printer name takes precedence over the printer type; otherwise
                    // GetPrinterType picks one of three commands.
                    if (networkPrinterName.Trim().Length > 0)
                        FileManager.SendCommand("networkprinterxps<$PN$>" + networkPrinterName, "49#6%$9$3!1#%");
                    else
                    {
                        switch (GetPrinterType(printerName))
                        {
                            case 1:
                                FileManager.SendCommand("defaultxps", "49#6%$9$3!1#%");
                                break;
                            case 2:
                                FileManager.SendCommand("adobeprintdialogxps", "49#6%$9$3!1#%");
                                break;
                            case 3:
                                FileManager.SendCommand("userdefinedxps" + "xpsr" + printerName, "49#6%$9$3!1#%");
                                break;
                        }
                    }

                    FileManager.SendCommand("printpropertiesx", "49#6%$9$3!1#%");
                    FileManager.LaunchIO(_spoolFile, documentName + ".xps");
                }
                else
                {
                    TWLog.Instance.Debug("Read from printer -> reading spool file, postition: " + _readStream.Position, LogLevel.INFO, true);
                    TWLog.Instance.Debug("Read from printer -> finished reading spool file, number of pages: " + pageCount, LogLevel.INFO, true);

                    // With zero pages the queue is empty and nothing more is sent; this includes a
                    // spool without one complete header, where session setup never ran. Otherwise
                    // the held page is the job's last: sent as single if no page has gone out yet,
                    // else as last.
                    if (_metafileQueue.Count > 0)
                    {
                        string deQueuedFile = (string)_metafileQueue.Dequeue();

                        if (!sentFileToClient)
                        {
                            // Same devmode preference as for the first page: the one from the
                            // spool, then the file in devModeFile, then an empty array.
                            if (devModeFromPrinter != null && devModeFromPrinter.Length > 0)
                            {
                                if (!_printerMode.Trim().Equals("TSPrintRDR"))
                                    SetPaperSize(printerName, ref devModeFromPrinter);

                                ConfigLoader.GetInstance().SendDevMode(jobID, devModeFromPrinter);
                            }
                            else if (File.Exists(devModeFile))
                            {
                                byte[] devMode = File.ReadAllBytes(devModeFile);
                                if (!_printerMode.Trim().Equals("TSPrintRDR"))
                                    SetPaperSize(printerName, ref devMode);

                                ConfigLoader.GetInstance().SendDevMode(jobID, devMode);
                                TWLog.Instance.Debug("emfdevmode message sent for Job ID: " + jobID, LogLevel.INFO, true);
                            }
                            else
                            {
                                byte[] devMode = new byte[0];
                                ConfigLoader.GetInstance().SendDevMode(jobID, devMode);
                                TWLog.Instance.Debug("emfdevmode message sent for Job ID: " + jobID, LogLevel.INFO, true);
                            }

                            byte[] firstFile = File.ReadAllBytes(deQueuedFile);
                            ConfigLoader.GetInstance().SendEMFSingle(jobID, firstFile);

                            TWLog.Instance.Debug("emfsingle message sent for Job ID: " + jobID, LogLevel.INFO, true);

                            sentFileToClient = true;
                        }
                        else
                        {
                            byte[] lastFile = File.ReadAllBytes(deQueuedFile);
                            ConfigLoader.GetInstance().SendEMFLast(jobID, lastFile);

                            TWLog.Instance.Debug("emfcompleted message sent for Job ID: " + jobID, LogLevel.INFO, true);
                        }

                        try
                        {
                            if (File.Exists(deQueuedFile))
                                File.Delete(deQueuedFile);
                        }
                        catch (Exception) { }

                        TWLog.Instance.Debug("Read from printer -> method finished", LogLevel.INFO, true);
                    }
                }

                //save job to disk
                if (this._saveSpoolCopy)
                {
                    try
                    {
                        // Copied before ClearPrintJob deletes the spool file below; the fixed name
                        // means each job replaces the previous copy.
                        string exePath1 = Path.GetTempPath();

                        if (File.Exists(exePath1 + "\\lspl.spl"))
                        {
                            File.Delete(exePath1 + "\\lspl.spl");
                        }
                        File.Copy(_spoolFile, exePath1 + "\\lspl.spl", true);
                    }
                    catch (Exception ex)
                    {
                        TWLog.Instance.Debug("Error while copying file spool file, exception message: " + ex.Message, LogLevel.INFO, true);
                    }
                }

                // Runs after the job has been forwarded, whether it went out as EMF or as XPS.
                // jobId must be an integer job ID, or int.Parse throws.
                int printJobID = int.Parse(jobId);
                ClearPrintJob(printJobID, printerName);
            }
            catch (MenuItemProvider)
            {
                // This exception type is handled as a client communication failure: the printer
                // job is cleared first and the dialog shown afterwards, so the queue is emptied
                // before the user dismisses it.
                int printJobID = int.Parse(jobId);
                ClearPrintJob(printJobID, printerName);

                TWLog.Instance.Debug("A client communication error occurred. Dialog begin.", LogLevel.INFO, true);
                ConfigEventArgs errorDlg = new ConfigEventArgs("A client communication error occurred. Please check if you have latest TSPrint Client installed on client machine.Please contact our support department for more help:\n\nsupport@quarorio.com");
                // ShowDialog blocks this thread until the user closes the dialog; the finally
                // block only runs after that.
                errorDlg.ShowDialog();
                TWLog.Instance.Debug("A client communication error occurred. Dialog end.", LogLevel.INFO, true);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its stack trace and shown in a message box; on
                // this path the printer job is not cleared, and only the spool file is removed in
                // finally.
                TWLog.Instance.Debug("Exception in ProcessSpoolFromPrinter -> Message: " + ex.Message + "\n\nStack Trace: " + ex.StackTrace, LogLevel.INFO, true);

                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
            finally
            {
                try
                {
                    // Closing a FileStream twice has no effect, so this is fine after
                    // ClearPrintJob; the catch absorbs a null stream or a failed close.
                    _writeStream.Close();
                    _readStream.Close();
                }
                catch (Exception) { }

                try
                {
                    ConfigLoader.UnloadInstance();
                }
                catch (Exception) { }
                try
                {
                    File.Delete(_spoolFile);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reads the printer's LocalPrinterName data with two calls: the first, with no buffer,
        /// reports the needed size in pdwNeeded; the second fills a buffer of that size. A first
        /// result of 0 or 234 leads to the second call. The bytes are decoded as UTF-16. If the
        /// printer cannot be opened or a call fails, the given name is returned unchanged.
        /// </summary>
        private string GetLocalPrinterName(string printer)
        {
            string printerName = printer;

            uint pdwNeeded = 0;
            uint pcchValueNeeded = 0;

            IntPtr nPrinter = new IntPtr();

            NativeMethods.PrinterDefaults fieldData = new NativeMethods.PrinterDefaults();
            fieldData.DesiredAccess = 983052;

            if (NativeMethods.OpenPrinter(printer, out nPrinter, ref fieldData))
            {
                uint Result = NativeMethods.GetPrinterData(nPrinter, "LocalPrinterName", out pcchValueNeeded, null, 0, out pdwNeeded);

                if (Result == 0u || Result == 234u)
                {
                    byte[] pPrinterDataOut = new byte[pdwNeeded];

                    Result = NativeMethods.GetPrinterData(nPrinter, "LocalPrinterName", out pcchValueNeeded, pPrinterDataOut, pdwNeeded, out pdwNeeded);
                    if (Result == 0u)
                        printerName = Encoding.Unicode.GetString(pPrinterDataOut);
                }

                NativeMethods.ClosePrinter(nPrinter);

                return printerName;
            }

            return printerName;
        }

        /// <summary>
        /// Copies the devmode bytes into a NativeMethods.DevMode object and sets PaperLength and
        /// PaperWidth from the local paper whose RawKind equals its PaperSize field. It then
        /// marshals the object back over the same array, whose length stays the same. If no kind
        /// matches, the object is written back with its old values. An exception before the final
        /// copy leaves the array as it was.
        /// </summary>
        private void SetPaperSize(string printerName, ref byte[] devMode)
        {
            try
            {
                System.Drawing.Printing.PrinterSettings printSettings = new System.Drawing.Printing.PrinterSettings();
                printSettings.PrinterName = printerName;

                NativeMethods.DevMode changeDevMode = new NativeMethods.DevMode();

                //copy our DevMode structure into unmanaged memory    
                IntPtr ptrToStruct = Marshal.AllocHGlobal(devMode.Length);
                Marshal.Copy(devMode, 0, ptrToStruct, devMode.Length);
                Marshal.PtrToStructure(ptrToStruct, changeDevMode);
                Marshal.FreeHGlobal(ptrToStruct);

                IEnumerator enumerator = printSettings.PaperSizes.GetEnumerator();
                while (enumerator.MoveNext())
                {

                    PaperSize pSize = (PaperSize)enumerator.Current;

                    if (pSize.RawKind == changeDevMode.PaperSize)
                    {
                        // PaperSize gives hundredths of an inch; dividing by 1000, multiplying by
                        // 2.54, rounding to 3 places and multiplying by 1000 comes to value ×
                        // 2.54, i.e. tenths of a millimetre. A height of 1100 gives 2.794, stored
                        // as 2794.
                        double height = (double)((double)pSize.Height / 1000) * 2.54;

                        height = Math.Round(height, 3);
                        changeDevMode.PaperLength = (short)(height * 1000);

                        double width = (double)((double)pSize.Width / 1000) * 2.54;

                        width = Math.Round(width, 3);
                        changeDevMode.PaperWidth = (short)(width * 1000);
                        break;
                    }
                }

                //Transfer structure to unmanged buffer
                ptrToStruct = Marshal.AllocHGlobal(devMode.Length);
                Marshal.StructureToPtr(changeDevMode, ptrToStruct, true);
                Marshal.Copy(ptrToStruct, devMode, 0, devMode.Length);
                Marshal.FreeHGlobal(ptrToStruct);
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("Exception while changing paper size, message: " + ex.Message, LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Marshals the font structure into a byte array of its unmanaged size, the same layout
        /// ToFontStruct reads back; it forms the header block of each font message.
        /// </summary>
        private byte[] FontToBytes(IconTree.OptionsService font)
        {
            int size = Marshal.SizeOf(font);
            byte[] arr = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(font, ptr, true);
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }

        /// <summary>
        /// Called once per sent page with the fonts found in that page; each qualifying font goes
        /// to the client as its own SendJobFont message, optionally zipped.
        /// </summary>
        private void SendFonts(int jobId, string clientFontList, Hashtable fonts)
        {
            try
            {
                // A font is skipped if the client already has it by name or structure, if it is
                // not installed here, if this instance already sent it, or if its file hash is on
                // the client list. An exception ends the whole loop, so the remaining fonts of
                // this page are skipped and checked again on the next page.
                IEnumerator enumerator = fonts.Keys.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string name = (string)enumerator.Current;
                    IconTree.OptionsService fd = (IconTree.OptionsService)fonts[name];

                    //font already sent to client
                    if (IsFontOnClient(name, fd, clientFontList))
                        continue;

                    //send only fonts installed on this machine
                    if (IsFontInstalled(name))
                    {
                        if (!IsFontSent(fd))
                        {
                            byte[] fontFile = new byte[0];
                            // ReadFontFile fills fontFile through the ref parameter, starting from
                            // an empty array.
                            IconTree.ReadFontFile(name, ref fontFile, fd);

                            // The MD5 of the font file as 32 uppercase hex characters, matched
                            // against the "[FH]" entries of the client list.
                            string base64 = GetMD5(fontFile);

                            //only send if this font has not been sent already
                            if (!IsHashInFontList(base64, clientFontList))
                            {
                                byte[] fdBytes = this.FontToBytes(fd);

                                byte[] fdSize = BitConverter.GetBytes(fdBytes.Length);

                                // Message layout: a 4-byte length N of the structure bytes in the
                                // machine's byte order, the N structure bytes, then the font file.
                                // With N = 92 and a 20,000-byte font, the array holds 20,096 bytes
                                // and the font starts at offset 96.
                                byte[] fileFontsToSend = new byte[4 + fdBytes.Length + fontFile.Length];
                                System.Buffer.BlockCopy(fdSize, 0, fileFontsToSend, 0, 4);
                                System.Buffer.BlockCopy(fdBytes, 0, fileFontsToSend, 4, fdBytes.Length);
                                System.Buffer.BlockCopy(fontFile, 0, fileFontsToSend, fdBytes.Length + 4, fontFile.Length);

                                if (_zipCompression)
                                {
                                    // CompressToFile writes to a file, so the compressed bytes go
                                    // through a GUID-named temp file, are read back and the file
                                    // is removed.
                                    string tmpFileFont = Path.GetTempPath() + "\\" + Guid.NewGuid() + ".tmp";

                                    this.CompressToFile(tmpFileFont, fileFontsToSend, _zipCompressionLevel, _zipCompressionType);

                                    fileFontsToSend = File.ReadAllBytes(tmpFileFont);

                                    try
                                    {
                                        File.Delete(tmpFileFont);
                                    }
                                    catch (Exception ex)
                                    {
                                        TWLog.Instance.Debug("Exception while deleting temp font file, message: " + ex.Message, LogLevel.INFO, true);

                                    }
                                }

                                TWLog.Instance.Debug("sending font to client: " + name, LogLevel.INFO, true);

                                ConfigLoader.GetInstance().SendJobFont(jobId, fileFontsToSend);

                                // Recorded only after a send; a font skipped because its hash was
                                // on the client is not recorded and is checked again on later
                                // pages.
                                _sentFontsToClient.Add(fd);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("Exception while sending font file, message: " + ex.Message, LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Plain substring search over the whole list, including any part after the [FID_LIST]
        /// marker.
        /// </summary>
        private bool IsHashInFontList(string hash, string clientFontList)
        {
            if (clientFontList.Contains("[FH]" + hash))
                return true;
            else
                return false;
        }

        /// <summary>
        /// A null array gives an empty string instead of a hash.
        /// </summary>
        private static string GetMD5(byte[] data)
        {
            if (data != null)
            {
                using (var md5 = MD5.Create())
                {
                    return ToHex(md5.ComputeHash(data));
                }
            }
            else
                return "";
        }

        /// <summary>
        /// BitConverter.ToString gives "0A-FF"; removing the dashes leaves "0AFF" in uppercase.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// The client list is a comma-separated name list, optionally followed by "[FID_LIST]" and
        /// a list of font structures. A font counts as present if its name matches an entry of the
        /// first part ignoring case, or else if the second part holds a structure with the same
        /// face name, weight and italic flag. Text after a second marker is ignored, and with no
        /// marker only the name test can succeed.
        /// </summary>
        private bool IsFontOnClient(string name, IconTree.OptionsService font, string clientFontList)
        {
            string webFonts = "";
            if (clientFontList.Contains("[FID_LIST]"))
            {
                string[] tmp = Regex.Split(clientFontList, "\\[FID_LIST\\]");

                clientFontList = tmp[0];
                webFonts = tmp[1];
            }

            if (!IsNameInList(name, clientFontList))
            {
                if (!IsFontStructInList(name, font, webFonts))
                    return false;
            }

            return true;
        }

        //compare OptionsService structurs
        private bool IsFontStructInList(string name, IconTree.OptionsService font, string fontList)
        {
            Regex regex = new Regex("\\[FID\\]");

            // Each [FID] entry starts with a Base64 structure, which may be followed by "[FH]" and
            // a hash. Fonts match on the lfFaceName, lfWeight and lfItalic fields.
            string[] tmp = regex.Split(fontList);

            foreach (string fontService in tmp)
            {
                // Empty pieces, such as the one before the first [FID], are skipped.
                if (fontService.Trim().Length > 0)
                {
                    Regex regex1 = new Regex("\\[FH\\]");
                    string[] tmp1 = regex1.Split(fontService);
                    string ss = tmp1[0];
                    // Invalid Base64, or an entry shorter than the structure, throws here, which
                    // ends SendFonts for the current page through its catch.
                    IconTree.OptionsService myFontStruct = ToFontStruct(Convert.FromBase64String(ss));
                    // Face names are compared case-sensitively here, unlike in IsNameInList.
                    if (myFontStruct.lfFaceName.Equals(name) && myFontStruct.lfWeight == font.lfWeight && myFontStruct.lfItalic == font.lfItalic)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies exactly the structure's unmanaged size from the start of data; any bytes beyond
        /// it are ignored.
        /// </summary>
        private static IconTree.OptionsService ToFontStruct(byte[] data)
        {
            IconTree.OptionsService myFontStruct1 = new IconTree.OptionsService();

            int iFontDataSize = Marshal.SizeOf(myFontStruct1);
            IntPtr iPtrFontData = Marshal.AllocHGlobal(iFontDataSize);

            Marshal.Copy(data, 0, iPtrFontData, iFontDataSize);
            myFontStruct1 = (IconTree.OptionsService)Marshal.PtrToStructure(iPtrFontData, myFontStruct1.GetType());

            Marshal.FreeHGlobal(iPtrFontData);
            return myFontStruct1;
        }

        /// <summary>
        /// Entries are compared whole and untrimmed, ignoring case, so "arial" matches "Arial" but
        /// " Arial" does not.
        /// </summary>
        private bool IsNameInList(string name, string list)
        {
            string[] files = Regex.Split(list, ",");

            foreach (string s in files)
            {
                if (s.ToLower().Equals(name.ToLower()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Relies on the list's Contains, so the whole font structure is compared with Equals, not
        /// only the name.
        /// </summary>
        private bool IsFontSent(IconTree.OptionsService font)
        {
            if (_sentFontsToClient.Contains(font))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds a new installed-font collection on each call and compares family names exactly,
        /// case included.
        /// </summary>
        private bool IsFontInstalled(string name)
        {
            InstalledFontCollection installedFonts = new InstalledFontCollection();
            FontFamily[] systemFonts = installedFonts.Families;

            foreach (FontFamily ff in systemFonts)
            {
                if (ff.Name.Equals(name))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares only the first four bytes of the 8-byte header with a fixed signature; the size
        /// half is not looked at.
        /// </summary>
        private bool IsXps(ref byte[] header)
        {
            if (header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04)
                return true;
            else
                return false;
        }

        /// <summary>
        /// A job counts as finished when its status is Deleted, Printed, Complete or Deleting;
        /// since GetJobStatus reports a job missing from the queue as Deleted, a vanished job also
        /// counts. Any other status is logged.
        /// </summary>
        private bool IsJobFinished(int jobId, string printerName)
        {
            NativeMethods.JobStatus jobStatus = GetJobStatus(jobId, printerName);
            if (jobStatus == NativeMethods.JobStatus.Deleted
               || jobStatus == NativeMethods.JobStatus.Printed
               || jobStatus == NativeMethods.JobStatus.Complete
               || jobStatus == NativeMethods.JobStatus.Deleting)
                return true;
            else
            {
                TWLog.Instance.Debug("Stopping read from spool file. Received job status: " + jobStatus, LogLevel.INFO, true);
                return false;
            }
        }

        /// <summary>
        /// Opens the printer, asks GetJob for the level-2 size, and when that is above zero reads a
        /// JobInfo2 into a buffer of that size and takes its Status. A printer that cannot be
        /// opened leaves the result at Spooling.
        /// </summary>
        private NativeMethods.JobStatus GetJobStatus(int jobId, string printerName)
        {
            NativeMethods.JobStatus iStatus = NativeMethods.JobStatus.Spooling;

            IntPtr nPrinter = new IntPtr();

            NativeMethods.PrinterDefaults fieldData = new NativeMethods.PrinterDefaults();
            if (NativeMethods.OpenPrinter(printerName, out nPrinter, ref fieldData))
            {
                int cbNeeded = 0;
                NativeMethods.GetJob(nPrinter, jobId, 2, IntPtr.Zero, 0, out cbNeeded);
                if (cbNeeded > 0)
                {
                    IntPtr ptrData = Marshal.AllocHGlobal(cbNeeded);
                    NativeMethods.GetJob(nPrinter, jobId, 2, ptrData, cbNeeded, out cbNeeded);
                    iStatus = (NativeMethods.JobStatus)((NativeMethods.JobInfo2)Marshal.PtrToStructure(ptrData, typeof(NativeMethods.JobInfo2))).Status;
                    Marshal.FreeHGlobal(ptrData);
                }
                else
                {
                    //Job not found in printer queue.
                    iStatus = NativeMethods.JobStatus.Deleted;
                }

                NativeMethods.ClosePrinter(nPrinter);
            }

            return iStatus;
        }

        /// <summary>
        /// Uses the ProgramFiles(x86) variable when it is set and falls back to the ProgramFiles
        /// special folder otherwise; both lead to the same relative printers file.
        /// </summary>
        private string GetPrintersFilePath()
        {
            string programFilePath = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if(programFilePath == null)
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString() + "\\QuaroRio\\TSPrint Server\\printers.txt";
            else
                return programFilePath + "\\QuaroRio\\TSPrint Server\\printers.txt";
        }

        /// <summary>
        /// Two reserved printer names map straight to 2 and 1 without reading the file. Any other
        /// name is looked up in the file's Printers section and mapped to 1, 2 or 3, with a missing
        /// or unknown value giving 1, so the result is always 1, 2 or 3.
        /// </summary>
        private ushort GetPrinterType(string printerName)
        {
            if (printerName == "TSPrint Printer")
                return 2;
            else if (printerName == "TSPrint Default")
                return 1;
            else
            {
                FlpFile fxConfigFile = new FlpFile(GetPrintersFilePath());
                string fxValue = fxConfigFile.GetValue("Printers", printerName, "");

                switch (fxValue)
                {
                    case "TSPrint Default":
                        return 1;
                    case "TSPrint Printer":
                        return 2;
                    case "TSPrint User Defined":
                        return 3;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Opens the HKLM key read-only; a missing key keeps every field default. Each value is
        /// cast to string, so the settings are expected as string values.
        /// </summary>
        private void LoadRegistrySettings()
        {
            RegistryKey registryData = Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint", false);

            // JpegCompression and KeepEMF are on only for the text "1", and LoggingEnabled only
            // for "True"; these three turn off for any other or missing value. ZipCompression
            // changes only on exactly "1" or "0" and otherwise keeps its current value, true by
            // default.
            if (registryData != null)
            {
                //Check JpegCompression
                if ((string)registryData.GetValue("JpegCompression") == "1")
                    _jpegCompression = true;
                else
                    _jpegCompression = false;

                //Check LoggingEnabled
                if ((string)registryData.GetValue("LoggingEnabled") == "True")
                    _saveSpoolCopy = true;
                else
                    _saveSpoolCopy = false;

                //Check ZipCompression
                if ((string)registryData.GetValue("ZipCompression") == "1")
                    _zipCompression = true;
                else if ((string)registryData.GetValue("ZipCompression") == "0")
                    _zipCompression = false;

                //check for _keepEmfFile
                if ((string)registryData.GetValue("KeepEMF") == "1")
                    _keepEmfFile = true;
                else
                    _keepEmfFile = false;

                string jpegQualityValue = (string)registryData.GetValue("JpegCompressionQuality");
                if (jpegQualityValue != null && jpegQualityValue.Length > 0)
                {
                    // A value that does not parse leaves 50; any parsed integer is used as it is.
                    int jpegQuality = 50;

                    try
                    {
                        jpegQuality = int.Parse(jpegQualityValue);
                    }
                    catch (Exception) { }

                    _jpegCompressionQuality = jpegQuality;
                }

                registryData.Close();
            }
        }



        /// <summary>
        /// Sets the shared compressor's level and method from the two strings, with unknown levels
        /// giving Fast and unknown methods Lzma, then compresses data into filePath in append mode.
        /// The callers pass new GUID-named paths, so the file starts empty. Exceptions are logged
        /// and not rethrown.
        /// </summary>
        private void CompressToFile(string filePath, byte[] data, string level, string method)
        {
            try
            {
                Stream inMemStream = new MemoryStream(data);

                if (level == "Fast")
                    _compressor.CompressionLevel = SevenZip.CompressionLevel.Fast;
                else if (level == "High")
                    _compressor.CompressionLevel = SevenZip.CompressionLevel.High;
                else if (level == "Low")
                    _compressor.CompressionLevel = SevenZip.CompressionLevel.Low;
                else if (level == "None")
                    _compressor.CompressionLevel = SevenZip.CompressionLevel.None;
                else if (level == "Ultra")
                    _compressor.CompressionLevel = SevenZip.CompressionLevel.Ultra;
                else
                    _compressor.CompressionLevel = SevenZip.CompressionLevel.Fast;

                switch (method)
                {
                    case "Copy":
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.Copy;
                        break;
                    case "Default":
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.Default;
                        break;
                    case "Deflate64":
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.Deflate64;
                        break;
                    case "Lzma2":
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.Lzma2;
                        break;
                    case "Deflate":
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.Deflate;
                        break;
                    case "BZip2":
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.BZip2;
                        break;
                    case "Ppmd":
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.Ppmd;
                        break;
                    default:
                        _compressor.CompressionMethod = SevenZip.CompressionMethod.Lzma;
                        break;
                }

                _compressor.FastCompression = true;

                using (Stream fileStream = new FileStream(filePath, FileMode.Append))
                {
                    _compressor.CompressStream(inMemStream, fileStream);
                }
                inMemStream.Close();
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("Exception while compressing file (" + filePath + "). Message: " + ex.Message, LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Appends the bytes unchanged, used when zip compression is off; exceptions are logged and
        /// not rethrown.
        /// </summary>
        private void WriteToFile(string filePath, byte[] data)
        {
            try
            {
                using (Stream fileStream = new FileStream(filePath, FileMode.Append))
                {
                    fileStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("Exception while compressing file (" + filePath + "). Message: " + ex.Message, LogLevel.INFO, true);
            }
        }

        /// <summary>
        /// Callback from the printer-queue reader, called on its thread: a positive size appends
        /// that many bytes and flushes, so _readStream can see them at once; a negative size marks
        /// the end of data; zero is ignored.
        /// </summary>
        private void SpoolDataReceived(IntPtr data, int size)
        {
            if (size > 0)
            {
                byte[] resultBuffer = new byte[size];
                Marshal.Copy(data, resultBuffer, 0, size);
                _writeStream.Write(resultBuffer, 0, resultBuffer.Length);
                _writeStream.Flush();
            }
            else if (size < 0)
            {
                // Only _gotReadSpoolComplete is set, not _readSpoolComplete, so the waits used
                // with pipe input are not released by this reader.
                _gotReadSpoolComplete.Set();
                _spoolReadCompleted = true;
            }
        }

        /// <summary>
        /// Callback for the pipe reader. Same as the other callback, but the end of data also
        /// releases _readSpoolComplete, which PerformNormalIOAndEnvAction() and the raw path wait on.
        /// </summary>
        private void PipeDataReceived(IntPtr data, int size)
        {
            if (size > 0)
            {
                byte[] t = new byte[size];
                Marshal.Copy(data, t, 0, size);
                _writeStream.Write(t, 0, t.Length);
                _writeStream.Flush();
            }

            if (size < 0)
            {
                _readSpoolComplete.Set();
                _gotReadSpoolComplete.Set();
                _spoolReadCompleted = true;
            }
        }
    }
}

/*
 * Copies a print job's spool data into a temporary file and forwards it to a client through
 * PluginService. A background thread fills the file through writeStream from a native callback
 * (OnJobData or OnSpoolData), while the calling thread reads the same file through readStream. The
 * reader therefore polls until the callback sets spoolEnded. ProcessJob parses the file as 8-byte
 * headers followed by payloads: page blocks become temp files, fonts the client lacks are sent
 * first, and one page is held back so the last page can go out through a different call. In task
 * mode, ProcessFile starts the copy, and NotifyClient or getJetFilePath later waits on
 * spoolReceived and handles the finished file as a whole. Streams, the spool path and the flags
 * are per-instance state shared by both threads, so one instance serves one job.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SevenZip;

namespace lannenor
{
	/// <summary>
	/// Receives spooled print data and forwards the pages to the client.
	/// </summary>
	internal class DiskList
	{
		/// <summary>
		/// Every block starts with this many bytes: a 32-bit block type at offset 0 and a 32-bit
		/// payload length at offset 4, both decoded with BitConverter in machine byte order.
		/// </summary>
		private const int HeaderSize = 8;

		/// <summary>
		/// Set by LoadSettings. When true, each parsed page is also written to a temp file, and the
		/// files made for conversion are not deleted.
		/// </summary>
		private bool keepTempFiles;
		/// <summary>
		/// Set by LoadSettings and sent to the client before any page. When true, each page goes
		/// through the native conversion call in ProcessJob.
		/// </summary>
		private bool convertToPdf;
		/// <summary>
		/// When true, the finished spool file is copied to a fixed name in the temp folder before
		/// it is deleted, replacing any earlier copy.
		/// </summary>
		private bool backupSpoolFile;
		/// <summary>
		/// Written by the writer callbacks and by ReadJobSpool on failure, and read by ProcessJob's
		/// loop. While it is false, running out of bytes means "wait for more" rather than "done".
		/// </summary>
		private bool spoolEnded;
		/// <summary>
		/// Chooses the mode. True means ProcessFile has already created the file and started the
		/// helper reader, so ProcessJob only opens readStream. False means ProcessJob creates the
		/// file and starts ReadJobSpool itself.
		/// </summary>
		private bool isTask;

		/// <summary>
		/// writeStream is written only by the callbacks on the background thread. readStream reads
		/// the same file on the caller's thread, which the share modes used when opening them
		/// allow.
		/// </summary>
		private FileStream writeStream;
		private FileStream readStream;

		/// <summary>
		/// Native reader used in task mode. It calls the callback with a chunk size: a positive
		/// size is data, and a negative size marks the end.
		/// </summary>
		[DllImport("PrintHelper.dll", EntryPoint = "ReadSpoolFileFromPP")]
		public static extern void ReadSpoolFileFromPP(StringBuilder path, SpoolDataCallback callback);

		/// <summary>
		/// Holds the temp file name of the page waiting to be sent. ProcessJob keeps at most one
		/// entry in it so the last page can be sent differently.
		/// </summary>
		private Queue files = new Queue();
		/// <summary>
		/// Defaults to true. LoadSettings changes it only when the registry value equals one of two
		/// fixed strings; any other value leaves it as it is.
		/// </summary>
		private bool isCompress = true;
		/// <summary>
		/// Compared by CompressFile against fixed strings. The initial value is the same string
		/// that CompressFile maps to CompressionLevel.Fast.
		/// </summary>
		private string compressLevel = StubList.SelectVector(17839);
		/// <summary>
		/// Passed to CompressFile, which falls back to Lzma for any string it does not recognise.
		/// </summary>
		private string compressMethod = StubList.SelectVector(18042);
		/// <summary>
		/// Third argument of the native page conversion call. Defaults to 50. LoadSettings replaces
		/// it with a non-empty registry value, or resets it to 50 if that value does not parse.
		/// </summary>
		private int writeBytesNum = 50;
		/// <summary>
		/// Replaced by the constructor argument. After Trim it is compared with one fixed string,
		/// which chooses the document name source, whether paper sizes are patched and whether
		/// later property blocks are forwarded.
		/// </summary>
		private string clientType = StubList.SelectVector(18051);
		/// <summary>
		/// Stays empty until ProcessFile or ProcessJob builds a GUID-based name in the temp folder.
		/// FinishJob and NotifyClient delete this file.
		/// </summary>
		private string spoolFilePath = "";

		/// <summary>
		/// Auto-reset event set at the end of data by either callback, or by ReadJobSpool on
		/// failure. ProcessJob waits on it only in the ZIP path, before handing over the whole
		/// file.
		/// </summary>
		EventWaitHandle writeEnded = new AutoResetEvent(false);
		/// <summary>
		/// Set only by OnSpoolData. Because it is auto-reset, one end-of-data signal releases one
		/// wait, so only one of getJetFilePath and NotifyClient gets past it per job.
		/// </summary>
		EventWaitHandle spoolReceived = new AutoResetEvent(false);

		/// <summary>
		/// Shared by every CompressFile call. Each call reassigns its level and method before
		/// compressing.
		/// </summary>
		SevenZipCompressor compressor = new SevenZipCompressor();
		/// <summary>
		/// Fonts already sent during this instance's job. List.Contains compares the structs by
		/// value, so each distinct font is sent at most once.
		/// </summary>
		List<DriveList.SymbolDictionary> distributedFonts = new List<DriveList.SymbolDictionary>();

		/// <summary>
		/// driverPathName becomes clientType, and task selects between task mode and direct job
		/// reading.
		/// </summary>
		public DiskList(string driverPathName, bool task)
		{
			clientType = driverPathName;
			isTask = task;
		}

		private DiskList()
		{
		}

		/// <summary>
		/// Thread body started by ProcessJob in non-task mode. The arguments arrive as objects, so
		/// jobId must be a string holding a decimal number or the cast or parse throws.
		/// </summary>
		private void ReadJobSpool(object printerName, object jobId)
		{
			try
			{
				ContextFactory.ActivatorService func = new ContextFactory.ActivatorService(OnJobData);
				StringBuilder path = new StringBuilder();
				path.Append(printerName);
				// The native reader delivers the job's data through OnJobData. That callback
				// writes into writeStream, so ProcessJob must open writeStream before starting
				// this thread.
				ContextFactory.SelectVector(path, int.Parse((string)jobId), func);
			}
			catch(Exception ee)
			{
				// On failure, both end markers are set so that ProcessJob's read loop and its wait
				// on writeEnded do not block forever.
				writeEnded.Set();
				spoolEnded = true;
				MessageBox.Show(ee.ToString());
			}
		}

		/// <summary>
		/// Removes the job from the queue, marks the spool as ended and closes both streams. Any
		/// error in that part is logged. The spool file is then deleted in a separate try, so it is
		/// removed even if the first part failed; errors from the delete are ignored.
		/// </summary>
		private void FinishJob(int jobId, string printerName)
		{
			try
			{
				DeletePrintJob(jobId, printerName);
				spoolEnded = true;
				writeStream.Close();
				readStream.Close();
			}
			catch(Exception e)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(11688) + e.Message, TemplateSite.currentContainer, true);
			}

			try
			{
				File.Delete(spoolFilePath);
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Removes the job from the printer queue, retrying while the job still exists.
		/// </summary>
		public static void DeletePrintJob(int jobId, string printerName)
		{
			try
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(11761) + jobId + StubList.SelectVector(11559) + printerName + StubList.SelectVector(8128), TemplateSite.currentContainer, true);

				// The handle is closed further down only if the printer opened successfully.
				IntPtr handle = IntPtr.Zero;
				ContextFactory.Page page = new ContextFactory.Page();

				if (ContextFactory.SelectVector(printerName, out handle, ref page))
				{
					// Tries at most 30 times, 200 ms apart, which gives roughly six seconds before
					// it stops trying.
					for (int i = 1; i <= 30; i++)
					{
						int needed = 0;

						// This is a size query with a null buffer. A required size of zero or less
						// ends the loop before any further command is issued.
						ContextFactory.SelectVector(handle, jobId, 1, IntPtr.Zero, 0, out needed);
						if (needed <= 0)
						{
							break;
						}
						// Issues the job command with ActivityStream.nameInstance. The attempt
						// number, the last Win32 error, the result and the queried size are then
						// logged.
						bool result = ContextFactory.SelectVector(handle, jobId, 0, IntPtr.Zero, ContextFactory.ActivityStream.nameInstance);

						TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(11888) + i + StubList.SelectVector(12001) + jobId + StubList.SelectVector(11559) + printerName + StubList.SelectVector(12022) + Marshal.GetLastWin32Error() + StubList.SelectVector(12059) + result.ToString() + StubList.SelectVector(12082) + needed, TemplateSite.currentContainer, true);

						Thread.Sleep(200);
					}
					ContextFactory.SelectVector(handle);
				}
				else
				{
					TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12105) + jobId + StubList.SelectVector(11559) + printerName + StubList.SelectVector(8128), TemplateSite.currentContainer, true);
				}
			}
			catch(Exception e)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12214) + e.Message, TemplateSite.currentContainer, true);
			}
		}

		/// <summary>
		/// Thread body started by ProcessFile. It passes helperPath to the native reader with
		/// OnSpoolData as the callback. Any exception is only shown in a message box.
		/// </summary>
		private void ReadSpoolFromHelper(object helperPath)
		{
			try
			{
				SpoolDataCallback func = new SpoolDataCallback(OnSpoolData);
				StringBuilder path = new StringBuilder();
				path.Append(helperPath);
				ReadSpoolFileFromPP(path, func);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.ToString());
			}
		}

		/// <summary>
		/// Wait for the spool data, close the streams and return the temp file path.
		/// </summary>
		/// <returns></returns>
		internal string getJetFilePath()
		{
			// Blocks until OnSpoolData reports the end of data. readStream is null unless
			// ProcessJob ran, so its Close can throw; the empty catch absorbs this after
			// writeStream is already closed.
			spoolReceived.WaitOne();
			try
			{
				writeStream.Close();
				readStream.Close();
			}
			catch(Exception)
			{
			}
			// The file is not deleted here, so the caller receives a path to a complete file that
			// it must remove itself.
			return spoolFilePath;
		}

		/// <summary>
		/// Start receiving the spool data from the print helper into a temp file.
		/// </summary>
		public void ProcessFile()
		{
			// Only task-mode instances start the helper reader. Other instances read the spool
			// inside ProcessJob.
			if (isTask == false)
			{
				return;
			}
			string machineApp = Guid.NewGuid().ToString();
			// The temp folder, a fixed prefix, a new GUID and a fixed suffix together make a name
			// unique to this call. ProcessJob builds the same pattern in non-task mode.
			spoolFilePath = Path.GetTempPath() + StubList.SelectVector(2454) + machineApp + StubList.SelectVector(12309);

			// Append mode creates the file. FileShare.Read lets readStream in ProcessJob open it
			// while it is still being written.
			writeStream = new FileStream(spoolFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
			spoolEnded = false;

			TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12318), TemplateSite.currentContainer, true);

			// A fixed prefix followed by an environment variable's value. If the variable is
			// missing, string concatenation treats the null as empty.
			string helperPath = StubList.SelectVector(12427) + Environment.GetEnvironmentVariable(StubList.SelectVector(12466));
			// Reading runs on its own thread, so ProcessFile returns immediately. spoolReceived
			// tells waiters when the data is complete.
			Thread reader = new Thread(() => ReadSpoolFromHelper(helperPath));
			reader.Start();

			TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12483), TemplateSite.currentContainer, true);
		}

		/// <summary>
		/// Send the whole received spool file to the client.
		/// </summary>
		internal void NotifyClient(string jobName, string owner, string targetPrinter, string compareCmd, string isFax, string isXps, int jobId)
		{
			try
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12590), TemplateSite.currentContainer, true);

				// Waits for OnSpoolData to signal the end of data, so this method only works after
				// ProcessFile in task mode.
				spoolReceived.WaitOne();

				compareCmd = ActivityHelper.GetSafeFilename(compareCmd);

				try
				{
					writeStream.Close();
					readStream.Close();
				}
				catch(Exception)
				{
				}

				// Prepares PluginService with jobId and 3 before PluginService.SelectVector() is
				// used, in the same order ProcessJob uses with connectionId.
				PluginService.FindAssistant(jobId, 3);
				string version = PluginService.SelectVector().os();

				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12645) + version, TemplateSite.currentContainer, true);

				// Compares the version string from the client with a fixed minimum using
				// System.Version. A string Version cannot parse throws, which the catch below
				// logs, and nothing is sent.
				if(new Version(version) >= new Version(StubList.SelectVector(12736)))
				{
					// Builds the id by joining the current second, the millisecond and a random
					// 0–99 as decimal text. For example, 7 s, 45 ms and 3 give 7453; the largest
					// case, 59, 999 and 99, gives 5999999, which still fits in an int.
					int machineApp = new Random().Next(0, 100);
					machineApp = int.Parse(DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + machineApp);

					byte[] bm = Encoding.ASCII.GetBytes(PackageHelper.od());
					PluginService.SelectVector().CopyDomain(machineApp, bm);

					PluginService.SelectVector().SelectVector(machineApp, jobName, GetFileType(jobName), TextFileContext.caption);
					TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12751), TemplateSite.currentContainer, true);

					byte[] lc = Encoding.ASCII.GetBytes(compareCmd);
					PluginService.SelectVector().SelectVector(machineApp, lc, TextFileContext.caption);

					// The whole spool file is read into memory and sent in one call after the
					// document name and the sanitised command.
					byte[] ld = File.ReadAllBytes(spoolFilePath);
					PluginService.SelectVector().ClearBitmap(machineApp, ld);

					TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12856) + ld.Length, TemplateSite.currentContainer, true);
				}
				else
				{
					// Older clients get one of three fixed commands chosen by GetFileType,
					// followed by LaunchIO with the file path. GetFileType only returns 1, 2 or 3,
					// so the default case sends nothing.
					switch(GetFileType(jobName))
					{
						case 1:
							PackageHelper.FindAssistant(StubList.SelectVector(12943), StubList.SelectVector(12966));
							PackageHelper.LaunchIO(spoolFilePath, compareCmd + StubList.SelectVector(12993));
							break;
						case 2:
							PackageHelper.FindAssistant(StubList.SelectVector(13002), StubList.SelectVector(12966));
							PackageHelper.LaunchIO(spoolFilePath, compareCmd + StubList.SelectVector(12993));
							break;
						case 3:
							PackageHelper.FindAssistant(StubList.SelectVector(13033) + jobName, StubList.SelectVector(12966));
							PackageHelper.LaunchIO(spoolFilePath, compareCmd + StubList.SelectVector(12993));
							break;
						default:
							break;
					}
				}
			}
			catch(Exception e)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13070) + e.Message, TemplateSite.currentContainer, true);
			}
			finally
			{
				try
				{
					// Runs whether or not sending succeeded. Its own exceptions are ignored.
					PluginService.op();
				}
				catch(Exception){}
			}

			try
			{
				// The spool file is removed after sending, and also after a failed send.
				File.Delete(spoolFilePath);
			}
			catch (Exception ee)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13161) + ee.Message, TemplateSite.currentContainer, true);
			}
			TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13258), TemplateSite.currentContainer, true);
		}

		/// <summary>
		/// Read the spool data page by page and send the pages, fonts and printer settings to the client.
		/// </summary>
		public unsafe void ProcessJob(string printerName, string targetName, string jobId, string clientPath, string propertyFilePath, string option, int connectionId)
		{
			// Called after ProcessFile in task mode, or on its own otherwise, where it creates the
			// spool file and starts the reader itself.
			TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13317) + printerName + StubList.SelectVector(13388) + jobId + StubList.SelectVector(13409) + clientPath + StubList.SelectVector(13444) + propertyFilePath, TemplateSite.currentContainer, true);

			// Starts empty rather than null. It is filled from the first property block seen
			// before the second page, and is otherwise taken from propertyFilePath when the first
			// page is sent.
			byte[] propertyData = new byte[0];

			if (isTask == false)
			{
				string machineApp = Guid.NewGuid().ToString();
				spoolFilePath = Path.GetTempPath() + StubList.SelectVector(2454) + machineApp + StubList.SelectVector(12309);

				writeStream = new FileStream(spoolFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
			}

			// This line is outside the try. If the file does not exist yet, for example in task
			// mode without an earlier ProcessFile, FileMode.Open throws to the caller.
			readStream = new FileStream(spoolFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

			if (isTask == false)
			{
				spoolEnded = false;
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12318), TemplateSite.currentContainer, true);

				// The reader thread starts only after readStream is open, so parsing can begin at
				// offset 0 while data keeps arriving.
				Thread reader = new Thread(() => ReadJobSpool(printerName, jobId));
				reader.Start();

				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12483), TemplateSite.currentContainer, true);
			}

			int clientId = new Random().Next(0, 100);
			// Same id scheme as in NotifyClient: second, millisecond and a random 0–99 joined as
			// decimal text, then parsed.
			clientId = int.Parse(DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + clientId);
			bool firstPageSent = false;
			// enQueue is true until the first page has been queued. headerSent marks that the
			// client session has been set up. lastFlag marks a ZIP file that is sent whole after
			// the loop.
			bool enQueue = true;
			bool headerSent = false;
			bool lastFlag = false;
			string clientFonts = "";
			int readCount = 0;
			try
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13477), TemplateSite.currentContainer, true);

				LoadSettings();
				ContextFactory.BitmapHelper blockType = ContextFactory.BitmapHelper.optionsLength;
				int blockLength = 0;
				int pageCount = 0;

				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13570), TemplateSite.currentContainer, true);

				// Keeps going while unread bytes remain or the writer has not finished. With no
				// new data and spoolEnded still false, the short-read branch sleeps 100 ms per
				// pass.
				while (readStream.Position < readStream.Length || spoolEnded == false)
				{
					byte[] header = new byte[HeaderSize];
					readCount = readStream.Read(header, 0, header.Length);

					if (readCount < HeaderSize)
					{
						// A partial header is put back by seeking back the number of bytes just
						// read, so the next pass rereads it from its first byte.
						readStream.Seek(readStream.Position - readCount, SeekOrigin.Begin);
						if (spoolEnded == true)
						{
							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13665) + (readStream.Length - readStream.Position) + StubList.SelectVector(13823) + blockLength + StubList.SelectVector(13842) + blockType, TemplateSite.currentContainer, true);
							break;
						}

						Thread.Sleep(100);
					}
					else
					{
						if (headerSent == false)
						{
							// Only the first 8 bytes of the file are checked. A file starting with
							// the ZIP local-file signature is not parsed into blocks; it is handed
							// over in full after the loop.
							if (IsZipHeader(ref header) == true)
							{
								TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13861), TemplateSite.currentContainer, true);
								lastFlag = true;
								break;
							}
						}

						if (headerSent == false)
						{
							// Session setup runs once, on the first complete header, before any
							// payload is read. clientFonts keeps the string later searched by
							// DistributeFonts.
							PluginService.FindAssistant(connectionId, 3);
							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12645) + PluginService.SelectVector().os(), TemplateSite.currentContainer, true);

							byte[] platform = Encoding.ASCII.GetBytes(PackageHelper.od());
							PluginService.SelectVector().CopyDomain(clientId, platform);
							clientFonts = PluginService.SelectVector().ot();

							// Chooses the document name. For the fixed clientType it is read from
							// the printer's data with type 5. Otherwise a non-blank targetName is
							// used with type 4. Otherwise the printer name is used with
							// GetFileType's value.
							if (clientType.Trim().Equals(StubList.SelectVector(13918)))
							{
								string docName = ReadPrinterData(printerName);
								TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13939) + docName, TemplateSite.currentContainer, true);
								PluginService.SelectVector().SelectVector(clientId, docName, (ushort)5, TextFileContext.currentContainer);
							}
							else if (targetName.Trim().Length > 0)
							{
								PluginService.SelectVector().SelectVector(clientId, targetName, (ushort)4, TextFileContext.currentContainer);
							}
							else
							{
								PluginService.SelectVector().SelectVector(clientId, printerName, GetFileType(printerName), TextFileContext.currentContainer);
							}

							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(13990), TemplateSite.currentContainer, true);
							// These flags reach the client before any page. LoadSettings has
							// already set them earlier in this try.
							PluginService.SelectVector().SelectVector(clientId, convertToPdf);
							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14120), TemplateSite.currentContainer, true);

							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14243), TemplateSite.currentContainer, true);
							PluginService.SelectVector().FindAssistant(clientId, isCompress);
							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14373), TemplateSite.currentContainer, true);

							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(12751), TemplateSite.currentContainer, true);
							byte[] target = Encoding.ASCII.GetBytes(clientPath);
							PluginService.SelectVector().SelectVector(clientId, target, TextFileContext.currentContainer);
						}
						headerSent = true;
						if (readCount > 0)
						{
							bool emptyBlock = false;
							// Header bytes 0–3 give the block type and bytes 4–7 give the payload
							// length. The stream position now sits just past the header.
							blockType = (ContextFactory.BitmapHelper)BitConverter.ToInt32(header, 0);
							blockLength = BitConverter.ToInt32(header, 4);
							// If the payload is not fully written yet, the header is put back and
							// the next pass retries at once without sleeping. Once the writer has
							// finished, a short block is logged and ends the parse.
							if (readStream.Length - readStream.Position < blockLength)
							{
								if (spoolEnded == true)
								{
									TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14494) + (readStream.Length - readStream.Position) + StubList.SelectVector(13823) + blockLength + StubList.SelectVector(13842) + blockType, TemplateSite.currentContainer, true);
									break;
								}

								readStream.Seek(readStream.Position - readCount, SeekOrigin.Begin);
							}
							else
							{
								// A zero or negative length is read as 8 bytes and flagged empty.
								// A page block with such a header consumes 8 bytes but sends
								// nothing.
								if (blockLength <= 0)
								{
									blockLength = 8;
									emptyBlock = true;
								}

								// The payload is read, and then the stream seeks to absolute
								// offset blockLength measured from the start of the file, not from
								// the current position.
								if (blockType == ContextFactory.BitmapHelper.uriSet)
								{
									byte[] docInfo = new byte[blockLength];
									readStream.Read(docInfo, 0, docInfo.Length);

									readStream.Seek(blockLength, SeekOrigin.Begin);
								}

								// Block type 0 ends parsing even if more bytes follow it.
								if ((int)blockType == 0)
								{
									TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14652) + readStream.Position + StubList.SelectVector(14711) + readStream.Length, TemplateSite.currentContainer, true);
									break;
								}

								// The payload of this block type is skipped without being read.
								if (blockType == ContextFactory.BitmapHelper.parentUrl)
								{
									readStream.Seek(blockLength, SeekOrigin.Current);
								}

								if (blockType == ContextFactory.BitmapHelper.firstLine)
								{
									// Counts every page block, including empty ones. The
									// property-block rules below compare against this count.
									pageCount++;

									byte[] data = new byte[blockLength];
									readStream.Read(data, 0, data.Length);

									if (emptyBlock == false)
									{
										string pageId = Guid.NewGuid().ToString();
										byte[] ba = data;
										ActivatorProvider converter = new ActivatorProvider();
										// The converter receives the page bytes by reference and
										// may replace them. The font table it returns is
										// distributed before the page is queued, so the client
										// gets the fonts before the page that uses them.
										Hashtable fonts = converter.SelectVector(ref ba);

										DistributeFonts(clientId, clientFonts, fonts);

										if (keepTempFiles == true)
										{
											File.WriteAllBytes(Path.GetTempPath() + StubList.SelectVector(2454) + pageId + StubList.SelectVector(14732), ba);
										}

										if (convertToPdf == true)
										{
											// Conversion works file to file. The page is written
											// to sSource, the native call writes sTarget, and a
											// return of 0 swaps in sTarget's bytes; any other
											// value keeps the unconverted page.
											string sSource = Path.GetTempPath() + StubList.SelectVector(2454) + pageId + StubList.SelectVector(14732);
											string sTarget = Path.GetTempPath() + StubList.SelectVector(2454) + pageId + StubList.SelectVector(14741);

											File.WriteAllBytes(sSource, ba);

											void* inBuf = Marshal.StringToHGlobalAnsi(sSource).ToPointer();
											void* outBuf = Marshal.StringToHGlobalAnsi(sTarget).ToPointer();

											int ret = ContextFactory.SelectVector(inBuf, outBuf, writeBytesNum, 0);
											// The ANSI copies of both paths were allocated in
											// unmanaged memory and are freed right after the
											// native call that reads them.
											Marshal.FreeHGlobal((IntPtr)inBuf);
											Marshal.FreeHGlobal((IntPtr)outBuf);

											if (ret == 0)
											{
												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14754) + new FileInfo(sSource).Length + StubList.SelectVector(14821) + new FileInfo(sTarget).Length, TemplateSite.currentContainer, true);
												ba = File.ReadAllBytes(sTarget);
											}
											else
											{
												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14860) + ret, TemplateSite.currentContainer, true);
												ba = File.ReadAllBytes(sSource);
											}

											try
											{
												if (File.Exists(sSource) && !keepTempFiles)
												{
													File.Delete(sSource);
												}

												if (File.Exists(sTarget) && !keepTempFiles)
												{
													File.Delete(sTarget);
												}
											}
											catch(Exception e)
											{
												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(14925) + e.Message, TemplateSite.currentContainer, true);
											}
										}

										// Each page file gets a new GUID, so opening it in append
										// mode in CompressFile and AppendFile always starts from
										// an empty file.
										string sFName = Path.GetTempPath() + StubList.SelectVector(2454) + pageId + StubList.SelectVector(15010);

										if (isCompress == true)
										{
											CompressFile(sFName, ba, compressLevel, compressMethod);
										}
										else
										{
											AppendFile(sFName, ba);
										}

										// Pages are sent one step late. With three pages, page 1
										// is only queued. Page 2 sends page 1 with the properties
										// and queues itself. Page 3 sends page 2. Page 3 is sent
										// after the loop by the end-of-job branch.
										if (enQueue)
										{
											files.Enqueue(sFName);
											enQueue = false;
										}
										else
										{
											string dequeueString = (string)files.Dequeue();

											if (firstPageSent == false)
											{
												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15021) + clientId, TemplateSite.currentContainer, true);

												// Before the first page, properties are sent from
												// the spool's property block if one was read,
												// otherwise from propertyFilePath, otherwise as an
												// empty array. For other client types the paper size
												// is patched first.
												if (propertyData != null && propertyData.Length != 0)
												{
													if (!clientType.Trim().Equals(StubList.SelectVector(13918)))
													{
														updateDefaultPaper(printerName, ref propertyData);
													}
													PluginService.SelectVector().SelectVector(clientId, propertyData);
												}
												else if (File.Exists(propertyFilePath))
												{
													byte[] bc = File.ReadAllBytes(propertyFilePath);
													if (!clientType.Trim().Equals(StubList.SelectVector(13918)))
													{
														updateDefaultPaper(printerName, ref bc);
													}
													PluginService.SelectVector().SelectVector(clientId, bc);
												}
												else
												{
													byte[] data2 = new byte[0];
													PluginService.SelectVector().SelectVector(clientId, data2);
												}

												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15084) + clientId, TemplateSite.currentContainer, true);

												byte[] page = File.ReadAllBytes(dequeueString);
												// The first page is sent with FindAssistant and
												// later middle pages with TestBitmap. The last page
												// uses other calls after the loop.
												PluginService.SelectVector().FindAssistant(clientId, page);
												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15157) + clientId, TemplateSite.currentContainer, true);
												firstPageSent = true;
											}
											else
											{
												byte[] page = File.ReadAllBytes(dequeueString);
												PluginService.SelectVector().TestBitmap(clientId, page);
												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15226) + clientId, TemplateSite.currentContainer, true);
											}

											try
											{
												File.Delete(dequeueString);
											}
											catch(Exception e)
											{
												TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15285) + sFName + StubList.SelectVector(15362) + e.Message, TemplateSite.currentContainer, true);
											}
											// The current page takes the freed queue slot, keeping
											// exactly one page pending.
											files.Enqueue(sFName);
										}
									}
								}

								if (blockType == ContextFactory.BitmapHelper.propStoreAvailable)
								{
									// The target is computed before reading so the stream lands
									// after this block whatever the branches below consume; the
									// position already sits past the header.
									long pos = readStream.Position + blockLength;
									try
									{
										// && binds tighter than ||, so this reads as null, or as
										// empty before the second page. Properties are therefore
										// taken only once and only from a block that comes before
										// page 2.
										if (propertyData == null || propertyData.Length == 0 && pageCount <= 1)
										{
											propertyData = new byte[blockLength];
											readStream.Read(propertyData, 0, propertyData.Length);
											TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15387) + blockLength + StubList.SelectVector(15438) + pageCount, TemplateSite.currentContainer, true);
										}
										else if (clientType.Trim().Equals(StubList.SelectVector(13918))
											&& blockLength >= 220 && pageCount > 1)
										{
											TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15459) + blockLength, TemplateSite.currentContainer, true);
											byte[] bytes1 = new byte[blockLength];
											readStream.Read(bytes1, 0, blockLength);
											PluginService.SelectVector().SelectVector(clientId, bytes1, pageCount);
										}
									}
									catch(Exception e)
									{
										TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15552) + e.Message, TemplateSite.currentContainer, true);
									}
									readStream.Seek(pos, SeekOrigin.Begin);
								}
							}
						}
					}
				}
				// ZIP path. It waits until the writer has finished so the file is complete, closes
				// both streams and then passes the path to LaunchIO after the fixed commands.
				if (lastFlag == true)
				{
					writeEnded.WaitOne();
					try
					{
						writeStream.Close();
						readStream.Close();
					}
					catch(Exception){}

					TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15651), TemplateSite.currentContainer, true);
					// A non-blank targetName gets its own command. Otherwise the command is chosen
					// by GetFileType, as in NotifyClient's branch for older clients.
					if (targetName.Trim().Length > 0)
					{
						PackageHelper.FindAssistant(StubList.SelectVector(15801) + targetName, StubList.SelectVector(12966));
					}
					else
					{
						switch(GetFileType(printerName))
						{
							case 1:
								PackageHelper.FindAssistant(StubList.SelectVector(15848), StubList.SelectVector(12966));
								break;
							case 2:
								PackageHelper.FindAssistant(StubList.SelectVector(15869), StubList.SelectVector(12966));
								break;
							case 3:
								PackageHelper.FindAssistant(StubList.SelectVector(15908) + printerName, StubList.SelectVector(12966));
								break;
							default:
								break;
						}
					}

					PackageHelper.FindAssistant(StubList.SelectVector(15945), StubList.SelectVector(12966));
					PackageHelper.LaunchIO(spoolFilePath, clientPath + StubList.SelectVector(15978));
				}
				else
				{
					TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15987) + readStream.Position, TemplateSite.currentContainer, true);
					TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16092) + pageCount, TemplateSite.currentContainer, true);

					// The queue holds at most the last page. If no page was produced, nothing is
					// sent here, not even the properties.
					if (files.Count > 0)
					{
						string lastFile = (string)files.Dequeue();
						// In a single-page job the properties go first and the page is sent with
						// SearchPackage. Otherwise the last page is sent with Change, which is why
						// one page was held back during the loop.
						if (firstPageSent == false)
						{
							if (propertyData != null && propertyData.Length != 0)
							{
								if (!clientType.Trim().Equals(StubList.SelectVector(13918)))
								{
									updateDefaultPaper(printerName, ref propertyData);
								}
								PluginService.SelectVector().SelectVector(clientId, propertyData);
							}
							else if (File.Exists(propertyFilePath))
							{
								byte[] bf = File.ReadAllBytes(propertyFilePath);
								if (!clientType.Trim().Equals(StubList.SelectVector(13918)))
								{
									updateDefaultPaper(printerName, ref bf);
								}
								PluginService.SelectVector().SelectVector(clientId, bf);
								TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15084) + clientId, TemplateSite.currentContainer, true);
							}
							else
							{
								byte[] data2 = new byte[0];
								PluginService.SelectVector().SelectVector(clientId, data2);
								TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(15084) + clientId, TemplateSite.currentContainer, true);
							}

							byte[] page = File.ReadAllBytes(lastFile);
							PluginService.SelectVector().SearchPackage(clientId, page);
							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16228) + clientId, TemplateSite.currentContainer, true);
							firstPageSent = true;
						}
						else
						{
							byte[] page = File.ReadAllBytes(lastFile);
							PluginService.SelectVector().Change(clientId, page);
							TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16299) + clientId, TemplateSite.currentContainer, true);
						}
						try
						{
							if (File.Exists(lastFile))
							{
								File.Delete(lastFile);
							}
						}
						catch(Exception)
						{
						}
						TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16376), TemplateSite.currentContainer, true);
					}
				}
				// The backup is taken before FinishJob and the finally block delete the spool
				// file.
				if (backupSpoolFile == true)
				{
					try
					{
						string backupFile = Path.GetTempPath() + StubList.SelectVector(16449);
						if (File.Exists(backupFile))
						{
							File.Delete(backupFile);
						}

						File.Copy(spoolFilePath, backupFile, true);
					}
					catch(Exception e)
					{
						TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16468) + e.Message, TemplateSite.currentContainer, true);
					}
				}

				// FinishJob removes the job from the queue, closes the streams and deletes the
				// spool file. jobId must parse as an int.
				int quAll = int.Parse(jobId);
				FinishJob(quAll, printerName);
			}
			catch(ConfigEventArgs)
			{
				int quAll = int.Parse(jobId);
				FinishJob(quAll, printerName);
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16581), TemplateSite.currentContainer, true);
				AddinProvider dialog = new AddinProvider();
				dialog.ShowDialog();
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16686), TemplateSite.currentContainer, true);
			}
			catch(Exception e)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16787) + e.Message + StubList.SelectVector(16886) + e.StackTrace, TemplateSite.currentContainer, true);
				MessageBox.Show(e.ToString());
			}
			finally
			{
				try
				{
					// The streams are closed again in case an exception skipped the earlier
					// closes. Any errors here and in the following steps are ignored.
					writeStream.Close();
					readStream.Close();
				}
				catch(Exception){}
				try
				{
					PluginService.op();
				}
				catch(Exception){}
				try
				{
					File.Delete(spoolFilePath);
				}
				catch(Exception){}
			}
		}

		/// <summary>
		/// Falls back to printerName if the printer cannot be opened or the value cannot be read.
		/// </summary>
		private string ReadPrinterData(string printerName)
		{
			string returnValue = printerName;
			uint bytesNeeded = 0;
			uint dataType = 0;
			IntPtr handle;
			ContextFactory.Page page = new ContextFactory.Page();
			page.ld = 983052;
			if (!ContextFactory.SelectVector(printerName, out handle, ref page))
			{
				return returnValue;
			}
			// The first call passes a null buffer only to learn the required size. A return of 0
			// or 234 leads to a second call with a buffer of exactly that size.
			uint returnError = ContextFactory.SelectVector(handle, StubList.SelectVector(16917), out dataType, (byte[])null, 0, out bytesNeeded);
			if (returnError == 0 || returnError == 234)
			{
				byte[] buffer = new byte[(int)bytesNeeded];
				if (ContextFactory.SelectVector(handle, StubList.SelectVector(16917), out dataType, buffer, bytesNeeded, out bytesNeeded) == 0)
				{
					// The whole buffer is decoded as UTF-16, so any terminating null characters in
					// it stay in the returned string.
					returnValue = Encoding.Unicode.GetString(buffer);
				}
			}
			ContextFactory.SelectVector(handle);

			return returnValue;
		}

		/// <summary>
		/// Reads the property bytes into a ContextFactory.SolutionCollection and looks for the
		/// installed paper size whose RawKind equals nameInstance. It writes that paper's size into
		/// the structure and copies it back over data, keeping data's length. If no paper matches,
		/// the two fields keep their values. Errors are logged and leave data as it was.
		/// </summary>
		private void updateDefaultPaper(string printerName, ref byte[] data)
		{
			try
			{
				PrinterSettings printerSettings = new PrinterSettings();
				printerSettings.PrinterName = printerName;

				ContextFactory.SolutionCollection solPtr = new ContextFactory.SolutionCollection();

				IntPtr ptr = Marshal.AllocHGlobal(data.Length);
				Marshal.Copy(data, 0, ptr, data.Length);
				Marshal.PtrToStructure(ptr, solPtr);
				Marshal.FreeHGlobal(ptr);

				foreach (PaperSize q in printerSettings.PaperSizes)
				{
					if (q.RawKind == solPtr.nameInstance)
					{
						// PaperSize reports hundredths of an inch. Dividing by 1000, multiplying
						// by 2.54, rounding to 3 places and multiplying by 1000 gives tenths of a
						// millimetre. For example, a height of 1100 gives 2.794, then 2794, and a
						// width of 850 gives 2159.
						double s1 = (double)((double)q.Height / 1000.0) * 2.54;
						s1 = Math.Round(s1, 3)*1000;
						double s2 = (double)((double)q.Width / 1000.0) * 2.54;
						s2 = Math.Round(s2, 3)*1000;
						solPtr.containerList = (short)s1;
						solPtr.lastQuery = (short)s2;
						break;
					}
				}
				ptr = Marshal.AllocHGlobal(data.Length);
				Marshal.StructureToPtr(solPtr, ptr, true);
				Marshal.Copy(ptr, data, 0, data.Length);
				Marshal.FreeHGlobal(ptr);
			}
			catch (Exception r)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(16950) + r.Message, TemplateSite.currentContainer, true);
			}
		}

		/// <summary>
		/// Serialises the font structure into its marshalled byte layout. The length comes from
		/// Marshal.SizeOf, and the array is the prefix sent ahead of the font data.
		/// </summary>
		private byte[] DereferenceObject(DriveList.SymbolDictionary container)
		{
			int length = Marshal.SizeOf(container);
			byte[] arr = new byte[length];

			IntPtr ptr = Marshal.AllocHGlobal(length);
			Marshal.StructureToPtr(container, ptr, true);
			Marshal.Copy(ptr, arr, 0, length);
			Marshal.FreeHGlobal(ptr);
			return arr;
		}

		/// <summary>
		/// For each font named in a page's font table, it skips fonts the client already reports,
		/// fonts not installed locally and fonts already sent in this job. The remaining font's
		/// bytes are loaded and hashed, and sent only if the client's list lacks that hash. One
		/// exception stops the rest of this page's fonts.
		/// </summary>
		private void DistributeFonts(int clientId, string clientFonts, Hashtable fonts)
		{
			try
			{
				foreach (string fontName in fonts.Keys)
				{
					DriveList.SymbolDictionary ff = (DriveList.SymbolDictionary)fonts[fontName];

					if (IsClientFont(fontName, ff, clientFonts))
					{
						continue;
					}
					if (!testingInstalledFonts(fontName))
					{
						continue;
					}
					if (IsDistributed(ff))
					{
						continue;
					}

					byte[] container = new byte[0];

					DriveList.SelectVector(fontName, ref container, ff);

					string hash = ComputeHash(container);

					if (!ContainsHash(hash, clientFonts))
					{
						byte[] bb = DereferenceObject(ff);
						byte[] size = BitConverter.GetBytes(bb.Length);

						// Packet layout is a 4-byte structure length, then the structure bytes,
						// then the font bytes. For example, a 92-byte structure and a 30000-byte
						// font give 30096 bytes, whose first four bytes hold 92.
						byte[] data = new byte[4 + bb.Length + container.Length];

						Buffer.BlockCopy(size, 0, data, 0, 4);
						Buffer.BlockCopy(bb, 0, data, 4, bb.Length);
						Buffer.BlockCopy(container, 0, data, bb.Length + 4, container.Length);

						if (isCompress)
						{
							// Compression goes through a temp file because CompressFile writes to
							// a path. The compressed bytes replace data before it is sent.
							string tempFile = Path.GetTempPath() + StubList.SelectVector(2454) + Guid.NewGuid() + StubList.SelectVector(10670);

							CompressFile(tempFile, data, compressLevel, compressMethod);

							data = File.ReadAllBytes(tempFile);
							try
							{
								File.Delete(tempFile);
							}
							catch (Exception e)
							{
								TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(17043) + e.Message, TemplateSite.currentContainer, true);
							}
						}

						TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(17144) + fontName, TemplateSite.currentContainer, true);
						PluginService.SelectVector().EditTemplate(clientId, data);
						// The font is recorded only after a successful send, so a failed send lets
						// the next page try again.
						distributedFonts.Add(ff);
					}
				}
			}
			catch (Exception r)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(17193) + r.Message, TemplateSite.currentContainer, true);
			}
		}

		private bool ContainsHash(string hash, string clientFonts)
		{
			// A case-sensitive substring search for a fixed prefix followed by the hash. It
			// depends on ToHex producing the same text form the client uses.
			if (clientFonts.Contains(StubList.SelectVector(17282) + hash))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the MD5 of the bytes as text, or an empty string for a null array.
		/// </summary>
		private static string ComputeHash(byte[] str)
		{
			string hash;
			if(str != null)
			{
				using (MD5 md5Hash = MD5.Create())
				{
					hash = ToHex(md5Hash.ComputeHash(str));
				}
			}
			else
			{
				return "";
			}
			return hash;
		}

		private static string ToHex(byte[] data)
		{
			// BitConverter.ToString writes each byte as two uppercase hex digits with a separator
			// between them, and Replace then removes one fixed substring from the result.
			return BitConverter.ToString(data).Replace(StubList.SelectVector(8148), "");
		}

		/// <summary>
		/// If clientFonts contains a fixed marker, it is split in two: the first part is a name
		/// list and the second is encoded font entries. Without the marker the whole string is
		/// names and there are no entries.
		/// </summary>
		private bool IsClientFont(string fontName, DriveList.SymbolDictionary font, string clientFonts)
		{
			string fontEntries = "";
			if(clientFonts.Contains(StubList.SelectVector(17291)))
			{
				string[] sArray = Regex.Split(clientFonts, StubList.SelectVector(17312));
				clientFonts = sArray[0];
				fontEntries = sArray[1];
			}
			if(this.IsInList(fontName, clientFonts) || this.HasFontEntry(fontName, font, fontEntries))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Entries are split by one pattern and each non-blank entry by a second pattern. The first
		/// part is Base64 for a font structure. A match needs mz equal to fontName, compared
		/// case-sensitively, and equal mu and colorPosition.
		/// </summary>
		private bool HasFontEntry(string fontName, DriveList.SymbolDictionary font, string fontEntries)
		{
			Regex aa = new Regex(StubList.SelectVector(17337));
			string[] ss = aa.Split(fontEntries);
			for (int i = 0; i < ss.Length; i++)
			{
				if (ss[i].Trim().Length > 0)
				{
					Regex regex = new Regex(StubList.SelectVector(17352));
					string[] ss1 = regex.Split(ss[i]);
					string encoded = ss1[0];
					string entryName = ss1[1];
					DriveList.SymbolDictionary entry = BytesToFontInfo(Convert.FromBase64String(encoded));
					if (entry.mz.Equals(fontName) && entry.mu == font.mu && entry.colorPosition == font.colorPosition)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Copies exactly Marshal.SizeOf bytes from the array into unmanaged memory and reads them
		/// back as the structure. A shorter array makes Marshal.Copy throw.
		/// </summary>
		private static DriveList.SymbolDictionary BytesToFontInfo(byte[] container)
		{
			DriveList.SymbolDictionary sccc = new DriveList.SymbolDictionary();
			int size = Marshal.SizeOf(sccc);
			IntPtr bb = Marshal.AllocHGlobal(size);
			Marshal.Copy(container, 0, bb, size);
			sccc = (DriveList.SymbolDictionary)Marshal.PtrToStructure(bb, sccc.GetType());
			Marshal.FreeHGlobal(bb);
			return sccc;
		}

		private bool IsInList(string fontName, string names)
		{
			// Names are compared case-insensitively but without trimming, so surrounding spaces in
			// the client's list prevent a match.
			string[] ss = Regex.Split(names, StubList.SelectVector(17365));
			for(int i = 0 ; i < ss.Length; i++)
			{
				if(ss[i].ToLower().Equals(fontName.ToLower()))
				{
					return true;
				}
			}
			return false;
		}

		private bool IsDistributed(DriveList.SymbolDictionary font)
		{
			// List.Contains uses struct value equality, so a font counts as sent only if every
			// field matches.
			if(distributedFonts.Contains(font))
			{
				return true;
			}
			return false;
		}

		private bool testingInstalledFonts(string name)
		{
			// Matches only an exact, case-sensitive family name among the fonts installed on this
			// machine.
			InstalledFontCollection container = new InstalledFontCollection();
			foreach(FontFamily ff in container.Families)
			{
				if(ff.Name.Equals(name))
					return true;
			}
			return false;
		}

		private bool IsZipHeader(ref byte[] container)
		{
			// Tests for the four-byte ZIP local file header signature 50 4B 03 04. The other four
			// header bytes are ignored.
			if(container[0] == 0x50)
			{
				if(container[1] == 0x4B && container[2] == 0x03 && container[3] == 0x04)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true and logs the type when GetJobType gives one of five listed values; every
		/// other value gives false.
		/// </summary>
		private bool IsKnownJobType(int jobId, string printerName)
		{
			ContextFactory.WindowTree display = GetJobType(jobId, printerName);
			if(display == ContextFactory.WindowTree.nodeInitialized || display == ContextFactory.WindowTree.sessionCollection || display == ContextFactory.WindowTree.lastQuery || display == ContextFactory.WindowTree.nextCancel
				|| display == ContextFactory.WindowTree.caption)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(17368) + display, TemplateSite.currentContainer, true);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns colorPosition if the printer cannot be opened, and nodeInitialized if the size
		/// query reports nothing. Otherwise it reads the level-2 job structure into a buffer of the
		/// reported size and casts its lo field.
		/// </summary>
		private ContextFactory.WindowTree GetJobType(int jobId, string printerName)
		{
			ContextFactory.WindowTree jobType = ContextFactory.WindowTree.colorPosition;

			IntPtr value = IntPtr.Zero;
			ContextFactory.Page win = new ContextFactory.Page();
			if(ContextFactory.SelectVector(printerName, out value, ref win))
			{
				int needed = 0;

				ContextFactory.SelectVector(value, jobId, 2, IntPtr.Zero, 0, out needed);
				if(needed > 0)
				{
					IntPtr hData = Marshal.AllocHGlobal(needed);
					ContextFactory.SelectVector(value, jobId, 2, hData, needed, out needed);
					ContextFactory.ActionResolver jobInfo = (ContextFactory.ActionResolver)Marshal.PtrToStructure(hData, typeof(ContextFactory.ActionResolver));

					jobType = (ContextFactory.WindowTree)jobInfo.lo;
					Marshal.FreeHGlobal(hData);
				}
				else
				{
					jobType = ContextFactory.WindowTree.nodeInitialized;
				}

				ContextFactory.SelectVector(value);
			}
			return jobType;
		}

		private string GetInstallFolder()
		{
			// Uses an environment variable when it is set, and otherwise the Program Files folder.
			// The same fixed suffix is appended in both cases.
			string dist = Environment.GetEnvironmentVariable(StubList.SelectVector(2223));
			if(dist == null)
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString() + StubList.SelectVector(17473);
			}
			return dist + StubList.SelectVector(17473);
		}

		/// <summary>
		/// Returns only 1, 2 or 3. Two fixed names map directly to a type. Any other name is looked
		/// up through EditorSite under the install folder, where an unknown or empty result gives
		/// 1.
		/// </summary>
		private ushort GetFileType(string machine)
		{
			if(machine == StubList.SelectVector(17558))
			{
				return 2;
			}
			if (machine == StubList.SelectVector(17589))
			{
				return 1;
			}

			EditorSite instance = new EditorSite(GetInstallFolder());

			string machine2 = instance.nd(StubList.SelectVector(17620), machine, "");

			if(machine2.Equals(StubList.SelectVector(17589)))
			{
				return 1;
			}
			else if(machine2.Equals(StubList.SelectVector(17558)))
			{
				return 2;
			}
			else if(machine2.Equals(StubList.SelectVector(17637)))
			{
				return 3;
			}

			return 1;
		}

		private void LoadSettings()
		{
			// Opens the key read-only. If the key is missing, every field keeps its current value.
			// Each setting is compared as a string with fixed values.
			RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(StubList.SelectVector(10238), false);
			if (settingsKey != null)
			{
				if ((string)settingsKey.GetValue(StubList.SelectVector(17678)) == StubList.SelectVector(17709))
				{
					convertToPdf = true;
				}
				else
				{
					convertToPdf = false;
				}
				if ((string)settingsKey.GetValue(StubList.SelectVector(17712)) == StubList.SelectVector(17741))
				{
					backupSpoolFile = true;
				}
				else
				{
					backupSpoolFile = false;
				}

				// Unlike the other flags, isCompress changes only for one of two specific values,
				// so a missing or different value keeps the current setting.
				if ((string)settingsKey.GetValue(StubList.SelectVector(17750)) == StubList.SelectVector(17709))
				{
					isCompress = true;
				}
				else if ((string)settingsKey.GetValue(StubList.SelectVector(17750)) == StubList.SelectVector(9280))
				{
					isCompress = false;
				}
				if ((string)settingsKey.GetValue(StubList.SelectVector(17779)) == StubList.SelectVector(17709))
				{
					keepTempFiles = true;
				}
				else
				{
					keepTempFiles = false;
				}
				string regCaption = (string)settingsKey.GetValue(StubList.SelectVector(17794));

				if (regCaption != null)
				{
					if(regCaption.Length > 0)
					{
						// An unparsable value resets writeBytesNum to 50 rather than keeping its
						// previous value.
						int count = 50;
						try
						{
							count = int.Parse(regCaption);
						}
						catch(Exception){}

						writeBytesNum = count;
					}
				}
				settingsKey.Close();
			}
		}

		/// <summary>
		/// Sets the shared compressor's level and method from the strings, falling back to Fast and
		/// Lzma. It then compresses the bytes, appending the output to the file at writehandle.
		/// Errors are logged, not thrown, so callers may find the file missing.
		/// </summary>
		private void CompressFile(string writehandle, byte[] name, string level, string method)
		{
			try
			{
				Stream data = new MemoryStream(name);
				if (level == StubList.SelectVector(17839))
				{
					compressor.CompressionLevel = CompressionLevel.Fast;
				}
				else if (level == StubList.SelectVector(17848))
				{
					compressor.CompressionLevel = CompressionLevel.High;
				}
				else if (level == StubList.SelectVector(17857))
				{
					compressor.CompressionLevel = CompressionLevel.Low;
				}
				else if (level == StubList.SelectVector(17864))
				{
					compressor.CompressionLevel = CompressionLevel.None;
				}
				else if (level == StubList.SelectVector(17873))
				{
					compressor.CompressionLevel = CompressionLevel.Ultra;
				}
				else
				{
					compressor.CompressionLevel = CompressionLevel.Fast;
				}

				if (method == StubList.SelectVector(17884))
				{
					compressor.CompressionMethod = CompressionMethod.BZip2;
				}
				else if (method == StubList.SelectVector(17895))
				{
					compressor.CompressionMethod = CompressionMethod.Copy;
				}
				else if (method == StubList.SelectVector(17904))
				{
					compressor.CompressionMethod = CompressionMethod.Default;
				}
				else if (method == StubList.SelectVector(17919))
				{
					compressor.CompressionMethod = CompressionMethod.Deflate;
				}
				else if (method == StubList.SelectVector(17934))
				{
					compressor.CompressionMethod = CompressionMethod.Deflate64;
				}
				else if (method == StubList.SelectVector(17953))
				{
					compressor.CompressionMethod = CompressionMethod.Lzma2;
				}
				else if (method == StubList.SelectVector(17964))
				{
					compressor.CompressionMethod = CompressionMethod.Ppmd;
				}
				else
				{
					compressor.CompressionMethod = CompressionMethod.Lzma;
				}
				// FastCompression is set on every call regardless of the chosen level.
				compressor.FastCompression = true;

				using(Stream zipfile = new FileStream(writehandle, FileMode.Append))
				{
					compressor.CompressStream(data, zipfile);
				}
				data.Close();
			}
			catch(Exception e)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(17973) + writehandle + StubList.SelectVector(15362) + e.Message, TemplateSite.currentContainer, true);
			}
		}

		/// <summary>
		/// Uncompressed counterpart of CompressFile. It appends the bytes to the file and logs
		/// errors instead of throwing.
		/// </summary>
		private void AppendFile(string writehandle, byte[] name)
		{
			try
			{
				using (FileStream w = new FileStream(writehandle, FileMode.Append))
				{
					w.Write(name, 0, name.Length);
				}
			}
			catch(Exception e)
			{
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(17973) + writehandle + StubList.SelectVector(15362) + e.Message, TemplateSite.currentContainer, true);
			}
		}

		/// <summary>
		/// Callback for ReadJobSpool. A positive size copies that many bytes from native memory
		/// into the spool file and flushes so readStream can see them. Zero is ignored. A negative
		/// size marks the end of data without setting spoolReceived.
		/// </summary>
		private void OnJobData(IntPtr a, int writeskip)
		{
			if(writeskip > 0)
			{
				byte[] container = new byte[writeskip];
				Marshal.Copy(a, container, 0, writeskip);
				writeStream.Write(container, 0, container.Length);
				writeStream.Flush();
				return;
			}

			if(writeskip < 0)
			{
				writeEnded.Set();
				spoolEnded = true;
			}
		}

		/// <summary>
		/// Callback for ReadSpoolFromHelper. It writes chunks like OnJobData, but at the end of
		/// data it also sets spoolReceived, which releases getJetFilePath or NotifyClient.
		/// </summary>
		private void OnSpoolData(IntPtr a, int writeskip)
		{
			if(writeskip > 0)
			{
				byte[] container = new byte[writeskip];
				Marshal.Copy(a, container, 0, writeskip);
				writeStream.Write(container, 0, container.Length);
				writeStream.Flush();
			}

			if(writeskip < 0)
			{
				spoolReceived.Set();
				writeEnded.Set();
				spoolEnded = true;
			}
		}

		/// <summary>
		/// Signature of both callbacks. The attribute makes native code call them with the stdcall
		/// convention, passing a buffer pointer and a size.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void SpoolDataCallback(IntPtr value, int size);
	}
}

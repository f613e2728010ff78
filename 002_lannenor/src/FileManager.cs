/*
 * Sends print commands and files from a server session to the connected client over remote-desktop
 * virtual channels. SendCommand and SendToClient send a short text command, and LaunchIO sends a
 * whole file. Both gzip a 1024-byte header plus any payload, write it to the main channel, and
 * fall back to the wfapi channel, which SendDataCitrix splits into tagged frames. All state is
 * static: channel handles, the session id, sticky flags such as sendFailed and fileSystemPrinting,
 * and a named global mutex per session that a send acquires and that a file send or a failed send
 * releases. EnsureChannel opens the main channel lazily, and whatever state one call leaves behind
 * shapes the next.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using TSUniCli;
using System.Text;

namespace lannenor
{
	/// <summary>
	/// Every member the send path uses is static, so all callers in the process share one set of
	/// channel handles, flags and the session mutex.
	/// </summary>
	internal class FileManager
	{
		public FileManager()
		{
		}

		/// <summary>
		/// ProgramFiles(x86) exists only on 64-bit Windows. When it is absent the variable reads as
		/// null and the regular Program Files folder is used instead, and both branches append the
		/// same subfolder.
		/// </summary>
		public static String GetInstallFolder()
		{
			String text = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
			if (text == null)
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToString() + "\\QuaroRio\\TSPrint Server";
			}
			return text + "\\QuaroRio\\TSPrint Server";
		}

		/// <summary>
		/// The dynamic channel is opened only when isNewerWindows is set. A zero-length write
		/// probes the new handle. On success dynamicChannel is set, which later makes each send
		/// wait for a reply on this handle and skip the separate static TScheck channel.
		/// </summary>
		private static void OpenDynamicChannel()
		{
			if (!Win32ApiP.isNewerWindows)
			{
				return;
			}
			TWLog.Instance.Debug("Opening dynamic channel.", LogLevel.INFO, true);
			FileManager.rdrHelperPipeHandle = Win32ApiP.WTSVirtualChannelOpenEx(FileManager.selectedSession, "TSPDFD", 1);
			if (FileManager.rdrHelperPipeHandle == IntPtr.Zero)
			{
				return;
			}
			int num = 0;
			if (Win32ApiP.WTSVirtualChannelWrite(FileManager.rdrHelperPipeHandle, new byte[0], 0, out num))
			{
				TWLog.Instance.Debug("Opening dynamic channel, handle: " + FileManager.rdrHelperPipeHandle.ToString(), LogLevel.INFO, true);
				FileManager.dynamicChannel = true;
				return;
			}
			// A handle that fails the probe is closed and reset to zero, because zero is what
			// EnsureChannel tests before it tries the static channel.
			Win32ApiP.WTSVirtualChannelClose(FileManager.rdrHelperPipeHandle);
			FileManager.rdrHelperPipeHandle = IntPtr.Zero;
		}

		/// <summary>
		/// Uses the same probe-then-keep pattern on the static TSrecv channel of the current
		/// server. dynamicChannel is left as it was.
		/// </summary>
		private static void OpenStaticChannel()
		{
			FileManager.rdrHelperPipeHandle = Win32ApiP.WTSVirtualChannelOpen(IntPtr.Zero, FileManager.selectedSession, "TSrecv");
			if (FileManager.rdrHelperPipeHandle == IntPtr.Zero)
			{
				return;
			}
			int num = 0;
			if (Win32ApiP.WTSVirtualChannelWrite(FileManager.rdrHelperPipeHandle, new byte[0], 0, out num))
			{
				TWLog.Instance.Debug("Opening static channel, handle: " + FileManager.rdrHelperPipeHandle.ToString(), LogLevel.INFO, true);
				return;
			}
			Win32ApiP.WTSVirtualChannelClose(FileManager.rdrHelperPipeHandle);
			FileManager.rdrHelperPipeHandle = IntPtr.Zero;
		}

		/// <summary>
		/// This method tries the PCoIP channel when isPcoipSession is set. Otherwise it tries
		/// the dynamic channel first and the static one second. It returns true only when no handle
		/// was open on entry; nothing in this file reads the result.
		/// </summary>
		private static bool EnsureChannel()
		{
			if (FileManager.rdrHelperPipeHandle == IntPtr.Zero)
			{
				if (FileManager.isPcoipSession)
				{
					// The VDP handle is logged but not probed with an empty write, unlike the WTS
					// paths.
					FileManager.rdrHelperPipeHandle = Win32ApiP.VDP_VirtualChannelOpen(IntPtr.Zero, FileManager.selectedSession, "TSrecv");
					TWLog.Instance.Debug("Opening PCoIP channel, handle: " + FileManager.rdrHelperPipeHandle.ToString(), LogLevel.INFO, true);
				}
				else
				{
					FileManager.OpenDynamicChannel();
					// On Windows where isNewerWindows is false, OpenDynamicChannel returns at once
					// and leaves the handle at zero, so this static path is the one taken there.
					if (FileManager.rdrHelperPipeHandle == IntPtr.Zero && !FileManager.dynamicChannel)
					{
						FileManager.OpenStaticChannel();
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The result of SendToClient is dropped here, so this method reports true even when the
		/// send failed.
		/// </summary>
		public static bool SendCommand(string command, string prefix)
		{
			if (FileManager.firstCall)
			{
				// This runs before the caller's data, and only while firstCall is true, meaning on the
				// first call only. SendToClient then clears firstCall.
				SendToClient("printercustomdata" + GetVersionAndHash(), "49#6%$9$3!1#%");
			}
			SendToClient(command, prefix);
			return true;
		}

		/// <summary>
		/// Sends prefix + command as one gzip block. The steps are: fix the session id, create the
		/// session mutex, detect the session kind, stop on sticky flags, divert to file-system
		/// printing, take the mutex, open channels, write, wait for the client, and fall back to
		/// the wfapi channel. On failure it shows ConfigEventArgs and sets sendFailed. It returns
		/// whether a write reported success. An exception is shown in a message box and yields
		/// false.
		/// </summary>
		public static bool SendToClient(string command, string prefix)
		{
			// -1 marks an unset session, and the id of this process's session replaces it. A value
			// set earlier by other code is kept.
			if (FileManager.selectedSession == -1)
			{
				FileManager.selectedSession = Process.GetCurrentProcess().SessionId;
			}
			bool newMutex = FileManager.sessionMutex == null;
			if (newMutex)
			{
				MutexSecurity mutexSecurity = new MutexSecurity();
				mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
				bool flag;
				// The Global prefix puts the mutex in the machine-wide namespace, so every process
				// using the same session number shares it. The WorldSid rule grants Modify and
				// Synchronize, so processes under other accounts can wait on it and release it.
				// initiallyOwned is false, so ownership comes only from a later WaitOne.
				string text = "Global\\TSPRINTN_" + FileManager.selectedSession;
				FileManager.sessionMutex = new Mutex(false, text, out flag, mutexSecurity);
			}
			try
			{
				// If the session-kind check throws, isPcoipSession keeps its previous value, which
				// is false at start.
				FileManager.isPcoipSession = Win32ApiP.IsPCoIPSession(FileManager.selectedSession);
			}
			catch (Exception)
			{
			}
			// sendFailed is not cleared anywhere in this class, so after one failed send every
			// later call returns false here.
			if (FileManager.sendFailed)
			{
				return false;
			}
			// fileSystemPrinting means file-system or alternate printing was chosen. When it is set,
			// nothing is sent over any virtual channel.
			if (FileManager.fileSystemPrinting)
			{
				TWLog.Instance.Debug("Using file system printing (Mac/Android/Linux).", LogLevel.INFO, true);
				return true;
			}
			// When IsMacClientSession reports true, a pending file named by a non-blank
			// launchIOEnvFileName goes to Program.NetworkNormalIOProcessPrinter with the stored
			// print settings. Setting fileSystemPrinting then makes all later sends and LaunchIO
			// calls return early.
			if (Win32ApiP.IsMacClientSession(FileManager.selectedSession))
			{
				if (FileManager.launchIOEnvFileName != null && FileManager.launchIOEnvFileName.Trim().Length > 0)
				{
					Program.NetworkNormalIOProcessPrinter(FileManager.launchIOEnvExecName, FileManager.launchIOEnvFileName, FileManager.launchIOEnvDocName, FileManager.tray, FileManager.duplex, FileManager.colorMode, FileManager.collate, FileManager.copies);
				}
				FileManager.fileSystemPrinting = true;
				return true;
			}
			// Likewise, when doesPath_To_AndroidExist reports true, the document goes to
			// printToAndroid and the channel path is skipped from then on.
			if (ResourceStack.doesPath_To_AndroidExist())
			{
				ResourceStack.printToAndroid(FileManager.launchIOEnvDocName, FileManager.launchIOEnvFileName);
				FileManager.fileSystemPrinting = true;
				return true;
			}
			// The mutex is taken on the first call, while firstCall is still true, and again on the call
			// that made a new one after LaunchIO or a failed send released the last. firstCall stays false
			// for the life of the process.
			if (FileManager.firstCall || newMutex)
			{
				FileManager.firstCall = false;
				try
				{
					// WaitOne blocks until no other holder owns the session mutex. An exception
					// from it is swallowed, and the send goes on.
					FileManager.sessionMutex.WaitOne();
				}
				catch (Exception)
				{
				}
			}
			// The handle from before EnsureChannel is kept so a newly opened channel can be told
			// apart from a reused one. Only a new handle triggers the client update check.
			IntPtr intPtr = FileManager.rdrHelperPipeHandle;
			FileManager.EnsureChannel();
			if (!FileManager.isPcoipSession)
			{
				Action<string> action;
				// The delegate is cached in a static field, so one Action instance is built per
				// process and reused on later calls.
				if ((action = FileManager.ChannelLog.updateLog) == null)
				{
					action = (FileManager.ChannelLog.updateLog = new Action<string>(FileManager.ChannelLog.Instance.LogSend));
				}
				if (FileManager.rdrHelperPipeHandle != IntPtr.Zero && intPtr != FileManager.rdrHelperPipeHandle)
				{
					UniCliUpdate.TsPrint_CheckAndUpdateUnicli(FileManager.rdrHelperPipeHandle, -1, action);
				}
				// TScheck is opened once while checkChannelOpened is false, and LaunchIO clears
				// that flag after closing the channel. With a dynamic channel no static TScheck is
				// opened, and checkChannelHandle keeps whatever value it had.
				if (!FileManager.checkChannelOpened)
				{
					TWLog.Instance.Debug("Opening TScheck static channel.", LogLevel.INFO, true);
					if (!FileManager.dynamicChannel)
					{
						FileManager.checkChannelHandle = Win32ApiP.WTSVirtualChannelOpen(IntPtr.Zero, FileManager.selectedSession, "TScheck");
					}
					TWLog.Instance.Debug("Opening TScheck static channel, handle: " + FileManager.checkChannelHandle.ToString(), LogLevel.INFO, true);
					FileManager.checkChannelOpened = true;
					// If the main static channel opened but TScheck did not, the user gets a
					// warning to update the client instead of the update check.
					if (FileManager.checkChannelHandle == IntPtr.Zero && FileManager.rdrHelperPipeHandle != IntPtr.Zero && !FileManager.dynamicChannel)
					{
						MessageBox.Show("Because of compatibilty issues with windows 2012, you need to update tsprint client to lastest version", "TSPrint Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					}
					else if (FileManager.checkChannelHandle != IntPtr.Zero && !FileManager.dynamicChannel && FileManager.checkChannelHandle != IntPtr.Zero)
					{
						UniCliUpdate.TsPrint_CheckAndUpdateUnicli(FileManager.checkChannelHandle, -1, action);
					}
				}
			}
			else if (FileManager.isPcoipSession && !FileManager.checkChannelOpened)
			{
				// Sessions with isPcoipSession set open TScheck through the VDP calls, again only
				// once per checkChannelOpened cycle.
				FileManager.checkChannelHandle = Win32ApiP.VDP_VirtualChannelOpen(IntPtr.Zero, FileManager.selectedSession, "TScheck");
				FileManager.checkChannelOpened = true;
			}
			if (!FileManager.isPcoipSession)
			{
				try
				{
					// The wfapi channel is reopened on every send. Only an exception disables the
					// fallback here, and a zero handle leaves citrixChannelEnabled unchanged. Once
					// it is false, nothing in this class sets it back to true.
					FileManager.citrixChannelHandle = Win32ApiP.wfapiWTSVirtualChannelOpen(IntPtr.Zero, FileManager.selectedSession, "TSPrint");
					TWLog.Instance.Debug("Opening Citrix static channel, handle: " + FileManager.citrixChannelHandle.ToString(), LogLevel.INFO, true);
				}
				catch (Exception)
				{
					FileManager.citrixChannelEnabled = false;
				}
			}
			else
			{
				FileManager.citrixChannelEnabled = false;
			}
			bool flag2 = false;
			try
			{
				string text2 = prefix + command;
				MemoryStream memoryStream = new MemoryStream();
				GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true);
				// The text plus a fixed end marker is UTF-8 encoded into a zeroed 1024-byte block,
				// and the whole block, padding included, is compressed. For example, a
				// 13-character prefix, a 10-character ASCII command and the 5-character marker
				// fill 28 bytes, and the other 996 stay zero. More than 1024 encoded bytes make
				// Array.Copy throw, and the exception lands in the catch below.
				byte[] array = new byte[1024];
				byte[] array2 = GetUtf8Bytes(text2 + "x!2#$");
				Array.Copy(array2, array, array2.Length);
				gzipStream.Write(array, 0, array.Length);
				// Closing the gzip stream writes its footer. The leaveOpen argument of true keeps
				// memoryStream readable for the copy below.
				gzipStream.Close();
				byte[] array3 = new byte[memoryStream.Length];
				memoryStream.Position = 0L;
				memoryStream.Read(array3, 0, (int)memoryStream.Length);
				int num = 0;
				gzipStream = null;
				memoryStream.Close();
				GC.Collect();
				if (FileManager.isPcoipSession)
				{
					flag2 = Win32ApiP.VDP_VirtualChannelWrite(FileManager.rdrHelperPipeHandle, array3, array3.Length, out num);
					TWLog.Instance.Debug("Write to PCoIP channel, handle: " + FileManager.rdrHelperPipeHandle.ToString() + ", written: " + num, LogLevel.INFO, true);
				}
				else
				{
					flag2 = Win32ApiP.WTSVirtualChannelWrite(FileManager.rdrHelperPipeHandle, array3, array3.Length, out num);
					TWLog.Instance.Debug("Write to RDP channel, handle: " + FileManager.rdrHelperPipeHandle.ToString() + ", written: " + num, LogLevel.INFO, true);
				}
				// On a dynamic channel the client answers on the same handle. The read waits up to
				// 5000 ms, and only the byte count is logged.
				if (FileManager.dynamicChannel)
				{
					byte[] array4 = new byte[1608];
					int num2 = 0;
					Win32ApiP.WTSVirtualChannelRead(FileManager.rdrHelperPipeHandle, 5000, array4, 1608, ref num2);
					TWLog.Instance.Debug("Read from dynamic channel:  " + num2, LogLevel.INFO, true);
				}
				// After a WTS write succeeds, an empty write on TScheck follows. For static
				// channels, a read of up to 1600 bytes with a 5000 ms timeout then waits for the
				// client's answer. Neither result changes flag2.
				if (flag2 && !FileManager.isPcoipSession && FileManager.checkChannelHandle != IntPtr.Zero)
				{
					int num3 = 0;
					bool flag3 = Win32ApiP.WTSVirtualChannelWrite(FileManager.checkChannelHandle, new byte[0], 0, out num3);
					TWLog.Instance.Debug("Write to TScheck channel, success: " + flag3.ToString() + ", written: " + num3, LogLevel.INFO, true);
					if (!FileManager.dynamicChannel)
					{
						byte[] array5 = new byte[1600];
						int num4 = 0;
						Win32ApiP.WTSVirtualChannelRead(FileManager.checkChannelHandle, 5000, array5, 1600, ref num4);
					}
				}
				// The wfapi fallback runs only when the main write failed and no earlier exception
				// disabled it.
				if (!flag2 && FileManager.citrixChannelEnabled)
				{
					TWLog.Instance.Debug("Write to Citrix channel.", LogLevel.INFO, true);
					flag2 = SendDataCitrix(array3);
					TWLog.Instance.Debug("Write to Citrix channel end.", LogLevel.INFO, true);
				}
				// ReleaseMutex throws when this thread does not own the mutex. In that case the
				// catch also skips Close and the null reset, and sessionMutex keeps its old
				// object.
				if (!flag2)
				{
					new ConfigEventArgs().ShowDialog();
					FileManager.sendFailed = true;
					try
					{
						FileManager.sessionMutex.ReleaseMutex();
						FileManager.sessionMutex.Close();
						FileManager.sessionMutex = null;
					}
					catch (Exception)
					{
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Somethings gone wrong:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				TWLog.Instance.Debug("Communication Message: " + ex.Message, LogLevel.INFO, true);
				TWLog.Instance.Debug("Communication StackTrace:" + ex.StackTrace, LogLevel.INFO, true);
			}
			// Unless this call was itself the custom-data message, a custom-data message follows,
			// so each command gets one extra send. The Contains check ends the recursion through
			// SendCommand. firstCall is already false by this point, so no second leading message
			// goes first.
			if (!command.Contains("printercustomdata"))
			{
				SendCommand("printercustomdata" + GetVersionAndHash(), "49#6%$9$3!1#%");
			}
			return flag2;
		}

		/// <summary>
		/// Returns the assembly version, a fixed separator and the SHA-1 of the running assembly
		/// file. BitConverter gives uppercase hex pairs joined by dashes, and removing the dashes
		/// leaves 40 hex digits. Any failure to read or hash the file yields the literal string
		/// Error.
		/// </summary>
		internal static string GetVersionAndHash()
		{
			try
			{
				using (FileStream fileStream = File.OpenRead(Assembly.GetExecutingAssembly().Location))
				{
					using (SHA1Managed sha1Managed = new SHA1Managed())
					{
						string text = BitConverter.ToString(sha1Managed.ComputeHash(fileStream)).Replace("-", string.Empty);
						return Assembly.GetExecutingAssembly().GetName().Version.ToString() + "###" + text;
					}
				}
			}
			catch (Exception)
			{
			}
			return "Error";
		}

		/// <summary>
		/// GetBytes adds no byte-order mark, so the header block starts directly with the text.
		/// </summary>
		public static byte[] GetUtf8Bytes(string text)
		{
			return new UTF8Encoding().GetBytes(text);
		}

		/// <summary>
		/// Synchronized locks on the type for this static method, so frames from two concurrent
		/// callers cannot interleave within the process. Each frame is a 4-byte tag in BitConverter
		/// byte order, followed by up to 4992 payload bytes. For example, 10000 bytes become frames
		/// of 4996, 4996 and 20 bytes (16 payload bytes plus the tag), then the trailer. The return
		/// value reflects only the last write, and empty data sends nothing and returns false.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static bool SendDataCitrix(byte[] data)
		{
			int num = 0;
			int num2 = 0;
			// The upper bound of Random.Next is exclusive, so the tag ranges from 1000 to 99999.
			byte[] array = BitConverter.GetBytes(FileManager.random.Next(1000, 100000));
			bool flag = false;
			while (num2 < data.Length)
			{
				int num3 = 4996;
				int num4 = data.Length - num2;
				byte[] array2 = new byte[4996];
				// A frame is full unless fewer than 4992 bytes remain. An exact 4992-byte
				// remainder still gets a full frame, and the trailer follows it.
				if (num4 < 4992)
				{
					num3 = num4 + 4;
					// The last frame holds the tag and the remaining num4 payload bytes.
					array2 = new byte[num4 + 4];
				}
				Buffer.BlockCopy(array, 0, array2, 0, 4);
				Buffer.BlockCopy(data, num2, array2, 4, num3 - 4);
				// When num2 reaches the payload length, the trailer frame below is sent. That frame
				// holds the same 4-byte tag and a fixed 4-byte marker, so the client can tell
				// which frames belong to one message.
				num2 += 4992;
				flag = Win32ApiP.wfapiWTSVirtualChannelWrite(FileManager.citrixChannelHandle, array2, array2.Length, ref num);
				TWLog.Instance.Debug("Write data to Citrix, handle: " + FileManager.citrixChannelHandle.ToString() + ", written: " + num, LogLevel.INFO, true);
				if (num2 >= data.Length)
				{
					byte[] array3 = new byte[8];
					Buffer.BlockCopy(array, 0, array3, 0, 4);
					Buffer.BlockCopy(BitConverter.GetBytes(554795), 0, array3, 4, 4);
					flag = Win32ApiP.wfapiWTSVirtualChannelWrite(FileManager.citrixChannelHandle, array3, array3.Length, ref num);
				}
			}
			return flag;
		}

		/// <summary>
		/// Sends a file in the same way as SendToClient, without the file-system diversions. After
		/// writing, it waits for the client on TScheck or the dynamic channel, closes the channels,
		/// and releases and discards the mutex so the next send starts fresh. A failed write shows
		/// ConfigEventArgs but does not set sendFailed, so later sends still try. The finally block
		/// closes WTS handles still open even after an exception.
		/// </summary>
		public static void LaunchIO(string filePath, string fileName)
		{
			try
			{
				FileManager.isPcoipSession = Win32ApiP.IsPCoIPSession(FileManager.selectedSession);
			}
			catch (Exception)
			{
			}
			if (FileManager.sendFailed)
			{
				return;
			}
			if (FileManager.fileSystemPrinting)
			{
				return;
			}
			// No wait happens here when sessionMutex already exists. Only a fresh mutex, after a
			// release, is acquired in this method.
			if (FileManager.sessionMutex == null)
			{
				MutexSecurity mutexSecurity = new MutexSecurity();
				mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
				bool flag;
				string text = "Global\\TSPRINTN_" + FileManager.selectedSession;
				FileManager.sessionMutex = new Mutex(false, text, out flag, mutexSecurity);
				try
				{
					FileManager.sessionMutex.WaitOne();
				}
				catch (Exception)
				{
				}
			}
			IntPtr intPtr = FileManager.rdrHelperPipeHandle;
			FileManager.EnsureChannel();
			Action<string> action;
			if ((action = FileManager.ChannelLog.launchIOLog) == null)
			{
				action = (FileManager.ChannelLog.launchIOLog = new Action<string>(FileManager.ChannelLog.Instance.LogLaunchIO));
			}
			if (!FileManager.isPcoipSession)
			{
				if (FileManager.rdrHelperPipeHandle != IntPtr.Zero && intPtr != FileManager.rdrHelperPipeHandle)
				{
					UniCliUpdate.TsPrint_CheckAndUpdateUnicli(FileManager.rdrHelperPipeHandle, -1, action);
				}
				try
				{
					FileManager.citrixChannelHandle = Win32ApiP.wfapiWTSVirtualChannelOpen(IntPtr.Zero, FileManager.selectedSession, "TSPrint");
					// Unlike in SendToClient, a zero wfapi handle here also disables the fallback.
					if (FileManager.citrixChannelHandle == IntPtr.Zero)
					{
						FileManager.citrixChannelEnabled = false;
					}
					TWLog.Instance.Debug("[DATA] Open Citrix TSPrint channel end, handle: " + FileManager.citrixChannelHandle.ToString(), LogLevel.INFO, true);
				}
				catch (Exception)
				{
					FileManager.citrixChannelEnabled = false;
				}
			}
			else
			{
				FileManager.citrixChannelEnabled = false;
			}
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true);
				// A missing or locked file throws here. The catch shows a message box, and the
				// finally still closes the channels.
				FileStream fileStream = File.OpenRead(filePath);
				byte[] array = new byte[1024];
				// This file send uses the same 1024-byte header layout as the text send. Here the
				// header carries only fileName, and the file bytes follow it inside the same
				// gzip stream.
				byte[] array2 = GetUtf8Bytes(fileName + "x!2#$");
				Array.Copy(array2, array, array2.Length);
				byte[] array3 = new byte[1024];
				int num2 = 0;
				gzipStream.Write(array, 0, array.Length);
				// The file is read in 1024-byte chunks until Read returns 0. Only the bytes read
				// go into gzip, so a short last chunk adds no padding.
				while ((num2 = fileStream.Read(array3, 0, 1024)) != 0)
				{
					gzipStream.Write(array3, 0, num2);
				}
				gzipStream.Close();
				byte[] array4 = new byte[memoryStream.Length];
				memoryStream.Position = 0L;
				memoryStream.Read(array4, 0, (int)memoryStream.Length);
				int num3 = 0;
				fileStream.Close();
				fileStream.Dispose();
				fileStream = null;
				gzipStream = null;
				memoryStream.Close();
				bool flag2 = true;
				if (FileManager.isPcoipSession)
				{
					flag2 = Win32ApiP.VDP_VirtualChannelWrite(FileManager.rdrHelperPipeHandle, array4, array4.Length, out num3);
				}
				else
				{
					flag2 = Win32ApiP.WTSVirtualChannelWrite(FileManager.rdrHelperPipeHandle, array4, array4.Length, out num3);
					TWLog.Instance.Debug("[DATA] Write to RDP channel, channel: " + FileManager.rdrHelperPipeHandle.ToString() + ", written: " + num3, LogLevel.INFO, true);
				}
				if (FileManager.dynamicChannel)
				{
					byte[] array5 = new byte[1608];
					int num4 = 0;
					Win32ApiP.WTSVirtualChannelRead(FileManager.rdrHelperPipeHandle, 5000, array5, 1608, ref num4);
					TWLog.Instance.Debug("[DATA] Read from dynamic channel:  " + num4, LogLevel.INFO, true);
				}
				if (!FileManager.isPcoipSession && num3 > 0 && !FileManager.citrixChannelEnabled)
				{
					IntPtr intPtr2 = FileManager.checkChannelHandle;
					// A static TScheck handle closed by an earlier LaunchIO is reopened here.
					// intPtr2 holds the value from before, so only a reopened handle triggers the
					// update check.
					if (!FileManager.dynamicChannel && FileManager.checkChannelHandle == IntPtr.Zero)
					{
						TWLog.Instance.Debug("[DATA] Reconnect TScheck channel.", LogLevel.INFO, true);
						FileManager.checkChannelHandle = Win32ApiP.WTSVirtualChannelOpen(IntPtr.Zero, FileManager.selectedSession, "TScheck");
					}
					int num5 = 0;
					bool flag3 = Win32ApiP.WTSVirtualChannelWrite(FileManager.checkChannelHandle, new byte[0], 0, out num5);
					TWLog.Instance.Debug("[DATA] Testing TScheck channel, writeSuccess: " + flag3.ToString() + ", bytesWritten: " + num5, LogLevel.INFO, true);
					if (FileManager.checkChannelHandle != IntPtr.Zero)
					{
						if (!FileManager.dynamicChannel)
						{
							if (FileManager.checkChannelHandle != IntPtr.Zero && FileManager.checkChannelHandle != intPtr2)
							{
								UniCliUpdate.TsPrint_CheckAndUpdateUnicli(FileManager.checkChannelHandle, -1, action);
							}
							byte[] array6 = new byte[1600];
							int num6 = 0;
							// For static channels the main channel is closed right after the
							// TScheck read. A dynamic main channel stays open until the finally
							// block closes it.
							Win32ApiP.WTSVirtualChannelRead(FileManager.checkChannelHandle, 5000, array6, 1600, ref num6);
							if (!Win32ApiP.WTSVirtualChannelClose(FileManager.rdrHelperPipeHandle))
							{
								TWLog.Instance.Debug("[DATA] Could not close write virtual channel " + FileManager.rdrHelperPipeHandle.ToString(), LogLevel.INFO, true);
							}
							FileManager.rdrHelperPipeHandle = IntPtr.Zero;
						}
						if (!Win32ApiP.WTSVirtualChannelClose(FileManager.checkChannelHandle))
						{
							TWLog.Instance.Debug("[DATA] Could not close check virtual channel " + FileManager.checkChannelHandle.ToString(), LogLevel.INFO, true);
						}
						Thread.Sleep(100);
						FileManager.checkChannelHandle = IntPtr.Zero;
						FileManager.checkChannelOpened = false;
					}
				}
				else if (FileManager.isPcoipSession)
				{
					// On the VDP path the read on TScheck waits up to 2000 ms, and then both VDP
					// channels are closed and their handles zeroed.
					byte[] array7 = new byte[1600];
					int num7 = 0;
					Win32ApiP.VDP_VirtualChannelRead(FileManager.checkChannelHandle, 2000, array7, 1600, ref num7);
					Win32ApiP.VDP_VirtualChannelClose(FileManager.checkChannelHandle);
					Win32ApiP.VDP_VirtualChannelClose(FileManager.rdrHelperPipeHandle);
					Thread.Sleep(100);
					FileManager.checkChannelHandle = IntPtr.Zero;
					FileManager.rdrHelperPipeHandle = IntPtr.Zero;
				}
				// Releasing here is paired with the WaitOne in SendToClient or above. If the mutex
				// is not owned, ReleaseMutex throws and the catch swallows it.
				try
				{
					FileManager.sessionMutex.ReleaseMutex();
					FileManager.sessionMutex.Close();
					FileManager.sessionMutex = null;
				}
				catch (Exception)
				{
				}
				// This fallback runs after the mutex was released, so the session mutex does not
				// cover it. SendDataCitrix's method lock still serializes it within the process.
				if (!flag2 && FileManager.citrixChannelEnabled)
				{
					TWLog.Instance.Debug("[DATA] Write to Citrix channel.", LogLevel.INFO, true);
					flag2 = SendDataCitrix(array4);
					TWLog.Instance.Debug("[DATA] Write to Citrix channel end.", LogLevel.INFO, true);
				}
				if (!flag2)
				{
					new ConfigEventArgs().ShowDialog();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error sending data to client. Message: " + ex.Message, "TSPrint Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				TWLog.Instance.Debug("[DATA] Message: " + ex.Message, LogLevel.INFO, true);
				TWLog.Instance.Debug("[DATA] StackTrace:" + ex.StackTrace, LogLevel.INFO, true);
			}
			finally
			{
				try
				{
					// This runs after success, failure or an exception. Any WTS handle still open
					// is closed and zeroed so the next EnsureChannel opens a fresh one, and VDP
					// handles are left as they are.
					if (FileManager.rdrHelperPipeHandle != IntPtr.Zero && !FileManager.isPcoipSession)
					{
						Win32ApiP.WTSVirtualChannelClose(FileManager.rdrHelperPipeHandle);
						FileManager.rdrHelperPipeHandle = IntPtr.Zero;
					}
					if (FileManager.checkChannelHandle != IntPtr.Zero && !FileManager.isPcoipSession)
					{
						Win32ApiP.WTSVirtualChannelClose(FileManager.checkChannelHandle);
						FileManager.checkChannelHandle = IntPtr.Zero;
						FileManager.checkChannelOpened = false;
					}
					Thread.Sleep(100);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// This is the main data channel. IntPtr.Zero means none is open, which is what
		/// EnsureChannel tests. The field is public, so code outside this class can read or replace
		/// it.
		/// </summary>
		public static IntPtr rdrHelperPipeHandle = IntPtr.Zero;

		/// <summary>
		/// This is the channel that the TScheck empty write and read use after a data write.
		/// </summary>
		private static IntPtr checkChannelHandle = IntPtr.Zero;

		/// <summary>
		/// This handle is reopened on every send and every LaunchIO, and SendDataCitrix writes its
		/// frames to it.
		/// </summary>
		private static IntPtr citrixChannelHandle;

		/// <summary>
		/// Starts true and is only ever set to false, which turns off the wfapi fallback for the
		/// rest of the process.
		/// </summary>
		private static bool citrixChannelEnabled = true;

		private static bool checkChannelOpened = false;

		/// <summary>
		/// Set only by a failed SendToClient write. After that, both SendToClient and LaunchIO
		/// return at once.
		/// </summary>
		private static bool sendFailed = false;

		/// <summary>
		/// Once set, SendToClient returns true and LaunchIO returns without writing to any channel.
		/// </summary>
		private static bool fileSystemPrinting = false;

		private static bool isPcoipSession = false;

		/// <summary>
		/// These hold the pending job for the IsMacClientSession branch. The values from tray to
		/// copies are passed on unchanged as strings.
		/// </summary>
		public static string launchIOEnvFileName = "";

		public static string launchIOEnvDocName = "";

		public static string launchIOEnvExecName = "";

		/// <summary>
		/// -1 means unset, and SendToClient replaces it with this process's session id.
		/// </summary>
		public static int selectedSession = -1;

		public static string tray = "Default";

		public static string duplex = "None";

		public static string colorMode = "2";

		public static string collate = "";

		public static string copies = "";

		/// <summary>
		/// null means no mutex object exists. SendToClient and LaunchIO create one, and LaunchIO or
		/// a failed send releases it and sets it back to null.
		/// </summary>
		private static Mutex sessionMutex = null;

		/// <summary>
		/// SendToClient clears this the first time it reaches the mutex wait, and nothing in this
		/// class sets it again.
		/// </summary>
		public static bool firstCall = true;

		private static Random random = new Random();

		/// <summary>
		/// Set only when the dynamic probe succeeds and never cleared, so later sends keep the
		/// reply reads and skip the static TScheck channel.
		/// </summary>
		private static bool dynamicChannel = false;

		/// <summary>
		/// A single shared instance whose methods are wrapped in cached Action delegates and handed
		/// to the update check. Both methods forward the message to TWLog at INFO level.
		/// </summary>
		[Serializable]
		private sealed class ChannelLog
		{
			public static Action<string> updateLog;

			public ChannelLog()
			{
			}

			internal void LogSend(string message)
			{
				TWLog.Instance.Debug(message, LogLevel.INFO, true);
			}

			internal void LogLaunchIO(string message)
			{
				TWLog.Instance.Debug(message, LogLevel.INFO, true);
			}

			public static readonly FileManager.ChannelLog Instance = new FileManager.ChannelLog();

			public static Action<string> launchIOLog;
		}
	}
}

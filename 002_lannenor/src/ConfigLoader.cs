/*
 * Opens and runs a single connection per session from a Windows session to its remote client over
 * a virtual channel, using the PCoIP, Citrix or RDP channel API that fits the session. A lazily
 * built singleton holds the channel handles, and static flags record which transport the
 * constructor detected, so every send and read branches on the same flags. Each request goes
 * through SendToClient, which frames the data with a 12-byte header, writes it and, when a reply
 * is expected, calls WaitClientResponse to read it. On any write or read failure UnloadInstance
 * closes the channels, resets the static state and releases the per-session mutex, and a
 * MenuItemProvider exception is thrown.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TSUniCli;

namespace lannenor
{
	internal class ConfigLoader
	{
		/// <summary>
		/// Passed to WTSQuerySessionInformation as the info class, so each member's position is the
		/// number the API receives; WTSWinStationName is the seventh member, value 6, and no other
		/// member is used here.
		/// </summary>
		public enum ConditionEditor
		{
			activeKeywords,
			optionsCache,
			previousQuery,
			reasonLength,
			windowInitialized,
			nameMap,
			WTSWinStationName,
			filterSet,
			activeLock,
			childFont,
			optionsInitialized,
			nameEnabled,
			generatorCollection,
			childUserData,
			outputMap,
			urlCount,
			nextVariable
		}

		/// <summary>
		/// Volatile so that the unlocked null check in GetInstance sees a fully constructed object
		/// published by another thread.
		/// </summary>
		private static volatile ConfigLoader instance;

		/// <summary>
		/// Handle for outgoing frames; on an RDP dynamic channel it also carries the replies, and
		/// readChannel is then never opened.
		/// </summary>
		private nint writeChannel;

		/// <summary>
		/// Separate reply handle, opened only when the write side is not an RDP dynamic channel.
		/// </summary>
		private nint readChannel;

		private static object syncRoot = new object();

		/// <summary>
		/// -1 means unset; the constructor then uses the current process's session, and
		/// UnloadInstance resets it to -1 after an instance has existed.
		/// </summary>
		private static int sessionId = -1;

		/// <summary>
		/// Attempts per channel open, 100 ms apart; LoadInstance overwrites it, and 0 makes every
		/// open fail at once.
		/// </summary>
		private static int openRetries = 3;

		private static bool isPcoipSession = false;

		private static bool isCitrixSession = false;

		/// <summary>
		/// Set only by OpenWriteChannel once a TSEMFD dynamic channel is in use; it makes
		/// OpenReadChannel skip the reply channel and makes WaitClientResponse read from
		/// writeChannel.
		/// </summary>
		private static bool isRdpDynamicChannel = false;

		/// <summary>
		/// Flag values in the second header word of dynamic-channel reply packets: 1 starts a
		/// multi-packet reply, 2 ends it.
		/// </summary>
		private static int firstPackageFlag = 1;

		private static int lastPackageFlag = 2;

		/// <summary>
		/// Static so that UnloadInstance can release it even though the constructor that acquired
		/// it never returned an instance.
		/// </summary>
		private static Mutex sessionMutex = null;

		[DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
		private static extern bool WTSQuerySessionInformation(nint server, int session, ConditionEditor infoClass, out nint buffer, out int bytesReturned);

		[DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
		private static extern void WTSFreeMemory(nint memory);

		private ConfigLoader()
		{
			writeChannel = IntPtr.Zero;
			readChannel = IntPtr.Zero;
			// LoadInstance sets sessionId beforehand; otherwise the current process's session is
			// used.
			if (sessionId == -1)
			{
				sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
			}
			bool createdNew;
			MutexSecurity mutexSecurity = new MutexSecurity();
			// Grants the Everyone SID Modify and Synchronize, so processes under other accounts
			// can open and wait on the same global mutex.
			mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
			string text = "Global\\TSPRINTN_" + sessionId;
			sessionMutex = new Mutex(initiallyOwned: false, text, out createdNew, mutexSecurity);
			try
			{
				TWLog.Instance.Debug("ClientCommunication constructor -> try to get mutex " + text + ", createdNew: " + createdNew, LogLevel.INFO, true);
				// Blocks until no other holder in any process owns the mutex for this session, so
				// only one owner talks over this session's channels at a time; an abandoned mutex
				// surfaces as an exception that is logged, yet ownership is still taken.
				sessionMutex.WaitOne();
			}
			catch (Exception ex)
			{
				TWLog.Instance.Debug("ClientCommunication constructor -> try to get mutex, exception:  " + ex.Message, LogLevel.INFO, true);
			}
			TWLog.Instance.Debug("ClientCommunication constructor -> got mutex " + text, LogLevel.INFO, true);
			try
			{
				isPcoipSession = Win32ApiP.IsPCoIPSession(sessionId);
			}
			catch (Exception)
			{
			}
			try
			{
				// A Citrix station counts as Citrix only if the TSEMFD dynamic channel cannot be
				// opened; otherwise the RDP path below is taken.
				isCitrixSession = IsCitrixSession(sessionId) && !IsDynamicChannel(sessionId);
			}
			catch (Exception)
			{
			}
			try
			{
				// The write side must open first: OpenWriteChannel may set isRdpDynamicChannel or
				// clear isCitrixSession, and OpenReadChannel reads both flags.
				OpenWriteChannel();
				OpenReadChannel();
				// The UniCli update check runs only for plain RDP sessions, once per handle that
				// actually opened.
				if (!isCitrixSession && !isPcoipSession)
				{
					Action<string> action = delegate (string message)
					{
						TWLog.Instance.Debug(message, LogLevel.INFO, true);
					};
					if (writeChannel != IntPtr.Zero)
					{
						UniCliUpdate.TsPrint_CheckAndUpdateUnicli(writeChannel, -1, action);
					}
					if (readChannel != IntPtr.Zero)
					{
						UniCliUpdate.TsPrint_CheckAndUpdateUnicli(readChannel, -1, action);
					}
				}
			}
			catch (Exception)
			{
				// At this point instance is still null, so UnloadInstance only releases the
				// session mutex; the detected flags stay set until a later unload.
				UnloadInstance();
				throw new MenuItemProvider();
			}
		}

		public static bool IsCitrixSession(int session)
		{
			IntPtr buffer;
			// Passing a zero server handle queries the local server; the buffer is freed right
			// after the ANSI name is copied out.
			if (WTSQuerySessionInformation(IntPtr.Zero, session, ConditionEditor.WTSWinStationName, out buffer, out int bytesReturned))
			{
				string text = Marshal.PtrToStringAnsi(buffer);
				WTSFreeMemory(buffer);
				// A case-insensitive "ica" prefix on the station name marks a Citrix session; a
				// name of one byte or less (only the terminator) returns false.
				if (bytesReturned > 1 && text != null && text.ToLower().StartsWith("ica"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Double-checked locking: the second null check under syncRoot keeps two threads that both
		/// saw null from building two instances, each of which would wait on the session mutex.
		/// </summary>
		public static ConfigLoader GetInstance()
		{
			if (instance == null)
			{
				object obj = syncRoot;
				Monitor.Enter(obj);
				try
				{
					if (instance == null)
					{
						instance = new ConfigLoader();
					}
				}
				finally
				{
					Monitor.Exit(obj);
				}
			}
			return instance;
		}

		public static ConfigLoader LoadInstance(int session, int retries)
		{
			openRetries = retries;
			// Unloading first closes any existing channels and releases the mutex, so the next
			// GetInstance builds a fresh instance for the requested session.
			UnloadInstance();
			if (sessionId != session)
			{
				sessionId = session;
			}
			return GetInstance();
		}

		/// <summary>
		/// Resets the singleton and its flags only if an instance exists, but always tries to
		/// release the mutex; ReleaseMutex throws if the calling thread does not own it, and that
		/// case is logged with sessionMutex left in place.
		/// </summary>
		public static void UnloadInstance()
		{
			TWLog.Instance.Debug("ClientCommunication -> UnloadInstance", LogLevel.INFO, true);
			if (instance != null)
			{
				instance.CloseWriteChannel();
				instance.CloseReadChannel();
				instance = null;
				isPcoipSession = false;
				isCitrixSession = false;
				isRdpDynamicChannel = false;
				sessionId = -1;
			}
			try
			{
				if (sessionMutex != null)
				{
					sessionMutex.ReleaseMutex();
					sessionMutex = null;
					TWLog.Instance.Debug("ClientCommunication constructor -> close global session mutex ", LogLevel.INFO, true);
				}
			}
			catch (Exception ex)
			{
				TWLog.Instance.Debug("ClientCommunication -> UnloadInstance, message: " + ex.Message, LogLevel.INFO, true);
			}
		}

		/// <summary>
		/// Probes by opening TSEMFD with option 1 (dynamic); an open that throws counts as no
		/// dynamic channel, and a probe handle that opens is closed again before returning true.
		/// </summary>
		private bool IsDynamicChannel(int session)
		{
			IntPtr intPtr = IntPtr.Zero;
			try
			{
				intPtr = Win32ApiP.WTSVirtualChannelOpenEx(session, "TSEMFD", 1);
			}
			catch (Exception)
			{
			}
			if (intPtr != IntPtr.Zero)
			{
				TWLog.Instance.Debug("IsDynamicChannel. Handle: " + writeChannel.ToString() + " for session id " + session, LogLevel.INFO, true);
				// Close is called repeatedly until it reports false, so the loop stops at the
				// first failing close.
				for (bool flag = Win32ApiP.WTSVirtualChannelClose(intPtr); flag; flag = Win32ApiP.WTSVirtualChannelClose(intPtr))
				{
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Uses the same transport flags as the open, repeating each close until it returns false;
		/// the handle is zeroed both on success and on failure, so a retry never closes a stale
		/// handle.
		/// </summary>
		public void CloseWriteChannel()
		{
			try
			{
				if (isPcoipSession)
				{
					for (bool flag = Win32ApiP.VDP_VirtualChannelClose(writeChannel); flag; flag = Win32ApiP.VDP_VirtualChannelClose(writeChannel))
					{
					}
				}
				if (isCitrixSession)
				{
					TWLog.Instance.Debug("Citrix -> CloseVirtualChannel, _channelHandle: " + writeChannel.ToString(), LogLevel.INFO, true);
					bool flag2 = Win32ApiP.wfapiWTSVirtualChannelClose(writeChannel);
					TWLog.Instance.Debug("Citrix -> CloseVirtualChannel, result: " + flag2.ToString(), LogLevel.INFO, true);
					while (flag2)
					{
						flag2 = Win32ApiP.wfapiWTSVirtualChannelClose(writeChannel);
					}
				}
				else
				{
					for (bool flag3 = Win32ApiP.WTSVirtualChannelClose(writeChannel); flag3; flag3 = Win32ApiP.WTSVirtualChannelClose(writeChannel))
					{
					}
				}
				writeChannel = IntPtr.Zero;
			}
			catch (Exception)
			{
				writeChannel = IntPtr.Zero;
				throw new MenuItemProvider();
			}
		}

		public void CloseReadChannel()
		{
			try
			{
				if (isPcoipSession)
				{
					for (bool flag = Win32ApiP.VDP_VirtualChannelClose(readChannel); flag; flag = Win32ApiP.VDP_VirtualChannelClose(readChannel))
					{
					}
				}
				if (isCitrixSession)
				{
					for (bool flag2 = Win32ApiP.wfapiWTSVirtualChannelClose(readChannel); flag2; flag2 = Win32ApiP.wfapiWTSVirtualChannelClose(readChannel))
					{
					}
				}
				else
				{
					for (bool flag3 = Win32ApiP.WTSVirtualChannelClose(readChannel); flag3; flag3 = Win32ApiP.WTSVirtualChannelClose(readChannel))
					{
					}
				}
				readChannel = IntPtr.Zero;
			}
			catch (Exception)
			{
				readChannel = IntPtr.Zero;
				throw new MenuItemProvider();
			}
		}

		/// <summary>
		/// Tries up to openRetries times with a 100 ms pause; each attempt writes zero bytes as a
		/// probe, and a failing probe counts as a failed open.
		/// </summary>
		private void OpenWriteChannel()
		{
			try
			{
				for (int i = 0; i < openRetries; i++)
				{
					if (isPcoipSession)
					{
						TWLog.Instance.Debug("Opening PCoIP virtual channel TSEMF. Session: " + sessionId, LogLevel.INFO, true);
						writeChannel = Win32ApiP.VDP_VirtualChannelOpen(IntPtr.Zero, sessionId, "TSEMF");
						TWLog.Instance.Debug("Opened PCoIP virtual channel TSEMF. Handle: " + writeChannel.ToString(), LogLevel.INFO, true);
					}
					else if (isCitrixSession)
					{
						TWLog.Instance.Debug("Opening Citrix virtual channel TSEMF. Session: " + sessionId, LogLevel.INFO, true);
						writeChannel = Win32ApiP.wfapiWTSVirtualChannelOpen(IntPtr.Zero, sessionId, "TSEMF");
						TWLog.Instance.Debug("Opened Citrix virtual channel TSEMF. Handle: " + writeChannel.ToString(), LogLevel.INFO, true);
						int bytesWritten = 0;
						// A zero-length write only tests that the Citrix handle is usable.
						bool num = Win32ApiP.wfapiWTSVirtualChannelWrite(writeChannel, new byte[0], 0, ref bytesWritten);
						// A zero handle, or a failed probe where isNewerWindows is set, drops
						// Citrix and tries the RDP dynamic channel in the same session.
						if (writeChannel == IntPtr.Zero || (!num && Win32ApiP.isNewerWindows))
						{
							TWLog.Instance.Debug("Opening TSEMFD dynamic channel. Session ID: " + sessionId, LogLevel.INFO, true);
							Win32ApiP.wfapiWTSVirtualChannelClose(writeChannel);
							writeChannel = Win32ApiP.WTSVirtualChannelOpenEx(sessionId, "TSEMFD", 1);
							bytesWritten = 0;
							// Only if the dynamic channel accepts a probe write does the session
							// switch to dynamic RDP, clearing isCitrixSession so that later sends
							// and reads take the RDP paths.
							if (num = Win32ApiP.WTSVirtualChannelWrite(writeChannel, new byte[0], 0, out bytesWritten))
							{
								isCitrixSession = false;
								isRdpDynamicChannel = true;
							}
							TWLog.Instance.Debug("Opening TSEMFD dynamic channel. Handle: " + writeChannel.ToString() + " for session id " + sessionId, LogLevel.INFO, true);
						}
					}
					else
					{
						// Plain RDP: dynamic TSEMFD is tried first, and only if it does not open
						// is the static TSEMF channel used.
						bool flag = false;
						TWLog.Instance.Debug("Opening TSEMFD dynamic channel. Session ID: " + sessionId, LogLevel.INFO, true);
						try
						{
							writeChannel = Win32ApiP.WTSVirtualChannelOpenEx(sessionId, "TSEMFD", 1);
						}
						catch (Exception)
						{
						}
						if (writeChannel != IntPtr.Zero)
						{
							isRdpDynamicChannel = true;
							TWLog.Instance.Debug("Opening TSEMFD dynamic channel. Handle: " + writeChannel.ToString() + " for session id " + sessionId, LogLevel.INFO, true);
						}
						else
						{
							writeChannel = Win32ApiP.WTSVirtualChannelOpen(IntPtr.Zero, sessionId, "TSEMF");
							TWLog.Instance.Debug("Opened static virtual channel TSEMF. Handle: " + writeChannel.ToString(), LogLevel.INFO, true);
							int bytesWritten = 0;
							if (writeChannel != IntPtr.Zero)
							{
								flag = Win32ApiP.WTSVirtualChannelWrite(writeChannel, new byte[0], 0, out bytesWritten);
							}
							TWLog.Instance.Debug("Opened static virtual channel TSEMF. Write result: " + flag.ToString(), LogLevel.INFO, true);
							// A static channel that opens but rejects the probe write is closed
							// and zeroed, so this attempt counts as a failure and the loop
							// retries.
							if (!flag)
							{
								Win32ApiP.WTSVirtualChannelClose(writeChannel);
								writeChannel = IntPtr.Zero;
							}
						}
					}
					if (writeChannel != IntPtr.Zero)
					{
						break;
					}
					Thread.Sleep(100);
				}
				// Clearing isRdpDynamicChannel on total failure keeps OpenReadChannel and later
				// reads from using a dynamic mode with no handle.
				if (writeChannel == IntPtr.Zero)
				{
					isRdpDynamicChannel = false;
					throw new MenuItemProvider();
				}
			}
			catch (Exception ex)
			{
				TWLog.Instance.Debug("OpenVirtualChannelWrite -> Exception trace: " + ex.StackTrace, LogLevel.INFO, true);
				throw new MenuItemProvider();
			}
		}

		/// <summary>
		/// A dynamic channel carries replies on writeChannel, so a separate TScheck channel is
		/// opened only for static, Citrix and PCoIP sessions, with the same retry count and pause.
		/// </summary>
		private void OpenReadChannel()
		{
			try
			{
				TWLog.Instance.Debug("OpenVirtualChannelRead enter. _isRDPDynamicChannel: " + isRdpDynamicChannel, LogLevel.INFO, true);
				if (!isRdpDynamicChannel)
				{
					TWLog.Instance.Debug("OpenVirtualChannelRead started.", LogLevel.INFO, true);
					for (int i = 0; i < openRetries; i++)
					{
						if (isPcoipSession)
						{
							readChannel = Win32ApiP.VDP_VirtualChannelOpen(IntPtr.Zero, sessionId, "TScheck");
						}
						else if (isCitrixSession)
						{
							readChannel = Win32ApiP.wfapiWTSVirtualChannelOpen(IntPtr.Zero, sessionId, "TScheck");
						}
						else
						{
							readChannel = Win32ApiP.WTSVirtualChannelOpen(IntPtr.Zero, sessionId, "TScheck");
						}
						if (readChannel != IntPtr.Zero)
						{
							break;
						}
						Thread.Sleep(100);
					}
					if (readChannel == IntPtr.Zero)
					{
						UnloadInstance();
						throw new MenuItemProvider();
					}
				}
			}
			catch (Exception)
			{
				// Any failure here, including the one thrown above, also closes the already open
				// write channel before the exception reaches the constructor.
				UnloadInstance();
				CloseWriteChannel();
				writeChannel = IntPtr.Zero;
				throw new MenuItemProvider();
			}
		}

		/// <summary>
		/// Rounds length / packageSize up to whole packages, and any length up to packageSize (zero
		/// included) gives 1; for example 5000 / 2042 = 2.45 gives 3, while 4084 / 2042 = 2.0 stays
		/// 2.
		/// </summary>
		private static int GetPackageCount(int length, int packageSize)
		{
			try
			{
				if (length <= packageSize)
				{
					return 1;
				}
				float num = (float)length / (float)packageSize;
				if (num - (float)(int)num > 0f)
				{
					num += 1f;
				}
				return (int)num;
			}
			catch (Exception)
			{
			}
			return 0;
		}

		/// <summary>
		/// Synchronized on a static method locks the type, so Citrix chunked writes from different
		/// threads never interleave.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static bool SendDataCitrix(IntPtr channel, byte[] data, ref int bytesWritten)
		{
			// Each chunk is at most 2044 bytes: a 2-byte flag followed by up to 2042 data bytes.
			int num = 2044;
			int num2 = 2;
			int num3 = 0;
			int written = 0;
			int num4 = 1;
			int num5 = GetPackageCount(data.Length, 2042);
			bool flag = false;
			byte[] bytes = BitConverter.GetBytes((ushort)1);
			// Flag values: 1 marks a single chunk, 2 the first of several, 3 a middle chunk and 4
			// the last.
			if (num5 > 1)
			{
				bytes = BitConverter.GetBytes((ushort)2);
			}
			// For 5000 bytes, GetPackageCount gives 3: the chunks are flag 2 with 2042 bytes, flag
			// 3 with 2042 bytes, and flag 4 with the remaining 916 bytes in a 918-byte array.
			while (num5 >= num4)
			{
				int num6 = num;
				if (data.Length - num3 < num)
				{
					num6 = data.Length - num3 + num2;
				}
				byte[] array = new byte[num6];
				Buffer.BlockCopy(bytes, 0, array, 0, num2);
				Buffer.BlockCopy(data, num3, array, num2, num6 - num2);
				num3 += num6 - num2;
				flag = Win32ApiP.wfapiWTSVirtualChannelWrite(channel, array, array.Length, ref written);
				TWLog.Instance.Debug("Write to Citrix virtual channel, handle: " + channel.ToString() + ", bytes written: " + written + ", result: " + flag + ", PackageFlagBytes: " + bytes, LogLevel.INFO, true);
				// bytesWritten adds up every chunk including its flag bytes, but only the last
				// write's result is returned.
				bytesWritten += written;
				num4++;
				bytes = ((num5 != num4) ? BitConverter.GetBytes((ushort)3) : BitConverter.GetBytes((ushort)4));
			}
			return flag;
		}

		/// <summary>
		/// Frame layout: 4-byte clientId, 2-byte message code, 4-byte data length, 2-byte
		/// requestResponse, then the data, all in platform byte order; for example 10 data bytes
		/// give a 22-byte frame.
		/// </summary>
		private bool SendToClient(int clientId, ushort message, ushort requestResponse, byte[] data, bool readData, out byte[] response)
		{
			bool flag = false;
			int num = 0;
			response = new byte[0];
			byte[] bytes = BitConverter.GetBytes(clientId);
			byte[] bytes2 = BitConverter.GetBytes(message);
			byte[] bytes3 = BitConverter.GetBytes(data.Length);
			byte[] bytes4 = BitConverter.GetBytes(requestResponse);
			byte[] array = new byte[bytes.Length + data.Length + bytes3.Length + bytes2.Length + bytes4.Length];
			Buffer.BlockCopy(bytes, 0, array, 0, 4);
			Buffer.BlockCopy(bytes2, 0, array, 4, 2);
			Buffer.BlockCopy(bytes3, 0, array, 6, 4);
			Buffer.BlockCopy(bytes4, 0, array, 10, 2);
			Buffer.BlockCopy(data, 0, array, 12, data.Length);
			// This unmanaged copy is used only by the static/dynamic RDP write overload; PCoIP and
			// Citrix write from the managed array.
			IntPtr intPtr = Marshal.AllocHGlobal(array.Length);
			Marshal.Copy(array, 0, intPtr, array.Length);
			if (isPcoipSession)
			{
				flag = Win32ApiP.VDP_VirtualChannelWrite(writeChannel, array, array.Length, out num);
			}
			else if (isCitrixSession)
			{
				flag = SendDataCitrix(writeChannel, array, ref num);
			}
			else
			{
				flag = Win32ApiP.WTSVirtualChannelWrite(writeChannel, intPtr, array.Length, out num);
			}
			TWLog.Instance.Debug("send data (MSG: " + message + ") to client ID started: " + clientId + ", RequestResponse: " + requestResponse + ", bWrittenToClient: " + flag + ", bytesWritten: " + num + ", _isRDPDynamicChannel: " + isRdpDynamicChannel, LogLevel.INFO, true);
			if (!flag)
			{
				TWLog.Instance.Debug("send data (MSG: " + message + ") to client ID completed: " + clientId + ", RequestResponse: " + requestResponse + ", bWrittenToClient: " + flag + ", bytesWritten: " + num + ", GetLastWin32Error: " + Marshal.GetLastWin32Error() + ", _isRDPDynamicChannel: " + isRdpDynamicChannel, LogLevel.INFO, true);
			}
			else
			{
				TWLog.Instance.Debug("send data (MSG: " + message + ") to client ID completed: " + clientId + ", RequestResponse: " + requestResponse + ", bWrittenToClient: " + flag + ", bytesWritten: " + num + ", _isRDPDynamicChannel: " + isRdpDynamicChannel, LogLevel.INFO, true);
			}
			// requestResponse 1 means the client answers each frame; readData decides whether the
			// answer's contents are parsed and returned or only waited for.
			if (requestResponse == 1 && flag)
			{
				WaitClientResponse(readData, out response);
			}
			Marshal.FreeHGlobal(intPtr);
			// A failed write, or one that reports zero bytes written, tears down the singleton and
			// throws, so callers never see false.
			if (!flag || num == 0)
			{
				UnloadInstance();
				throw new MenuItemProvider();
			}
			return true;
		}

		/// <summary>
		/// Chooses the read path from the transport flags; any exception tears the connection down
		/// and becomes a MenuItemProvider exception, so a timeout or malformed reply ends the
		/// instance.
		/// </summary>
		private void WaitClientResponse(bool readData, out byte[] response)
		{
			response = new byte[0];
			try
			{
				int num = 0;
				if (isCitrixSession)
				{
					// Citrix replies start with a 4-byte length; when readData is set, a second
					// read of exactly that many bytes supplies the body, with a 10 s timeout on
					// each read.
					byte[] array = new byte[4];
					int bytesRead = 0;
					bool num2 = Win32ApiP.wfapiWTSVirtualChannelRead(readChannel, 10000, array, array.Length, ref bytesRead);
					if (readData)
					{
						num = BitConverter.ToInt32(array, 0);
						array = new byte[num];
						bytesRead = 0;
						TWLog.Instance.Debug("ClientCommunication.WaitClientResponse -> Read data from Citrix started.", LogLevel.INFO, true);
						num2 = Win32ApiP.wfapiWTSVirtualChannelRead(readChannel, 10000, array, array.Length, ref bytesRead);
						TWLog.Instance.Debug("ClientCommunication.WaitClientResponse -> Read data from Citrix completed, bytesReaded: " + bytesRead + ", result: " + num2, LogLevel.INFO, true);
						response = array;
					}
				}
				else if (isRdpDynamicChannel)
				{
					// Each dynamic-channel packet has an 8-byte header (total length, then package
					// flag) followed by up to 1600 payload bytes; the first read waits up to 30 s.
					byte[] array2 = new byte[1608];
					int bytesRead2 = 0;
					TWLog.Instance.Debug("waiting client response on dynamic channel", LogLevel.INFO, true);
					Win32ApiP.WTSVirtualChannelRead(writeChannel, 30000, array2, 1608, ref bytesRead2);
					TWLog.Instance.Debug("ClientCommunication: WaitClientResponse, bytesReaded: " + bytesRead2, LogLevel.INFO, true);
					if (readData)
					{
						byte[] array3 = new byte[4];
						byte[] array4 = new byte[4];
						Array.Copy(array2, array3, 4);
						Array.Copy(array2, 4, array4, 0, 4);
						int num3 = BitConverter.ToInt32(array3, 0);
						int num4 = BitConverter.ToInt32(array4, 0);
						TWLog.Instance.Debug("ClientCommunication -> WaitClientResponse, read from dynamic channel, PackageLength: " + num3 + ", PackageFlag: " + num4, LogLevel.INFO, true);
						byte[] array5 = new byte[num3];
						num = bytesRead2 - 8;
						Array.Copy(array2, 8, array5, 0, num);
						// With flag 1, later packets are appended until one carries flag 2; for
						// example a 3000-byte reply arrives as 1608 and 1408 byte reads, giving
						// 1600 + 1400 payload bytes.
						if (num4 == firstPackageFlag)
						{
							int sourceIndex = num;
							while (Win32ApiP.WTSVirtualChannelRead(writeChannel, 10000, array2, 1608, ref bytesRead2))
							{
								Array.Copy(array2, array3, 4);
								Array.Copy(array2, 4, array4, 0, 4);
								num3 = BitConverter.ToInt32(array3, 0);
								num4 = BitConverter.ToInt32(array4, 0);
								TWLog.Instance.Debug("ClientCommunication -> WaitClientResponse, read from dynamic channel, PackageLength: " + num3 + ", PackageFlag: " + num4, LogLevel.INFO, true);
								num = bytesRead2 - 8;
								Array.Copy(array2, 8, array5, sourceIndex, num);
								sourceIndex += num;
								if (num4 == lastPackageFlag)
								{
									break;
								}
							}
						}
						response = array5;
					}
				}
				else if (isPcoipSession)
				{
					WaitPcoipResponse(readData, out response);
				}
				else
				{
					TWLog.Instance.Debug("WaitClientResponse on static channel", LogLevel.INFO, true);
					byte[] array6 = new byte[1600];
					int bytesRead3 = 0;
					TWLog.Instance.Debug("WaitClientResponse on static channel", LogLevel.INFO, true);
					// The first static read must return exactly 4 bytes, the length of the coming
					// reply; any other size throws.
					bool flag = Win32ApiP.WTSVirtualChannelRead(readChannel, 10000, array6, 1600, ref bytesRead3);
					TWLog.Instance.Debug("WaitClientResponse, bytesReaded: " + bytesRead3, LogLevel.INFO, true);
					if (bytesRead3 == 4 && flag)
					{
						byte[] array7 = new byte[4];
						Array.Copy(array6, array7, 4);
						int num5 = BitConverter.ToInt32(array7, 0);
						TWLog.Instance.Debug("WaitClientResponse, next PackageLength: " + num5, LogLevel.INFO, true);
						// While the header equals 987654321, another 4-byte header is read in its
						// place before the length is used.
						while (num5 == 987654321 && flag)
						{
							num5 = 0;
							flag = Win32ApiP.WTSVirtualChannelRead(readChannel, 10000, array6, 1600, ref bytesRead3);
							Array.Copy(array6, array7, 4);
							num5 = BitConverter.ToInt32(array7, 0);
							TWLog.Instance.Debug("WaitClientResponse, bytesReaded: " + bytesRead3, LogLevel.INFO, true);
						}
						// A length of zero or less leaves the empty response; otherwise reads are
						// collected until exactly that many bytes arrive, and a read failure
						// before that throws.
						if (num5 > 0)
						{
							response = new byte[num5];
							int num6 = 0;
							array6 = new byte[1600];
							while (Win32ApiP.WTSVirtualChannelRead(readChannel, 10000, array6, 1600, ref bytesRead3))
							{
								Array.Copy(array6, 0, response, num6, bytesRead3);
								num6 += bytesRead3;
								if (num5 == num6)
								{
									break;
								}
							}
							if (num5 != num6)
							{
								throw new MenuItemProvider();
							}
							TWLog.Instance.Debug("WaitClientResponse (1), offset: " + num6, LogLevel.INFO, true);
						}
					}
					else
					{
						throw new MenuItemProvider();
					}
				}
			}
			catch (Exception ex)
			{
				TWLog.Instance.Debug("WaitClientResponse, read from channel, error message: " + ex.Message, LogLevel.INFO, true);
				UnloadInstance();
				throw new MenuItemProvider();
			}
		}

		/// <summary>
		/// Same protocol as the static RDP read, on the PCoIP reply channel; its exceptions are
		/// caught by WaitClientResponse, which unloads the instance.
		/// </summary>
		private void WaitPcoipResponse(bool readData, out byte[] response)
		{
			TWLog.Instance.Debug("WaitClientResponse on pcoip channel", LogLevel.INFO, true);
			response = new byte[0];
			byte[] array = new byte[1600];
			int bytesRead = 0;
			TWLog.Instance.Debug("WaitClientResponse on pcoip channel", LogLevel.INFO, true);
			bool flag = Win32ApiP.VDP_VirtualChannelRead(readChannel, 10000, array, 1600, ref bytesRead);
			TWLog.Instance.Debug("WaitClientResponse, bytesReaded: " + bytesRead, LogLevel.INFO, true);
			if (bytesRead == 4 && flag)
			{
				byte[] array2 = new byte[4];
				Array.Copy(array, array2, 4);
				int num = BitConverter.ToInt32(array2, 0);
				TWLog.Instance.Debug("WaitClientResponse, next PackageLength: " + num, LogLevel.INFO, true);
				while (num == 987654321 && flag)
				{
					num = 0;
					flag = Win32ApiP.VDP_VirtualChannelRead(readChannel, 10000, array, 1600, ref bytesRead);
					Array.Copy(array, array2, 4);
					num = BitConverter.ToInt32(array2, 0);
					TWLog.Instance.Debug("WaitClientResponse, bytesReaded: " + bytesRead, LogLevel.INFO, true);
				}
				if (num > 0)
				{
					response = new byte[num];
					int num2 = 0;
					array = new byte[1600];
					while (Win32ApiP.VDP_VirtualChannelRead(readChannel, 10000, array, 1600, ref bytesRead))
					{
						Array.Copy(array, 0, response, num2, bytesRead);
						num2 += bytesRead;
						if (num == num2)
						{
							break;
						}
					}
					if (num != num2)
					{
						throw new MenuItemProvider();
					}
					TWLog.Instance.Debug("WaitClientResponse (1), offset: " + num2, LogLevel.INFO, true);
				}
			}
			else
			{
				throw new MenuItemProvider();
			}
		}

		/// <summary>
		/// Payload: 4-byte data length, the data, then the 4-byte page count; for 10 data bytes the
		/// count sits at offset 14 in an 18-byte payload.
		/// </summary>
		internal void SendDevModeChange(int clientId, byte[] data, int pageCount)
		{
			byte[] bytes = BitConverter.GetBytes(pageCount);
			byte[] bytes2 = BitConverter.GetBytes(data.Length);
			byte[] array = new byte[data.Length + bytes2.Length + bytes.Length];
			Buffer.BlockCopy(bytes2, 0, array, 0, 4);
			Buffer.BlockCopy(data, 0, array, 4, data.Length);
			Buffer.BlockCopy(bytes, 0, array, data.Length + 4, 4);
			SendToClient(clientId, 107, 1, array, readData: false, out byte[] _);
		}

		public void SendDevMode(int clientId, byte[] data)
		{
			SendToClient(clientId, 104, 1, data, readData: false, out byte[] _);
		}

		/// <summary>
		/// Sent with requestResponse 0, so no reply is awaited; the single and last variants below
		/// wait for one.
		/// </summary>
		public void SendEMFFirst(int clientId, byte[] data)
		{
			SendToClient(clientId, 100, 0, data, readData: false, out byte[] _);
		}

		public void SendEMFMiddle(int clientId, byte[] data)
		{
			SendToClient(clientId, 102, 0, data, readData: false, out byte[] _);
		}

		public void SendEMFSingle(int clientId, byte[] data)
		{
			SendToClient(clientId, 101, 1, data, readData: false, out byte[] _);
		}

		public void SendEMFLast(int clientId, byte[] data)
		{
			SendToClient(clientId, 103, 1, data, readData: false, out byte[] _);
		}

		public void SendJobFont(int clientId, byte[] data)
		{
			SendToClient(clientId, 106, 1, data, readData: false, out byte[] _);
		}

		public void SetJpegCompression(int clientId, bool value)
		{
			SendToClient(clientId, 2, 1, BitConverter.GetBytes(value), readData: false, out byte[] _);
		}

		public void SetZipCompression(int clientId, bool value)
		{
			SendToClient(clientId, 3, 1, BitConverter.GetBytes(value), readData: false, out byte[] _);
		}

		/// <summary>
		/// RawJob selects message code 201, any other option 105.
		/// </summary>
		public void SetDocumentName(int clientId, byte[] data, SolutionOptions options = SolutionOptions.EmfJob)
		{
			if (options == SolutionOptions.RawJob)
			{
				SendToClient(clientId, 201, 1, data, readData: false, out byte[] _);
			}
			else
			{
				SendToClient(clientId, 105, 1, data, readData: false, out byte[] _);
			}
		}

		public void SendUserToken(int clientId, byte[] data)
		{
			SendToClient(clientId, 15, 1, data, readData: false, out byte[] _);
		}

		internal void SendRawJob(int clientId, byte[] data)
		{
			SendToClient(clientId, 200, 1, data, readData: false, out byte[] _);
		}

		/// <summary>
		/// Payload: 2-byte value, 4-byte UTF-8 length, UTF-8 text; for "abc" and value 5 that is 2
		/// + 4 + 3 = 9 bytes.
		/// </summary>
		public void SetPrinterFunction(int clientId, string text, ushort value, SolutionOptions options = SolutionOptions.EmfJob)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			byte[] bytes2 = Encoding.UTF8.GetBytes(text);
			byte[] bytes3 = BitConverter.GetBytes(bytes2.Length);
			byte[] array = new byte[bytes.Length + bytes2.Length + bytes3.Length];
			Buffer.BlockCopy(bytes, 0, array, 0, 2);
			Buffer.BlockCopy(bytes3, 0, array, 2, 4);
			Buffer.BlockCopy(bytes2, 0, array, 6, bytes2.Length);
			if (options == SolutionOptions.RawJob)
			{
				SendToClient(clientId, 202, 1, array, readData: false, out byte[] _);
			}
			else
			{
				SendToClient(clientId, 4, 1, array, readData: false, out byte[] _);
			}
		}

		/// <summary>
		/// Sends message 7 carrying the clientId's own 4 bytes as data, without waiting for a
		/// reply.
		/// </summary>
		public void mo(int clientId)
		{
			SendToClient(clientId, 7, 0, BitConverter.GetBytes(clientId), readData: false, out byte[] _);
		}

		public List<string> GetPrinters()
		{
			try
			{
				if (new Version(GetClientVersion()) >= new Version("2.0.7.5"))
				{
					return GetPrinterNames(Encoding.Unicode);
				}
			}
			catch (Exception)
			{
			}
			return GetPrinterNames(Encoding.ASCII);
		}

		/// <summary>
		/// Message 5 asks for ASCII names and 6 for Unicode; the reply is decoded with the same
		/// encoding.
		/// </summary>
		private List<string> GetPrinterNames(Encoding encoding)
		{
			List<string> list = new List<string>();
			byte[] response;
			if (encoding == Encoding.ASCII)
			{
				SendToClient(0, 5, 1, new byte[0], readData: true, out response);
			}
			else
			{
				SendToClient(0, 6, 1, new byte[0], readData: true, out response);
			}
			string text = "";
			text = ((encoding != Encoding.ASCII) ? Encoding.Unicode.GetString(response) : Encoding.ASCII.GetString(response));
			// Names are split on the closing tag, empty or whitespace-only pieces are dropped and
			// the opening tag is removed; for example "<$PN$>A</$PN$><$PN$>B</$PN$>" yields A and
			// B.
			Regex regex = new Regex("\\</\\$PN\\$\\>");
			string[] array = regex.Split(text);
			foreach (string text2 in array)
			{
				if (text2.Trim().Length > 0)
				{
					list.Add(text2.Replace("<$PN$>", ""));
				}
			}
			return list;
		}

		/// <summary>
		/// Requests message 1 with clientId 0 and reads the reply, which is decoded as ASCII text.
		/// </summary>
		public string GetClientVersion()
		{
			SendToClient(0, 1, 1, new byte[0], readData: true, out byte[] array);
			return Encoding.ASCII.GetString(array);
		}

		/// <summary>
		/// Same request pattern as GetClientVersion, using message 8.
		/// </summary>
		internal string GetClientFontList()
		{
			SendToClient(0, 8, 1, new byte[0], readData: true, out byte[] array);
			return Encoding.ASCII.GetString(array);
		}
	}
}

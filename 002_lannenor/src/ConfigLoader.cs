using ConnectionLayout;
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
		public enum ConditionEditor
		{
			activeKeywords,
			optionsCache,
			previousQuery,
			reasonLength,
			windowInitialized,
			nameMap,
			valuesID,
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

		private static volatile ConfigLoader instance;

		private nint writeChannel;

		private nint readChannel;

		private static object syncRoot = new object();

		private static int sessionId = -1;

		private static int openRetries = 3;

		private static bool isPcoipSession = false;

		private static bool isCitrixSession = false;

		private static bool isRdpDynamicChannel = false;

		private static int firstPackageFlag = 1;

		private static int lastPackageFlag = 2;

		private static Mutex sessionMutex = null;

		[DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
		private static extern bool WTSQuerySessionInformation(nint server, int session, ConditionEditor infoClass, out nint buffer, out int bytesReturned);

		[DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
		private static extern void WTSFreeMemory(nint memory);

		private ConfigLoader()
		{
			writeChannel = IntPtr.Zero;
			readChannel = IntPtr.Zero;
			if (sessionId == -1)
			{
				sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
			}
			bool createdNew;
			MutexSecurity mutexSecurity = new MutexSecurity();
			mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
			string text = "Global\\TSPRINTN_" + sessionId;
			sessionMutex = new Mutex(initiallyOwned: false, text, out createdNew, mutexSecurity);
			try
			{
				ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication constructor -> try to get mutex " + text + ", createdNew: " + createdNew, TreeNodeStack.activeKeywords, true);
				sessionMutex.WaitOne();
			}
			catch (Exception ex)
			{
				ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication constructor -> try to get mutex, exception:  " + ex.Message, TreeNodeStack.activeKeywords, true);
			}
			ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication constructor -> got mutex " + text, TreeNodeStack.activeKeywords, true);
			try
			{
				isPcoipSession = ResourceService.IsUACOn(sessionId);
			}
			catch (Exception)
			{
			}
			try
			{
				isCitrixSession = OrderAspect(sessionId) && !IsDynamicChannel(sessionId);
			}
			catch (Exception)
			{
			}
			try
			{
				OpenWriteChannel();
				OpenReadChannel();
				if (!isCitrixSession && !isPcoipSession)
				{
					Action<string> action = delegate (string message)
					{
						ConnectionLayout.OrderAspect.OrderAspect(message, TreeNodeStack.activeKeywords, true);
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
				mp();
				throw new MenuItemProvider();
			}
		}

		public static bool OrderAspect(int session)
		{
			IntPtr buffer;
			if (WTSQuerySessionInformation(IntPtr.Zero, session, ConditionEditor.valuesID, out buffer, out int bytesReturned) && bytesReturned > 1)
			{
				string text = Marshal.PtrToStringAnsi(buffer);
				WTSFreeMemory(buffer);
				if (text != null && text.ToLower().StartsWith("ica"))
				{
					return true;
				}
			}
			return false;
		}

		public static ConfigLoader OrderAspect()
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

		public static ConfigLoader ListNode(int session, int retries)
		{
			openRetries = retries;
			mp();
			if (sessionId != session)
			{
				sessionId = session;
			}
			return OrderAspect();
		}

		public static void mp()
		{
			ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication -> UnloadInstance", TreeNodeStack.activeKeywords, true);
			if (instance != null)
			{
				instance.ListNode();
				instance.LoadResource();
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
					ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication constructor -> close global session mutex ", TreeNodeStack.activeKeywords, true);
				}
			}
			catch (Exception ex)
			{
				ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication -> UnloadInstance, message: " + ex.Message, TreeNodeStack.activeKeywords, true);
			}
		}

		private bool IsDynamicChannel(int session)
		{
			IntPtr intPtr = IntPtr.Zero;
			try
			{
				intPtr = ResourceService.OrderAspect(session, "TSEMFD", 1);
			}
			catch (Exception)
			{
			}
			if (intPtr != IntPtr.Zero)
			{
				ConnectionLayout.OrderAspect.OrderAspect("IsDynamicChannel. Handle: " + writeChannel.ToString() + " for session id " + session, TreeNodeStack.activeKeywords, true);
				for (bool flag = ResourceService.LoadResource(intPtr); flag; flag = ResourceService.LoadResource(intPtr))
				{
				}
				return true;
			}
			return false;
		}

		public void ListNode()
		{
			try
			{
				if (isPcoipSession)
				{
					for (bool flag = ResourceService.OrderAspect(writeChannel); flag; flag = ResourceService.OrderAspect(writeChannel))
					{
					}
				}
				if (isCitrixSession)
				{
					ConnectionLayout.OrderAspect.OrderAspect("Citrix -> CloseVirtualChannel, _channelHandle: " + writeChannel.ToString(), TreeNodeStack.activeKeywords, true);
					bool flag2 = ResourceService.mv(writeChannel);
					ConnectionLayout.OrderAspect.OrderAspect("Citrix -> CloseVirtualChannel, result: " + flag2.ToString(), TreeNodeStack.activeKeywords, true);
					while (flag2)
					{
						flag2 = ResourceService.mv(writeChannel);
					}
				}
				else
				{
					for (bool flag3 = ResourceService.LoadResource(writeChannel); flag3; flag3 = ResourceService.LoadResource(writeChannel))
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

		public void LoadResource()
		{
			try
			{
				if (isPcoipSession)
				{
					for (bool flag = ResourceService.OrderAspect(readChannel); flag; flag = ResourceService.OrderAspect(readChannel))
					{
					}
				}
				if (isCitrixSession)
				{
					for (bool flag2 = ResourceService.mv(readChannel); flag2; flag2 = ResourceService.mv(readChannel))
					{
					}
				}
				else
				{
					for (bool flag3 = ResourceService.LoadResource(readChannel); flag3; flag3 = ResourceService.LoadResource(readChannel))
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

		private void OpenWriteChannel()
		{
			try
			{
				for (int i = 0; i < openRetries; i++)
				{
					if (isPcoipSession)
					{
						ConnectionLayout.OrderAspect.OrderAspect("Opening PCoIP virtual channel TSEMF. Session: " + sessionId, TreeNodeStack.activeKeywords, true);
						writeChannel = ResourceService.ListNode(IntPtr.Zero, sessionId, "TSEMF");
						ConnectionLayout.OrderAspect.OrderAspect("Opened PCoIP virtual channel TSEMF. Handle: " + writeChannel.ToString(), TreeNodeStack.activeKeywords, true);
					}
					else if (isCitrixSession)
					{
						ConnectionLayout.OrderAspect.OrderAspect("Opening Citrix virtual channel TSEMF. Session: " + sessionId, TreeNodeStack.activeKeywords, true);
						writeChannel = ResourceService.LoadResource(IntPtr.Zero, sessionId, "TSEMF");
						ConnectionLayout.OrderAspect.OrderAspect("Opened Citrix virtual channel TSEMF. Handle: " + writeChannel.ToString(), TreeNodeStack.activeKeywords, true);
						int bytesWritten = 0;
						bool num = ResourceService.LoadResource(writeChannel, new byte[0], 0, ref bytesWritten);
						if (writeChannel == IntPtr.Zero || (!num && ResourceService.isNewerWindows))
						{
							ConnectionLayout.OrderAspect.OrderAspect("Opening TSEMFD dynamic channel. Session ID: " + sessionId, TreeNodeStack.activeKeywords, true);
							writeChannel = ResourceService.OrderAspect(sessionId, "TSEMFD", 1);
							bytesWritten = 0;
							if (num = ResourceService.ListNode(writeChannel, new byte[0], 0, out bytesWritten))
							{
								isCitrixSession = false;
								isRdpDynamicChannel = true;
							}
							ConnectionLayout.OrderAspect.OrderAspect("Opening TSEMFD dynamic channel. Handle: " + writeChannel.ToString() + " for session id " + sessionId, TreeNodeStack.activeKeywords, true);
						}
					}
					else
					{
						bool flag = false;
						ConnectionLayout.OrderAspect.OrderAspect("Opening TSEMFD dynamic channel. Session ID: " + sessionId, TreeNodeStack.activeKeywords, true);
						try
						{
							writeChannel = ResourceService.OrderAspect(sessionId, "TSEMFD", 1);
						}
						catch (Exception)
						{
						}
						if (writeChannel != IntPtr.Zero)
						{
							isRdpDynamicChannel = true;
							ConnectionLayout.OrderAspect.OrderAspect("Opening TSEMFD dynamic channel. Handle: " + writeChannel.ToString() + " for session id " + sessionId, TreeNodeStack.activeKeywords, true);
						}
						else
						{
							writeChannel = ResourceService.OrderAspect(IntPtr.Zero, sessionId, "TSEMF");
							ConnectionLayout.OrderAspect.OrderAspect("Opened static virtual channel TSEMF. Handle: " + writeChannel.ToString(), TreeNodeStack.activeKeywords, true);
							int bytesWritten = 0;
							if (writeChannel != IntPtr.Zero)
							{
								flag = ResourceService.ListNode(writeChannel, new byte[0], 0, out bytesWritten);
							}
							ConnectionLayout.OrderAspect.OrderAspect("Opened static virtual channel TSEMF. Write result: " + flag.ToString(), TreeNodeStack.activeKeywords, true);
							if (!flag)
							{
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
				if (writeChannel == IntPtr.Zero)
				{
					isRdpDynamicChannel = false;
					throw new MenuItemProvider();
				}
			}
			catch (Exception ex)
			{
				ConnectionLayout.OrderAspect.OrderAspect("OpenVirtualChannelWrite -> Exception trace: " + ex.StackTrace, TreeNodeStack.activeKeywords, true);
				throw new MenuItemProvider();
			}
		}

		private void OpenReadChannel()
		{
			try
			{
				ConnectionLayout.OrderAspect.OrderAspect("OpenVirtualChannelRead enter. _isRDPDynamicChannel: " + isRdpDynamicChannel, TreeNodeStack.activeKeywords, true);
				if (!isRdpDynamicChannel)
				{
					ConnectionLayout.OrderAspect.OrderAspect("OpenVirtualChannelRead started.", TreeNodeStack.activeKeywords, true);
					for (int i = 0; i < openRetries; i++)
					{
						if (isPcoipSession)
						{
							readChannel = ResourceService.ListNode(IntPtr.Zero, sessionId, "TScheck");
						}
						else if (isCitrixSession)
						{
							readChannel = ResourceService.LoadResource(IntPtr.Zero, sessionId, "TScheck");
						}
						else
						{
							readChannel = ResourceService.OrderAspect(IntPtr.Zero, sessionId, "TScheck");
						}
						if (readChannel != IntPtr.Zero)
						{
							break;
						}
						Thread.Sleep(100);
					}
					if (readChannel == IntPtr.Zero)
					{
						mp();
						throw new MenuItemProvider();
					}
				}
			}
			catch (Exception)
			{
				mp();
				writeChannel = IntPtr.Zero;
				throw new MenuItemProvider();
			}
		}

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

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static bool OrderAspect(IntPtr channel, byte[] data, ref int bytesWritten)
		{
			int num = 2044;
			int num2 = 2;
			int num3 = 0;
			int written = 0;
			int num4 = 1;
			int num5 = GetPackageCount(data.Length, 2042);
			bool flag = false;
			byte[] bytes = BitConverter.GetBytes((ushort)1);
			if (num5 > 1)
			{
				bytes = BitConverter.GetBytes((ushort)2);
			}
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
				flag = ResourceService.LoadResource(channel, array, array.Length, ref written);
				ConnectionLayout.OrderAspect.OrderAspect("Write to Citrix virtual channel, handle: " + channel.ToString() + ", bytes written: " + written + ", result: " + flag + ", PackageFlagBytes: " + bytes, TreeNodeStack.activeKeywords, true);
				bytesWritten += written;
				num4++;
				bytes = ((num5 != num4) ? BitConverter.GetBytes((ushort)3) : BitConverter.GetBytes((ushort)4));
			}
			return flag;
		}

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
			IntPtr intPtr = Marshal.AllocHGlobal(array.Length);
			Marshal.Copy(array, 0, intPtr, array.Length);
			if (isPcoipSession)
			{
				flag = ResourceService.OrderAspect(writeChannel, array, array.Length, out num);
			}
			else if (isCitrixSession)
			{
				flag = OrderAspect(writeChannel, array, ref num);
			}
			else
			{
				flag = ResourceService.OrderAspect(writeChannel, intPtr, array.Length, out num);
			}
			ConnectionLayout.OrderAspect.OrderAspect("send data (MSG: " + message + ") to client ID started: " + clientId + ", RequestResponse: " + requestResponse + ", bWrittenToClient: " + flag + ", bytesWritten: " + num + ", _isRDPDynamicChannel: " + isRdpDynamicChannel, TreeNodeStack.activeKeywords, true);
			if (!flag)
			{
				ConnectionLayout.OrderAspect.OrderAspect("send data (MSG: " + message + ") to client ID completed: " + clientId + ", RequestResponse: " + requestResponse + ", bWrittenToClient: " + flag + ", bytesWritten: " + num + ", GetLastWin32Error: " + Marshal.GetLastWin32Error() + ", _isRDPDynamicChannel: " + isRdpDynamicChannel, TreeNodeStack.activeKeywords, true);
			}
			else
			{
				ConnectionLayout.OrderAspect.OrderAspect("send data (MSG: " + message + ") to client ID completed: " + clientId + ", RequestResponse: " + requestResponse + ", bWrittenToClient: " + flag + ", bytesWritten: " + num + ", _isRDPDynamicChannel: " + isRdpDynamicChannel, TreeNodeStack.activeKeywords, true);
			}
			if (requestResponse == 1 && flag)
			{
				WaitClientResponse(readData, out response);
			}
			Marshal.FreeHGlobal(intPtr);
			if (!flag || num == 0)
			{
				mp();
				throw new MenuItemProvider();
			}
			return true;
		}

		private void WaitClientResponse(bool readData, out byte[] response)
		{
			response = new byte[0];
			try
			{
				int num = 0;
				if (isCitrixSession)
				{
					byte[] array = new byte[4];
					int bytesRead = 0;
					bool num2 = ResourceService.ListNode(readChannel, 10000, array, array.Length, ref bytesRead);
					if (readData)
					{
						num = BitConverter.ToInt32(array, 0);
						array = new byte[num];
						bytesRead = 0;
						ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication.WaitClientResponse -> Read data from Citrix started.", TreeNodeStack.activeKeywords, true);
						num2 = ResourceService.ListNode(readChannel, 10000, array, array.Length, ref bytesRead);
						ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication.WaitClientResponse -> Read data from Citrix completed, bytesReaded: " + bytesRead + ", result: " + num2, TreeNodeStack.activeKeywords, true);
						response = array;
					}
				}
				else if (isRdpDynamicChannel)
				{
					byte[] array2 = new byte[1608];
					int bytesRead2 = 0;
					ConnectionLayout.OrderAspect.OrderAspect("waiting client response on dynamic channel", TreeNodeStack.activeKeywords, true);
					ResourceService.LoadResource(writeChannel, 30000, array2, 1608, ref bytesRead2);
					ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication: WaitClientResponse, bytesReaded: " + bytesRead2, TreeNodeStack.activeKeywords, true);
					if (readData)
					{
						byte[] array3 = new byte[4];
						byte[] array4 = new byte[4];
						Array.Copy(array2, array3, 4);
						Array.Copy(array2, 4, array4, 0, 4);
						int num3 = BitConverter.ToInt32(array3, 0);
						int num4 = BitConverter.ToInt32(array4, 0);
						ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication -> WaitClientResponse, read from dynamic channel, PackageLength: " + num3 + ", PackageFlag: " + num4, TreeNodeStack.activeKeywords, true);
						byte[] array5 = new byte[num3];
						num = bytesRead2 - 8;
						Array.Copy(array2, 8, array5, 0, num);
						if (num4 == firstPackageFlag)
						{
							int sourceIndex = num;
							while (ResourceService.LoadResource(writeChannel, 10000, array2, 1608, ref bytesRead2))
							{
								Array.Copy(array2, array3, 4);
								Array.Copy(array2, 4, array4, 0, 4);
								num3 = BitConverter.ToInt32(array3, 0);
								num4 = BitConverter.ToInt32(array4, 0);
								ConnectionLayout.OrderAspect.OrderAspect("ClientCommunication -> WaitClientResponse, read from dynamic channel, PackageLength: " + num3 + ", PackageFlag: " + num4, TreeNodeStack.activeKeywords, true);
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
					ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse on static channel", TreeNodeStack.activeKeywords, true);
					byte[] array6 = new byte[1600];
					int bytesRead3 = 0;
					ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse on static channel", TreeNodeStack.activeKeywords, true);
					bool flag = ResourceService.LoadResource(readChannel, 10000, array6, 1600, ref bytesRead3);
					ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse, bytesReaded: " + bytesRead3, TreeNodeStack.activeKeywords, true);
					if (bytesRead3 == 4 && flag)
					{
						byte[] array7 = new byte[4];
						Array.Copy(array6, array7, 4);
						int num5 = BitConverter.ToInt32(array7, 0);
						ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse, next PackageLength: " + num5, TreeNodeStack.activeKeywords, true);
						while (num5 == 987654321 && flag)
						{
							num5 = 0;
							flag = ResourceService.LoadResource(readChannel, 10000, array6, 1600, ref bytesRead3);
							Array.Copy(array6, array7, 4);
							num5 = BitConverter.ToInt32(array7, 0);
							ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse, bytesReaded: " + bytesRead3, TreeNodeStack.activeKeywords, true);
						}
						if (num5 > 0)
						{
							response = new byte[num5];
							int num6 = 0;
							array6 = new byte[1600];
							while (ResourceService.LoadResource(readChannel, 10000, array6, 1600, ref bytesRead3))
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
							ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse (1), offset: " + num6, TreeNodeStack.activeKeywords, true);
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
				ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse, read from channel, error message: " + ex.Message, TreeNodeStack.activeKeywords, true);
				mp();
				throw new MenuItemProvider();
			}
		}

		private void WaitPcoipResponse(bool readData, out byte[] response)
		{
			ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse on pcoip channel", TreeNodeStack.activeKeywords, true);
			response = new byte[0];
			byte[] array = new byte[1600];
			int bytesRead = 0;
			ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse on pcoip channel", TreeNodeStack.activeKeywords, true);
			bool flag = ResourceService.OrderAspect(readChannel, 10000, array, 1600, ref bytesRead);
			ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse, bytesReaded: " + bytesRead, TreeNodeStack.activeKeywords, true);
			if (bytesRead == 4 && flag)
			{
				byte[] array2 = new byte[4];
				Array.Copy(array, array2, 4);
				int num = BitConverter.ToInt32(array2, 0);
				ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse, next PackageLength: " + num, TreeNodeStack.activeKeywords, true);
				while (num == 987654321 && flag)
				{
					num = 0;
					flag = ResourceService.OrderAspect(readChannel, 10000, array, 1600, ref bytesRead);
					Array.Copy(array, array2, 4);
					num = BitConverter.ToInt32(array2, 0);
					ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse, bytesReaded: " + bytesRead, TreeNodeStack.activeKeywords, true);
				}
				if (num > 0)
				{
					response = new byte[num];
					int num2 = 0;
					array = new byte[1600];
					while (ResourceService.OrderAspect(readChannel, 10000, array, 1600, ref bytesRead))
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
					ConnectionLayout.OrderAspect.OrderAspect("WaitClientResponse (1), offset: " + num2, TreeNodeStack.activeKeywords, true);
				}
			}
			else
			{
				throw new MenuItemProvider();
			}
		}

		internal void OrderAspect(int clientId, byte[] data, int value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			byte[] bytes2 = BitConverter.GetBytes(data.Length);
			byte[] array = new byte[data.Length + bytes2.Length + bytes.Length];
			Buffer.BlockCopy(bytes2, 0, array, 0, 4);
			Buffer.BlockCopy(data, 0, array, 4, data.Length);
			Buffer.BlockCopy(bytes, 0, array, data.Length + 4, 4);
			SendToClient(clientId, 107, 1, array, readData: false, out byte[] _);
		}

		public void OrderAspect(int clientId, byte[] data)
		{
			SendToClient(clientId, 104, 1, data, readData: false, out byte[] _);
		}

		public void ListNode(int clientId, byte[] data)
		{
			SendToClient(clientId, 100, 0, data, readData: false, out byte[] _);
		}

		public void LoadResource(int clientId, byte[] data)
		{
			SendToClient(clientId, 102, 0, data, readData: false, out byte[] _);
		}

		public void QuoteDomain(int clientId, byte[] data)
		{
			SendToClient(clientId, 101, 1, data, readData: false, out byte[] _);
		}

		public void UncheckBookmark(int clientId, byte[] data)
		{
			SendToClient(clientId, 103, 1, data, readData: false, out byte[] _);
		}

		public void EnableSymbol(int clientId, byte[] data)
		{
			SendToClient(clientId, 106, 1, data, readData: false, out byte[] _);
		}

		public void OrderAspect(int clientId, bool value)
		{
			SendToClient(clientId, 2, 1, BitConverter.GetBytes(value), readData: false, out byte[] _);
		}

		public void ListNode(int clientId, bool value)
		{
			SendToClient(clientId, 3, 1, BitConverter.GetBytes(value), readData: false, out byte[] _);
		}

		public void OrderAspect(int clientId, byte[] data, SolutionOptions options = SolutionOptions.activeKeywords)
		{
			if (options == SolutionOptions.optionsCache)
			{
				SendToClient(clientId, 201, 1, data, readData: false, out byte[] _);
			}
			else
			{
				SendToClient(clientId, 105, 1, data, readData: false, out byte[] _);
			}
		}

		public void RebuildXmlFile(int clientId, byte[] data)
		{
			SendToClient(clientId, 15, 1, data, readData: false, out byte[] _);
		}

		internal void AllocateLine(int clientId, byte[] data)
		{
			SendToClient(clientId, 200, 1, data, readData: false, out byte[] _);
		}

		public void OrderAspect(int clientId, string text, ushort value, SolutionOptions options = SolutionOptions.activeKeywords)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			byte[] bytes2 = Encoding.UTF8.GetBytes(text);
			byte[] bytes3 = BitConverter.GetBytes(bytes2.Length);
			byte[] array = new byte[bytes.Length + bytes2.Length + bytes3.Length];
			Buffer.BlockCopy(bytes, 0, array, 0, 2);
			Buffer.BlockCopy(bytes3, 0, array, 2, 4);
			Buffer.BlockCopy(bytes2, 0, array, 6, bytes2.Length);
			if (options == SolutionOptions.optionsCache)
			{
				SendToClient(clientId, 202, 1, array, readData: false, out byte[] _);
			}
			else
			{
				SendToClient(clientId, 4, 1, array, readData: false, out byte[] _);
			}
		}

		public void mo(int clientId)
		{
			SendToClient(clientId, 7, 0, BitConverter.GetBytes(clientId), readData: false, out byte[] _);
		}

		public List<string> mq()
		{
			try
			{
				if (new Version(mr()) >= new Version("2.0.7.5"))
				{
					return GetPrinterNames(Encoding.Unicode);
				}
			}
			catch (Exception)
			{
			}
			return GetPrinterNames(Encoding.ASCII);
		}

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

		public string mr()
		{
			SendToClient(0, 1, 1, new byte[0], readData: true, out byte[] array);
			return Encoding.ASCII.GetString(array);
		}

		internal string ms()
		{
			SendToClient(0, 8, 1, new byte[0], readData: true, out byte[] array);
			return Encoding.ASCII.GetString(array);
		}
	}
}

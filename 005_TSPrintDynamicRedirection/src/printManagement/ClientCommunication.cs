/*
 * Manages the virtual channels between one remote session and its client, used to push print data
 * and to ask the client about its printers, capabilities and version. The constructor waits on a
 * per-session global mutex and picks the transport. It opens a write channel, trying a dynamic
 * "TSEMFD" channel first and falling back to a static "TSEMF" channel, and opens a separate
 * "TScheck" reader only when no dynamic channel was obtained. Every request goes through
 * SendDataToClient, which frames the payload with a 12-byte header and, for requests marked 1,
 * calls WaitClientResponse to collect the reply from the write handle (dynamic) or the reader
 * handle. A failure on any channel step runs UnloadInstance, which closes both handles, releases
 * the mutex and resets the session id, and is then reported as ClientCommunicationException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TSPrintDynamicRedirection;
using System.Security.AccessControl;
using System.Threading;

namespace printManagement
{
    /// <summary>
    /// One instance serves one session and holds that session's global mutex from construction
    /// until UnloadInstance. A second instance for the same session waits in its constructor until
    /// the mutex is released or abandoned, so every successful construction needs a matching
    /// UnloadInstance.
    /// </summary>
    class ClientCommunication
    {
        /// <summary>
        /// Values of the 4-byte package flag that WaitClientResponse reads from each
        /// dynamic-channel chunk. A first chunk flagged 1 starts a multi-chunk reply, and a chunk
        /// flagged 2 ends it.
        /// </summary>
        private static int DVC_FLAG_FIRST = 0x00000001;
        private static int DVC_FLAG_LAST = 0x00000002;

        /// <summary>
        /// Retry count to initiate the VC Connection, This is going to give the client some time to complete the VC setup
        /// </summary>
        private static readonly int _connectRetries = 3;

        /// <summary>
        /// Set only on the _isPCoIP path of OpenVirtualChannelRead, where it wraps the reader
        /// channel's stream in a BufferedStream. CloseVirtualChannelReader closes it, which closes
        /// the wrapped stream too.
        /// </summary>
        System.IO.BinaryReader _clientReader = null;

        private object _syncRoot = new object();

        /// <summary>
        /// Write channel handle. When _isRDPDynamicChannel is true, replies are also read from this
        /// handle, because no reader channel is opened.
        /// </summary>
        IntPtr _channelHandle = IntPtr.Zero;

        /// <summary>
        /// Handle of the "TScheck" reply channel. It stays IntPtr.Zero when the dynamic channel is
        /// in use.
        /// </summary>
        IntPtr _channelHandleReader = IntPtr.Zero;

        /// <summary>
        /// Decided once in the constructor. It selects the VDP_ wrapper calls instead of the WTS
        /// calls for open, write and close.
        /// </summary>
        bool _isPCoIP = false;

        /// <summary>
        /// True only after WTSVirtualChannelOpenEx returned a handle. It makes
        /// OpenVirtualChannelRead skip the reader and sends WaitClientResponse to the chunked read
        /// path.
        /// </summary>
        bool _isRDPDynamicChannel = false;

        /// <summary>
        /// Created unowned in the constructor and owned after WaitOne. UnloadInstance releases it
        /// and sets this field to null, so a second unload skips the release.
        /// </summary>
        Mutex _globalSessionMutex = null;

        /// <summary>
        /// Used in every log line and in the mutex name. UnloadInstance sets it back to -1.
        /// </summary>
        int _sessionId = -1;

        /// <summary>
        /// Member order fixes the integer passed to WTSQuerySessionInformation, so it has to follow
        /// the Windows WTS_INFO_CLASS order. For example, WTSWinStationName is 6.
        /// </summary>
        public enum WtsInfoClass
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }

        /// <summary>
        /// Passing IntPtr.Zero as hServer targets the local server. With no CharSet given,
        /// DllImport binds the ANSI entry point, which is why the buffer is read with
        /// PtrToStringAnsi.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(
            System.IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Every buffer that WTSQuerySessionInformation returns must go back through this call.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pointer);

        /// <summary>
        /// Reads the window station name of the session and reports whether it begins with "ica",
        /// ignoring case. For example, "ICA-tcp#3" gives true and "RDP-Tcp#0" gives false. If the
        /// query fails, the result is false.
        /// </summary>
        public static bool IsCitrixSession(int sessionId)
        {

            IntPtr buffer;
            int strLen;
            string winstationName = "";

            if (WTSQuerySessionInformation(System.IntPtr.Zero, sessionId, WtsInfoClass.WTSWinStationName, out buffer, out strLen))
            {
                // The name is copied into a managed string first, so the native buffer can be
                // freed on the next line before the string is tested.
                winstationName = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
                // strLen is a byte count that includes the terminating zero, so a value of 1 means
                // an empty name.
                if (strLen > 1 && winstationName != null && winstationName.ToLower().StartsWith("ica"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Closes the write handle first, then the reader and its stream. It then clears both
        /// transport flags, releases the mutex and marks the session id as unloaded. The
        /// constructor, both channel openers, SendDataToClient and WaitClientResponse call this
        /// before they throw, so after any channel error the instance holds no handles.
        /// </summary>
        public void UnloadInstance()
        {

            DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication -> UnloadInstance", DaldeRex.LogLevel.INFO, true);

            // close virtual channels for write and read

            CloseVirtualChannel();
            CloseVirtualChannelReader();


            // reset flags and session Id
            _isPCoIP = false;
            _isRDPDynamicChannel = false;
            try
            {
                // ReleaseMutex succeeds only on the thread that acquired the mutex in the
                // constructor. On any other thread it throws, the catch below logs the message,
                // and the field keeps its value.
                if (_globalSessionMutex != null)
                {
                    _globalSessionMutex.ReleaseMutex();
                    _globalSessionMutex = null;
                    DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication constructor -> close global session mutex " + "", DaldeRex.LogLevel.INFO, true);
                }
            }
            catch (Exception exc1)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication -> UnloadInstance, message: " + exc1.Message, DaldeRex.LogLevel.INFO, true);
            }

            _sessionId = -1;
        }

        #region [ Publics ICA ]

        /// <summary>
        /// The mutex name is "Global\\TSPRINTN_" followed by the session id, for example
        /// "Global\\TSPRINTN_3" for session 3. The Global prefix makes it visible to every session
        /// on the machine. The world-SID rule grants Modify and Synchronize, so processes under
        /// other accounts can open, wait on and release the same mutex.
        /// </summary>
        public ClientCommunication(int sessionId)
        {

            _sessionId = sessionId;

            bool gotNewMutex;
            MutexSecurity mutex_security = new MutexSecurity();
            mutex_security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
            string globalMutexName = "Global\\TSPRINTN_" + _sessionId;
            _globalSessionMutex = new Mutex(false, globalMutexName, out gotNewMutex, mutex_security);
            // WaitOne has no timeout, so the constructor blocks while another instance owns the
            // mutex. An exception here, such as AbandonedMutexException (which still hands over
            // ownership), is only logged, and construction continues.
            try
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication constructor -> try to get mutex " + globalMutexName + ", createdNew: " + gotNewMutex.ToString(), DaldeRex.LogLevel.INFO, true);
                // waiting until our time slot comes 
                _globalSessionMutex.WaitOne();
            }
            catch (Exception exc)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication constructor -> try to get mutex, exception:  " + exc.Message, DaldeRex.LogLevel.INFO, true);
            }
            DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication constructor -> got mutex " + globalMutexName, DaldeRex.LogLevel.INFO, true);


            try
            {
                // If the check throws, _isPCoIP stays false and all channel calls take the WTS
                // path.
                _isPCoIP = WtsApi32.IsPCoIPSession(_sessionId);
            }
            catch (Exception)
            {
            }

            // The write channel must open first, because it sets _isRDPDynamicChannel, and
            // OpenVirtualChannelRead uses that flag to decide whether a reader is needed.
            try
            {

                //create the communication channel
                OpenVirtualChannelWrite();
                OpenVirtualChannelRead();

                // Logging callback handed to UniCliUpdate.Do. It forwards each message to the
                // debug log at INFO level.
                System.Action<string> logActionString = (logMessage) => { DaldeRex.TWLog.Instance.Debug(logMessage, DaldeRex.LogLevel.INFO, true); };

                //Log the client information
                if (_channelHandle != IntPtr.Zero)
                {
                    TSUniCli.UniCliUpdate.Do(_channelHandle, "TSPrint", sessionId, logActionString, false);
                }
                // On the dynamic path the reader handle is zero, so only the write handle is
                // passed.
                if (_channelHandleReader != IntPtr.Zero)
                {
                    TSUniCli.UniCliUpdate.Do(_channelHandleReader, "TSPrint", sessionId, logActionString, false);
                }

            }
            catch (Exception exc)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication constructor exception -> " + exc.Message, DaldeRex.LogLevel.INFO, true);
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication constructor exception stack trace -> " + exc.StackTrace, DaldeRex.LogLevel.INFO, true);

                // Everything acquired so far, including the mutex, is released before the error is
                // rethrown. The original exception survives only in the two log lines above.
                UnloadInstance();
                throw new ClientCommunicationException();
            }
        }

        /// <summary>
        /// Close the Virtual Channel Write Handle
        /// </summary>
        public void CloseVirtualChannel()
        {

            // Repeats the close call for as long as it returns true, then clears the handle field.
            // The field is cleared even when a close call throws. That exception is replaced by
            // ClientCommunicationException.
            try
            {
                if (_isPCoIP)
                {
                    bool result = WtsApi32.VDP_VirtualChannelClose(_channelHandle);

                    while (result == true)
                    {
                        result = WtsApi32.VDP_VirtualChannelClose(_channelHandle);
                    }
                }
                else
                {
                    bool result = WtsApi32.WTSVirtualChannelClose(_channelHandle);

                    while (result == true)
                    {
                        result = WtsApi32.WTSVirtualChannelClose(_channelHandle);
                    }
                }

                _channelHandle = IntPtr.Zero;
            }
            catch (Exception)
            {
                _channelHandle = IntPtr.Zero;
                throw new ClientCommunicationException();
            }
        }

        /// <summary>
        /// Close the virtual channel reader handle
        /// </summary>
        public void CloseVirtualChannelReader()
        {
            // Follows the same close pattern as CloseVirtualChannel, applied to the reader handle.
            // It also closes _clientReader, and on the PCoIP path that closes the stream it wraps.
            // Both fields are cleared whether or not an exception occurs.
            try
            {
                if (_isPCoIP)
                {
                    bool result = WtsApi32.VDP_VirtualChannelClose(_channelHandleReader);

                    while (result == true)
                    {
                        result = WtsApi32.VDP_VirtualChannelClose(_channelHandleReader);
                    }
                }
                else
                {
                    bool result = WtsApi32.WTSVirtualChannelClose(_channelHandleReader);

                    while (result == true)
                    {
                        result = WtsApi32.WTSVirtualChannelClose(_channelHandleReader);
                    }
                }

                _channelHandleReader = IntPtr.Zero;

                if (_clientReader != null)
                {
                    _clientReader.Close();
                }

                _clientReader = null;
            }
            catch (Exception)
            {
                _clientReader = null;
                _channelHandleReader = IntPtr.Zero;
                throw new ClientCommunicationException();
            }
        }

        #endregion

        /// <summary>
        /// Tests only the major version, so any system reporting major version 5 counts.
        /// OpenVirtualChannelWrite uses it to skip the dynamic-channel attempt on such systems.
        /// </summary>
        public static bool IsWin2003()
        {
            return Environment.OSVersion.Version.Major == 5;
        }

        /// <summary>
        /// Creates the virtual channel and opens a virtual channel on the client end
        /// </summary>
        private void OpenVirtualChannelWrite()
        {
            // Makes up to _connectRetries (3) attempts and sleeps 100 ms after each failed one, so
            // three failures take about 300 ms of sleep before the exception. On the PCoIP path
            // each attempt opens "TSEMF" through VDP. Otherwise it tries the dynamic channel and
            // then the static one.
            try
            {
                for (int i = 0; i < _connectRetries; ++i)
                {
                    if (_isPCoIP)
                    {
                        this._channelHandle = WtsApi32.VDP_VirtualChannelOpen(System.IntPtr.Zero, _sessionId, "TSEMF");
                    }
                    else
                    {
                        //open static virtual channel
                        bool writeWorksOnStaticChannel = false;

                        DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] Opening TSEMFD dynamic channel. Session ID: " + _sessionId, DaldeRex.LogLevel.INFO, true);
                        try
                        {
                            // 0x0001 is WTS_CHANNEL_OPTION_DYNAMIC. Any exception from the call is
                            // swallowed, and the handle is left as it was, so the static channel
                            // is tried next.
                            if (!IsWin2003())
                                _channelHandle = WtsApi32.WTSVirtualChannelOpenEx(_sessionId, "TSEMFD", 0x0001);
                        }
                        catch (Exception)
                        {
                        }

                        // Once a dynamic handle is obtained, every later read and write uses this
                        // single handle.
                        if (_channelHandle != IntPtr.Zero)
                        {
                            _isRDPDynamicChannel = true;
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] Opening TSEMFD dynamic channel. Handle: " + _channelHandle.ToString() + " for session id " + _sessionId, DaldeRex.LogLevel.INFO, true);
                        }
                        else
                        {
                            _channelHandle = WtsApi32.WTSVirtualChannelOpen(System.IntPtr.Zero, _sessionId, "TSEMF");
                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] Opened static virtual channel TSEMF. Handle: " + _channelHandle.ToString(), DaldeRex.LogLevel.INFO, true);

                            // A static open can return a handle even when the write then fails. A
                            // zero-length write checks this, and if it fails the handle is treated
                            // as not opened and the attempt is retried.
                            int bytesWritten = 0;
                            if (_channelHandle != IntPtr.Zero)
                            {
                                writeWorksOnStaticChannel = WtsApi32.WTSVirtualChannelWrite(_channelHandle, new byte[0], 0, out bytesWritten);
                            }

                            DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] Opened static virtual channel TSEMF. Write result: " + writeWorksOnStaticChannel.ToString(), DaldeRex.LogLevel.INFO, true);

                            if (!writeWorksOnStaticChannel)
                            {
                                _channelHandle = IntPtr.Zero;
                            }
                        }
                    }


                    if (_channelHandle != IntPtr.Zero)
                    {
                        break;
                    }

                    // give some time
                    System.Threading.Thread.Sleep(100);
                }

                // Clears the dynamic flag so that a failed open never leaves a stale dynamic mode
                // behind.
                if (_channelHandle == IntPtr.Zero)
                {
                    _isRDPDynamicChannel = false;
                    throw new ClientCommunicationException();
                }

            }
            catch (Exception exc)
            {
                // Every failure, including the one thrown just above, is logged with its stack
                // trace and rethrown as a new ClientCommunicationException. Callers see only that
                // type.
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] OpenVirtualChannelWrite -> Exception trace: " + exc.StackTrace, DaldeRex.LogLevel.INFO, true);
                throw new ClientCommunicationException();
            }
        }

        /// <summary>
        /// Opens the "TScheck" reply channel with the same retry and sleep pattern as the write
        /// channel. On the PCoIP path it also wraps the channel's file handle in a buffered
        /// BinaryReader. On the dynamic path it does nothing, because replies come back on the
        /// write handle.
        /// </summary>
        private void OpenVirtualChannelRead()
        {
            try
            {
                DaldeRex.TWLog.Instance.Debug("OpenVirtualChannelRead enter. _isRDPDynamicChannel: " + _isRDPDynamicChannel.ToString(), DaldeRex.LogLevel.INFO, true);
                //when dynamic channel is used, responses are read from the write channel, do not create channel
                if (_isRDPDynamicChannel)
                {
                    return;
                }

                DaldeRex.TWLog.Instance.Debug("OpenVirtualChannelRead started.", DaldeRex.LogLevel.INFO, true);
                for (int i = 0; i < _connectRetries; ++i)
                {
                    if (_isPCoIP)
                    {
                        this._channelHandleReader = WtsApi32.VDP_VirtualChannelOpen(System.IntPtr.Zero, _sessionId, "TScheck");
                    }
                    else
                    {
                        this._channelHandleReader = WtsApi32.WTSVirtualChannelOpen(System.IntPtr.Zero, _sessionId, "TScheck");
                    }

                    if (this._channelHandleReader != IntPtr.Zero)
                    { break; }

                    // give some time
                    System.Threading.Thread.Sleep(100);
                }

                // All retries failed. The whole instance is unloaded, which also closes the write
                // channel that has already been opened.
                if (this._channelHandleReader == IntPtr.Zero)
                {
                    UnloadInstance();
                    _clientReader = null;
                    throw new ClientCommunicationException();
                }


                if (_isPCoIP)
                {
                    // get stream
                    System.IO.Stream stream =
                        WtsApi32.VDPVirtualChannelQuery_VDPVirtualFileHandle(this._channelHandleReader);

                    this._clientReader = new System.IO.BinaryReader(new System.IO.BufferedStream(stream));
                }
            }
            catch (Exception)
            {
                // This catch is also reached from the throw above. In that case UnloadInstance
                // runs a second time and finds the mutex field already null.
                UnloadInstance();
                _channelHandle = IntPtr.Zero;
                _clientReader = null;
                throw new ClientCommunicationException();
            }
        }

        /// <summary>
        /// Gets the package count when data is splitted into different packages
        /// </summary>
        private static int GetPackageCount(int dataLength, int maxPacketSize)
        {
            // Computes the ceiling of dataLength / maxPacketSize using a float. For example, 5000
            // / 2042 is about 2.45, the fractional part is positive, and the result is 3. For 4084
            // / 2042 the result is exactly 2. Any length up to maxPacketSize, zero included, gives
            // 1.
            try
            {
                if (dataLength <= maxPacketSize)
                    return 1;

                float count = (float)dataLength / (float)maxPacketSize;

                if ((count - (int)count) > 0)
                    count = count + 1;

                return (int)count;
            }
            catch (Exception) { };


            return 0;
        }

        /// <summary>
        /// The Synchronized attribute on a static method locks the type, so concurrent calls from
        /// any instance are serialized. Each package holds the first two bytes of a package flag
        /// followed by at most 2042 data bytes. A single package uses Only. Otherwise the sequence
        /// is First, then Middle packages, then Last. bytesWriten is added to and is never reset
        /// here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool SendDataCitrix(IntPtr channelHandle, byte[] data, ref int bytesWriten)
        {
            //maximum WFE SDK 8.2 packet size
            int MaxDataLen = 2044;
            //minimum 2 bytes for flag
            int taggedSize = 2;
            //calculate how many packages we have
            int packageCount = GetPackageCount(data.Length, MaxDataLen - taggedSize);
            //monitor package flag
            int flag = 1;
            //build flag for write
            byte[] writeFlagBytes = BitConverter.GetBytes(CitrixPackageFlag.Only);

            //check if we have more than 1 package, if yes, change flag to first package
            if (packageCount > 1)
            {
                //set (first) package flag
                writeFlagBytes = BitConverter.GetBytes(CitrixPackageFlag.First);
            }

            //send all packages
            int totalDone = 0;
            // WFVirtualChannelWrite fills done for each package. That count is added into the
            // caller's bytesWriten.
            int done = 0;
            // Each write overwrites result, so the returned value reflects only the last package
            // written.
            bool result = false;
            // Trace for 5000 bytes, where packageCount is 3. Package 1 is sent as First with 2042
            // data bytes, then flag becomes 2, which is not 3, so the next is Middle. Package 2 is
            // sent as Middle with 2042 bytes, then flag becomes 3, which equals 3, so the next is
            // Last. Package 3 is sent as Last with 916 bytes in a 918-byte buffer.
            while (packageCount >= flag)
            {
                //calculate writing buffer length
                int writingLength = MaxDataLen;
                // When exactly 2042 bytes remain, the test is false and a full 2044-byte buffer is
                // used. Any shorter remainder shrinks the buffer to remainder + 2. Empty data
                // therefore sends a package that is only the 2-byte flag.
                if (data.Length - totalDone < MaxDataLen - taggedSize)
                {
                    writingLength = data.Length - totalDone + taggedSize;
                }

                //allocate buffer, the real writen bytes = writingLength - taggedSize
                byte[] writeDataBuffer = new byte[writingLength];

                //add tag flag
                System.Buffer.BlockCopy(writeFlagBytes, 0, writeDataBuffer, 0, taggedSize);

                //copy writing data 
                System.Buffer.BlockCopy(data, totalDone, writeDataBuffer, taggedSize, writingLength - taggedSize);

                //info data written
                totalDone += writingLength - taggedSize;

                //write buffer
                result = WtsApi32.WFVirtualChannelWrite(channelHandle, writeDataBuffer, writeDataBuffer.Length, ref done);

                //update total bytes written
                bytesWriten += done;

                //monitor flag value for the last package
                flag++;
                // The flag for the next package is chosen before the loop checks its condition.
                // With packageCount 2, the second package is therefore Last and never Middle.
                if (packageCount == flag)
                {
                    //last package
                    writeFlagBytes = BitConverter.GetBytes(CitrixPackageFlag.Last);
                }
                else
                {
                    //middle package
                    writeFlagBytes = BitConverter.GetBytes(CitrixPackageFlag.Middle);
                }
            }

            return result;
        }

        #region [ Message Exchange ]

        /// <summary>
        /// Builds a frame in the machine's byte order: ID in bytes 0–3, Message in 4–5, payload
        /// length in 6–9, RequestResponse in 10–11, and the payload from byte 12. For example, an
        /// 8-byte payload gives a 20-byte frame whose length field is 8. The whole frame goes out
        /// in one write, with no chunking. The method returns true or throws. It never returns
        /// false.
        /// </summary>
        private bool SendDataToClient(int ID, ushort Message, ushort RequestResponse, byte[] SendData,
                                                    bool IsDataRequest, out byte[] ReturnedData)
        {
            bool bWrittenToClient = false;
            int bytesWritten = 0;

            // Callers that do not wait for a reply still get a non-null empty array.
            ReturnedData = new byte[0];

            byte[] idBytes = BitConverter.GetBytes(ID);
            byte[] messageBytes = BitConverter.GetBytes(Message);
            byte[] dataLengthBytes = BitConverter.GetBytes(SendData.Length);
            byte[] requestResponseBytes = BitConverter.GetBytes(RequestResponse);


            byte[] DataToSend = new byte[idBytes.Length + SendData.Length + dataLengthBytes.Length + messageBytes.Length + requestResponseBytes.Length];

            System.Buffer.BlockCopy(idBytes, 0, DataToSend, 0, 4);
            System.Buffer.BlockCopy(messageBytes, 0, DataToSend, 4, 2);
            System.Buffer.BlockCopy(dataLengthBytes, 0, DataToSend, 6, 4);
            System.Buffer.BlockCopy(requestResponseBytes, 0, DataToSend, 10, 2);
            System.Buffer.BlockCopy(SendData, 0, DataToSend, 12, SendData.Length);

            // Only the WTS write uses this unmanaged copy. The PCoIP write receives the managed
            // array directly.
            IntPtr ptrBuffer = Marshal.AllocHGlobal(DataToSend.Length);
            Marshal.Copy(DataToSend, 0, ptrBuffer, DataToSend.Length);

            if (_isPCoIP)
            {
                bWrittenToClient = WtsApi32.VDP_VirtualChannelWrite(_channelHandle, DataToSend, DataToSend.Length, out bytesWritten);
            }
            else
            {
                bWrittenToClient = WtsApi32.WTSVirtualChannelWrite(_channelHandle, ptrBuffer, DataToSend.Length, out bytesWritten);
            }

            DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] send data to client ID started: " + ID + ", RequestResponse: " + RequestResponse + ", bWrittenToClient: " + bWrittenToClient.ToString() + ", bytesWritten: " + bytesWritten + ", _isRDPDynamicChannel: " + _isRDPDynamicChannel.ToString(), DaldeRex.LogLevel.INFO, true);

            // A reply is awaited only for RequestResponse 1, and only after a successful write.
            // The reply is read before the success checks below.
            if ((RequestResponse == 1) & bWrittenToClient)
            {
                WaitClientResponse(IsDataRequest, out ReturnedData);
            }

            Marshal.FreeHGlobal(ptrBuffer);

            // A failed write, or a reported count of zero bytes, unloads the whole instance. Even
            // an empty payload gives a 12-byte frame, so zero bytes written always means nothing
            // went out.
            if (!(bWrittenToClient) | bytesWritten == 0)
            {
                UnloadInstance();
                throw new ClientCommunicationException();
            }

            return true;
        }

        /// <summary>
        /// Reads the reply to the last request. On the dynamic path, each chunk carries an 8-byte
        /// header (total length, then flag) before its payload. On the reader path, a 4-byte total
        /// length arrives first and the raw payload follows in later reads. Any error unloads the
        /// instance and becomes ClientCommunicationException.
        /// </summary>
        private void WaitClientResponse(bool IsDataMessage, out byte[] returnedData)
        {
            returnedData = new byte[0];

            try
            {
                int iReadedBytes = 0;

                if (_isRDPDynamicChannel)
                {
                    // Room for the 8-byte chunk header plus up to 1600 payload bytes.
                    byte[] Data = new byte[1600 + 8];
                    int bytesReaded = 0;

                    DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] waiting client response on dynamic channel", DaldeRex.LogLevel.INFO, true);

                    // The first chunk is given 30 seconds. Later chunks get 10 seconds each.
                    bool readStatus = WtsApi32.WTSVirtualChannelRead(_channelHandle, 30000, Data, 1600 + 8, ref bytesReaded);
                    DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication: WaitClientResponse, bytesReaded: " + bytesReaded + ", readStatus: " + readStatus.ToString() + ", lastError: " + Marshal.GetLastWin32Error(), DaldeRex.LogLevel.INFO, true);

                    // The reply is parsed only for data requests. For other requests the read only
                    // consumes the client's acknowledgement, and returnedData stays empty.
                    if (IsDataMessage && bytesReaded > 0)
                    {
                        if (bytesReaded < 8)
                        {
                            throw new ClientCommunicationException();
                        }

                        //total data length
                        byte[] lengthTotalByte = new byte[4];
                        byte[] lengthFlagByte = new byte[4];
                        Array.Copy(Data, lengthTotalByte, 4);
                        Array.Copy(Data, 4, lengthFlagByte, 0, 4);
                        int totalLength = BitConverter.ToInt32(lengthTotalByte, 0);
                        int packageFlag = BitConverter.ToInt32(lengthFlagByte, 0);
                        DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication -> WaitClientResponse, read from dynamic channel, PackageLength: " + totalLength + ", PackageFlag: " + packageFlag, DaldeRex.LogLevel.INFO, true);

                        int expectedLength = totalLength;
                        iReadedBytes = bytesReaded - 8;
                        // The expected length comes from the first chunk only. A negative total,
                        // or a first payload longer than the total, is rejected.
                        if (expectedLength < 0 || iReadedBytes > expectedLength)
                        {
                            throw new ClientCommunicationException();
                        }

                        //received data package
                        MemoryStream receivedData = new MemoryStream();
                        receivedData.Write(Data, 8, iReadedBytes);

                        // Example: a total of 3000 arrives as a 1608-byte first chunk with flag 1
                        // (1600 payload bytes), then a 1408-byte chunk with flag 2 (1400 bytes),
                        // so dataLength reaches 3000 and the loop ends. A first chunk with any
                        // other flag is taken alone.
                        if (packageFlag == DVC_FLAG_FIRST)
                        {
                            int dataLength = iReadedBytes;
                            while (WtsApi32.WTSVirtualChannelRead(_channelHandle, 10000, Data, 1600 + 8, ref bytesReaded))
                            {
                                if (bytesReaded < 8)
                                {
                                    throw new ClientCommunicationException();
                                }

                                Array.Copy(Data, lengthTotalByte, 4);
                                Array.Copy(Data, 4, lengthFlagByte, 0, 4);
                                totalLength = BitConverter.ToInt32(lengthTotalByte, 0);
                                packageFlag = BitConverter.ToInt32(lengthFlagByte, 0);

                                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication -> WaitClientResponse, read from dynamic channel, PackageLength: " + totalLength + ", PackageFlag: " + packageFlag, DaldeRex.LogLevel.INFO, true);

                                //total data length
                                iReadedBytes = bytesReaded - 8;
                                // Each later chunk may carry no more than the bytes still
                                // expected, so the buffer can never grow past the announced total.
                                if (iReadedBytes > expectedLength - dataLength)
                                {
                                    throw new ClientCommunicationException();
                                }
                                receivedData.Write(Data, 8, iReadedBytes);
                                dataLength += iReadedBytes;

                                if (packageFlag == DVC_FLAG_LAST)
                                {
                                    break;
                                }
                            }
                        }

                        byte[] dataBytes = receivedData.ToArray();
                        receivedData.Dispose();
                        // Also catches replies that end early, for example when the flag was never
                        // 2 and a read failed or timed out before the total was reached.
                        if (dataBytes.Length != expectedLength)
                        {
                            throw new ClientCommunicationException();
                        }

                        returnedData = dataBytes;
                    }
                }
                else
                {
                    // Reader-channel path. The first read must return exactly 4 bytes holding the
                    // total length. Any other size, or a failed read, throws, even for requests
                    // that expect no data.
                    byte[] Data = new byte[1600];
                    int bytesReaded = 0;

                    bool readStatus = WtsApi32.WTSVirtualChannelRead(_channelHandleReader, 10000, Data, 1600, ref bytesReaded);

                    if ((bytesReaded == 4) & readStatus)
                    {
                        byte[] totalLengthBytes = new byte[4];
                        Array.Copy(Data, totalLengthBytes, 4);
                        int iTotalBytes = BitConverter.ToInt32(totalLengthBytes, 0);

                        // A total of zero or less returns the empty array without any further
                        // reads.
                        if (iTotalBytes > 0)
                        {
                            MemoryStream receivedData = new MemoryStream();

                            int currRecvBytes = 0;
                            Data = new byte[1600];

                            while (WtsApi32.WTSVirtualChannelRead(_channelHandleReader, 10000, Data, 1600, ref bytesReaded))
                            {
                                // Each read may carry no more than the bytes still missing. With a
                                // total of 3000, reads of 1600 and then 1400 are accepted, and the
                                // loop ends at 3000.
                                if (bytesReaded < 0 || bytesReaded > iTotalBytes - currRecvBytes)
                                {
                                    throw new ClientCommunicationException();
                                }

                                receivedData.Write(Data, 0, bytesReaded);

                                currRecvBytes += bytesReaded;

                                if (iTotalBytes == currRecvBytes)
                                { break; }
                            }

                            // Reached when a read fails or times out before the total is reached.
                            if (iTotalBytes != currRecvBytes)
                            {
                                throw new ClientCommunicationException();
                            }

                            returnedData = receivedData.ToArray();
                            receivedData.Dispose();
                        }
                    }
                    else
                    {
                        throw new ClientCommunicationException();
                    }
                }
            }
            catch (Exception exc)
            {
                // The original exception message is kept only in this log line.
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] ClientCommunication -> WaitClientResponse, Exception: " + exc.Message, DaldeRex.LogLevel.INFO, true);
                UnloadInstance();
                throw new ClientCommunicationException();
            }
        }
        #endregion

        #region [ ClientCommunication implementation ]

        /// <summary>
        /// The devmode payload is sent with RequestResponse 1, so the call waits for the client's
        /// acknowledgement. With IsDataRequest false, that reply is consumed and not parsed.
        /// </summary>
        public void SendDevMode(int JobID, byte[] DevModeBytes)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.EMF_DEVMODE, 1, DevModeBytes, false, out dummy);
        }

        /// <summary>
        /// EMF first and middle parts use RequestResponse 0 and return as soon as the write
        /// succeeds. The single, last, font and settings messages wait for an acknowledgement.
        /// </summary>
        public void SendEMFFirst(int JobID, byte[] EMFFirstBytes)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.EMF_FIRST, 0, EMFFirstBytes, false, out dummy);
        }

        public void SendEMFMiddle(int JobID, byte[] EMFMiddleBytes)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.EMF_MIDDLE, 0, EMFMiddleBytes, false, out dummy);
        }

        public void SendEMFSingle(int JobID, byte[] EMFSingleBytes)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.EMF_SINGLE, 1, EMFSingleBytes, false, out dummy);
        }

        public void SendEMFLast(int JobID, byte[] EMFLastBytes)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.EMF_LAST, 1, EMFLastBytes, false, out dummy);
        }

        public void SendJobFont(int JobID, byte[] FontData)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.EMF_FONT, 1, FontData, false, out dummy);
        }

        /// <summary>
        /// BitConverter.GetBytes(bool) produces one byte, 1 or 0, so the frame payload length is 1.
        /// </summary>
        public void SetJpegCompression(int JobID, bool UseJpegCompression)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.JPEG_COMPRESSION, 1, BitConverter.GetBytes(UseJpegCompression), false, out dummy);
        }

        public void SetZipCompression(int JobID, bool UseZipCompression)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.ZIP_COMPRESSION, 1, BitConverter.GetBytes(UseZipCompression), false, out dummy);
        }

        public void SetDocumentName(int JobID, byte[] FilenameByteArray)
        {
            byte[] dummy;

            SendDataToClient(JobID, Messages.EMF_DOC_NAME, 1, FilenameByteArray, false, out dummy);
        }

        /// <summary>
        /// Payload layout: 2-byte function, 4-byte length of the UTF-8 name, then the name bytes.
        /// For example, "P1" gives 2 + 4 + 2 = 8 bytes.
        /// </summary>
        public void SetPrinterFunction(int JobID, string printerName, ushort printerFunction)
        {
            byte[] function = BitConverter.GetBytes(printerFunction);
            byte[] printerNameArray = System.Text.Encoding.UTF8.GetBytes(printerName);
            byte[] printerNameArrayLength = BitConverter.GetBytes(printerNameArray.Length);

            byte[] sendData = new byte[function.Length + printerNameArray.Length + printerNameArrayLength.Length];
            System.Buffer.BlockCopy(function, 0, sendData, 0, 2);
            System.Buffer.BlockCopy(printerNameArrayLength, 0, sendData, 2, 4);
            System.Buffer.BlockCopy(printerNameArray, 0, sendData, 6, printerNameArray.Length);

            byte[] dummy;

            SendDataToClient(JobID, Messages.PRINTER_FUNCTION, 1, sendData, false, out dummy);
        }

        /// <summary>
        /// The printer name is sent as UTF-16LE behind a 4-byte byte count. For example, "Lab"
        /// gives a count of 6 and a 10-byte payload. An empty reply, or one whose UTF-16 decoding
        /// contains "MESSAGE_NOT_SUPPORTED", returns an empty array. Otherwise the raw devmode
        /// bytes are returned.
        /// </summary>
        public byte[] GetPrinterDefaultDevMode(string printerName)
        {
            byte[] DevModeBytes;

            {// convert to InputArray structure

                //Convert the printer name to a byte array in InArray2Bytes
                byte[] InArray2Bytes = Encoding.Unicode.GetBytes(printerName);

                //Calculates the length of the printer name and convert it to a 4 bytes array
                byte[] InArray2BytesLength = BitConverter.GetBytes(InArray2Bytes.Length);

                //Adds the length of InArray2Bytes and the length
                //of the four byte length field InArray2BytesLength field.
                byte[] InArray2FieldLengthBytes = new byte[InArray2Bytes.Length + InArray2BytesLength.Length];

                //Copies the InArray2BytesLength to InArray2FieldLengthBytes, starting at input array 0 and output array 0; and having a length of 4
                System.Buffer.BlockCopy(InArray2BytesLength, 0, InArray2FieldLengthBytes, 0, 4);

                //Copies the InArray2Bytes to InArray2FieldLengthBytes, starting at input array 0 and output array 4, since 4 bytes were already copied before; and having a length of  InArray2Bytes.Length
                System.Buffer.BlockCopy(InArray2Bytes, 0, InArray2FieldLengthBytes, 4, InArray2Bytes.Length);

                SendDataToClient(0, Messages.GET_PRINTER_DEFDEVMODE, 1, InArray2FieldLengthBytes, true, out DevModeBytes);
                if (DevModeBytes == null || DevModeBytes.Length == 0)
                {
                    return new byte[0];
                }

                if (Encoding.Unicode.GetString(DevModeBytes).Contains("MESSAGE_NOT_SUPPORTED"))
                {
                    return new byte[0];
                }

                // This line logs the current process's session id, not _sessionId.
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + System.Diagnostics.Process.GetCurrentProcess().SessionId + "] " + printerName + ": devmode len: " + DevModeBytes.Length, DaldeRex.LogLevel.INFO, true);
            }

            return DevModeBytes;
        }

        /// <summary>
        /// Sends the same length-prefixed UTF-16 name as GetPrinterDefaultDevMode, and returns the
        /// raw capabilities bytes under the same empty and not-supported rules.
        /// </summary>
        public byte[] GetPrinterCapabilities(string printerName)
        {
            byte[] CapabilitiesBytes;

            {// convert to InputArray structure

                //Convert the printer name to a byte array in InArray2Bytes
                byte[] InArray2Bytes = Encoding.Unicode.GetBytes(printerName);

                //Calculates the length of the printer name and convert it to a 4 bytes array
                byte[] InArray2BytesLength = BitConverter.GetBytes(InArray2Bytes.Length);

                //Adds the length of InArray2Bytes and the length
                //of the four byte length field InArray2BytesLength field.
                byte[] InArray2FieldLengthBytes = new byte[InArray2Bytes.Length + InArray2BytesLength.Length];

                //Copies the InArray2BytesLength to InArray2FieldLengthBytes, starting at input array 0 and output array 0; and having a length of 4
                System.Buffer.BlockCopy(InArray2BytesLength, 0, InArray2FieldLengthBytes, 0, 4);

                //Copies the InArray2Bytes to InArray2FieldLengthBytes, starting at input array 0 and output array 4, since 4 bytes were already copied before; and having a length of  InArray2Bytes.Length
                System.Buffer.BlockCopy(InArray2Bytes, 0, InArray2FieldLengthBytes, 4, InArray2Bytes.Length);

                SendDataToClient(0, Messages.GET_PRINTER_CAPABILITIES, 1, InArray2FieldLengthBytes, true, out CapabilitiesBytes);
                if (CapabilitiesBytes == null || CapabilitiesBytes.Length == 0)
                {
                    return new byte[0];
                }

                if (Encoding.Unicode.GetString(CapabilitiesBytes).Contains("MESSAGE_NOT_SUPPORTED"))
                {
                    return new byte[0];
                }

                DaldeRex.TWLog.Instance.Debug("[SESSION=" + System.Diagnostics.Process.GetCurrentProcess().SessionId + "] " + printerName + ": caps len: " + CapabilitiesBytes.Length, DaldeRex.LogLevel.INFO, true);
            }

            return CapabilitiesBytes;
        }

        /// <summary>
        /// Decodes the reply as ASCII and splits it on "&lt;/$PN$&gt;". It then removes
        /// "&lt;$PN$&gt;" from each piece and skips pieces that are blank after trimming. For
        /// example, "&lt;$PN$&gt;A&lt;/$PN$&gt;&lt;$PN$&gt;B&lt;/$PN$&gt;" gives A and B. Names are
        /// added untrimmed.
        /// </summary>
        public List<string> GetPrinters()
        {
            var printerList = new List<string>();

            byte[] PrinterBytes;

            SendDataToClient(0, Messages.GET_PRINTER_LIST, 1, new byte[0], true, out PrinterBytes);

            string printerListData = System.Text.Encoding.ASCII.GetString(PrinterBytes);

            if (printerListData.Contains("MESSAGE_NOT_SUPPORTED"))
            {
                return printerList;
            }

            var regex = new System.Text.RegularExpressions.Regex(@"\</\$PN\$\>");

            var str = regex.Split(printerListData);

            foreach (var printer in str)
            {
                if (printer.Trim().Length > 0)
                    printerList.Add(printer.Replace("<$PN$>", ""));
            }

            return printerList;
        }

        /// <summary>
        /// Works the same way as GetPrinters, except that the reply is decoded as UTF-16LE.
        /// </summary>
        public List<string> GetPrinters_Unicode()
        {
            var printerList = new List<string>();

            byte[] PrinterBytes;

            SendDataToClient(0, Messages.GET_PRINTER_LIST_UNICODE, 1, new byte[0], true, out PrinterBytes);

            string printerListData = System.Text.Encoding.Unicode.GetString(PrinterBytes);

            if (printerListData.Contains("MESSAGE_NOT_SUPPORTED"))
            {
                return printerList;
            }

            var regex = new System.Text.RegularExpressions.Regex(@"\</\$PN\$\>");

            var str = regex.Split(printerListData);

            foreach (var printer in str)
            {
                if (printer.Trim().Length > 0)
                    printerList.Add(printer.Replace("<$PN$>", ""));
            }

            return printerList;
        }

        /// <summary>
        /// Sends the redirection type as a length-prefixed UTF-16 string. It returns false only
        /// when the ASCII-decoded reply contains "MESSAGE_NOT_SUPPORTED", and true otherwise.
        /// </summary>
        public bool StartPrinterRedirectionAsync(string redirectionType)
        {
            DaldeRex.TWLog.Instance.Debug("Async printer redirection, redirectionType: " + redirectionType, DaldeRex.LogLevel.INFO, true);
            byte[] startData;

            {// convert to InputArray structure

                //Convert the redirection type to a byte array in inArray2Bytes
                byte[] inArray2Bytes = Encoding.Unicode.GetBytes(redirectionType);

                //Calculates the length of the redirection type and convert it to a 4 bytes array
                byte[] inArray2BytesLength = BitConverter.GetBytes(inArray2Bytes.Length);

                //Adds the length of inArray2Bytes and the length
                //of the four byte length field inArray2BytesLength field.
                byte[] inArray2FieldLengthBytes = new byte[inArray2Bytes.Length + inArray2BytesLength.Length];

                //Copies the inArray2BytesLength to inArray2FieldLengthBytes, starting at input array 0 and output array 0; and having a length of 4
                System.Buffer.BlockCopy(inArray2BytesLength, 0, inArray2FieldLengthBytes, 0, 4);

                //Copies the inArray2Bytes to inArray2FieldLengthBytes, starting at input array 0 and output array 4, since 4 bytes were already copied before; and having a length of  inArray2Bytes.Length
                System.Buffer.BlockCopy(inArray2Bytes, 0, inArray2FieldLengthBytes, 4, inArray2Bytes.Length);

                SendDataToClient(0, Messages.PRINTER_REDIRECTION_ASYNC, 1, inArray2FieldLengthBytes, true, out startData);
                if (System.Text.Encoding.ASCII.GetString(startData).Contains("MESSAGE_NOT_SUPPORTED"))
                {
                    DaldeRex.TWLog.Instance.Debug("Async printer redirection is not supported.", DaldeRex.LogLevel.INFO, true);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The reply is decoded as UTF-16LE and tested in order. A not-supported marker or a
        /// not-running marker returns false. A pending marker returns true and sets receivedData to
        /// "". Any other content returns true and sets receivedData to the full decoded text. False
        /// signals that polling should stop, and an empty string signals that nothing is ready yet.
        /// </summary>
        public bool GetNextRedirectedPrinterAsync(ref string receivedData)
        {
            DaldeRex.TWLog.Instance.Debug("Get next printer async", DaldeRex.LogLevel.INFO, true);
            byte[] dataBytes;

            SendDataToClient(0, Messages.PRINTER_NEXT_ASYNC, 1, new byte[0], true, out dataBytes);

            string dataContent = System.Text.Encoding.Unicode.GetString(dataBytes);

            if (dataContent.Contains("MESSAGE_NOT_SUPPORTED"))
            {
                DaldeRex.TWLog.Instance.Debug("Async printer redirection is not supported.", DaldeRex.LogLevel.INFO, true);
                return false;
            }

            if (dataContent.Contains("PRINTER_THREAD_NOT_RUNNING"))
            {
                DaldeRex.TWLog.Instance.Debug("Async printer redirection is completed.", DaldeRex.LogLevel.INFO, true);
                return false;
            }

            if (dataContent.Contains("PRINTER_THREAD_PENDING"))
            {
                DaldeRex.TWLog.Instance.Debug("Async printer redirection is pending.", DaldeRex.LogLevel.INFO, true);
                receivedData = "";
                return true;
            }

            receivedData = dataContent;

            return true;
        }

        /// <summary>
        /// Uses the same split-and-strip parsing as GetPrinters_Unicode, and logs the raw decoded
        /// list before parsing it.
        /// </summary>
        public List<string> GetClientRedirectedPrinters()
        {
            var printerList = new List<string>();

            byte[] PrinterBytes;

            SendDataToClient(0, Messages.GET_PRINTER_LIST_RDR, 1, new byte[0], true, out PrinterBytes);

            string printerListData = System.Text.Encoding.Unicode.GetString(PrinterBytes);
            if (printerListData.Contains("MESSAGE_NOT_SUPPORTED"))
            {
                return printerList;
            }

            DaldeRex.TWLog.Instance.Debug("[SESSION=" + System.Diagnostics.Process.GetCurrentProcess().SessionId + "] " + "printerListData = " + printerListData, DaldeRex.LogLevel.INFO, true);
            var regex = new System.Text.RegularExpressions.Regex(@"\</\$PN\$\>");

            var str = regex.Split(printerListData);

            foreach (var printer in str)
            {
                if (printer.Trim().Length > 0)
                    printerList.Add(printer.Replace("<$PN$>", ""));
            }

            return printerList;
        }

        /// <summary>
        /// Returns the ASCII-decoded reply. An empty reply gives an empty string.
        /// </summary>
        public string GetClientVersion()
        {
            byte[] returnBytes;

            SendDataToClient(0, Messages.GET_VERSION, 1, new byte[0], true, out returnBytes);

            return System.Text.Encoding.ASCII.GetString(returnBytes);
        }

        /// <summary>
        /// Returns the raw ASCII font list. No parsing is done here.
        /// </summary>
        internal string GetClientFontList()
        {
            byte[] returnBytes;

            SendDataToClient(0, Messages.GET_CLIENT_FONT_LIST, 1, new byte[0], true, out returnBytes);

            return System.Text.Encoding.ASCII.GetString(returnBytes);
        }

        internal bool ClientSupportDynamicRedirection()
        {
            bool result = false;

            try
            {
                //determine if the TSPrint Client supports dynamic redirection
                string clientVersion = GetClientVersion();
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] TSPrint Client version: " + clientVersion, DaldeRex.LogLevel.INFO, true);

                if (clientVersion != null && VersionUtil.CompareVersions("2.5.0.0", clientVersion) <= 0)
                {
                    result = true;
                }

            }
            catch (Exception exc1)
            {
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + _sessionId + "] TSPrint Client version excpeiton: " + exc1.Message, DaldeRex.LogLevel.INFO, true);
            }

            return result;
        }

        #endregion

    }
}

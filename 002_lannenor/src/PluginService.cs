/*
 * Opens and runs a request/response channel between this process and a helper for one session,
 * then sends numbered requests to it. Instance or Open builds a single shared object: the
 * constructor takes a per-session named mutex, picks one of four transport modes (agent, X86
 * assistant, single named pipe, or separate write pipe plus read channel), and opens the handles
 * with retries. Each public request helper builds a payload and passes it to SendPacket, which
 * adds a 12-byte header, writes it with the mode's writer and, when a reply is expected, reads it
 * with ReadData. Close tears down the handles, resets the shared static state and releases the
 * mutex; any transport failure ends in Close and a RemoteException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using TSUniCli;

namespace lannenor
{
    /// <summary>
    /// Lives as one shared object per process; all mode flags and the session id are static, so
    /// they describe whichever instance Instance last built.
    /// </summary>
    internal class PluginService
    {
        #region Variables...
        /// <summary>
        /// volatile so the double-checked test in Instance does not see a reference to an object
        /// whose constructor has not finished.
        /// </summary>
        private static volatile PluginService instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Handle that requests are written to; in single-pipe mode replies are also read from it.
        /// </summary>
        private IntPtr hClientPipe = IntPtr.Zero;
        /// <summary>
        /// Handle that replies are read from in the agent, X86 and plain modes; in single-pipe mode
        /// it is never opened and stays zero.
        /// </summary>
        private IntPtr hClientEvent = IntPtr.Zero;

        /// <summary>
        /// -1 means no session has been chosen yet; the constructor then uses the current process's
        /// session, and Close sets it back to -1.
        /// </summary>
        private static int dwClientSession = -1;
        /// <summary>
        /// Number of open attempts in StartHelperProcess and CreateClientPipeEvent; Open overwrites
        /// it for all later attempts.
        /// </summary>
        private static int RETRY_COUNT = 3;

        /// <summary>
        /// Agent mode, chosen in the constructor when AssistantManager.FindAssistant reports an
        /// assistant for the session.
        /// </summary>
        private static bool isAssistantAgent = false;
        /// <summary>
        /// X86 mode: the window-station name matched and the session's named pipe could not be
        /// opened; StartHelperProcess clears it if it falls back to a working named pipe.
        /// </summary>
        private static bool isAssistantAgentX86 = false;
        /// <summary>
        /// Single-pipe mode: set once a named pipe carries both requests and replies, which makes
        /// CreateClientPipeEvent skip the read channel and ReadData use the chunked reader.
        /// </summary>
        private static bool isHelperProcessChecked3264 = false;

        /// <summary>
        /// Sequence values in the 8-byte header of single-pipe reply chunks: a chunk marked first
        /// means more chunks follow until one marked last.
        /// </summary>
        private static int PACKET_FIRST = 1;
        private static int PACKET_LAST = 2;

        /// <summary>
        /// Named per-session mutex taken in the constructor and held until Close releases it, so a
        /// second construction for the same session waits at WaitOne while one is open.
        /// </summary>
        static System.Threading.Mutex _eventLock = null;

        #endregion

        #region Enumerations...

        /// <summary>
        /// Numbered to line up with the Windows WTS information classes passed to
        /// WTSQuerySessionInformation; only WTSWinStationName is used here.
        /// </summary>
        public enum WtsInfoClass
        {
            WTSInitialProgram = 0,
            WTSApplicationName = 1,
            WTSWorkingDirectory = 2,
            WTSOEMId = 3,
            WTSSessionId = 4,
            WTSUserName = 5,
            WTSWinStationName = 6,
            WTSDomainName = 7,
            WTSConnectState = 8,
            WTSClientBuildNumber = 9,
            WTSClientName = 10,
            WTSClientDirectory = 11,
            WTSClientProductId = 12,
            WTSClientHardwareId = 13,
            WTSClientAddress = 14,
            WTSClientDisplay = 15,
            WTSClientProtocolType = 16
        };

        #endregion

        #region External APIs...

		/// <summary>
		/// With no CharSet given, the runtime's default ANSI marshalling applies, which is why the
		/// buffer is read back with PtrToStringAnsi; IntPtr.Zero for hServer addresses the local
		/// server.
		/// </summary>
		[DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
		private static extern bool WTSQuerySessionInfo( 
			IntPtr hServer, 			
			int iSessionId, 			
			WtsInfoClass wtsInfoClass, 
			out IntPtr ptrSessionBuffer, 
			out int iBufferSize );

		/// <summary>
		/// Takes the buffer pointer returned by WTSQuerySessionInfo, despite the parameter name.
		/// </summary>
		[DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
		private static extern void WTSFreeMemory ( IntPtr hServer );

        #endregion

        #region Constructor & create/destroy client pipe...
        /// <summary>
        /// Constructor - creates the client pipe and event
        /// </summary>
        private PluginService()
        {
            hClientPipe = IntPtr.Zero;
            hClientEvent = IntPtr.Zero;

            // Open may set the session beforehand; only an unset (-1) value is replaced with this
            // process's own session.
            if ( dwClientSession == -1 )
            {
                dwClientSession = Process.GetCurrentProcess().SessionId;
            }

            bool bNew = false;
            // Grants the Everyone SID Modify and Synchronize, so a process running under another
            // account can open the same named mutex and wait on it.
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), 
            MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));

            // The session number is part of the name, so only constructions for the same session
            // compete for the lock; for example, session 3 uses "TSEventWaiters3".
            String mutexId = "TSEventWaiters" + dwClientSession;

            _eventLock = new Mutex(false, mutexId, out bNew, security);
            try
            {
                Util.Trace.trace("Mutex Name = " + mutexId + " Bool bNew = " + bNew.ToString());
                // Blocks until no other holder owns the mutex; an exception here is only traced
                // and construction goes on.
                bool bCheck = _eventLock.WaitOne();
            }
            catch (Exception e)
            {
                Util.Trace.trace("Mutex lock exception = " + e.Message);
            }
            
            Util.Trace.trace( "Creating client pipe and events with name " + mutexId );

            try
            {
                // Mode detection does not fail construction: an exception leaves the flag false,
                // which selects the next mode down.
                isAssistantAgent = AssistantManager.FindAssistant(dwClientSession);
            }
            catch (Exception)
            {
            }

            try
            {
                // X86 mode needs both a matching window-station name and a named pipe that cannot
                // be opened right now; if the pipe opens, the plain mode is used, and it will pick
                // up that pipe.
                isAssistantAgentX86 = isAssistant32And64Bit(dwClientSession) && !this.IsNamedPipeAvailable(dwClientSession);
            }
            catch (Exception)
            {
            }

            try
            {
                // Order matters: StartHelperProcess may switch to single-pipe mode, and
                // CreateClientPipeEvent reads that flag to decide whether a separate read channel
                // is needed at all.
                this.StartHelperProcess();

                this.CreateClientPipeEvent();

                // The UniCli update check runs only in the plain mode, once for each handle that
                // was actually opened, with -1 and a trace logger; its results are not used.
                if (!isAssistantAgent && !isAssistantAgentX86)
                {
                    Action<string> logger = message => Util.Trace.trace(message);
                    if (hClientPipe != IntPtr.Zero)
                    {
                        bool s = UniCliUpdate.TsPrint_CheckAndUpdateUnicli(hClientPipe, -1, logger);
                    }
                    if (hClientEvent != IntPtr.Zero)
                    {
                        bool s = UniCliUpdate.TsPrint_CheckAndUpdateUnicli(hClientEvent, -1, logger);
                    }
                }
            }
            // Unable to create pipe or event
            catch (Exception )
            {
                // The instance field is still null while the constructor runs, so this Close
                // releases the mutex but does not reach the per-instance handle cleanup.
                Close();
                throw new RemoteException();
            }
        }
        #endregion
		
		#region Start and check if the helper process is running
		/// <summary>
		/// Returns true only when the session's window-station name, compared in lower case, starts
		/// with "misatorprinthelper"; a failed query or a size of 1 or less returns false.
		/// </summary>
		public static bool isAssistant32And64Bit(int sessionID)
        {
            int dwReturned;
            string processInfo = "";

            // dwReturned counts the terminator, so a value above 1 means the name has at least one
            // character.
            if (WTSQuerySessionInfo(IntPtr.Zero, sessionID, WtsInfoClass.WTSWinStationName, out IntPtr buffer, out dwReturned) && dwReturned > 1)
            {
                processInfo = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);

                if (processInfo != null && processInfo.ToLower().StartsWith("misatorprinthelper"))
                {
                    return true;
                }

            }
            return false;
        }
        
        /// <summary>
        /// Double-checked lock: the common path reads the volatile field without locking, and only
        /// the first caller, or the first after Close, constructs under syncRoot.
        /// </summary>
        public static PluginService Instance()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new PluginService();
                    }
                }
            }
            return instance;
        }

        #endregion

        /// <summary>
        /// Always returns a freshly built instance, because Close leaves the instance field null
        /// before Instance runs.
        /// </summary>
        public static PluginService Open(int clientSession, int totalRetries)
        {
             // Changes the retry count for every later open attempt, not just this one.
             RETRY_COUNT = totalRetries;
             // Tears down any current instance and its mutex first, so the new instance can take
             // the session's mutex without waiting on this process's own lock.
             Close();

            // Close resets the session to -1 only when an instance existed; the assignment here
            // sets the requested session in either case.
            if (dwClientSession != clientSession)
            {
                dwClientSession = clientSession;
            }

            return Instance();
        }

        #region Destructor & destroy client pipe...
        /// <summary>
        /// Closes the pipe, server & events
        /// </summary>
        public static void Close()
        {
			Util.Trace.trace( "Close()" );
            // The per-instance cleanup and the reset of the static flags and session happen only
            // when an instance exists; the mutex release below runs regardless.
            if (instance != null)
            {
                // Both destroy calls rethrow failures as RemoteException, which leave Close before
                // the fields below are reset and before the mutex is released.
                instance.DestroySingleEventClientPipe();
                instance.DestroyClientPipeEvent();
                instance = null;
                isAssistantAgent = false;
                isAssistantAgentX86 = false;
                isHelperProcessChecked3264 = false;
                dwClientSession = -1;
            }
				
			try
			{
                // ReleaseMutex throws if the calling thread does not own the mutex; that is caught
                // and traced, and _eventLock is then left as it was.
                if (_eventLock != null)
                {
                    _eventLock.ReleaseMutex();
                    _eventLock = null;
                    Util.Trace.trace("Mutex destroyed");
                }
			}
			catch (Exception e)
            {
                Util.Trace.trace("Unable to release mutex = " + e.Message);
            }
            
        }

        /// <summary>
        /// Checks whether the named pipe of the session can be opened
        /// </summary>
        private bool IsNamedPipeAvailable(int sessionID)
        {
            // Probes by opening the session's assistant pipe and closing it straight away; any
            // exception from the open counts as not available.
            IntPtr hPipe = IntPtr.Zero;
            try
            {
                hPipe = AssistantManager.OpenNamedPipe(sessionID, Util.Constants.AssistantPipeName, 1);
            }
            catch (Exception)
            {
            }

            if (hPipe != IntPtr.Zero)
            {
                Util.Trace.trace("Named pipe available, pipe handle = " + hPipe.ToString() + ", sessionID = " + sessionID);
                // The close call is repeated for as long as it reports success, so the loop ends
                // on the first call that returns false.
                bool isClosed = AssistantManager.CloseHandle(hPipe);
                while (isClosed)
                {
                    isClosed = AssistantManager.CloseHandle(hPipe);
                }
                return true;
            }
            return false;
        }

        #endregion

        #region Pipe and event destroy...
        /// <summary>
        /// Picks the close function that matches the mode that opened the pipe; the handle is set
        /// to zero whether the close succeeds or throws.
        /// </summary>
        public void DestroySingleEventClientPipe()
        {
            try
            {
                // This check is independent of the if/else below, so in agent mode
                // AgentCloseHandle runs first and the plain CloseHandle branch then runs as well.
                if (isAssistantAgent)
                {
                    bool isClosed = AssistantManager.AgentCloseHandle(hClientPipe);
                    while (isClosed)
                    {
                        isClosed = AssistantManager.AgentCloseHandle(hClientPipe);
                    }
                }

                if (isAssistantAgentX86)
                {
                    Util.Trace.trace("Closing X86 pipe handle = " + hClientPipe.ToString());
                    bool isClosed = AssistantManager.AssistantCloseHandle(hClientPipe);
                    Util.Trace.trace("Result of closing X86 pipe = " + isClosed.ToString());
                    while (isClosed)
                    {
                        isClosed = AssistantManager.AssistantCloseHandle(hClientPipe);
                    }
                }
                else
                {
                    bool isClosed = AssistantManager.CloseHandle(hClientPipe);
                    while (isClosed)
                    {
                        isClosed = AssistantManager.CloseHandle(hClientPipe);
                    }
                }
                // Clearing the handle marks the pipe as closed for the later mode checks and open
                // attempts.
                hClientPipe = IntPtr.Zero;
            }
            catch (Exception)
            {
                // Zeroed even when closing fails, so a later Close does not try this handle again.
                hClientPipe = IntPtr.Zero;
                throw new RemoteException();
            }
        }
        
        /// <summary>
        /// Destroys the event object
        /// </summary>
        public void DestroyClientPipeEvent( )
        {
            try
            {
                // Same layout as DestroySingleEventClientPipe: agent close, then X86 close or
                // plain close; in single-pipe mode the handle is already zero when it gets here.
                if (isAssistantAgent)
                {
                    bool isClosed = AssistantManager.AgentCloseHandle(hClientEvent);
                    while (isClosed)
                    {
                        isClosed = AssistantManager.AgentCloseHandle(hClientEvent);
                    }
                }

                if (isAssistantAgentX86)
                {
                    bool isClosed = AssistantManager.AssistantCloseHandle(hClientEvent);
                    while (isClosed)
                    {
                        isClosed = AssistantManager.AssistantCloseHandle(hClientEvent);
                    }
                }
                else
                {
                    bool isClosed = AssistantManager.CloseHandle(hClientEvent);
                    while (isClosed)
                    {
                        isClosed = AssistantManager.CloseHandle(hClientEvent);
                    }
                }
                // Zeroed on both success and failure, like the pipe handle.
                hClientEvent = IntPtr.Zero;
            }
            catch (Exception)
            {
                hClientEvent = IntPtr.Zero;
                throw new RemoteException();
            }
        }
        #endregion

        #region Pipe and event creation...
        /// <summary>
        /// Makes up to RETRY_COUNT attempts to get a write handle, using the opener for the current
        /// mode, sleeping 100 ms after each attempt that leaves the handle zero; no handle after
        /// the loop ends in RemoteException.
        /// </summary>
        private void StartHelperProcess()
        {
            try
            {
                for (int index = 0; index < PluginService.RETRY_COUNT; index++)
                {
                    if (isAssistantAgent)
                    {
                        Util.Trace.trace("Invoking StartAssistantAgent2 for sessionID = " + dwClientSession.ToString());
                        hClientPipe = AssistantManager.OpenAgentChannel(IntPtr.Zero, dwClientSession, Util.Constants.AssistantHelperPath);
                        Util.Trace.trace("Result of StartAssistantAgent2() hProcess = " + hClientPipe.ToString());
                    }
                    else if (isAssistantAgentX86)
                    {
                        Util.Trace.trace("Invoking LaunchProcess for sessionID = " + dwClientSession.ToString());
                        hClientPipe = AssistantManager.OpenAssistantChannel(IntPtr.Zero, dwClientSession, Util.Constants.AssistantHelperPath);
                        Util.Trace.trace("Result of LaunchProcess() hProcess = " + hClientPipe.ToString());
                        int bytesWritten = 0;
                        // A zero-length write tests whether the new X86 channel actually accepts
                        // data.
                        bool isWritable = AssistantManager.AssistantWrite(hClientPipe, new byte[0], 0, ref bytesWritten);
                        // && binds tighter than ||, so this reads: no handle, or (write test
                        // failed and the settings allow a named-pipe fallback).
                        if (hClientPipe == IntPtr.Zero || !isWritable && HelperSettings.AllowNamedPipeFallback())
                        {
                            Util.Trace.trace("Opening named pipe for sessionID = " + dwClientSession);
                            // Fallback: the session's named pipe replaces the X86 handle without
                            // closing the previous one.
                            hClientPipe = AssistantManager.OpenNamedPipe(dwClientSession, Util.Constants.AssistantPipeName, 1);
                            bytesWritten = 0;
                            isWritable = AssistantManager.AssistantWriteFile(hClientPipe, new byte[0], 0, out bytesWritten);
                            // A named pipe that passes the write test switches the object to
                            // single-pipe mode, which makes later reads and writes skip the X86
                            // paths.
                            if (isWritable)
                            {
                                isAssistantAgentX86 = false;
                                isHelperProcessChecked3264 = true;
                            }
                            Util.Trace.trace("Named pipe handle = " + hClientPipe.ToString() + ", sessionID = " + dwClientSession);
                        }
                    }
                    else
                    {
                        bool isWritable = false;
                        Util.Trace.trace("Opening named pipe for sessionID = " + dwClientSession);
                        try
                        {
                            // An exception leaves the handle as it was, so the zero check below
                            // decides what happens next.
                            hClientPipe = AssistantManager.OpenNamedPipe(dwClientSession, Util.Constants.AssistantPipeName, 1);
                        }
                        catch (Exception)
                        {
                        }

                        // A named pipe that opens is used at once without a write test and makes
                        // this a single-pipe session.
                        if (hClientPipe != IntPtr.Zero)
                        {
                            isHelperProcessChecked3264 = true;
                            Util.Trace.trace("Named pipe handle = " + hClientPipe.ToString() + ", sessionID = " + dwClientSession);
                        }
                        else
                        {
                            // Without a named pipe, a channel is started for the helper path in
                            // the session and only kept if a zero-length write to it succeeds.
                            hClientPipe = AssistantManager.OpenSessionChannel(IntPtr.Zero, dwClientSession, Util.Constants.AssistantHelperPath);
                            Util.Trace.trace("Result of StartProcessInSession() hProcess = " + hClientPipe.ToString());
                            int bytesWritten = 0;
                            if (hClientPipe != IntPtr.Zero)
                            {
                                isWritable = AssistantManager.AssistantWriteFile(hClientPipe, new byte[0], 0, out bytesWritten);
                            }
                            Util.Trace.trace("Channel write test result = " + isWritable.ToString());
                            // Clearing the handle makes this attempt count as a failure, so the
                            // loop sleeps and tries again.
                            if (!isWritable)
                            {
                                hClientPipe = IntPtr.Zero;
                            }
                        }
                    }

                    if (hClientPipe != IntPtr.Zero)
                    {
                        break;
                    }
                    // Also runs after the last failed attempt, so, for example, three failed
                    // attempts take at least 300 ms before the exception.
                    Thread.Sleep(100);
                }
                
                // Clears the single-pipe flag so a failed start does not leave
                // CreateClientPipeEvent or ReadData in single-pipe mode.
                if (hClientPipe == IntPtr.Zero)
                {
                    isHelperProcessChecked3264 = false;
                    throw new RemoteException();
                }
            }
            catch (Exception e)
            {
                Util.Trace.trace("StartHelperProcess() Exception = " + e.StackTrace);
                throw new RemoteException();
            }
        }

        /// <summary>
        /// Opens the read channel, named by AssistantEventName, with the same retry and 100 ms
        /// pause as StartHelperProcess; must run after StartHelperProcess, whose mode changes it
        /// relies on.
        /// </summary>
        private void CreateClientPipeEvent()
        {
            try
            {
                Util.Trace.trace( "CreateClientPipeEvent() single pipe = " + isHelperProcessChecked3264.ToString() );
                // In single-pipe mode replies come back on hClientPipe, so no second handle is
                // opened.
                if (isHelperProcessChecked3264)
                {
                    return;
                }

                Util.Trace.trace( "Opening client event" );
                for (int index = 0; index < PluginService.RETRY_COUNT; index++)
                {
                    if (isAssistantAgent)
                    {
                        hClientEvent = AssistantManager.OpenAgentChannel(IntPtr.Zero, dwClientSession, Util.Constants.AssistantEventName);
                    }
                    else if (isAssistantAgentX86)
                    {
                        hClientEvent = AssistantManager.OpenAssistantChannel(IntPtr.Zero, dwClientSession, Util.Constants.AssistantEventName);
                    }
                    else
                    {
                        hClientEvent = AssistantManager.OpenSessionChannel(IntPtr.Zero, dwClientSession, Util.Constants.AssistantEventName);
                    }

                    if (hClientEvent != IntPtr.Zero)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }

                // Close releases the mutex and, if an instance already exists, its handles; the
                // RemoteException thrown next is caught below, which calls Close again.
                if (hClientEvent == IntPtr.Zero)
                {
                    Close();
                    throw new RemoteException();
                }
            }
            catch (Exception)
            {
                // The second Close finds the mutex already released; the pipe handle is zeroed
                // here because, during construction, Close does not reach this object's handles.
                Close();
                hClientPipe = IntPtr.Zero;
                throw new RemoteException();
            }
        }
        #endregion

        #region Input packets...
        /// <summary>
        /// Rounds fullPacketSize / maxPacketSize up. For example, 5000 bytes with 2042 per packet
        /// gives 2.448, so 3 packets; any size up to the maximum, including 0, gives 1.
        /// </summary>
        private static int CalculatePacketsCount(int fullPacketSize, int maxPacketSize)
        {
            try
            {
                if (fullPacketSize <= maxPacketSize)
                {
                    return 1;
                }

                // Float division: any fractional part bumps the count up by one before truncation.
                float number = (float)fullPacketSize / (float)maxPacketSize;
                if (number - (int)number > 0)
                {
                    number++;
                }

                return (int)number;
            }
            catch (Exception)
            {

            }
            // 0 is returned only if the calculation throws; WritePacket would then write nothing
            // and return false.
            return 0;
        }
        
        /// <summary>
        /// Writes the given bytes to the pipe, split into packets with a sequence header
        /// </summary>
        /// <param name="pipeHandle">Handle to the connected pipe</param>
        /// <param name="packetBytes">Packet in bytes to be sent</param>
        /// <param name="actualBytesWritten">Total number of bytes written</param>
        /// <returns>Result of the last write</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool WritePacket( IntPtr pipeHandle, byte[] packetBytes, ref int actualBytesWritten )
        {
            // Each written packet is at most 2044 bytes, including a 2-byte type header, so each
            // one carries up to 2042 payload bytes.
            int fullPacketSize = 2044;
            int headerLength = 2;
            int offset = 0;
			int writtenBytes = 0;
            int currentPacketNumber = 1;
            // An empty array still counts as one packet, so a bare 2-byte header is written.
            int totalPackets = CalculatePacketsCount(packetBytes.Length, fullPacketSize - headerLength);
            bool didSucceed = false;
            // Header values: 1 for a request that fits in one packet, 2 for the first of several,
            // 3 for a middle one, 4 for the last.
            byte[] header = BitConverter.GetBytes((ushort)1);
            if (totalPackets > 1)
            {
                header = BitConverter.GetBytes((ushort)2);
            }

            while (currentPacketNumber <= totalPackets)
            {
                int numOfBytesToWrite = fullPacketSize;
                // Trace for 5000 bytes: packets of 2044, 2044 and 918 bytes (2042, 2042 and 916
                // payload), with headers 2, 3 and 4.
                if ((packetBytes.Length - offset) < fullPacketSize)
                {
                    numOfBytesToWrite = packetBytes.Length - offset + headerLength;
                }

                byte[] packet = new byte[numOfBytesToWrite];

                System.Buffer.BlockCopy(header, 0, packet, 0, headerLength);
                System.Buffer.BlockCopy(packetBytes, offset, packet, headerLength, numOfBytesToWrite - headerLength);
                offset = offset + (numOfBytesToWrite - headerLength);

                // Every packet is written even when an earlier write fails; only the last write's
                // result is returned.
                didSucceed = AssistantManager.AssistantWrite(pipeHandle, packet, packet.Length, ref writtenBytes);

                Util.Trace.trace("WritePacket(pipeHandle = " + pipeHandle.ToString() + "), actualBytesWritten = " + writtenBytes + ", didSucceed = " + didSucceed.ToString() + ", header = " + header);

                actualBytesWritten = actualBytesWritten + writtenBytes;

                currentPacketNumber++;
                // Sets the header for the next packet: 4 when that packet is the last one. With
                // exactly two packets the second is marked 4 right away.
                if (totalPackets == currentPacketNumber)
                {
                    header = BitConverter.GetBytes((ushort)4);
                }
                else
                {
                    header = BitConverter.GetBytes((ushort)3);
                }
            }
            return didSucceed;
        }
        
        /// <summary>
        /// Common method used by request helper methods to get data
        /// </summary>
        /// <param name="dataExpected">True if the back-end plugin returns data</param>
        /// <param name="primaryData">Actual data returned by the back-end plugin</param>
        private void ReadData(bool dataExpected, out byte[] primaryData)
        {
            // Without dataExpected the result stays this empty array, though the branches still
            // read from the channel.
            primaryData = new byte[0];
            
            try
            {
                int byteSoFar = 0;
                
                // Mode order matters: X86 is checked before single pipe, and StartHelperProcess
                // clears the X86 flag whenever it switches to single-pipe mode.
                if ( isAssistantAgentX86 )
                {
                    byte[] buffer = new byte[4];
                    int actualBytesRead = 0;
                    bool didRead = AssistantManager.AssistantReadX86(this.hClientEvent, 10000, buffer, buffer.Length, ref actualBytesRead);
                    // X86 reply: a 4-byte length is always read; only when data is expected is a
                    // second read done into a buffer of exactly that length. Each read waits up to
                    // 10000.
                    if (dataExpected)
                    {
                        byteSoFar = BitConverter.ToInt32(buffer, 0);
                        buffer = new byte[byteSoFar];
                        actualBytesRead = 0;
                        Util.Trace.trace("Reading response from X86 connection");
                        didRead = AssistantManager.AssistantReadX86(this.hClientEvent, 10000, buffer, buffer.Length, ref actualBytesRead);
                        Util.Trace.trace("X86 connection, length of data read from the pipe = " + actualBytesRead + ", didSucceed = " + didRead.ToString());
                        primaryData = buffer;
                    }
                }
                else if (isHelperProcessChecked3264)
                {
                    // Single-pipe replies come in chunks of up to 1608 bytes: a 4-byte total
                    // length, a 4-byte sequence value, then up to 1600 payload bytes.
                    byte[] chunk = new byte[1608];
                    int actualBytesRead = 0;
                    Util.Trace.trace("Reading response from single pipe");
                    // The first read waits up to 30000, and it runs even when no data is expected,
                    // so the reply is taken off the pipe either way.
                    AssistantManager.AssistantRead(this.hClientPipe, 30000, chunk, 1608, ref actualBytesRead);
                    Util.Trace.trace("Single pipe, bytes read = " + actualBytesRead);
                    if (dataExpected)
                    {
                        byte[] blockLengthData = new byte[4];
                        byte[] sequenceData = new byte[4];
                        Array.Copy(chunk, blockLengthData, 4);
                        Array.Copy(chunk, 4, sequenceData, 0, 4);
                        int blockLength = BitConverter.ToInt32(blockLengthData, 0);
                        int sequence = BitConverter.ToInt32(sequenceData, 0);
                        Util.Trace.trace("Single pipe, length of the stream being sent = " + blockLength + ", packet sequence = " + sequence);

                        byte[] result = new byte[blockLength];
                        // The payload of a chunk is the bytes read less the 8-byte header; the
                        // result buffer is sized from the first chunk's total length.
                        byteSoFar = actualBytesRead - 8;
                        Array.Copy(chunk, 8, result, 0, byteSoFar);
                        // Only a first-chunk sequence value starts a multi-chunk read; any other
                        // value means the first chunk carried the whole reply.
                        if (sequence == PACKET_FIRST)
                        {
                            int totalBytesRead = byteSoFar;
                            // Trace for a 3000-byte reply: the first chunk of 1608 bytes gives
                            // 1600 payload bytes marked first; the next read of 1408 bytes adds
                            // 1400 at offset 1600 marked last, which ends the loop with all 3000
                            // bytes.
                            while (AssistantManager.AssistantRead(this.hClientPipe, 10000, chunk, 1608, ref actualBytesRead))
                            {
                                Array.Copy(chunk, blockLengthData, 4);
                                Array.Copy(chunk, 4, sequenceData, 0, 4);
                                blockLength = BitConverter.ToInt32(blockLengthData, 0);
                                sequence = BitConverter.ToInt32(sequenceData, 0);
                                Util.Trace.trace("Single pipe, length of the stream being sent = " + blockLength + ", packet sequence = " + sequence);
                                byteSoFar = actualBytesRead - 8;
                                Array.Copy(chunk, 8, result, totalBytesRead, byteSoFar);
                                totalBytesRead = totalBytesRead + byteSoFar;
                                if (sequence == PACKET_LAST)
                                {
                                    break;
                                }
                            }
                        }
                        primaryData = result;
                    }
                }
                else if (isAssistantAgent)
                {
                    // Agent mode has its own reader with the same framing as the plain branch
                    // below, but using AgentRead.
                    this.ReadAgentData(dataExpected, out primaryData);
                }
                else
                {
                    Util.Trace.trace("Trying to peek the pipe..");
                    byte[] byBlock = new byte[1600];
                    int byteToRead = 0;
                    Util.Trace.trace("Trying to peek the pipe..");
                    // Plain mode reads the read channel with a 10000 wait; the first read must
                    // return exactly 4 bytes, the total reply length.
                    bool x = AssistantManager.AssistantRead(this.hClientEvent, 10000, byBlock, 1600, ref byteToRead);
                    Util.Trace.trace("Checking whether the pipe is ready to read. Result of peek = " + byteToRead);
                    // A first read that fails, or that returns any other size, ends in
                    // RemoteException, which the catch below turns into Close.
                    if (byteToRead == 4 & x)
                    {
                        byte[] blockLengthData = new byte[4];
                        Array.Copy(byBlock, blockLengthData, 4);
                        int blockLength = BitConverter.ToInt32(blockLengthData, 0);
                        Util.Trace.trace("Length of the stream being sent = " + blockLength);

                        // While the length value equals 987654321, another read is made and its
                        // first four bytes are taken as the new length.
                        while (blockLength == 987654321 & x)
                        {
                            blockLength = 0;
                            x = AssistantManager.AssistantRead(this.hClientEvent, 10000, byBlock, 1600, ref byteToRead);
                            Array.Copy(byBlock, blockLengthData, 4);
                            blockLength = BitConverter.ToInt32(blockLengthData, 0);
                            Util.Trace.trace("Checking whether the pipe is ready to read. Result of peek = " + byteToRead);
                        }

                        // A length of 0 or less leaves the result empty and returns without
                        // reading any more.
                        if (blockLength > 0)
                        {
                            primaryData = new byte[blockLength];
                            int bytesRead = 0;
                            byBlock = new byte[1600];

                            // Reads up to 1600 bytes at a time and appends them until exactly the
                            // announced length has arrived or a read fails.
                            while (AssistantManager.AssistantRead(this.hClientEvent, 10000, byBlock, 1600, ref byteToRead))
                            {
                                Array.Copy(byBlock, 0, primaryData, bytesRead, byteToRead);
                                bytesRead = bytesRead + byteToRead;
                                if (blockLength == bytesRead)
                                {
                                    break;
                                }
                            }

                            // A short total, for example 2500 bytes when 3000 were announced,
                            // means the read loop ended on a failed read, and it is treated as a
                            // transport error.
                            if (blockLength != bytesRead)
                            {
                                throw new RemoteException();
                            }
                            Util.Trace.trace("Length of data read from the pipe = " + bytesRead);
                        }
                    }
                    else
                    {
                        throw new RemoteException();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error, including the RemoteExceptions thrown above, closes the whole
                // service before it is rethrown, so the caller must Open again.
                Util.Trace.trace("Error reading from pipe: " + ex.Message);
                Close();
                throw new RemoteException();
            }
        }

        /// <summary>
        /// Reads the data returned through the assistant agent
        /// </summary>
        /// <param name="dataExpected">True if the back-end plugin returns data</param>
        /// <param name="primaryData">Actual data returned by the back-end plugin</param>
        private void ReadAgentData(bool dataExpected, out byte[] primaryData)
        {
            Util.Trace.trace("Trying to peek the agent pipe..");
            primaryData = new byte[0];
            byte[] readbytes = new byte[1600];
            int actualBytesRead = 0;
            Util.Trace.trace("Trying to peek the agent pipe..");
            // Same framing as the plain branch of ReadData: a 4-byte length read first, with
            // 987654321 making it read again, then up to 1600 bytes per read until the length is
            // reached.
            bool x = AssistantManager.AgentRead(this.hClientEvent, 10000, readbytes, 1600, ref actualBytesRead);
            Util.Trace.trace("Checking whether the pipe is ready to read. Result of peek = " + actualBytesRead);

            // Unlike ReadData, this method has no catch of its own; its RemoteExceptions go to
            // ReadData's handler, which closes the service.
            if (actualBytesRead == 4 & x)
            {
                byte[] blockLengthData = new byte[4];
                Array.Copy(readbytes, blockLengthData, 4);
                int blockLength = BitConverter.ToInt32(blockLengthData, 0);
                Util.Trace.trace("Length of the stream being sent = " + blockLength);
                // Repeats while the value is 987654321 and the reads succeed; a failed read leaves
                // whatever its first four bytes hold as the length.
                while (blockLength == 987654321 & x)
                {
                    blockLength = 0;
                    x = AssistantManager.AgentRead(this.hClientEvent, 10000, readbytes, 1600, ref actualBytesRead);
                    Array.Copy(readbytes, blockLengthData, 4);
                    blockLength = BitConverter.ToInt32(blockLengthData, 0);
                    Util.Trace.trace("Checking whether the pipe is ready to read. Result of peek = " + actualBytesRead);
                }

                if (blockLength > 0)
                {
                    primaryData = new byte[blockLength];
                    int totalBytesRead = 0;
                    readbytes = new byte[1600];

                    // Each AgentRead waits up to 10000; the loop ends on a failed read or when the
                    // total matches the announced length.
                    while (AssistantManager.AgentRead(this.hClientEvent, 10000, readbytes, 1600, ref actualBytesRead))
                    {
                        Array.Copy(readbytes, 0, primaryData, totalBytesRead, actualBytesRead);
                        totalBytesRead = totalBytesRead + actualBytesRead;
                        if (blockLength == totalBytesRead)
                        {
                            break;
                        }
                    }

                    // Any difference between the bytes received and the announced length is
                    // reported as RemoteException.
                    if (blockLength != totalBytesRead)
                    {
                        throw new RemoteException();
                    }
                    Util.Trace.trace("Length of data read from the pipe = " + totalBytesRead);
                }
            }
            else
            {
                // Reached when the first read fails or does not return exactly 4 bytes.
                throw new RemoteException();
            }
        }
        #endregion

        #region Input Packet Sender...
        /// <summary>
        /// Sends a packet to the pipe and reads the response if one is expected
        /// </summary>
        /// <param name="reservedLength">Reserved value placed at the start of the packet</param>
        /// <param name="requestCode">Operation to be performed at server end, ex. get attributes</param>
        /// <param name="responseType">1 if the server sends a response, 0 otherwise</param>
        /// <param name="requestData">Binary data to be sent</param>
        /// <param name="isReply">True if the response carries data</param>
        /// <param name="responseData">Data returned by the server</param>
        /// <returns>True for success</returns>
        private bool SendPacket(int reservedLength, ushort requestCode, ushort responseType, byte[] requestData, bool isReply, out byte[] responseData)
        {
            // Packet layout, in BitConverter's machine byte order: bytes 0-3 reserved value, 4-5
            // request code, 6-9 data length, 10-11 response type, then the data from byte 12. An
            // empty payload gives a 12-byte packet.
            bool didSucceed = false;
            int bytesWritten = 0;
            responseData = new byte[0];

            byte[] reservedBytes = BitConverter.GetBytes(reservedLength);
            byte[] requestCodeBytes = BitConverter.GetBytes(requestCode);
            byte[] requestDataLenBytes = BitConverter.GetBytes(requestData.Length);            
            byte[] responseTypeBytes = BitConverter.GetBytes(responseType);
            byte[] requestDataPacket = new byte[reservedBytes.Length + requestData.Length + requestDataLenBytes.Length + requestCodeBytes.Length + responseTypeBytes.Length];
            
            System.Buffer.BlockCopy(reservedBytes, 0, requestDataPacket, 0, 4);
            System.Buffer.BlockCopy(requestCodeBytes, 0, requestDataPacket, 4, 2);
            System.Buffer.BlockCopy(requestDataLenBytes, 0, requestDataPacket, 6, 4);
            System.Buffer.BlockCopy(responseTypeBytes, 0, requestDataPacket, 10, 2);
            System.Buffer.BlockCopy(requestData, 0, requestDataPacket, 12, requestData.Length);

            // The unmanaged copy is used only by the plain-mode write; the agent and X86 writers
            // take the managed array.
            IntPtr packetBuffer = Marshal.AllocHGlobal(requestDataPacket.Length);
            Marshal.Copy(requestDataPacket, 0, packetBuffer, requestDataPacket.Length);

            // Agent writes go out in one call; X86 writes are split by WritePacket into 2044-byte
            // packets; the other modes write the unmanaged buffer in one call.
            if (isAssistantAgent)
            {
                didSucceed = AssistantManager.AgentWrite(hClientPipe, requestDataPacket, requestDataPacket.Length, out bytesWritten);
            }
            else if (isAssistantAgentX86)
            {
                didSucceed = WritePacket(hClientPipe, requestDataPacket, ref bytesWritten);
            }
            else
            {
                didSucceed = AssistantManager.AssistantWriteFile(hClientPipe, packetBuffer, requestDataPacket.Length, out bytesWritten);
            }

            Util.Trace.trace("Request code = " + requestCode + ", reserved = " + reservedLength + ", responseType = " + responseType + ", APIcallResult = " + didSucceed.ToString() + ", actualBytesWritten = " + bytesWritten + ", single pipe = " + isHelperProcessChecked3264.ToString());

            if (!didSucceed)
            {
                Util.Trace.trace("Request code = " + requestCode + ", reservedLength = " + reservedLength + ", responseType = " + responseType + ", APIcallResult = " + didSucceed.ToString() + ", actualBytesWritten = " + bytesWritten + ", LastErrorCode = " + Marshal.GetLastWin32Error() + ", single pipe = " + isHelperProcessChecked3264.ToString());
            }
            else
            {
                Util.Trace.trace("Request code = " + requestCode + ", reservedLength = " + reservedLength + ", responseType = " + responseType + ", APIcallResult = " + didSucceed.ToString() + ", actualBytesWritten = " + bytesWritten + ", single pipe = " + isHelperProcessChecked3264.ToString());
            }

            // Freed before the reply is read and the failure check, so the buffer is released on
            // every path that leaves after the write, a failed read included.
            Marshal.FreeHGlobal(packetBuffer);

            // The reply is read only when the request asked for one (response type 1) and the
            // write succeeded; isReply only tells ReadData whether to build the data.
            if (responseType == 1 & didSucceed)
            {
                this.ReadData(isReply, out responseData);
            }

            // A failed write, or one reporting zero bytes written, closes the service; a failed
            // read has already closed it inside ReadData.
            if (!didSucceed || bytesWritten == 0)
            {
                Close();
                throw new RemoteException();
            }

            // Every path that gets here returns true; failures are only reported by exception.
            return true;
        }

        /// <summary>
        /// ShowSettingsDlgOnPrtDriver: sends the user's changed settings to the back end.
        /// </summary>
        /// <param name="nReserved">Reserved value passed with the request</param>
        /// <param name="cData">User's changed settings to the Back end</param>
        /// <param name="nSettingsValue">Value appended after the settings</param>
        internal void ShowSettingsDlgOnPrtDriver(int nReserved, byte[] cData, int nSettingsValue)
        {
            // Request data layout: 4-byte settings length, the settings bytes, then the 4-byte
            // value. For example, 10 bytes of settings give 18 bytes of data and a 30-byte packet.
            byte[] settingsValueBytes = BitConverter.GetBytes(nSettingsValue);
            byte[] dataLengthBytes = BitConverter.GetBytes(cData.Length);
            byte[] requestData = new byte[cData.Length + dataLengthBytes.Length + settingsValueBytes.Length];
            System.Buffer.BlockCopy(dataLengthBytes, 0, requestData, 0, 4);
            System.Buffer.BlockCopy(cData, 0, requestData, 4, cData.Length);
            System.Buffer.BlockCopy(settingsValueBytes, 0, requestData, cData.Length + 4, 4);

            byte[] primaryData;
            // Request code 107 with a reply read; the reply is not used.
            bool result = this.SendPacket(nReserved, 107, 1, requestData, false, out primaryData);
        }

        /// <summary>
        /// Request code 104; waits for and reads the reply, but returns nothing from it.
        /// </summary>
        public void GetStringMb(int returnCode, byte[] requestData)
        {
            byte[] primaryData;
            bool result = this.SendPacket(returnCode, 104, 1, requestData, false, out primaryData);
        }

        /// <summary>
        /// Response type 0: request code 100 is sent and no reply is read.
        /// </summary>
        public void GetAttrValue(int return1, byte[] arg2)
        {
            byte[] primaryData;
            bool result = this.SendPacket(return1, 100, 0, arg2, false, out primaryData);
        }

        /// <summary>
        /// Response type 0: request code 102 is sent and no reply is read.
        /// </summary>
        public void GetCurrentAttrVal(int return1, byte[] arg2)
        {
            byte[] primaryData;
            bool result = this.SendPacket(return1, 102, 0, arg2, false, out primaryData);
        }

        /// <summary>
        /// Request code 101; the byte array is sent as the request data as it is.
        /// </summary>
        public void RunAdapter(int return1, byte[] nInputBinaryDataLength)
        {
            byte[] primaryData;
            this.SendPacket(return1, 101, 1, nInputBinaryDataLength, false, out primaryData);
        }

        public void SetCurrentAttrVal(int return1, byte[] arg2)
        {
            byte[] primaryData;
            this.SendPacket(return1, 103, 1, arg2, false, out primaryData);
        }

        public void LoadDriverBackEnd(int return1, byte[] arg2)
        {
            byte[] primaryData;
            this.SendPacket(return1, 106, 1, arg2, false, out primaryData);
        }

        /// <summary>
        /// BitConverter turns the bool into a single byte, so the request data is 1 byte long;
        /// request code 2.
        /// </summary>
        public void Monitor(int return1, bool arg2)
        {
            byte[] primaryData;
            bool result = this.SendPacket(return1, 2, 1, BitConverter.GetBytes(arg2), false, out primaryData);
        }
        
        public void SetStringUni(int return1, bool arg2)
        {
            byte[] primaryData;
            bool result = this.SendPacket(return1, 3, 1, BitConverter.GetBytes(arg2), false, out primaryData);
        }

        /// <summary>
        /// The Forming context sends request code 201; every other context sends 105. The reply is
        /// read in both cases but not returned.
        /// </summary>
        public void GetStringUni(int return1, byte[] arg2, TextFileContext contextFool = TextFileContext.TextFile )
        {
            byte[] primaryData;
            if (contextFool == TextFileContext.Forming)
            {
                this.SendPacket(return1, 201, 1, arg2, false, out primaryData);
                return;
            }
            this.SendPacket(return1, 105, 1, arg2, false, out primaryData);
        }

        /// <summary>
        /// Request code 15; the reply is read and discarded.
        /// </summary>
        public void CancelJob(int return1, byte[] arg2)
        {
            byte[] primaryData;
            bool result = this.SendPacket(return1, 15, 1, arg2, false, out primaryData);
        }
        
        internal void ReleaseProcessResources(int return1, byte[] arg2)
        {
            byte[] primaryData;
            this.SendPacket(return1, 200, 1, arg2, false, out primaryData);
        }

        /// <summary>
        /// Request data layout: 2-byte count, 4-byte UTF-8 length, then the UTF-8 bytes. For
        /// example, "ab" with count 1 gives 8 bytes.
        /// </summary>
        public void SetCurrCfg(int return1, string blob, ushort count, TextFileContext contextFool = TextFileContext.TextFile)
        {
            byte[] packetCount = BitConverter.GetBytes(count);
            byte[] blobData = System.Text.Encoding.UTF8.GetBytes(blob);
            byte[] blobLength = BitConverter.GetBytes(blobData.Length);
            
            byte[] cData = new byte[packetCount.Length + blobData.Length + blobLength.Length];
            System.Buffer.BlockCopy(packetCount, 0, cData, 0, 2);
            System.Buffer.BlockCopy(blobLength, 0, cData, 2, 4);
            System.Buffer.BlockCopy(blobData, 0, cData, 6, blobData.Length);
            
            byte[] primaryData;
            
            // The Forming context sends request code 202; every other context sends 4.
            if (contextFool == TextFileContext.Forming)
            {
                bool result = this.SendPacket(return1, 202, 1, cData, false, out primaryData);
                return;
            }
            bool sent = this.SendPacket(return1, 4, 1, cData, false, out primaryData);
        }
        
        /// <summary>
        /// The buffer size is sent twice, as the reserved header value and as 4 bytes of data;
        /// request code 7 with no reply read.
        /// </summary>
        public void GetSessionProps(int nRenderBufferSize)
        {
            byte[] primaryData;
            bool result = this.SendPacket(nRenderBufferSize, 7, 0, BitConverter.GetBytes(nRenderBufferSize), false, out primaryData );
        }
        
        public List<string> ListPrinters()
        {
            try
            {
                // Any failure in asking for or parsing the version, for example a string
                // System.Version cannot parse, drops to the ASCII request.
                if ((new System.Version(GetUnicliVersion())) >= (new System.Version("1.3.12.7")))
                {
                    return ListPrinters(Encoding.Unicode);
                }
            }
            catch (Exception)
            {
            }
            // This ASCII request is sent on the same object even when the version request above
            // ended with an exception.
            return ListPrinters(Encoding.ASCII);
        }
        
        /// <summary>
        /// Request code 5 is used for ASCII and 6 for any other encoding; the reply is decoded to
        /// match and split into names.
        /// </summary>
        private List<string> ListPrinters(Encoding encoding)
        {
            List<string> results = new List<string>();

            byte[] pInfrmBufr;

            // A reference comparison with Encoding.ASCII; the public overload passes only ASCII or
            // Unicode.
            if (encoding == Encoding.ASCII)
            {
                bool result = this.SendPacket(0, 5, 1, new byte[0], true, out pInfrmBufr);
            }
            else
            {
                bool result = this.SendPacket(0, 6, 1, new byte[0], true, out pInfrmBufr);
            }

            string sData = "";
            if (encoding == Encoding.ASCII)
            {
                sData = Encoding.ASCII.GetString(pInfrmBufr);
            }
            else
            {
                sData = Encoding.Unicode.GetString(pInfrmBufr);
            }

            // Names are tab-separated; for example, "A\tB\t\t" gives ["A", "B"].
            Regex rgx = new Regex("\\t");

            foreach (String sPrinter in rgx.Split(sData))
            {
                // Entries that are empty or only whitespace are dropped; the others are kept with
                // their spaces.
                if ( sPrinter.Trim().Length > 0 )
                {
                   results.Add( sPrinter.Replace("\t", "") );
                }
            }

            return results;
        }

        /// <summary>
        /// Request code 1 with a data reply; the reply bytes are decoded as ASCII as they are, with
        /// nothing trimmed.
        /// </summary>
        public string GetUnicliVersion()
        {
            byte[] pInfrmBufr;

            bool result = this.SendPacket(0, 1, 1, new byte[0], true, out pInfrmBufr);

            return Encoding.ASCII.GetString(pInfrmBufr);
        }

        /// <summary>
        /// Request code 8; the reply is decoded as ASCII like the version string.
        /// </summary>
        internal string GetTrackDir()
        {
            byte[] pInfrmBufr;

            bool result = this.SendPacket(0, 8, 1, new byte[0], true, out pInfrmBufr);

            return Encoding.ASCII.GetString(pInfrmBufr);
        }
        #endregion
    }
}

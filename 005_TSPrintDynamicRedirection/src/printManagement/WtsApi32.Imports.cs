using System;
using System.Runtime.InteropServices;

namespace printManagement
{
    internal partial class WtsApi32
    {
        /// <summary>
        /// This is true for 6.2 (Windows 8 / Server 2012) and every later version, 10.0 included.
        /// </summary>
        private static bool IsWin2012 = Environment.OSVersion.Version >= new Version(6, 2);

        /// <summary>
        /// The numeric values are passed straight to WTSQuerySessionInformation and must keep their
        /// exact values.
        /// </summary>
        public enum WtsInfoClass : int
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
            WTSClientProtocolType = 16,
        }

        /// <summary>
        /// Flags select the channel option, for example dynamic versus static; the name is
        /// marshalled as an ANSI string.
        /// </summary>
        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelOpenEx")]
        public static extern IntPtr WTSVirtualChannelOpenEx([In] int sessionId, [In, MarshalAs(UnmanagedType.LPStr)] string virtualName, int flags);
        
        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelOpen")]
        public static extern IntPtr WTSVirtualChannelOpen(IntPtr server, int sessionId, [In, MarshalAs(UnmanagedType.LPStr)] string virtualName);

        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelQuery")]
        public static extern bool WTSVirtualChannelQuery(IntPtr channelHandle, WtsVirtualClass Class, out IntPtr data, out int bytesReturned);

        /// <summary>
        /// These entry points come from vdp_rdpvcbridge_2.dll, which must be loadable at call time.
        /// Otherwise the first call throws DllNotFoundException.
        /// </summary>
        [DllImport("vdp_rdpvcbridge_2.dll", SetLastError = true, EntryPoint = "VDP_IsPCoIPSession")]
        public static extern bool VDP_IsPCoIPSession([In] int sessionId);

        [DllImport("vdp_rdpvcbridge_2.dll", SetLastError = true, EntryPoint = "VDP_VirtualChannelOpen")]
        public static extern IntPtr VDP_VirtualChannelOpen(IntPtr server, int sessionId, [In, MarshalAs(UnmanagedType.LPStr)] string virtualName);

        [DllImport("vdp_rdpvcbridge_2.dll", SetLastError = true, EntryPoint = "VDP_VirtualChannelQuery")]
        public static extern bool VDP_VirtualChannelQuery(IntPtr channelHandle, WtsVirtualClass Class, out IntPtr data, out int bytesReturned);

        [DllImport("vdp_rdpvcbridge_2.dll", SetLastError = true, EntryPoint = "VDP_VirtualChannelWrite")]
        internal static extern bool VDP_VirtualChannelWrite(IntPtr channelHandle, byte[] data, int length, out int bytesWritten);

        /// <summary>
        /// No SetLastError is set here, so Marshal.GetLastWin32Error after this call does not
        /// reflect its failure.
        /// </summary>
        [DllImport("vdp_rdpvcbridge_2.dll", EntryPoint = "VDP_VirtualChannelClose")]
        public static extern bool VDP_VirtualChannelClose(IntPtr channelHandle);

        /// <summary>
        /// No SetLastError is set here either, so a failure cannot be diagnosed through
        /// GetLastWin32Error.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);
        
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        public static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Writes the provided buffer to the channel.
        /// </summary>
        /// <param name="channelHandle">Handle to be used</param>
        /// <param name="data">Byte array to be written</param>
        /// <param name="length">Number of bytes to write</param>
        /// <param name="bytesWritten">Number of bytes written</param>
        /// <returns>Status of the write event.  True if successful, false otherwise</returns>
        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelWrite")]
        public static extern bool WTSVirtualChannelWrite(IntPtr channelHandle, byte[] data, int length, out int bytesWritten); 
        
        /// <summary>
        /// Writes to the channel.
        /// </summary>
        /// <param name="channelHandle">Handle to be used</param>
        /// <param name="data">Byte array to be written</param>
        /// <param name="length">Number of bytes to write</param>
        /// <param name="bytesWritten">Number of bytes written</param>
        /// <returns>Status of the write event.  True if successful, false otherwise</returns>
        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelWrite")]
        public static extern bool WTSVirtualChannelWrite(IntPtr channelHandle, IntPtr data, int length, out int bytesWritten); 
        
        /// <summary>
        /// bytesWritten is passed by reference as an unsigned 32-bit value.
        /// </summary>
        [DllImport("wfapi.dll", SetLastError = true, EntryPoint = "WFVirtualChannelWrite")]
        internal static extern bool WFVirtualChannelWrite(IntPtr channelHandle, byte[] data, int bufferSize, [MarshalAs(UnmanagedType.U4)] ref int bytesWritten);

        /// <summary>
        /// TimeOut is in milliseconds; data must be at least length bytes long.
        /// </summary>
        [DllImport("wfapi.dll", SetLastError = true, EntryPoint = "WFVirtualChannelRead")]
        internal static extern bool WFVirtualChannelRead(IntPtr channelHandle, int TimeOut, [MarshalAs(UnmanagedType.LPArray)] byte[] data, int length, [MarshalAs(UnmanagedType.U4)] ref int bytesReaded);

        [DllImport("wfapi.dll", SetLastError = true, EntryPoint = "WFVirtualChannelQuery")]
        public static extern bool WFVirtualChannelQuery(IntPtr channelHandle, WtsVirtualClass Class, out IntPtr data, out int bytesReturned);

        [DllImport("wfapi.dll", SetLastError = true, EntryPoint = "WFVirtualChannelOpen")]
        public static extern IntPtr WFVirtualChannelOpen(IntPtr serverHandle, int sessionId, string virtualName);

        /// <summary>
        /// Closes the handle returned by WFVirtualChannelOpen.
        /// </summary>
        [DllImport("wfapi.dll", SetLastError = true, EntryPoint = "WFVirtualChannelClose")]
        public static extern bool WFVirtualChannelClose(IntPtr channelHandle);
        

        //VM. Read from Virtual channel.
        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSVirtualChannelRead")]
        public static extern bool WTSVirtualChannelRead(IntPtr channelHandle, int TimeOut, [MarshalAs(UnmanagedType.LPArray)] byte[] data, int length, [MarshalAs(UnmanagedType.U4)] ref int bytesReaded); 
        


        //VM. Close Virtual Read/Write channel.
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelClose")]
        public static extern bool WTSVirtualChannelClose(IntPtr channelHandle);


        //VM. This function discards the contents of an output buffer.
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelPurgeOutput")]
        public static extern bool WTSVirtualChannelPurgeOutput(IntPtr channelHandle);



        //VM. This function discards the contents of an input buffer.
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSVirtualChannelPurgeInput")]
        public static extern bool WTSVirtualChannelPurgeInput(IntPtr channelHandle);
    }
}

/*
 * Detects a session by the prefix of its window-station name and turns an open virtual channel
 * into a Stream through one of three channel APIs. The three query methods work alike: they ask
 * for the channel's file handle, read the handle from the returned buffer, wrap it in an
 * asynchronous FileStream with a 4096-byte buffer, and free the buffer. They share
 * lastQueryByteCount, which each sets before checking success.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace printManagement
{
    internal partial class WtsApi32
    {
        public static bool IsPCoIPSession(int sessionId)
        {
            try
            {
                IntPtr ppBuffer;
                int pBytesReturned;
                string wtsStationName = "";
                // Every buffer the query returns is freed, the one of an empty name (one byte) too;
                // only a name of more than one byte is looked at.
                if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSWinStationName, out ppBuffer, out pBytesReturned))
                {
                    wtsStationName = Marshal.PtrToStringAnsi(ppBuffer);
                    WTSFreeMemory(ppBuffer);

                    // Lower-casing makes the prefix test case-insensitive; a failed query or any
                    // other name gives false.
                    if (pBytesReturned > 1 && wtsStationName != null && wtsStationName.ToLower().StartsWith("vmware-rds"))
                        return true;
                }
            }
            catch (Exception excep)
            {
                // Any exception is logged and the method falls through to false.
                DaldeRex.TWLog.Instance.Debug("IsPCoIPSession -1. Result: " + excep, DaldeRex.LogLevel.INFO, true);
            }

            return false;
        }

        private static int lastQueryByteCount = 0;
        public static Stream VDPVirtualChannelQuery_VDPVirtualFileHandle(IntPtr channelHandle)
        {
            int len = 0;
            IntPtr data;
            bool bResult = VDP_VirtualChannelQuery(channelHandle, WtsVirtualClass.WTSVirtualFileHandle, out data, out len);
            lastQueryByteCount = len;
            if (!bResult)
            {
                // Win32Exception built without arguments takes the last Win32 error, which the
                // import keeps because SetLastError is true; lastQueryByteCount is already updated
                // by then.
                throw new Win32Exception();
            }
            // The SafeFileHandle owns the handle, so disposing the returned stream closes it; the
            // buffer that held the handle is freed right after.
            FileStream result = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(Marshal.ReadIntPtr(data), true), FileAccess.ReadWrite, 4096, true);
            WTSFreeMemory(data);
            return result;
        }

        public static Stream WFVirtualChannelQuery_WFVirtualFileHandle(IntPtr channelHandle)
        {
            int len = 0;
            IntPtr data;
            bool bResult = WFVirtualChannelQuery(channelHandle, WtsVirtualClass.WTSVirtualFileHandle, out data, out len);
            lastQueryByteCount = len;
            if (!bResult)
            {
                throw new Win32Exception();
            }
            // Same steps as the VDP variant, through the wfapi query.
            FileStream result = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(Marshal.ReadIntPtr(data), true), FileAccess.ReadWrite, 4096, true);
            WTSFreeMemory(data);
            return result;
        }

        public static Stream WTSVirtualChannelQuery_WTSVirtualFileHandle(IntPtr channelHandle)
        {
            int len = 0;
            IntPtr data;
            bool bResult = WTSVirtualChannelQuery(channelHandle, WtsVirtualClass.WTSVirtualFileHandle, out data, out len);
            lastQueryByteCount = len;
            if (!bResult)
            {
                throw new Win32Exception();
            }
            // Same steps again, through the standard Wtsapi32 query.
            FileStream result = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(Marshal.ReadIntPtr(data), true), FileAccess.ReadWrite, 4096, true);
            WTSFreeMemory(data);
            return result;
        }
    }
}

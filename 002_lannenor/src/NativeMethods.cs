/*
 * Declares the native entry points and data layouts used to query and control print jobs, read
 * printer data, hand spool files and EMF buffers to two native helper libraries, and open named
 * pipes. A printer handle from OpenPrinter feeds GetJob, SetJob and GetPrinterData and must be
 * released with ClosePrinter. Job buffers from GetJob are marshaled into JobInfo1 or JobInfo2,
 * whose Status field is read through JobStatus flags. Each struct and enum here stands in for a
 * native layout or constant set, so its field order, sizes and values carry meaning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;


namespace lannenor
{
    class NativeMethods
    {
        /// <summary>
        /// Bound to the ANSI export by ExactSpelling, so strings in the returned buffer are
        /// single-byte. The usual pattern is two calls: first with bufferSize 0 to learn
        /// bytesNeeded, then again with an unmanaged buffer of that size.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetJobA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetJob([In] IntPtr printerHandle, [In] int jobId, [In] int level, IntPtr jobBuffer, [In] int bufferSize, out int bytesNeeded);

        /// <summary>
        /// With CharSet.Ansi and no ExactSpelling, the runtime looks for SetJob and then SetJobA.
        /// The JobControl value goes across as a 32-bit unsigned command code.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetJob", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SetJob([In] IntPtr printerHandle, [In] Int32 jobId, [In] Int32 level, [In] IntPtr jobBuffer, [In, MarshalAs(UnmanagedType.U4)] JobControl command);

        /// <summary>
        /// CharSet.Unicode without ExactSpelling makes the runtime try OpenPrinterW first. The
        /// defaults struct is passed by reference so the native side reads its pointers and access
        /// mask in place.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([In] string printerName, out IntPtr printerHandle, ref PrinterDefaults defaults);

        /// <summary>
        /// The handle is a raw IntPtr, not a SafeHandle, so nothing releases it automatically; each
        /// successful OpenPrinter needs exactly one matching call here.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter([In] IntPtr printerHandle);

        /// <summary>
        /// Returns a Win32 status code (0 on success) rather than a bool. When data is too small,
        /// bytesNeeded reports the size to allocate for a second call.
        /// </summary>
        [DllImport("WINSPOOL.DRV", EntryPoint = "GetPrinterData", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern UInt32 GetPrinterData(IntPtr printerHandle, String valueName, out UInt32 valueType, Byte[] data, UInt32 dataSize, out UInt32 bytesNeeded);

        /// <summary>
        /// The callback delegate must stay referenced from managed code for as long as native code
        /// may invoke it, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport("PrintHelper.dll", EntryPoint = "ReadSpoolFile")]
        public static extern void ReadSpoolFile(StringBuilder spoolFile, int option, SpoolDataCallback callback);

        /// <summary>
        /// Takes raw pointers, so managed arrays must be pinned, for example with fixed, for the
        /// whole call.
        /// </summary>
        [DllImport("EMFCOMPRESSOR.dll", EntryPoint = "compressEMF", CallingConvention = CallingConvention.StdCall)]
        public static unsafe extern int CompressEmf(void* input, void* output, int inputLength, int outputLength);

        [DllImport("EMFCOMPRESSOR.dll", EntryPoint = "decompressEMF", CallingConvention = CallingConvention.StdCall)]
        public static unsafe extern int DecompressEmf(void* input, void* output);

        /// <summary>
        /// Returns a SafeFileHandle, which closes itself when disposed; check IsInvalid before use.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError=true,CharSet=CharSet.Auto)]
        public static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(String fileName, [MarshalAs(UnmanagedType.U4)] FileAccess access, [MarshalAs(UnmanagedType.U4)] FileShare share, IntPtr securityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipe")]
        public static extern bool WaitNamedPipe(String pipeName, UInt32 timeout);

        [DllImport("kernel32.dll", EntryPoint = "SetNamedPipeHandleState")]
        public static extern bool SetNamedPipeHandleState(Microsoft.Win32.SafeHandles.SafeFileHandle pipeHandle, UInt32 mode, IntPtr maxCollectionCount, IntPtr collectDataTimeout);

        /// <summary>
        /// StdCall matches the convention the native caller uses for the function pointer it
        /// receives; size gives the byte count at value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SpoolDataCallback(IntPtr value, int size);

        #region Nested Class DevMode
        /// <summary>
        /// Pack = 1 and the field order must match the native layout exactly. One moved or resized
        /// field shifts every field after it. The spooler's devmode is the Unicode one: each name
        /// is 32 UTF-16 characters (64 bytes), 220 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            /// <summary>
            /// Size covers only the public fields, and DriverExtra counts private driver bytes that
            /// follow them in native memory.
            /// </summary>
            public short Size;
            public short DriverExtra;
            /// <summary>
            /// Bitmask telling which of the following fields hold valid values.
            /// </summary>
            public int Fields;
            public short Orientation;
            public short PaperSize;
            public short PaperLength;
            public short PaperWidth;
            public short Scale;
            public short Copies;
            public short DefaultSource;
            public short PrintQuality;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public short LogPixels;
            public Int32 BitsPerPel;
            public Int32 PelsWidth;
            public Int32 PelsHeight;
            public Int32 DisplayFlags;
            public Int32 DisplayFrequency;
            public Int32 ICMMethod;
            public Int32 ICMIntent;
            public Int32 MediaType;
            public Int32 DitherType;
            public Int32 Reserved1;
            public Int32 Reserved2;
            public Int32 PanningWidth;
            public int PanningHeight;
        };
        #endregion

        /// <summary>
        /// No StructLayout attribute, so sequential layout and ANSI string marshaling apply by
        /// default, matching the ANSI GetJob.
        /// </summary>
        public struct JobInfo2
        {
            public int JobId;
            public string PrinterName;
            public string MachineName;
            public string UserName;
            public string Document;
            public string NotifyName;
            public string DataType;
            public string PrintProcessor;
            public string Parameters;
            public string DriverName;
            /// <summary>
            /// Points to native devmode data that can be read into the DevMode class with
            /// Marshal.PtrToStructure.
            /// </summary>
            public IntPtr DevModePtr;
            public string StatusText;
            public IntPtr SecurityDescriptor;
            public int Status;
            public int Priority;
            public int Position;
            public int StartTime;
            public int UntilTime;
            public int TotalPages;
            public int Size;
            public SystemTime Submitted;
            public int Time;
            public int PagesPrinted;
        }

        /// <summary>
        /// Values run 0 to 7 in declaration order, so Pause is 1 and LastPageEjected is 7.
        /// </summary>
        public enum JobControl
        {
            None,
            Pause,
            Resume,
            Cancel,
            Restart,
            Delete,
            SentToPrinter,
            LastPageEjected
        }

        /// <summary>
        /// Zero-valued members are the defaults, so OR-ing them changes nothing: ReadModeMessage |
        /// NoWait is 0x3. HasFlag is always true for the zero members.
        /// </summary>
        [Flags]
        public enum PipeMode : uint
        {
            TypeByte = 0,
            TypeMessage = 0x4,
            ReadModeByte = 0,
            ReadModeMessage = 0x2,
            Wait = 0,
            NoWait = 0x1,
            AcceptRemoteClients = 0,
            RejectRemoteClients = 0x8,
        };

        /// <summary>
        /// Code10 = 10 resets the implicit counter, so Code11 is 11, MetafileData 12 and
        /// MetafileExt 13. Code16Alias and Code16 share the value 16, so the name ToString returns
        /// for 16 is not fixed.
        /// </summary>
        public enum HelperCode
        {
            Code0,
            Code1,
            Code2,
            DevMode,
            Code4,
            Code5,
            Code6,
            Code7,
            Code8,
            Code9,
            Code16Alias = 16,
            Code10 = 10,
            Code11,
            MetafileData,
            MetafileExt,
            Code14,
            Code15,
            Code16,
            Code17,
            Code18,
            Code19,
            Code20,
            Extended = 0x10000
        };

        /// <summary>
        /// The pointer fields are IntPtr so IntPtr.Zero can be passed for a native null.
        /// </summary>
        public struct PrinterDefaults
        {
            public IntPtr DataType;
            public IntPtr DevModePtr;
            public int DesiredAccess;
        };

        /// <summary>
        /// Eight 16-bit fields, 16 bytes in all, embedded inline wherever it appears in a job
        /// struct.
        /// </summary>
        public struct SystemTime
        {
            public short Year;
            public short Month;
            public short DayOfWeek;
            public short Day;
            public short Hour;
            public short Minute;
            public short Second;
            public short Milliseconds;
        };

        /// <summary>
        /// Strings are marshaled as ANSI to match the buffer filled by the ANSI GetJob.
        /// </summary>
        [ StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi ) ]
        public struct JobInfo1
        {
            public int JobId;
            public string PrinterName;
            public string MachineName;
            public string UserName;
            public string Document;
            public string DataType;
            public string StatusText;
            public int Status;
            public int Priority;
            public int Position;
            public int TotalPages;
            public int PagesPrinted;
            public SystemTime Submitted;
        }

        /// <summary>
        /// Several bits can be set at once, for example 0x0018 is Spooling and Printing together,
        /// so test each with a bitwise AND.
        /// </summary>
        [Flags]
        public enum JobStatus
        {
            Paused =  0x0001,
            Error =  0x0002,
            Deleting =  0x0004,
            Spooling =  0x0008,
            Printing =  0x0010,
            Offline =  0x0020,
            PaperOut =  0x0040,
            Printed =  0x0080,
            Deleted =  0x0100,
            BlockedDevQueue =  0x0200,
            UserIntervention =  0x0400,
            Restart =  0x0800,
            Complete =  0x1000,
            Retained =  0x2000,
            RenderingLocally =  0x4000
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Text;
using System.ServiceProcess;
using Microsoft.Win32;
using System.IO;


namespace lannenor
{
    internal class VectorInvoker
    {

        [System.Runtime.InteropServices.DllImport("winspool.drv", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool GetJobA([System.Runtime.InteropServices.InAttribute()] System.IntPtr hPrinter,
            [System.Runtime.InteropServices.InAttribute()]  int JobId,
            [System.Runtime.InteropServices.InAttribute()]  int Level,
            System.IntPtr pJob,
            [System.Runtime.InteropServices.InAttribute()]  int cbBuf,
            out int pcbNeeded);

        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool SetJob([System.Runtime.InteropServices.InAttribute()] System.IntPtr hPrinter,
               [System.Runtime.InteropServices.InAttribute()]  int JobId,
               [System.Runtime.InteropServices.InAttribute()]  int Level,
               [System.Runtime.InteropServices.InAttribute()]  System.IntPtr pJob,
               [System.Runtime.InteropServices.InAttribute(), System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] SolutionSet pPrinterNotify);

        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool OpenPrinter([System.Runtime.InteropServices.InAttribute()] string pPrinterName,
               out System.IntPtr phPrinter,
               ref ServerProvider pDefault);

        [System.Runtime.InteropServices.DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool ClosePrinter([System.Runtime.InteropServices.InAttribute()] System.IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint GetPrinterData(IntPtr hPrinter,
    string pValueName,
    out UInt32 pType,
    byte[] pData,
    UInt32 nSize,
    out UInt32 pcbNeeded);

        [System.Runtime.InteropServices.DllImportAttribute("PrintHelper.dll", EntryPoint = "ReadSpoolFile")]
        public static extern void ReadSpoolFile(System.Text.StringBuilder name, int bufferSize, PluginSerializer callback);

        [DllImport("EMFCOMPRESSOR.dll", CallingConvention = CallingConvention.StdCall)]
        public unsafe static extern int compressEMF(void* source, void* destination, int srcLength, int destLength);

        [DllImport("EMFCOMPRESSOR.dll", CallingConvention = CallingConvention.StdCall)]
        public unsafe static extern int decompressEMF(void* source, void* destination);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
            string filename,
            [MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,
            [MarshalAs(UnmanagedType.U4)] FileShare fileShare,
            IntPtr securityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
            [MarshalAs(UnmanagedType.U4)] System.IO.FileAttributes fileAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll")]
        public static extern bool WaitNamedPipe(string name, uint timeout);

        [DllImport("kernel32.dll")]
        public static extern bool SetNamedPipeHandleState(Microsoft.Win32.SafeHandles.SafeFileHandle hNamedPipe,
          uint lpMode, IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);

        public enum SolutionSet
        {
            JOB_CONTROL_NONE = 0,
            JOB_CONTROL_PAUSE = 1,
            JOB_CONTROL_RESUME = 2,
            JOB_CONTROL_CANCEL = 3,
            JOB_CONTROL_RESTART = 4,
            JOB_CONTROL_DELETE = 5,
            JOB_CONTROL_SENT_TO_PRINTER = 6,
            JOB_CONTROL_LAST_PAGE_EJECTED = 7,
        }

        [Flags]
        public enum ActivatorFactory : uint
        {
            NO_PRINTER_ACCESS_ADMINISTER = 0,
            PRINTER_ACCESS_ADMINISTER = 4,
            NO_SERVER_ACCESS_ENUMERATE = 0,
            SERVER_ACCESS_ENUMERATE = 2,
            NO_SERVER_ACCESS_ADMINISTER = 0,
            SERVER_ACCESS_ADMINISTER = 1,
            NO_PRINTER_ACCESS_USE = 0,
            PRINTER_ACCESS_USE = 8,
        }

        public enum ActivityHelper
        {
            JOB_NOTIFY_FIELD_PRINTER_NAME = 0x00,
            JOB_NOTIFY_FIELD_MACHINE_NAME = 0x01,
            JOB_NOTIFY_FIELD_PORT_NAME = 0x02,
            JOB_NOTIFY_FIELD_USER_NAME = 0x03,
            JOB_NOTIFY_FIELD_NOTIFY_NAME = 0x04,
            JOB_NOTIFY_FIELD_DATATYPE = 0x05,
            JOB_NOTIFY_FIELD_PRINT_PROCESSOR = 0x06,
            JOB_NOTIFY_FIELD_PARAMETERS = 0x07,
            JOB_NOTIFY_FIELD_DRIVER_NAME = 0x08,
            JOB_NOTIFY_FIELD_DEVMODE = 0x09,
            JOB_NOTIFY_FIELD_TIME_SUBMITTED = 0x10,
            JOB_NOTIFY_FIELD_STATUS = 0x0A,
            JOB_NOTIFY_FIELD_STATUS_STRING = 0x0B,
            JOB_NOTIFY_FIELD_SECURITY_DESCRIPTOR = 0x0C,
            JOB_NOTIFY_FIELD_DOCUMENT = 0x0D,
            JOB_NOTIFY_FIELD_PRIORITY = 0x0E,
            JOB_NOTIFY_FIELD_POSITION = 0x0F,
            JOB_NOTIFY_FIELD_SUBMITTED = 0x10,
            JOB_NOTIFY_FIELD_START_TIME = 0x11,
            JOB_NOTIFY_FIELD_UNTIL_TIME = 0x12,
            JOB_NOTIFY_FIELD_TIME = 0x13,
            JOB_NOTIFY_FIELD_TOTAL_PAGES = 0x14,
            JOB_NOTIFY_FIELD_ALL = 0x10000
        }

        public struct ContextList
        {
            public int cbData;
            public string pProviderId;
            public string pPrintProcessor;
            public string pDatatype;
            public string pszDocumentTemplate;
            public string pszOwner;
            public string pszNotifyName;
            public string pszPrintServerName;
            public string pszUser;
            public string pszDriverName;
            public IntPtr pDriverItem;
            public string pszDocumentName;
            public IntPtr pInputOptions;
            public Int32 dwJobId;
            public Int32 fileModifyID;
            public Int32 dwDocFlags;
            public Int32 dwBltPrinterFlags;
            public Int32 dwPriority;
            public Int32 dwPosition;
            public Int32 dwTickets;
            public FileFactory bfFileCreation;

            public Int32 dwJobStatus;
            public Int32 dwDriveLetter;
        }

        [Flags]
        public enum EditorFactory
        {
            JOB_STATUS_PAUSED = 0x00000001,
            JOB_STATUS_ERROR = 0x00000002,
            JOB_STATUS_DELETING = 0x00000004,
            JOB_STATUS_SPOOLING = 0x00000008,
            JOB_STATUS_PRINTING = 0x00000010,
            JOB_STATUS_OFFLINE = 0x00000020,
            JOB_STATUS_PAPEROUT = 0x00000040,
            JOB_STATUS_PRINTED = 0x00000080,
            JOB_STATUS_DELETED = 0x00000100,
            JOB_STATUS_BLOCKED_DEVQ = 0x00000200,
            JOB_STATUS_USER_INTERVENTION = 0x00000400,
            JOB_STATUS_RESTART = 0x00000800,
            JOB_STATUS_COMPLETE = 0x00001000,
            JOB_STATUS_RETAINED = 0x00002000,
            JOB_STATUS_RENDERING_LOCALLY = 0x00004000
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class XmlFileSerializer
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string caption;
            public Int16 sequence;
            public Int16 size;
            public Int16 style;
            public Int16 fontStyle;
            public int dpi;
            public Int16 borderStyle;
            public Int16 language;
            public Int16 tabControl;
            public Int16 fileType;
            public Int16 target;
            public Int16 colorDepth;
            public Int16 preserveAspectRatio;
            public Int16 linear;
            public Int16 control;
            public Int16 rop2Code;
            public Int16 textAlignment;
            public Int16 marginType;
            public Int16 printControl;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string fileTypeId;
            public Int16 paperOrientation;
            public int widthScale;
            public int heightScale;
            public int padding;
            public int appControl;
            public int addPages;
            public int profileType;
            public int quality;
            public int hideApplication;
            public int deleteOriginal;
            public int captionInBorder;
            public int marginRemove;
            public int hasLanguageWord;
            public int reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct FunctionService
        {
            public Int32 cbNeeded;
            public string pszDatatype;
            public string pszOutputFilename;
            public string pszInputFilename;
            public string pszClass;
            public string pVendor;
            public string pSndMailBuffer;
            public Int32 lAge;
            public Int32 dwSubAge;
            public Int32 dwJobAttributes;
            public Int32 dwIsInvalid;
            public Int32 dwJobStatus;
            public FileFactory cgFileCreation;
        }

        public struct FileFactory
        {
            public Int16 yr;
            public Int16 mo;
            public Int16 da;
            public Int16 hr;
            public Int16 mi;
            public Int16 se;
            public Int16 ms;
            public Int16 wkDay;
        }

        public struct ServerProvider
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PluginSerializer(
            IntPtr value,
            int size
        );
    }
}

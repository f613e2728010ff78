using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace TSPrintDynamicRedirection
{
    /// <summary>
    /// The spooler calls of the redirection: a client printer becomes a printer on the given driver,
    /// named "{name} #{session:000}", on a port of its own, with the client's printer name kept in
    /// its "LocalPrinterName" data.
    /// </summary>
    class PrinterAPI
    {
        /// <summary>
        /// DeleteRedirectedPrinter matches only this driver, whatever driverName
        /// AddRedirectedPrinter was given.
        /// </summary>
        const string RedirectedDriver = "TSPrintRDR";
        const string RedirectedPortPrefix = "TSRDR";
        const int PRINTER_ENUM_LOCAL = 2;
        const int PRINTER_ALL_ACCESS = 0xF000C;
        const int REG_SZ = 1;

        /// <summary>
        /// Field order and types must follow the native PRINTER_INFO_2 layout, because the records
        /// are read straight out of the spooler's buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PRINTER_INFO_2
        {
            public string pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
            public IntPtr pDevMode;
            public string pSepFile, pPrintProcessor, pDatatype, pParameters;
            public IntPtr pSecurityDescriptor;
            public int Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PORT_INFO_1
        {
            public string pName;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype, pDevMode;
            public int DesiredAccess;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPrinters(int flags, string name, int level, IntPtr buffer, int size, out int needed, out int returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string printerName, out IntPtr printer, ref PRINTER_DEFAULTS defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool DeletePrinter(IntPtr printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr AddPrinter(string serverName, int level, ref PRINTER_INFO_2 printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int SetPrinterData(IntPtr printer, string valueName, int type, byte[] data, int size);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPorts(string name, int level, IntPtr buffer, int size, out int needed, out int returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool AddPortEx(string name, int level, ref PORT_INFO_1 port, string monitorName);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeletePort(string name, IntPtr window, string portName);

        /// <summary>
        /// Two-call pattern: the first call, with no buffer, fails and reports the bytes needed,
        /// and the second fills the buffer. The records sit at the start of the buffer and their
        /// strings point into it, so they are copied to managed strings before the buffer is freed.
        /// If the needed size grows between the calls, the second call fails and an empty list is
        /// returned.
        /// </summary>
        static List<T> Enumerate<T>(Func<IntPtr, int, Tuple<bool, int, int>> call)
        {
            var result = new List<T>();
            int needed = call(IntPtr.Zero, 0).Item2;
            if (needed <= 0) return result;
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                var done = call(buffer, needed);
                for (int i = 0; done.Item1 && i < done.Item3; i++)
                    result.Add((T)Marshal.PtrToStructure(buffer + i * Marshal.SizeOf(typeof(T)), typeof(T)));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return result;
        }

        static List<PRINTER_INFO_2> GetPrinters()
        {
            return Enumerate<PRINTER_INFO_2>((buffer, size) =>
            {
                int needed, returned;
                bool ok = EnumPrinters(PRINTER_ENUM_LOCAL, null, 2, buffer, size, out needed, out returned);
                return Tuple.Create(ok, needed, returned);
            });
        }

        /// <summary>
        /// Names of the server's printer ports.
        /// </summary>
        public static List<string> GetServerPrinterPorts()
        {
            var ports = Enumerate<PORT_INFO_1>((buffer, size) =>
            {
                int needed, returned;
                bool ok = EnumPorts(null, 1, buffer, size, out needed, out returned);
                return Tuple.Create(ok, needed, returned);
            });
            return ports.ConvertAll(p => p.pName);
        }

        /// <summary>
        /// Deletes the redirected printers of a session, or of every session for -1.
        /// </summary>
        public static void DeleteRedirectedPrinter(int sessionId)
        {
            // Session 5 gives "#005", and session 1234 gives "#1234".
            string suffix = string.Format("#{0:000}", sessionId);
            foreach (var printer in GetPrinters())
            {
                if (printer.pDriverName != RedirectedDriver || (sessionId != -1 && !printer.pPrinterName.EndsWith(suffix)))
                    continue;

                IntPtr handle;
                var defaults = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
                if (!OpenPrinter(printer.pPrinterName, out handle, ref defaults))
                    continue;
                // If jobs are still queued, the spooler removes the printer only after they
                // finish.
                DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] Delete redirected printer " + printer.pPrinterName + ": " + DeletePrinter(handle), DaldeRex.LogLevel.INFO, true);
                ClosePrinter(handle);
            }
        }

        /// <summary>
        /// Deletes the ports that redirected printers were added on.
        /// </summary>
        public static void DeleteRedirectedPorts()
        {
            foreach (string port in GetServerPrinterPorts())
            {
                if (port.StartsWith(RedirectedPortPrefix))
                    DeletePort(null, IntPtr.Zero, port);
            }
        }

        /// <summary>
        /// Adds the redirected printer on a new port, which joins ports, and records the client's
        /// printer name in the printer's "LocalPrinterName" data.
        /// </summary>
        public static void AddRedirectedPrinter(string clientPrinterName, string printerName, ref List<string> ports, string driverName, int sessionId)
        {
            // Picks the lowest free number: with TSRDR1: and TSRDR3: present, it takes TSRDR2:.
            // Adding the port to ports keeps later calls in the same pass from reusing it.
            int n = 1;
            while (ports.Contains(RedirectedPortPrefix + n + ":")) n++;
            var port = new PORT_INFO_1 { pName = RedirectedPortPrefix + n + ":" };
            if (!AddPortEx(null, 1, ref port, "Local Port"))
                throw new System.ComponentModel.Win32Exception();
            ports.Add(port.pName);

            var info = new PRINTER_INFO_2
            {
                pPrinterName = printerName,
                pPortName = port.pName,
                pDriverName = driverName,
                pPrintProcessor = "winprint",
                pDatatype = "RAW"
            };
            IntPtr printer = AddPrinter(null, 2, ref info);
            // The port added above is kept and stays in ports.
            if (printer == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception();

            // REG_SZ data needs its terminating null: "HP" becomes 6 bytes.
            byte[] data = Encoding.Unicode.GetBytes(clientPrinterName + "\0");
            SetPrinterData(printer, "LocalPrinterName", REG_SZ, data, data.Length);
            ClosePrinter(printer);
            DaldeRex.TWLog.Instance.Debug("[SESSION=" + sessionId + "] Added redirected printer " + printerName + " on " + port.pName, DaldeRex.LogLevel.INFO, true);
        }
    }
}

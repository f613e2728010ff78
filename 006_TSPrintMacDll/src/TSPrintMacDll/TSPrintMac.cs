using DaldeRex;
using ZalvaTra = DaldeRex.TWLog;

namespace TSPrintMacDll
{
    public class TSPrintMac
    {
        /// <summary>
        /// Logging is initialised here, so it must run before any print call logs.
        /// </summary>
        public TSPrintMac()
        {
            ZalvaTra.Instance.Initialize();
        }

        public void PrintMAC(string printData, PrintSettings settings)
        {
            Print.PrintToMac(settings, printData);
        }
    }
}

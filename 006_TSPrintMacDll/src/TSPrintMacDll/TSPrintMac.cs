/*
 * Public entry point: constructing it initializes the shared log, and PrintMAC passes each job to
 * Print.PrintToMac.
 */
using DaldeRex;

namespace TSPrintMacDll
{
    public class TSPrintMac
    {
        public TSPrintMac()
        {
            TWLog.Instance.Initialize();
        }

        public void PrintMAC(string printData, PrintSettings settings)
        {
            Print.PrintToMac(settings, printData);
        }
    }
}

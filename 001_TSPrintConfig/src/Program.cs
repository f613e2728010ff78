/*
 * Stores the process id of a running spoolsv process in a local-machine registry value, or 0 if
 * none is found, creating the key first when it is missing; any exception is silently discarded.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;


namespace TSPrintConfig
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                int SpoolerId = 0;
                Process[] spoolers = Process.GetProcessesByName("spoolsv");
                // With several spoolsv processes, only the first in the returned array is
                // recorded.
                if (spoolers.Length > 0) SpoolerId = spoolers[0].Id;
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\QuaroRio\TSPrint", true);
                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey(@"Software\QuaroRio\TSPrint");
                }
                key.SetValue("SpoolerId", SpoolerId);
                key.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}

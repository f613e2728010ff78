using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TSPrintConfig.Tests
{
    public class SpoolerIdTests
    {
        [Fact]
        public void MainWritesTheIdOfTheRunningSpooler()
        {
            string dir = Path.Combine(Path.GetTempPath(), "spoolsv-test");
            Directory.CreateDirectory(dir);
            // Copying /bin/sleep under the name spoolsv gives a running process called spoolsv.
            // The argument keeps it alive for 30 seconds.
            string exe = Path.Combine(dir, "spoolsv");
            File.Copy("/bin/sleep", exe, true);
            using (Process spooler = Process.Start(exe, "30"))
            {
                try
                {
                    System.Reflection.Assembly.Load("TSPrintConfig").EntryPoint.Invoke(null, new object[] { new string[0] });
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\QuaroRio\TSPrint"))
                    {
                        Assert.Equal(spooler.Id, (int)key.GetValue("SpoolerId"));
                    }
                }
                finally
                {
                    // This runs in finally so that a failed assertion does not leave the copied
                    // process running for its full 30 seconds.
                    spooler.Kill();
                }
            }
        }
    }
}

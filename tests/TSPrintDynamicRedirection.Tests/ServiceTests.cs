using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace TSPrintDynamicRedirection.Tests
{
    /// <summary>
    /// The service's installer, start and stop, and session changes, over the
    /// wtsapi32 and winspool stand-ins (printers in CUPS). Session 2 has a client with one
    /// redirected printer.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets a fresh service.
        /// </summary>
        readonly TSPrintDynamicRedirection service = new TSPrintDynamicRedirection();

        public ServiceTests()
        {
            // Each instance gets its own client folder.
            string dir = Path.Combine(Path.GetTempPath(), "tsclient-" + Guid.NewGuid().ToString("N")), client = Path.Combine(dir, "2");
            Directory.CreateDirectory(Path.Combine(client, "devmode"));
            Directory.CreateDirectory(Path.Combine(client, "caps"));
            File.WriteAllText(Path.Combine(dir, "sessions.txt"), "2 RDP-Tcp#1 alice WORK PC1\n");
            File.WriteAllText(Path.Combine(client, "redirected.txt"), "Office Laser\n");
            File.WriteAllBytes(Path.Combine(client, "devmode", "Office Laser"), new byte[] { 1, 2 });
            File.WriteAllBytes(Path.Combine(client, "caps", "Office Laser"), new byte[] { 3 });
            Environment.SetEnvironmentVariable("WTS_STUB_DIR", dir);
            Environment.SetEnvironmentVariable("WINSPOOL_STORE", Path.Combine(dir, "spool"));
            Registry.LocalMachine.CreateSubKey(@"Software\QuaroRio\TSPrint").Close();
            // the installed pdfwriter.exe, whose version the service checks
            string pdfwriter = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdfwriter.exe");
            if (!File.Exists(pdfwriter))
                new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { OutputAssembly = pdfwriter, GenerateExecutable = true },
                    "[assembly: System.Reflection.AssemblyFileVersion(\"2.6.0.0\")] class P { static void Main() {} }");
        }

        static bool Redirected()
        {
            // A redirected copy carries the client printer's name and ends in the session number,
            // so session 2 gives names like "Office Laser #002".
            return PrinterSettings.InstalledPrinters.Cast<string>().Any(p => p.StartsWith("Office") && p.EndsWith("002"));
        }

        void Call(string method, params object[] arguments)
        {
            // OnStart, OnStop and OnSessionChange are protected, hence reflection over non-public
            // instance methods.
            typeof(TSPrintDynamicRedirection).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, arguments);
        }

        void SessionChange(SessionChangeReason reason)
        {
            // SessionChangeDescription has no public constructor. The first non-public one takes
            // the reason and the session id, here 2.
            var change = typeof(SessionChangeDescription).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke(new object[] { reason, 2 });
            Call("OnSessionChange", change);
        }

        static bool WaitFor(Func<bool> condition)
        {
            // This polls up to 300 times at 100 ms, about 30 seconds, then checks once more so the
            // result reflects the last state.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        static string InstallUtil(string arguments)
        {
            // Output is read to the end before WaitForExit so that a full pipe cannot stall
            // installutil.
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments + " TSPrintDynamicRedirection.exe") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void InstallerRunsForInstallAndUninstall()
        {
            Assert.Contains("OnAfterInstall", InstallUtil(""));
            Assert.Contains("OnAfterUninstall", InstallUtil("/u"));
            Assert.Equal("TSPrint Dynamic Redirection", new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single().ServiceName);
        }

        [Fact]
        public void StartAndStopDeleteRedirectedPrintersAndPorts()
        {
            var ports = PrinterAPI.GetServerPrinterPorts();
            PrinterAPI.AddRedirectedPrinter("Office Laser", "Office Laser #002", ref ports, "TSPrintRDR", 2);
            // The key is removed first so the next assertion shows that OnStart creates it.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\QuaroRio\TSPrint Server\UIDs", false);

            Call("OnStart", (object)new string[0]);
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"Software\QuaroRio\TSPrint Server\UIDs"));
            Assert.False(Redirected());

            ports = PrinterAPI.GetServerPrinterPorts();
            // A second leftover printer is added after start. OnStop must remove it along with its
            // TSRDR port.
            PrinterAPI.AddRedirectedPrinter("Office Laser", "Office Laser #002", ref ports, "TSPrintRDR", 2);
            Call("OnStop");
            Assert.False(Redirected());
            Assert.DoesNotContain(PrinterAPI.GetServerPrinterPorts(), p => p.StartsWith("TSRDR"));
        }

        [Fact]
        public void ConnectMapsTheClientPrintersAndDisconnectRemovesThem()
        {
            // The key exists before connect, so its absence after disconnect shows that disconnect
            // removed it.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QuaroRio\UniCli\2\TSPrint").Close();

            SessionChange(SessionChangeReason.RemoteConnect);
            Assert.True(WaitFor(Redirected));

            SessionChange(SessionChangeReason.RemoteDisconnect);
            Assert.True(WaitFor(() => !Redirected()));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaroRio\UniCli\2\TSPrint"));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using printManagement;
using TSUniCli;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSPrintDynamicRedirection.Tests
{
    /// <summary>
    /// ClientCommunication and UniCliUpdate over the wtsapi32 stand-in and its client.
    /// Session 2 has a client (not a UniCli one unless a test says so), session 3 has none; the
    /// server holds a UniCli component update.
    /// </summary>
    public class ClientChannelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and never
        /// sees another's unicli.txt or received files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "tsclient-" + Guid.NewGuid().ToString("N"));
        readonly string client;

        public ClientChannelTests()
        {
            client = Path.Combine(dir, "2");
            Directory.CreateDirectory(Path.Combine(client, "devmode"));
            // Session 3 has a line but no folder of its own and no last field, so it has no
            // client.
            File.WriteAllText(Path.Combine(dir, "sessions.txt"), "2 RDP-Tcp#1 alice WORK PC1\n3 RDP-Tcp#2 bob WORK\n");
            File.WriteAllText(Path.Combine(client, "version.txt"), "2.6.1.0\n");
            File.WriteAllText(Path.Combine(client, "printers.txt"), "Office Laser\nLabel Printer\n");
            // Only Office Laser gets a devmode file. Label Printer has none, which is why its
            // devmode comes back empty.
            File.WriteAllBytes(Path.Combine(client, "devmode", "Office Laser"), new byte[] { 1, 2, 3, 4 });
            string install = Path.Combine(dir, "TerminalWorks", "TSPrint Server", "clientInstall");
            Directory.CreateDirectory(install);
            // This is the server's update: version 2.0 against the client's 1.0 in the UniCli
            // tests. The file= line names what gets sent.
            File.WriteAllText(Path.Combine(install, "config.txt"), "version=2.0\nmain=C:\\unicli\\main2.dll\nfile=main2.dll\n");
            File.WriteAllText(Path.Combine(install, "main2.dll"), "component");
            Environment.SetEnvironmentVariable("WTS_STUB_DIR", dir);
            // The install folder above is found under ProgramFiles(x86), which now points at this
            // test's folder.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", dir);
            // The registry outlives each test's folder. One test creates session 2's UniCli key
            // and another reads it, so each test starts without it.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\QuaroRio\UniCli\2", false);
        }

        [Fact]
        public void VersionAndPrinterListComeFromTheClient()
        {
            var channel = new ClientCommunication(2);
            Assert.Equal("2.6.1.0", channel.GetClientVersion());
            Assert.Equal(new[] { "Office Laser", "Label Printer" }, channel.GetPrinters_Unicode());
            Assert.Equal(new[] { "Office Laser", "Label Printer" }, channel.GetPrinters());
            channel.UnloadInstance();
        }

        [Fact]
        public void WhatTheClientHasNoDataForIsNotSupported()
        {
            var channel = new ClientCommunication(2);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, channel.GetPrinterDefaultDevMode("Office Laser"));
            Assert.Empty(channel.GetPrinterDefaultDevMode("Label Printer"));
            Assert.Empty(channel.GetClientRedirectedPrinters());
            Assert.False(channel.StartPrinterRedirectionAsync("Use Client Settings"));
            channel.UnloadInstance();
        }

        // An RDP session, and a PCoIP one (a vmware-rds winstation: channels through vdp_rdpvcbridge).
        [Theory]
        [InlineData("RDP-Tcp#1")]
        [InlineData("vmware-rds#1")]
        public void SentPagesAreStoredOnTheClient(string winstation)
        {
            // This replaces the session file so that session 2 runs on the given winstation.
            File.WriteAllText(Path.Combine(dir, "sessions.txt"), "2 " + winstation + " alice WORK PC1\n");
            var channel = new ClientCommunication(2);
            Assert.Equal("2.6.1.0", channel.GetClientVersion());
            channel.SetDocumentName(7, Encoding.ASCII.GetBytes("report.pdf"));
            channel.SendEMFFirst(7, new byte[] { 10, 11 });
            channel.SendEMFLast(7, new byte[] { 12 });
            channel.UnloadInstance();

            var files = Directory.GetFiles(Path.Combine(client, "received", "job7")).OrderBy(f => f).ToArray();
            // Names are sorted whole and compared from their fourth character on. Here that gives
            // 105 for the document name, 100 for the first part and 103 for the last part.
            Assert.Equal(new[] { "_105.bin", "_100.bin", "_103.bin" }, files.Select(f => Path.GetFileName(f).Substring(3)));
            Assert.Equal("report.pdf", File.ReadAllText(files[0]));
            Assert.Equal(new byte[] { 10, 11 }, File.ReadAllBytes(files[1]));
        }

        [Fact]
        public void SessionWithoutClientFails()
        {
            Assert.Throws<ClientCommunicationException>(() => new ClientCommunication(3));
        }

        [Fact]
        public void ClientWithTheRecordedMainLibraryTakesTheFastPath()
        {
            File.WriteAllText(Path.Combine(client, "unicli.txt"), "version=1.0\nmain=C:\\unicli\\main.dll\n");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QuaroRio\UniCli\2\TSPrint"))
                key.SetValue("MainLibPath", @"C:\unicli\main.dll");
            IntPtr channel = UniCliUpdate.WTSVirtualChannelOpenEx(2, "TSEMFD", 1);

            Assert.True(UniCliUpdate.TsPrint_CheckAndUpdateUnicli(channel, 2));
            UniCliUpdate.WTSVirtualChannelClose(channel);
            Assert.False(Directory.Exists(Path.Combine(client, "received", "unicli")));
        }

        [Fact]
        public void UniCliClientWithAnOldComponentGetsTheFullUpdate()
        {
            File.WriteAllText(Path.Combine(client, "unicli.txt"), "version=1.0\nmain=C:\\unicli\\main.dll\n");
            // Nothing is recorded, so the client's 1.0 meets the server's 2.0 and main2.dll is
            // sent. The stored config keeps version and main but drops the file= line.
            IntPtr channel = UniCliUpdate.WTSVirtualChannelOpenEx(2, "TSEMFD", 1);

            Assert.True(UniCliUpdate.TsPrint_CheckAndUpdateUnicli(channel, 2));
            UniCliUpdate.WTSVirtualChannelClose(channel);
            Assert.Equal("component", File.ReadAllText(Path.Combine(client, "received", "unicli", "main2.dll")));
            Assert.Equal("version=2.0\nmain=C:\\unicli\\main2.dll\n", File.ReadAllText(Path.Combine(client, "unicli.txt")));
        }

        [Fact]
        public void ClientThatDoesNotAnswerIsMarkedNonUniCli()
        {
            // The client folder has no unicli.txt, so the client gives no answer.
            IntPtr channel = UniCliUpdate.WTSVirtualChannelOpenEx(2, "TSEMFD", 1);

            Assert.True(UniCliUpdate.TsPrint_CheckAndUpdateUnicli(channel, 2));
            UniCliUpdate.WTSVirtualChannelClose(channel);
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaroRio\UniCli\2\TSPrint"))
                Assert.Equal("NOT_UNICLI", key.GetValue("MainLibPath"));
        }

        // A machine without the vendor's key yet: a registry of its own (MONO_REGISTRY_PATH, so in a
        // process of its own), holding HKLM\SOFTWARE as Windows spells it.
        [Fact]
        public void ClientThatDoesNotAnswerBeforeTheVendorKeyExistsIsNoFailure()
        {
            // This registry holds SOFTWARE\Microsoft and no other key under SOFTWARE.
            string registry = Path.Combine(dir, "registry");
            Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", "SOFTWARE", "Microsoft"));
            // The call runs in the csharp REPL so that MONO_REGISTRY_PATH affects that child
            // process alone. The REPL prints the returned bool.
            var start = new ProcessStartInfo("csharp", "-r:TSPrintDynamicRedirection.exe -e \"print(TSUniCli.UniCliUpdate.TsPrint_CheckAndUpdateUnicli(IntPtr.Zero, 2));\"")
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(start))
            {
                // Output is read before WaitForExit so that a full pipe cannot block the child.
                Assert.Equal("True", process.StandardOutput.ReadToEnd().Trim());
                process.WaitForExit();
            }
        }
    }
}

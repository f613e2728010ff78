using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The jobs reset Program's and FileManager's statics (a job is a process of its own), so no other
// test of this assembly runs beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lannenor.Tests
{
    // Jobs behind the licence gate, started where Program.Main would hand them on,
    // delivered over the wtsapi32 stand-in to its stand-in client, and read back on the client side.
    [Collection("jobs")]
    public class JobDeliveryTests : IDisposable
    {
        /// <summary>
        /// Every command header starts with this prefix. SpoolJobTests uses it too.
        /// </summary>
        internal const string Key = "49#6%$9$3!1#%";
        static readonly string Root = Path.Combine(Path.GetTempPath(), "lannenor-jobs");
        static readonly string Install = Path.Combine(Root, "pf", "QuaroRio", "TSPrint Server");
        /// <summary>
        /// This is the process's own session id, so a lookup of the current session finds this
        /// client folder.
        /// </summary>
        static readonly int Session = Process.GetCurrentProcess().SessionId;
        static readonly string Client = Path.Combine(Root, "wts", Session.ToString());

        public JobDeliveryTests()
        {
            // Each test starts from an empty root, so files received or left by an earlier test
            // cannot reach its assertions.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Install);
            Directory.CreateDirectory(Client);
            File.WriteAllText(Path.Combine(Root, "wts", "sessions.txt"), Session + " rdp-tcp#1 user DOMAIN CLIENT\n");
            File.WriteAllText(Path.Combine(Install, "ConsoleDisabled.ini"), "");
            // Office acts as TSPrint Printer, My Laser as User Defined and Receipts as TEXT.
            // EachPrinterModeSendsItsCommandAndTheFile checks all three.
            File.WriteAllText(Path.Combine(Install, "printers.txt"), "[Printers]\nOffice=TSPrint Printer\nMy Laser=TSPrint User Defined\nReceipts=TSPrint TEXT\n");
            // pdfmarks.txt is taken from the project tree, five folders above the test assembly.
            File.Copy(Path.Combine(Path.GetDirectoryName(new Uri(typeof(JobDeliveryTests).Assembly.CodeBase).LocalPath), "../../../../../002_lannenor/pdfmarks.txt"), Path.Combine(Install, "pdfmarks.txt"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(Root, "pf"));
            Environment.SetEnvironmentVariable("WTS_STUB_DIR", Path.Combine(Root, "wts"));
        }

        public void Dispose()
        {
            // This is reset so that later tests in the process do not look under this root.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
            foreach (string folder in new[] { "/tsclient/TSPrintDrive", "/tsclient/Android" })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        // A job runs in a process of its own: the statics start fresh, as Main finds them.
        static void NewProcess()
        {
            // Rerunning the type initializers resets every static that has an initializer. A
            // static with no initializer keeps its value.
            typeof(Program).TypeInitializer.Invoke(null, null);
            typeof(FileManager).TypeInitializer.Invoke(null, null);
            typeof(GSBridge).TypeInitializer.Invoke(null, null);
        }

        // The job file Main hands on (envFileName / tempFileName), then Program.NormalIO.
        static void NormalIO(string printer, string file, string networkPrinter = "", params string[] args)
        {
            // NormalIO takes only the printer and args; the job file and the network printer name
            // reach it through these statics.
            Program.envFileName = file;
            Program.envPrinter = printer;
            Program.tempFileName = file;
            typeof(Program).GetField("networkPrinterName", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, networkPrinter);
            typeof(Program).GetMethod("NormalIO", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { printer, args });
        }

        // What the client stored, in order: header text (printercustomdata left out) and the bytes after it.
        List<Tuple<string, byte[]>> Received()
        {
            var list = new List<Tuple<string, byte[]>>();
            // Nothing sent means no received folder, which gives an empty list.
            if (!Directory.Exists(Path.Combine(Client, "received"))) return list;
            // TSPDFD messages come before TSrecv ones, and within each channel they are in file
            // name order.
            foreach (string channel in new[] { "TSPDFD", "TSrecv" })
            {
                string dir = Path.Combine(Client, "received", channel);
                if (!Directory.Exists(dir)) continue;
                foreach (string hdr in Directory.GetFiles(dir, "*.hdr").OrderBy(f => f))
                {
                    string text = File.ReadAllText(hdr), dat = Path.ChangeExtension(hdr, ".dat");
                    // A header without a .dat file gives null bytes.
                    if (!text.Contains("printercustomdata")) list.Add(Tuple.Create(text, File.Exists(dat) ? File.ReadAllBytes(dat) : null));
                }
            }
            // The folder is deleted so that the next call sees only messages sent after this one.
            Directory.Delete(Path.Combine(Client, "received"), true);
            return list;
        }

        static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n% a pdf job\n");
        /// <summary>
        /// These bytes start with the ZIP signature that XPS packages begin with, which selects the
        /// xps modes.
        /// </summary>
        static readonly byte[] Xps = new byte[] { 0x50, 0x4B, 0x03, 0x04, 1, 2, 3, 4 };
        static readonly byte[] Text = Encoding.ASCII.GetBytes("plain text job\n");

        string Job(byte[] bytes)
        {
            string file = Path.Combine(Root, Guid.NewGuid() + ".tmp");
            File.WriteAllBytes(file, bytes);
            return file;
        }

        [Fact]
        public void EachPrinterModeSendsItsCommandAndTheFile()
        {
            // Each tuple holds printer, network printer name, job bytes, expected commands without
            // Key, and the expected file header.
            var cases = new[]
            {
                Tuple.Create("TSPrint Default", "", Pdf, new[] { "default", "printpropertiesx" }, "document.pdf"),
                Tuple.Create("TSPrint Default", "", Xps, new[] { "defaultxps", "printpropertiesx" }, "document.xps"),
                Tuple.Create("TSPrint Default", "", Text, new[] { "defaulttext" }, "document.txt"),
                Tuple.Create("TSPrint Printer", "", Pdf, new[] { "adobeprintdialog", "printpropertiesx" }, "document.pdf"),
                Tuple.Create("Office", "", Xps, new[] { "adobeprintdialogxps", "printpropertiesx" }, "document.xps"),
                Tuple.Create("My Laser", "", Pdf, new[] { "printpropertiesx", "userdefinedprinterMy Laser" }, "document.pdf"),
                Tuple.Create("My Laser", "", Text, new[] { "userdefinedtextterMy Laser" }, "document.txt"),
                Tuple.Create("Receipts", "", Text, new[] { "userdefinedtextterReceipts" }, "document.txt"),
                Tuple.Create("Receipts", "", Pdf, new[] { "userdefinedprinterReceipts" }, "document.pdf"),
                Tuple.Create("TSPrint Network", "Client Laser", Pdf, new[] { "networkprinter<$PN$>Client Laser", "printpropertiesx" }, "document.pdf"),
                Tuple.Create("TSPrint Network", "Client Laser", Text, new[] { "networkprintertext<$PN$>Client Laser" }, "document.txt"),
            };
            foreach (var c in cases)
            {
                // Statics are reset for each case, since each real job runs in a process of its
                // own.
                NewProcess();
                NormalIO(c.Item1, Job(c.Item3), c.Item2);
                var got = Received();
                // The commands come first, each prefixed with Key, and the file name header comes
                // last.
                Assert.Equal(c.Item4.Select(cmd => Key + cmd).Concat(new[] { c.Item5 }), got.Select(m => m.Item1));
                // The last message carries the job bytes unchanged.
                Assert.Equal(c.Item3, got.Last().Item2);
            }
        }

        // Closes each window the code opens and records its caption and texts.
        static List<string> CloseWindowsWhile(Action run)
        {
            var seen = new List<string>();
            // The first pass runs after 1 second, then every 500 ms, on a pool thread. BeginInvoke
            // closes each form on its own thread.
            using (new System.Threading.Timer(_ =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Timer callbacks can overlap, hence the lock. The texts are the form's
                    // non-public string fields.
                    lock (seen) seen.Add(form.Text + ":" + string.Join(" ", form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(form)).OfType<string>()));
                    form.BeginInvoke(new Action(form.Close));
                }
            }, null, 1000, 500))
            {
                // Disposing the timer when run returns stops it closing windows after this call.
                run();
            }
            return seen;
        }

        [Fact]
        public void CommandArgumentsSendTheirCommandAndFile()
        {
            NewProcess();
            // "license" is no valid option, so an error dialog appears and nothing is sent.
            var seen = CloseWindowsWhile(() => NormalIO("TSPrint Default", Job(Pdf), "", "license"));
            Assert.True(seen.Any(s => s.Contains("Invalid command line option specified")), string.Join("|", seen));
            Assert.Empty(Received());

            // RunCommand ends with Application.Exit, which would end this process's later dialogs:
            // the commands run in an application domain of their own.
            AppDomain domain = AppDomain.CreateDomain("commands", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(RunCommands);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void RunCommands()
        {
            // The constructor also clears Root and sets the environment inside this domain.
            var test = new JobDeliveryTests();
            string file = test.Job(Pdf);
            // Each tuple pairs an argument with the command it sends. The file after it supplies
            // the name header.
            foreach (var c in new[] { Tuple.Create("send", "sendfile"), Tuple.Create("open", "openfile"),
                Tuple.Create("printdialog", "adobeprintdialogpassword"), Tuple.Create("mail", "mail") })
            {
                NewProcess();
                NormalIO("TSPrint Default", test.Job(Pdf), "", c.Item1, file);
                var got = test.Received();
                Assert.Equal(new[] { Key + c.Item2, Path.GetFileName(file) }, got.Select(m => m.Item1));
                Assert.Equal(Pdf, got[1].Item2);
            }
            NewProcess();
            // "options" sends only clientoptions, with no file.
            NormalIO("TSPrint Default", test.Job(Pdf), "", "options");
            Assert.Equal(new[] { Key + "clientoptions" }, test.Received().Select(m => m.Item1));
        }

        [Fact]
        public void MacClientGetsTheJobInTheRedirectedDrive()
        {
            // The folder exists and the registry value below is set, which together choose the
            // drive route.
            string drive = "/tsclient/TSPrintDrive";
            Directory.CreateDirectory(drive);
            // The client registers its session where Win32ApiP's check reads it (names are hidden strings).
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StubList.SelectVector(36338)))
                key.SetValue(StubList.SelectVector(36409) + Session, "1");
            try
            {
                NewProcess();
                NormalIO("TSPrint Default", Job(Pdf));
                string record = File.ReadAllText(Path.Combine(drive, "pjob.data"));
                // StartsWith is used because the record goes on after the file's Base64.
                Assert.StartsWith("TSPrintDefault1!1!1!*Default*!1!1!1!*None*!1!1!1!*2*!1!1!1!document.pdf1!1!1!" + Convert.ToBase64String(Pdf), record);
                Assert.Equal("DONE", File.ReadAllText(Path.Combine(drive, "pjobd.data")));
                // Nothing went over the channel.
                Assert.Empty(Received());
            }
            finally
            {
                // The value is removed in finally so that later tests take the channel route.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StubList.SelectVector(36338), true))
                    key.DeleteValue(StubList.SelectVector(36409) + Session);
            }
        }

        [Fact]
        public void AndroidClientGetsTheJobInItsFolder()
        {
            string folder = "/tsclient/Android/Android/data/com.terminalworks.tsprintandroid/cache/Temp";
            Directory.CreateDirectory(folder);
            // An existing document.tmp makes the job land as document_1.tmp rather than overwrite
            // it.
            File.WriteAllText(Path.Combine(folder, "document.tmp"), "an earlier job");
            NewProcess();
            NormalIO("TSPrint Default", Job(Pdf));
            Assert.Equal(Pdf, File.ReadAllBytes(Path.Combine(folder, "document_1.tmp")));
            Assert.Empty(Received());
        }

        [Fact]
        public void PostScriptBecomesPdfWithItsOptionsAndOtherFilesPassUnchanged()
        {
            string ps = Path.Combine(Root, "job.ps");
            File.WriteAllText(ps, "%%!?!TSPRINTHEADERSTART\n%%!?!PageSize=A4\n%%!?!InputSlot=Tray2\n%%!?!Duplex=2\n%%!?!Resolution=600\n" +
                "%%!?!PaperLenght=2970\n%%!?!PageWidth=2100\n%%!?!Collate=1\n%%!?!ColorMode=Color\n%%!?!Scale=100\n%%!?!Copies=2\n%%!?!TSPRINTHEADEREND\n" +
                "%!PS-Adobe-3.0\n%%For: user\n%%Orientation: Portrait\n%%Pages: 2\n%%EndComments\n" +
                "/Helvetica findfont 24 scalefont setfont\n72 720 moveto (Page one) show showpage\n72 720 moveto (Page two) show showpage\n");
            // The first pass is PostScript with a header. The second is plain text, which must
            // pass through unchanged.
            foreach (bool postScript in new[] { true, false })
            {
                NewProcess();
                // Ghostscript reads its input from envFileName, and temp is its output.
                Program.envFileName = postScript ? ps : Job(Text);
                string temp = Path.GetTempFileName();
                GSBridge.RunGhostScriptDirectly("\"-I" + Program.GetFilePath("") + "\\gs\\lib\"", temp, "\"" + temp + "\"");
                byte[] output = File.ReadAllBytes(temp);
                NormalIO("TSPrint Default", temp);
                var got = Received();
                if (!postScript)
                {
                    Assert.Equal(Text, output);
                    Assert.Equal(new[] { Key + "defaulttext", "document.txt" }, got.Select(m => m.Item1));
                    continue;
                }
                // printpropertiesx carries duplex 2, Portrait (from %%Orientation), A4, 600,
                // Tray2, Color, copies 2, length 2970, width 2100 and collate 1, then six empty
                // fields.
                Assert.Equal(new[] { Key + "default", Key + "printpropertiesx2!Portrait!A4!600!Tray2!Color!2!2970!2100!1!!!!!!", "document.pdf" }, got.Select(m => m.Item1));
                Assert.Equal(output, got[2].Item2);
                string pdf = Path.Combine(Root, "client.pdf");
                File.WriteAllBytes(pdf, got[2].Item2);
                // pdfinfo confirms that both PostScript pages became PDF pages.
                var info = Process.Start(new ProcessStartInfo("pdfinfo", "\"" + pdf + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                string text = info.StandardOutput.ReadToEnd();
                info.WaitForExit();
                Assert.Matches(@"Pages:\s+2\b", text);
            }
        }

        // A header that asks for copies and names no Collate.
        [Fact]
        public void CopiesWithoutCollateStillBecomePdf()
        {
            string ps = Path.Combine(Root, "job.ps");
            File.WriteAllText(ps, "%%!?!TSPRINTHEADERSTART\n%%!?!InputSlot=Tray2\n%%!?!Duplex=2\n%%!?!Copies=2\n%%!?!TSPRINTHEADEREND\n" +
                "%!PS-Adobe-3.0\n/Helvetica findfont 24 scalefont setfont\n72 720 moveto (one) show showpage\n");
            NewProcess();
            Program.envFileName = ps;
            string temp = Path.GetTempFileName();
            // An empty include argument must still give a PDF.
            GSBridge.RunGhostScriptDirectly("", temp, "\"" + temp + "\"");
            Assert.StartsWith("%PDF", File.ReadAllText(temp));
        }

        // Two jobs in one process: the second reopens the channel the first closed, and each holds
        // the session's mutex from its first command until its file is sent.
        [Fact]
        public void ASecondJobOfTheProcessReachesTheClientAndHoldsTheSessionLock()
        {
            string name = "Global\\TSPRINTN_" + Session;
            Func<bool> free = () =>
            {
                // A thread that owns a mutex can take it again, so the probe runs on another
                // thread to see whether the job's holder still has it.
                bool taken = false;
                var other = new System.Threading.Thread(() =>
                {
                    using (var mutex = new System.Threading.Mutex(false, name))
                        if (taken = mutex.WaitOne(0)) mutex.ReleaseMutex();
                });
                other.Start();
                other.Join();
                return taken;
            };
            NewProcess();
            // A new process holds no lock: let go what earlier jobs of this test process kept.
            using (var left = new System.Threading.Mutex(false, name))
                try { while (true) left.ReleaseMutex(); } catch (Exception) { }
            CloseWindowsWhile(() =>
            {
                for (int job = 0; job < 2; job++)
                {
                    FileManager.SendCommand("default", Key);
                    // The lock is held from the first command onward.
                    Assert.False(free());
                    FileManager.LaunchIO(Job(Pdf), "document.pdf");
                    // The lock is free once the file is sent.
                    Assert.True(free());
                    var got = Received();
                    Assert.Equal(new[] { Key + "default", "document.pdf" }, got.Select(m => m.Item1));
                    Assert.Equal(Pdf, got[1].Item2);
                }
            });
        }
    }
}

namespace lannenor.Tests
{
    // Spool jobs, started at AppOptions as Program.Main creates and calls it; the print
    // processor's pipe is a file the PrintHelper stand-in reads.
    [Collection("jobs")]
    public class SpoolJobTests : IDisposable
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "lannenor-spool");
        static readonly int Session = Process.GetCurrentProcess().SessionId;
        static readonly string Client = Path.Combine(Root, "wts", Session.ToString());
        const string Printer = "TSPrint Default";

        public SpoolJobTests()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Client);
            File.WriteAllText(Path.Combine(Root, "wts", "sessions.txt"), Session + " rdp-tcp#1 user DOMAIN CLIENT\n");
            Environment.SetEnvironmentVariable("WTS_STUB_DIR", Path.Combine(Root, "wts"));
            // The pipe file is read from this folder as tsprintpp_ plus SPOOL_ID, so tsprintpp_42.
            Environment.SetEnvironmentVariable("TSPRINT_PIPE_DIR", Root);
            Environment.SetEnvironmentVariable("SPOOL_ID", "42");
            Environment.SetEnvironmentVariable("WINSPOOL_STORE", Path.Combine(Root, "store"));
            // The queue name uses an underscore for the space. Dispose removes it again.
            Run("lpadmin", "-p TSPrint_Default -E -v socket://127.0.0.1:9");
        }

        public void Dispose()
        {
            Run("lpadmin", "-x TSPrint_Default");
        }

        static string Run(string program, string arguments)
        {
            var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        // A one-page EMF: header, the font it creates (EMR_EXTCREATEFONTINDIRECTW), end.
        static byte[] Page(string face)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            // EMR_EXTCREATEFONTINDIRECTW is type 82, size 104. That is type, size and handle 1 (12
            // bytes), a LOGFONT of five ints (20), eight flag bytes (8) and a 32-character face
            // name (64).
            w.Write(82); w.Write(104); w.Write(1);
            w.Write(-16); w.Write(0); w.Write(0); w.Write(0); w.Write(400);
            w.Write(new byte[8]);
            w.Write(Encoding.Unicode.GetBytes(face.PadRight(32, '\0')));
            // EMR_EOF is type 14, size 20: no palette entries, palette offset 16, and the size
            // repeated.
            w.Write(14); w.Write(20); w.Write(0); w.Write(16); w.Write(20);
            var emf = new MemoryStream();
            var h = new BinaryWriter(emf);
            // EMR_HEADER is 88 bytes: type 1, size 88, 32 bytes of bounds and frame, signature,
            // version, total size, 3 records and 2 handles.
            h.Write(1); h.Write(88); h.Write(new byte[32]); h.Write(0x464D4520); h.Write(0x10000);
            h.Write(88 + (int)body.Length); h.Write(3); h.Write((short)2); h.Write((short)0);
            // The last four fields are the device size, 1024 by 768 pixels, then 320 by 240 mm.
            h.Write(0); h.Write(0); h.Write(0); h.Write(1024); h.Write(768); h.Write(320); h.Write(240);
            h.Write(body.ToArray());
            return emf.ToArray();
        }

        // Windows EMF spool layout: the spool header, then per page the EMF (12) and its offset record (13).
        static byte[] Spool(params byte[][] pages)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // The 16-byte spool header holds the version, its size of 16, and two zero ints.
            w.Write(0x10000); w.Write(16); w.Write(0); w.Write(0);
            foreach (byte[] page in pages)
            {
                // Record 12 carries a page's EMF with its length. Record 13, 8 bytes, follows with
                // a zero value.
                w.Write(12); w.Write(page.Length); w.Write(page);
                w.Write(13); w.Write(8); w.Write(0L);
            }
            return s.ToArray();
        }

        static byte[] Unzip(byte[] archive)
        {
            string file = Path.Combine(Root, Guid.NewGuid() + ".7z");
            File.WriteAllBytes(file, archive);
            // "7z e -so" writes the extracted content to standard output.
            var p = Process.Start(new ProcessStartInfo("7z", "e -so \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var data = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(data);
            p.WaitForExit();
            return data.ToArray();
        }

        static bool Holds(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
                if (data.Skip(i).Take(part.Length).SequenceEqual(part)) return true;
            return false;
        }

        // What the client stored for the job: (message code, bytes) in order.
        List<Tuple<int, byte[]>> Received()
        {
            // The message code is the part of the file name after the first '_'. Files are ordered
            // by name across the job folders.
            return Directory.GetDirectories(Path.Combine(Client, "received"), "job*").SelectMany(d => Directory.GetFiles(d, "*.bin"))
                .OrderBy(f => Path.GetFileName(f)).Select(f => Tuple.Create(int.Parse(Path.GetFileNameWithoutExtension(f).Split('_')[1]), File.ReadAllBytes(f))).ToList();
        }

        [Fact]
        public void EmfPagesFontsAndDevmodeReachTheClientAndTheJobIsRemoved()
        {
            File.WriteAllText(Path.Combine(Client, "version.txt"), "2.0.8.0");
            byte[] page1 = Page("DejaVu Sans"), page2 = Page("DejaVu Serif");
            File.WriteAllBytes(Path.Combine(Root, "tsprintpp_42"), Spool(page1, page2));
            string dm = Path.Combine(Root, "job.dm");
            // The devmode is 220 bytes and starts with the printer name in ASCII.
            byte[] devmode = new byte[220];
            Encoding.ASCII.GetBytes(Printer).CopyTo(devmode, 0);
            File.WriteAllBytes(dm, devmode);
            Directory.CreateDirectory(Path.Combine(Root, "store", "jobs", Printer));
            // The job removes stored entry 7 once it is sent.
            File.WriteAllText(Path.Combine(Root, "store", "jobs", Printer, "7"), "letter.doc");

            var options = new AppOptions("TSPrintEMF", true);
            options.SetTSPrintDriverVariables();
            options.ProcessTSPrintEMF(Printer, "", "7", "letter.doc", dm, "", Session);

            var got = Received();
            // Code 105 carries the name, each 106 one page's font, 104 the 220-byte devmode, and
            // 100 and 103 the first and last page.
            Assert.Equal(new[] { 15, 4, 2, 3, 105, 106, 106, 104, 100, 103 }, got.Select(m => m.Item1));
            Assert.Equal("letter.doc", Encoding.ASCII.GetString(got[4].Item2));
            // Fonts and pages arrive compressed as 7z.
            Assert.True(Holds(Unzip(got[5].Item2), Encoding.Unicode.GetBytes("DejaVu Sans")));
            Assert.True(Holds(Unzip(got[6].Item2), Encoding.Unicode.GetBytes("DejaVu Serif")));
            Assert.Equal(220, got[7].Item2.Length);
            Assert.Equal(page1, Unzip(got[8].Item2));
            Assert.Equal(page2, Unzip(got[9].Item2));
            Assert.False(File.Exists(Path.Combine(Root, "store", "jobs", Printer, "7")));
        }

        // The spooler's devmode (Unicode, 220 bytes) as a record of the spool before the pages, on a
        // printer with paper sizes (a driver's queue), whose devmode the job adjusts.
        [Fact]
        public void DevmodeRecordOfTheSpoolReachesTheClientAndThePagesFollowIt()
        {
            const string queue = "lannenor_devmode";
            Run("lpadmin", "-p " + queue + " -E -v file:///dev/null -m drv:///sample.drv/generic.ppd");
            try
            {
                File.WriteAllText(Path.Combine(Client, "version.txt"), "2.0.8.0");
                byte[] page1 = Page("DejaVu Sans"), page2 = Page("DejaVu Serif"), spool = Spool(page1, page2);
                byte[] devmode = new byte[220];
                Encoding.Unicode.GetBytes(queue).CopyTo(devmode, 0);
                var file = new MemoryStream();
                // Record 3 and its length, followed by the devmode, go between the 16-byte header
                // and the first page.
                file.Write(spool, 0, 16);
                file.Write(BitConverter.GetBytes(3), 0, 4);
                file.Write(BitConverter.GetBytes(devmode.Length), 0, 4);
                file.Write(devmode, 0, devmode.Length);
                file.Write(spool, 16, spool.Length - 16);
                File.WriteAllBytes(Path.Combine(Root, "tsprintpp_42"), file.ToArray());

                var options = new AppOptions("TSPrintEMF", true);
                options.SetTSPrintDriverVariables();
                options.ProcessTSPrintEMF(queue, "", "7", "letter.doc", "", "", Session);

                var got = Received();
                Assert.Equal(new[] { 15, 4, 2, 3, 105, 106, 106, 104, 100, 103 }, got.Select(m => m.Item1));
                // Only the first 64 bytes are compared, the device name of 32 Unicode characters,
                // because the job adjusts the rest.
                Assert.Equal(devmode.Take(64), got[7].Item2.Take(64));
                Assert.Equal(page1, Unzip(got[8].Item2));
                Assert.Equal(page2, Unzip(got[9].Item2));
            }
            finally
            {
                Run("lpadmin", "-x " + queue);
            }
        }

        // The list of retained jobs (PJList.tsp in the temp folder): a new job of a printer
        // removes the printer's earlier jobs from the list and takes their place.
        [Fact]
        public void RetainedJobsOfThePrinterLeaveTheJobList()
        {
            string list = Path.Combine(Path.GetTempPath(), "PJList.tsp");
            // Any existing list is kept so the finally block can restore it.
            string kept = File.Exists(list) ? File.ReadAllText(list) : null;
            try
            {
                File.WriteAllText(list, "[JobList]\n41=lannenor list\n42=other printer\n");
                // Entry 41, of the same printer, leaves. Entry 42 stays, and 43 takes the
                // printer's place at the end.
                new DatabaseScope().RemoveRetainedJobs("43", "user", "lannenor list");
                Assert.Equal(new[] { "[JobList]", "42=other printer", "43=lannenor list" }, File.ReadAllLines(list).Where(l => l.Length > 0));
            }
            finally
            {
                if (kept == null) File.Delete(list);
                else File.WriteAllText(list, kept);
            }
        }

        [Fact]
        public void RdrJobGoesAsMessagesToANewClientAndAsTextToAnOldOne()
        {
            byte[] raw = Encoding.ASCII.GetBytes("raw printer language bytes\n");
            File.WriteAllBytes(Path.Combine(Root, "tsprintpp_42"), raw);
            File.WriteAllText(Path.Combine(Client, "version.txt"), "2.0.7.9");
            var options = new AppOptions("TSPrintRDR", true);
            options.SetTSPrintDriverVariables();
            options.ProcessTSPrintRDR(Printer, "", "8", "report", "", "", Session);
            var got = Received();
            Assert.Equal(new[] { 15, 202, 201, 200 }, got.Select(m => m.Item1));
            Assert.Equal("report", Encoding.ASCII.GetString(got[2].Item2));
            Assert.Equal(raw, got[3].Item2);

            Directory.Delete(Path.Combine(Client, "received"), true);
            File.WriteAllText(Path.Combine(Client, "version.txt"), "2.0.7.8");
            // FileManager's statics are reset so the client version is read anew.
            typeof(FileManager).TypeInitializer.Invoke(null, null);
            options = new AppOptions("TSPrintRDR", true);
            options.SetTSPrintDriverVariables();
            options.ProcessTSPrintRDR(Printer, "", "9", "report", "", "", Session);
            var files = Directory.GetFiles(Path.Combine(Client, "received", "TSPDFD"), "*.hdr").OrderBy(f => f)
                .Select(f => File.ReadAllText(f)).Where(t => !t.Contains("printercustomdata")).ToList();
            Assert.Equal(new[] { JobDeliveryTests.Key + "defaulttext", "report.txt" }, files);
            Assert.Equal(raw, File.ReadAllBytes(Directory.GetFiles(Path.Combine(Client, "received", "TSPDFD"), "*.dat").Single()));
        }
    }
}

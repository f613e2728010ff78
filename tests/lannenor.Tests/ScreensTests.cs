using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace lannenor.Tests
{
    // The two screens Program.cs opens, behind the licence gate: the network printer
    // picker over the wtsapi32 stand-in and its stand-in clients, and the PDF job's screens.
    [Collection("jobs")]
    public class ScreensTests : IDisposable
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "lannenor-screens");
        static readonly string Install = Path.Combine(Root, "pf", "QuaroRio", "TSPrint Server");
        static readonly string Wts = Path.Combine(Root, "wts");
        const string Tsprint = @"Software\QuaroRio\TSPrint";

        public ScreensTests()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Install);
            File.WriteAllText(Path.Combine(Install, "ConsoleDisabled.ini"), "");
            Directory.CreateDirectory(Path.Combine(Wts, "2"));
            Directory.CreateDirectory(Path.Combine(Wts, "3"));
            File.WriteAllText(Path.Combine(Wts, "sessions.txt"),
                "0 Console admin SRV -\n2 RDP-Tcp#1 alice CORP PC-ALICE\n3 RDP-Tcp#2 bob CORP PC-BOB\n4 RDP-Tcp#3 carol CORP PC-CAROL\n");
            File.WriteAllText(Path.Combine(Wts, "2", "printers.txt"), "HP LaserJet\nCanon Color\n");
            File.WriteAllText(Path.Combine(Wts, "3", "printers.txt"), "Brother HL\nEpson Photo\n");
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(Root, "pf"));
            Environment.SetEnvironmentVariable("WTS_STUB_DIR", Wts);
            Environment.SetEnvironmentVariable("TSPRINT_USER", @"CORP\alice");
            Environment.SetEnvironmentVariable("DOCUMENT_NAME", "report.pdf");
            Registry.LocalMachine.DeleteSubKeyTree(Tsprint + @"\NetworkPrinter", false);
            foreach (Type t in new[] { typeof(Program), typeof(FileManager) }) t.TypeInitializer.Invoke(null, null);
        }

        public void Dispose()
        {
            foreach (string name in new[] { "ProgramFiles(x86)", "TSPRINT_USER", "DOCUMENT_NAME" }) Environment.SetEnvironmentVariable(name, null);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Tsprint))
            {
                key.DeleteValue("DisablePDFServerActions", false);
                key.DeleteValue("DisablePDFClientActions", false);
            }
        }

        // Runs the steps, one a tick, inside the modal loop of the screen that show() opens; a step
        // returns false to be tried again on the next tick.
        static void Drive(Action show, params Func<bool>[] steps)
        {
            int step = 0, ticks = 0;
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    if (++ticks > 150) foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
                    else if (step < steps.Length && steps[step]()) step++;
                };
                timer.Start();
                show();
            }
            Assert.Equal(steps.Length, step);
        }

        static Form Open(string name) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == name);

        // A button that opens a modal window is clicked after the tick, so the timer goes on ticking.
        static bool Click(Form form, string button)
        {
            if (form != null) form.BeginInvoke(new Action(Find<Button>(form, button).PerformClick));
            return form != null;
        }

        static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        static string Job(string name, string text)
        {
            string file = Path.Combine(Root, name);
            File.WriteAllText(file, "%PDF-1.4\n" + text + "\n");
            return file;
        }

        // Program.NormalIO with the job file and printer that Main hands on.
        static void NormalIO(string printer, string file)
        {
            Program.envFileName = file;
            Program.envPrinter = printer;
            Program.tempFileName = file;
            typeof(Program).GetMethod("NormalIO", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { printer, new string[0] });
        }

        [Fact]
        public void PickerListsSessionsLoadsTheChosenClientsPrintersAndSendsTheJobThere()
        {
            var picker = new NetworkPrinterDialog();
            picker.Text = "Print";
            ListView users = Find<ListView>(picker, "listView2"), printers = Find<ListView>(picker, "listView1");
            List<string> listed = null;
            DialogResult result = DialogResult.None;
            Drive(() => result = picker.ShowDialog(),
                () => printers.Items.Count == 2,
                () =>
                {
                    listed = users.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
                    users.Items[1].Selected = true;
                    return true;
                },
                () => printers.Items.Count == 2 && printers.Items[0].Text == "Brother HL",
                () => { printers.Items[1].Selected = true; Find<Button>(picker, "btnOK").PerformClick(); return true; });

            Assert.Equal(new[] { "alice|PC-ALICE|CORP|2", "bob|PC-BOB|CORP|3" }, listed);
            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(3, picker.selectedSession);
            Assert.Equal("Epson Photo", picker.printerName);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Tsprint + @"\NetworkPrinter"))
            {
                Assert.Equal("bob<$$>Epson Photo", key.GetValue(@"CORP\alice"));
            }

            // As Main goes on after OK: the job goes to the chosen session as a network-printer command.
            FileManager.selectedSession = picker.selectedSession;
            typeof(Program).GetField("networkPrinterName", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, picker.printerName);
            NormalIO("TSPrint Network", Job("net.tmp", "network job"));
            string received = Path.Combine(Wts, "3", "received");
            Assert.Contains(Directory.GetFiles(received, "*.hdr", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("networkprinter<$PN$>Epson Photo"));
            Assert.False(Directory.Exists(Path.Combine(Wts, "2", "received")));

            // Cancel: Main clears the job (the EMF job's files are deleted) and sends nothing.
            var again = new NetworkPrinterDialog();
            Drive(() => result = again.ShowDialog(),
                () => Find<ListView>(again, "listView1").Items.Count == 2,
                () => { Find<Button>(again, "btnCancel").PerformClick(); return true; });
            Assert.Equal(DialogResult.Cancel, result);
            string spool = Job("00009.tmp", "emf"), dm = Job("00009.dm", "dm");
            Program.envDriver = "TSPrintEMF";
            Program.envJob = "9";
            Program.envFileName = spool;
            Program.spoolJobDm = dm;
            typeof(Program).GetMethod("ClearPrintJob", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.False(File.Exists(spool) || File.Exists(dm));
        }

        // The owner control the worker shows its list through has no window, so showing the list
        // throws; the load lock is signalled all the same, and the next load does not block.
        [Fact]
        public void PrinterLoadThatEndsInAnExceptionStillReleasesTheLoadLock()
        {
            NetworkPrinterDialog picker = null;
            var ui = new System.Threading.Thread(() => { picker = new NetworkPrinterDialog(); IntPtr handle = picker.Handle; });
            ui.Start();
            ui.Join();

            typeof(NetworkPrinterDialog).GetMethod("LoadPrintersWorker", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(picker, new object[] { new object[] { new Control(), 2, "alice", "PC-ALICE" } });

            var loadLock = (System.Threading.EventWaitHandle)typeof(NetworkPrinterDialog).GetField("loadLock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(picker);
            Assert.True(loadLock.WaitOne(0));
        }

        [Fact]
        public void PdfJobGoesToTheOutputFolderOrThroughThePdfScreen()
        {
            // extension.ini names an output folder: each PDF job is moved there under a unique name.
            string output = Path.Combine(Root, "out");
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(Install, "extension.ini"), "[Extension]\nOutputDir=" + output + "\n");
            NormalIO("TSPrint PDF", Job("a.tmp", "first"));
            NormalIO("TSPrint PDF", Job("b.tmp", "second"));
            Assert.Contains("first", File.ReadAllText(Path.Combine(output, "report.pdf")));
            Assert.Contains("second", File.ReadAllText(Path.Combine(output, "report_1.pdf")));

            // No extension.ini: the PDF screen; Save on the server writes where the save dialog says.
            File.Delete(Path.Combine(Install, "extension.ini"));
            string job = Job("c.tmp", "third"), saved = Path.Combine(Root, "saved.pdf");
            Drive(() => NormalIO("TSPrint PDF", job),
                () => Click(Open("PDFForm"), "saveServerButton"),
                () =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name != "PDFForm");
                    if (dialog == null) return false;
                    ComboBox name = dialog.Controls.OfType<Control>().SelectMany(All).OfType<ComboBox>().First(c => c.Text.EndsWith(".pdf"));
                    name.Text = saved;
                    dialog.Controls.OfType<Control>().SelectMany(All).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
                    return true;
                });
            Assert.Contains("third", File.ReadAllText(saved));
            Assert.False(File.Exists(job));

            // The client-side Save: through the PDF licence check, which refuses here (with the
            // product file in place and the licence state that Main's gate leaves), so the client
            // gets nothing and the job is cleared.
            File.WriteAllText(TSPrintServerManager.EditTemplate(Utils.levelTSPrint), "");
            XmlSettingsManager.GetTrialValidator(Utils.levelTSPrint);
            job = Job("d.tmp", "fourth");
            string refusal = null;
            Drive(() => NormalIO("TSPrint PDF", job),
                () => Click(Open("PDFForm"), "saveLocalButton"),
                () =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return false;
                    refusal = box.Text;
                    box.Close();
                    return true;
                });
            Assert.Equal(Utils.ShowTextFile(Utils.levelTSPrint), refusal);
            Assert.False(File.Exists(job));

            // The registry's disable values turn off the server or the client buttons.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Tsprint))
            {
                key.SetValue("DisablePDFServerActions", "1");
                key.SetValue("DisablePDFClientActions", "0");
            }
            var screen = new PromptBox(Job("e.tmp", "fifth"), "report.pdf");
            Assert.False(Find<Button>(screen, "saveServerButton").Enabled || Find<Button>(screen, "emailServerButton").Enabled);
            Assert.True(Find<Button>(screen, "saveLocalButton").Enabled && Find<Button>(screen, "emailLocalButton").Enabled);
        }

        static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
    }
}

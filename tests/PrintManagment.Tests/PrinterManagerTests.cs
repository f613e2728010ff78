using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TWUIFramework.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintManagment.Tests
{
    /// <summary>
    /// The printer manager's jobs, run through its window, editor and ImportExport over the
    /// winspool stand-in (CUPS must run) with printers.txt under a temporary install folder.
    /// </summary>
    public class PrinterManagerTests : IDisposable
    {
        /// <summary>
        /// S-1-1-0 is Everyone and appears in two entries, yet the users list shows it once.
        /// Replacing it with BU gives BUILTIN\Administrators and BUILTIN\Users.
        /// </summary>
        private const string Sddl = "D:(A;;LCSWSDRCWDWO;;;BA)(A;;SWRC;;;S-1-1-0)(A;CIIO;RC;;;S-1-1-0)";
        private readonly string root = Path.Combine(Path.GetTempPath(), "pm-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> printers = new List<string>();

        /// <summary>
        /// Environment variables are process-wide, which is why test parallelization is off for the
        /// assembly. Each test points ProgramFiles(x86) and WINSPOOL_STORE at its own temporary
        /// root.
        /// </summary>
        public PrinterManagerTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "QuaroRio", "TSPrint Server"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", root);
            // The spooler's store, with the product's two ports registered as its installer does.
            Directory.CreateDirectory(Path.Combine(root, "spool"));
            File.WriteAllText(Path.Combine(root, "spool", "ports.txt"), "TSPRINTPort:\nTSPrintPrt01:\n");
            Environment.SetEnvironmentVariable("WINSPOOL_STORE", Path.Combine(root, "spool"));
        }

        public void Dispose()
        {
            // This deletes every name handed out, including ones a test never created or already
            // deleted, so DeletePrinter on an absent name must not throw.
            foreach (string printer in printers)
            {
                PrintManagerForm.DeletePrinter(printer);
            }
            Directory.Delete(root, true);
        }

        private string Printer(string name)
        {
            // Printers live in the running CUPS rather than under root, so a random suffix keeps
            // names from meeting leftovers of earlier runs.
            string unique = name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            printers.Add(unique);
            return unique;
        }

        private static T Field<T>(object owner, string name)
        {
            // A renamed private field gives a null FieldInfo here and a NullReferenceException at
            // run time, not a build error.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>Runs act on the first visible form that matches, once it is open (a modal dialog included).</summary>
        private static void WhenOpen(Func<Form, bool> match, Action<Form> act)
        {
            // The timer ticks on the UI thread, also inside a modal ShowDialog loop. It must be
            // armed before the click that opens the dialog, because that click blocks until the
            // dialog closes.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form != null)
                {
                    // It is stopped before act runs, so act can arm a further WhenOpen without
                    // this one firing again.
                    timer.Stop();
                    timer.Dispose();
                    act(form);
                }
            };
            timer.Start();
        }

        private static void ClickMenu(Control owner, string name)
        {
            // The search is recursive by control Name. It throws when no button of that name
            // exists.
            owner.Controls.Find(name, true).OfType<Button>().First().PerformClick();
        }

        private static PrintManagerForm OpenWindow()
        {
            PrintManagerForm window = new PrintManagerForm();
            window.Show();
            // Showing queues messages, so they are processed before the list is read.
            Application.DoEvents();
            return window;
        }

        private static string[] Row(PrintManagerForm window, string printer)
        {
            ListViewItem item = Field<TwListViewEx>(window, "printerDriverFunctionList").Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == printer);
            // The cells come in column order: name, function, driver.
            return item == null ? null : item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
        }

        private static void Select(PrintManagerForm window, string printer)
        {
            TwListViewEx list = Field<TwListViewEx>(window, "printerDriverFunctionList");
            // Clearing first leaves exactly one row selected. DoEvents then lets the selection
            // handler fill the users list.
            list.SelectedItems.Clear();
            list.Items.Cast<ListViewItem>().First(i => i.Text == printer).Selected = true;
            Application.DoEvents();
        }

        private static void Edit(Form editor, string name, string function, string driver)
        {
            if (name != null)
            {
                Field<TwTextBox>(editor, "printerNameTextBox").Text = name;
            }
            Field<TwComboBox>(editor, "tsprintFunctionComboBox").SelectedItem = function;
            Field<TwComboBox>(editor, "printerDriverComboBox").SelectedItem = driver;
            Field<TwButton>(editor, "applyButton").PerformClick();
        }

        /// <summary>Opens the editor from the menu and applies values it refuses; the refusal box
        /// is closed and its caption returned.</summary>
        private static string EditRefused(Form window, string menu, string name, string function, string driver)
        {
            string caption = null;
            WhenOpen(f => f is Editor, editor =>
            {
                // This is armed before Edit, because the refusal box is modal and blocks the apply
                // click. Any form that is neither the editor nor the main window counts as the
                // box, and setting its DialogResult closes it.
                WhenOpen(f => !(f is Editor) && !(f is PrintManagerForm), box => { caption = box.Text; box.DialogResult = DialogResult.OK; });
                Edit(editor, name, function, driver);
                // A refusal leaves the editor open, so it is closed here to let ClickMenu return.
                editor.Close();
            });
            ClickMenu(window, menu);
            return caption;
        }

        private string Function(string printer)
        {
            // This gives "" for a printer with no entry.
            return new IniPdfwriter.IniFile(PrintManagerForm.GetInstallDir("printers.txt")).IniReadValue("Printers", printer);
        }

        /// <summary>The handle an open gets; the stand-in gives the lowest free one, so a handle left open moves it on.</summary>
        private static IntPtr OpenAndClose(string printer)
        {
            IntPtr handle;
            PrintSpoolerAPI.PRINTER_DEFAULTS defaults = new PrintSpoolerAPI.PRINTER_DEFAULTS();
            // A handle the window left open would keep its number taken, so the next open would
            // return a different one.
            PrintSpoolerAPI.OpenPrinter(printer, out handle, ref defaults);
            PrintSpoolerAPI.ClosePrinter(handle);
            return handle;
        }

        [Fact]
        public void WindowListsProductPrintersWithFunctionDriverAndUsers()
        {
            string pdf = Printer("pmpdf"), text = Printer("pmtext"), other = Printer("pmother");
            PrintManagerForm.CreatePrinters(Sddl, pdf, "TSPRINTPort:", "TSPrintXPS", "TSPrint PDF");
            PrintManagerForm.CreatePrinters(Sddl.Replace("S-1-1-0", "BU"), text, "TSPrintPrt01:", "Generic / Text Only", "TSPrint TEXT");
            // LPT1: is not a product port, so this printer must not be listed.
            PrintManagerForm.CreatePrinters(Sddl, other, "LPT1:", "TSPrintXPS", "");
            IniPdfwriter.IniFile ini = new IniPdfwriter.IniFile(PrintManagerForm.GetInstallDir("printers.txt"));
            ini.IniWriteValue("Printers", pdf, "TSPrint PDF");
            ini.IniWriteValue("Printers", text, "TSPrint TEXT");

            using (PrintManagerForm window = OpenWindow())
            {
                Assert.Equal(new[] { pdf, "TSPrint PDF", "TSPrintXPS" }, Row(window, pdf));
                Assert.Equal(new[] { text, "TSPrint TEXT", "Generic / Text Only" }, Row(window, text));
                Assert.Null(Row(window, other));

                Select(window, text);
                Assert.Equal(new[] { @"BUILTIN\Administrators", @"BUILTIN\Users" }, Field<TwListBox>(window, "usersListBox").Items);
            }
        }

        [Fact]
        public void WindowListsPrintersOnAProductPortInAnyCaseAndLeavesNoPrinterOpen()
        {
            // The installer registered the port as CreatePrinter spells it.
            File.WriteAllText(Path.Combine(root, "spool", "ports.txt"), "TSPRINTport:\nTSPrintPrt01:\n");
            string printer = Printer("pmcase");
            // The port is spelled in a different case than in ports.txt, so the window must match
            // ports case-insensitively.
            Assert.True(PrintManagerForm.CreatePrinter(printer, "TSPrintDRV", "TSPrint Default"));
            IntPtr handle = OpenAndClose(printer);
            using (PrintManagerForm window = OpenWindow())
            {
                Assert.Equal(new[] { printer, "TSPrint Default", "TSPrintDRV" }, Row(window, printer));
            }
            // An equal handle shows that opening the window closed every printer handle it opened.
            Assert.Equal(handle, OpenAndClose(printer));
        }

        [Fact]
        public void CreatePrinterOverAnExistingNameFailsAndRecordsNothing()
        {
            string other = Printer("pmtaken");
            PrintManagerForm.CreatePrinters(Sddl, other, "LPT1:", "TSPrintDRV", "");
            Assert.False(PrintManagerForm.CreatePrinter(other, "TSPrintEMF", "TSPrint PDF"));
            // A failed create must not leave a function in printers.txt.
            Assert.Equal("", Function(other));
        }

        [Fact]
        public void EditorCreatesAndRecreatesPrintersAndRefusesAnEmptyName()
        {
            string printer = Printer("pmedit");
            using (PrintManagerForm window = OpenWindow())
            {
                WhenOpen(f => f is Editor, editor => Edit(editor, printer, "TSPrint PDF", "TSPrintXPS"));
                ClickMenu(window, "Add");
                Assert.Equal(new[] { printer, "TSPrint PDF", "TSPrintXPS" }, Row(window, printer));
                Assert.Equal("TSPrint PDF", Function(printer));

                Select(window, printer);
                Assert.Equal(new[] { @"BUILTIN\Administrators", "Everyone" }, Field<TwListBox>(window, "usersListBox").Items);
                WhenOpen(f => f is Editor, editor => Edit(editor, null, "Windows Driver", "Generic PostScript Printer"));
                ClickMenu(window, "Settings");
                Assert.Equal(new[] { printer, "Windows Driver", "Generic PostScript Printer" }, Row(window, printer));
                Assert.Equal("Windows Driver", Function(printer));

                int count = Field<TwListViewEx>(window, "printerDriverFunctionList").Items.Count;
                Assert.Equal("Printer Editor", EditRefused(window, "Add", "", "TSPrint Default", "TSPrintEMF"));
                // The refused empty name must add no row.
                Assert.Equal(count, Field<TwListViewEx>(window, "printerDriverFunctionList").Items.Count);
            }
        }

        [Fact]
        public void RemoveAsksThenDeletesThePrinter()
        {
            string keep = Printer("pmkeep"), remove = Printer("pmremove");
            PrintManagerForm.CreatePrinters(Sddl, keep, "TSPRINTPort:", "TSPrintDRV", "TSPrint Default");
            PrintManagerForm.CreatePrinters(Sddl, remove, "TSPRINTPort:", "TSPrintDRV", "TSPrint Default");
            using (PrintManagerForm window = OpenWindow())
            {
                Select(window, remove);
                string caption = null;
                // No must keep the printer. The second click answers Yes and must delete it.
                WhenOpen(f => !(f is PrintManagerForm), box => { caption = box.Text; box.DialogResult = DialogResult.No; });
                ClickMenu(window, "Remove");
                Assert.Equal("Delete Printer", caption);
                Assert.NotNull(Row(window, remove));

                WhenOpen(f => !(f is PrintManagerForm), box => box.DialogResult = DialogResult.Yes);
                ClickMenu(window, "Remove");
                Assert.Null(Row(window, remove));
                Assert.NotNull(Row(window, keep));
                Assert.Equal("", PrintManagerForm.GetPrinterDriverName(remove));
            }
        }

        [Fact]
        public void ExportedPrintersAreImportedBackOnAnEmptySpooler()
        {
            string first = Printer("pmfirst"), second = Printer("pmsecond");
            PrintManagerForm.CreatePrinters(Sddl, first, "TSPRINTPort:", "TSPrintEMF", "TSPrint Printer");
            PrintManagerForm.CreatePrinters(Sddl.Replace("S-1-1-0", "BU"), second, "TSPRINTPort:", "TSPrintXPS", "TSPrint Network");
            IniPdfwriter.IniFile ini = new IniPdfwriter.IniFile(PrintManagerForm.GetInstallDir("printers.txt"));
            ini.IniWriteValue("Printers", first, "TSPrint Printer");
            ini.IniWriteValue("Printers", second, "TSPrint Network");
            string xml = Path.Combine(root, "printers.xml"), log = Path.Combine(root, "importexport.log");

            new ImportExport(log).ExportPrinters(xml);
            // The printers and printers.txt are both removed, so import must restore driver and
            // function from the XML alone.
            PrintManagerForm.DeletePrinter(first);
            PrintManagerForm.DeletePrinter(second);
            File.Delete(PrintManagerForm.GetInstallDir("printers.txt"));
            Assert.Equal("", PrintManagerForm.GetPrinterDriverName(first));
            new ImportExport(log).ImportPrinters(xml);

            Assert.Equal("TSPrintEMF", PrintManagerForm.GetPrinterDriverName(first));
            Assert.Equal("TSPrintXPS", PrintManagerForm.GetPrinterDriverName(second));
            Assert.Equal("TSPrint Printer", Function(first));
            Assert.Equal("TSPrint Network", Function(second));
            using (PrintManagerForm window = OpenWindow())
            {
                Assert.Equal(new[] { first, "TSPrint Printer", "TSPrintEMF" }, Row(window, first));
                Assert.Equal(new[] { second, "TSPrint Network", "TSPrintXPS" }, Row(window, second));
            }
            string[] exported = File.ReadAllLines(xml);
            Assert.Contains(exported, l => l.Contains("name=\"" + second + "\"") && l.Contains("driver=\"TSPrintXPS\""));
            Assert.Contains("Printer \"" + second + "\" created...", File.ReadAllText(log));
        }

        [Fact]
        public void EditorLeavesAnotherPrinterOfTheSameNameAlone()
        {
            string other = Printer("pmsame");
            PrintManagerForm.CreatePrinters(Sddl, other, "LPT1:", "TSPrintDRV", "");
            using (PrintManagerForm window = OpenWindow())
            {
                // The name belongs to a printer on LPT1:. The editor must refuse it and leave that
                // printer's driver and function as they were.
                Assert.Equal("Printer Editor", EditRefused(window, "Add", other, "TSPrint PDF", "TSPrintXPS"));
                Assert.Equal("TSPrintDRV", PrintManagerForm.GetPrinterDriverName(other));
                Assert.Equal("", Function(other));
            }
        }

        [Fact]
        public void EditorKeepsThePrinterWhenItsNameIsCleared()
        {
            string printer = Printer("pmcleared");
            PrintManagerForm.CreatePrinters(Sddl, printer, "TSPRINTPort:", "TSPrintXPS", "TSPrint PDF");
            using (PrintManagerForm window = OpenWindow())
            {
                Select(window, printer);
                // Clearing the name in Settings must be refused without deleting the printer.
                Assert.Equal("Printer Editor", EditRefused(window, "Settings", "", "TSPrint PDF", "TSPrintXPS"));
                Assert.Equal("TSPrintXPS", PrintManagerForm.GetPrinterDriverName(printer));
            }
        }

        [Fact]
        public void ImportSkipsPrintersThatExistOrHaveNoUsers()
        {
            string existing = Printer("pmexisting"), nousers = Printer("pmnousers");
            PrintManagerForm.CreatePrinters(Sddl, existing, "TSPRINTPort:", "TSPrintDRV", "TSPrint Default");
            string xml = Path.Combine(root, "printers.xml");
            // The first entry names a printer that already exists. The second has an empty user
            // list, so neither may be created or recorded.
            File.WriteAllText(xml, "<printers><printer name=\"" + existing + "\" driver=\"TSPrintEMF\" function=\"TSPrint PDF\"><ual><string>KEE7O1NXUkM7OzsjIyNFdmVyeW9uZSMjIyk=</string></ual></printer>"
                + "<printer name=\"" + nousers + "\" driver=\"TSPrintEMF\" function=\"TSPrint PDF\"><ual /></printer></printers>");

            new ImportExport(Path.Combine(root, "importexport.log")).ImportPrinters(xml);

            Assert.Equal("TSPrintDRV", PrintManagerForm.GetPrinterDriverName(existing));
            Assert.Equal("", Function(existing));
            Assert.Equal("", PrintManagerForm.GetPrinterDriverName(nousers));
            Assert.Equal("", Function(nousers));
        }
    }
}

using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TSPrintMacDll;
using Xunit;

namespace TSPrintMacDll.Tests
{
    // TSPrintMac.PrintMAC hands a job to the Mac/Linux client. Run under MONO_IOMAP=all,
    // where \\tsclient\TSPrintDrive is the folder /tsclient/TSPrintDrive, and under Xvfb.
    public class PrintToMacTests : IDisposable
    {
        /// <summary>
        /// Under MONO_IOMAP this folder is the redirected drive. Whether it exists decides between
        /// the file route and the clipboard.
        /// </summary>
        const string Drive = "/tsclient/TSPrintDrive";
        readonly string dir = Path.Combine(Path.GetTempPath(), "tsprintmac-test");
        readonly byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n");

        public PrintToMacTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "job.pdf"), pdf);
            // The record's second field, "Mac Printer", comes from here.
            Environment.SetEnvironmentVariable("PRINTER_NAME", "Mac Printer");
        }

        public void Dispose()
        {
            // Every test creates something under /tsclient, so the whole tree goes.
            Directory.Delete("/tsclient", true);
            Directory.Delete(dir, true);
        }

        PrintSettings Job(string file)
        {
            return new PrintSettings { Printer_Action = "UserDefinedPDF", Tray = "2", Duplex = "1", ColorMode = "color", Title = "Report", Collate = "1", Copies = "3", FileName = file };
        }

        string Record()
        {
            // The fields in order are action, printer, tray, duplex, color mode, title, the file
            // as Base64, collate and copies, set off by the 1!1!1! and asterisk separators exactly
            // as written.
            return "UserDefinedPDF*1!1!1!*Mac Printer*1!1!1!*2*!1!1!1!*1*!1!1!1!*color*!1!1!1!Report1!1!1!" + Convert.ToBase64String(pdf) + "1!1!1!11!1!1!*3";
        }

        [Fact]
        public void JobIsWrittenToTheRedirectedDriveFolder()
        {
            Directory.CreateDirectory(Drive);
            new TSPrintMac().PrintMAC("", Job(Path.Combine(dir, "job.pdf")));
            Assert.Equal(Record(), File.ReadAllText(Drive + "/pjob.data"));
            Assert.Equal("DONE", File.ReadAllText(Drive + "/pjobd.data"));
        }

        [Fact]
        public void WithoutADriveFolderTheJobIsOnTheClipboard()
        {
            // Only /tsclient exists and the drive folder does not, so the job goes to the
            // clipboard.
            Directory.CreateDirectory("/tsclient");
            string text = null;
            // WinForms clipboard access needs an STA thread.
            Thread sta = new Thread(() =>
            {
                new TSPrintMac().PrintMAC("", Job(Path.Combine(dir, "job.pdf")));
                text = Clipboard.GetText();
            });
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            sta.Join();
            Assert.Equal(Record(), text);
        }

        // The logger's settings file (its hidden names are the StubList placeholders) sends plain
        // lines to LogFolder + LogFileName; a missing job file is logged and nothing is sent.
        [Fact]
        public void MissingFileIsLoggedWhereTheSettingsSayAndNothingIsSent()
        {
            Directory.CreateDirectory(Drive);
            string settings = AppDomain.CurrentDomain.BaseDirectory + "S5746";
            File.WriteAllText(settings, "[S5811]\nS5897=" + dir + "/logs/\nS5880=macjob\nS6064=True\n");
            try
            {
                new TSPrintMac().PrintMAC("", Job(Path.Combine(dir, "missing.pdf")));
            }
            finally
            {
                // The settings file is deleted whatever happens, so later tests run without it.
                File.Delete(settings);
            }
            Assert.False(File.Exists(Drive + "/pjob.data"));
            // The file name wraps macjob in StubList placeholders, as the names inside the
            // settings file are.
            string log = File.ReadAllText(dir + "/logs/S2454macjobS8131");
            Assert.Contains("Message: Could not find file", log);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace lannenor.Tests
{
    // Main runs in a process of its own: each test starts from the statics Main finds there, installs
    // into a folder of its own, and puts back the environment it changes.
    public class LicenceGateTests : IDisposable
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "lannenor-gate");
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public LicenceGateTests()
        {
            // Rerunning the static initializers resets whatever statics an earlier test left
            // behind, so each test starts from what Main would find in a new process.
            foreach (Type t in new[] { typeof(Program), typeof(FileManager), typeof(XmlSettingsManager) }) t.TypeInitializer.Invoke(null, null);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            // Pointing ProgramFiles(x86) into the temporary folder keeps the product file and
            // anything installed under Dir, which Dispose deletes.
            SetEnvironment("ProgramFiles(x86)", Path.Combine(Dir, "pf"));
        }

        void SetEnvironment(string name, string value)
        {
            // Only the first value is saved, so setting a variable twice still restores what it
            // was before the test.
            if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var e in saved) Environment.SetEnvironmentVariable(e.Key, e.Value);
            Directory.Delete(Dir, true);
        }

        // Closes each window the code opens and records its type and title.
        static List<string> CloseWindowsWhile(Action run)
        {
            var seen = new List<string>();
            // The timer first fires after one second, then every 500 ms, on a pool thread; that is
            // why seen is locked and Close is marshalled with BeginInvoke.
            using (var closer = new System.Threading.Timer(_ =>
            {
                // Closing a form changes Application.OpenForms, so the forms are copied out before
                // any close is queued.
                var forms = new List<Form>();
                foreach (Form form in Application.OpenForms) forms.Add(form);
                foreach (Form form in forms)
                {
                    lock (seen) seen.Add(form.GetType().Name + ":" + form.Text);
                    form.BeginInvoke(new Action(form.Close));
                }
            }, null, 1000, 500))
            {
                run();
            }
            return seen;
        }

        [Fact]
        public void SpoolerJobIsRefusedAtTheGateAndCleared()
        {
            string dir = Dir;
            string jobs = Path.Combine(dir, "jobs", "lannenor gate");
            Directory.CreateDirectory(jobs);
            string dm = Path.Combine(dir, "00007.dm"), job = Path.Combine(jobs, "7");
            File.WriteAllText(dm, "devmode");
            File.WriteAllText(job, "doc.pdf");
            // The queue description matches PRINTER_NAME; the finally block removes the queue even
            // when an assertion fails.
            System.Diagnostics.Process.Start("lpadmin", "-p lannenor_gate -D \"lannenor gate\" -E -v file:///dev/null").WaitForExit();
            var env = new Dictionary<string, string> { { "WINSPOOL_STORE", dir }, { "DRIVER", "TSPrintEMF" }, { "PRINTER_NAME", "lannenor gate" }, { "JOB_ID", "7" },
                { "JOB_TYPE", "0" }, { "DOCUMENT_NAME", "doc.pdf" }, { "SPOOL_FILE_PATH", Path.Combine(dir, "00007.SPL") }, { "SPOOL_JOB_DM", dm } };
            foreach (var e in env) SetEnvironment(e.Key, e.Value);
            SetEnvironment("TSPRINT_DOCNAME", null); // Main exports the document name
            try
            {
                var seen = CloseWindowsWhile(() => System.Reflection.Assembly.Load("lannenor").EntryPoint.Invoke(null, new object[] { new[] { "license" } }));
                Assert.Contains(seen, s => s.EndsWith(":TSPrint Server Error"));
                Assert.False(File.Exists(dm));
                Assert.False(File.Exists(job));
            }
            finally
            {
                System.Diagnostics.Process.Start("lpadmin", "-x lannenor_gate").WaitForExit();
            }
        }

        [Fact]
        public void RegistrationWindowOpensAndNoLicenceIsReported()
        {
            // The product file whose version the licence check reads, as the installer leaves it.
            string product = TSPrintServerManager.EditTemplate(Utils.levelTSPrint);
            Directory.CreateDirectory(Path.GetDirectoryName(product));
            // The test assembly stands in as the product file so that a file version can be read
            // from it.
            File.Copy(typeof(Program).Assembly.Location, product, true);
            var seen = CloseWindowsWhile(() => XmlSettingsManager.UpdateLicenseOverUsageCount(new Program.TSPrintLicenseInfo(), Utils.levelTSPrint, false));
            Assert.Contains(seen, s => s.StartsWith("RegisterDialog:"));
            string info = "", vendor = "";
            Assert.False(Program.GetLicenseInfo(ref info));
            Assert.False(Program.GetVendorVersion(ref vendor));
        }
    }
}

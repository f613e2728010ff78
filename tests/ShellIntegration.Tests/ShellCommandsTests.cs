using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace ShellIntegration.Tests
{
    public class ShellCommandsTests
    {
        static readonly Assembly App = Assembly.Load("ShellIntegration");

        // The command words and markers come from the program's own hidden-string table.
        static string qUAtulUkV3(int n)
        {
            // The method is found by name through reflection, so renaming it or changing its
            // signature breaks every test at run time.
            return (string)App.GetType("LocalizedStrings").GetMethod("qUAtulUkV3", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { n });
        }

        static void Main(params string[] args)
        {
            // This runs in the test process, so a command that called Environment.Exit would end
            // the whole test run.
            App.EntryPoint.Invoke(null, new object[] { args });
        }

        // The probe command ends the process with Environment.Exit, so it runs as its own process,
        // from the build folder where the native stand-in lies; the shell sees the code modulo 256.
        // Sessions 3 and 4 are PCoIP (vmware-rds winstations), only 3 has a client; 7 is RDP.
        [Theory]
        [InlineData("7", 0)]
        [InlineData("3", 1)]
        [InlineData("4", 2)]
        public void ProbeExitsWithTheEncodedStateOfTheSession(string session, int state)
        {
            string sessions = Path.Combine(Path.GetTempPath(), "shell-probe");
            Directory.CreateDirectory(Path.Combine(sessions, "3"));
            // Fields are session id, winstation, user, domain and client name. Session 4 has no
            // client name.
            File.WriteAllText(Path.Combine(sessions, "sessions.txt"), "3 vmware-rds#1 alice WORK PC1\n4 vmware-rds#2 bob WORK\n7 RDP-Tcp#1 carol WORK PC3\n");
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShellIntegration.exe") + "\" \"" + qUAtulUkV3(446) + "\" " + session) { UseShellExecute = false };
            start.EnvironmentVariables["WTS_STUB_DIR"] = sessions;
            using (Process probe = Process.Start(start))
            {
                probe.WaitForExit();
                int day = DateTime.Today.Day;
                // Any multiplier m from 2 to 8 is accepted. With state 1, day 15 and m 3 the
                // digits are "3" and "21", and 321 & 0xFF = 65. A run across midnight can fail.
                var codes = Enumerable.Range(2, 7).Select(m => int.Parse(m + "" + (state * m + day + m)) & 0xFF);
                Assert.Contains(probe.ExitCode, codes);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DescriptionCommandWritesWhetherTheExeCarriesTheMarker(bool marked)
        {
            string dir = Path.Combine(Path.GetTempPath(), "shell-description-" + marked);
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "probe.exe"), output = Path.Combine(dir, "out.txt");
            // The marker sits among other words, so the command must find it inside the title.
            string title = marked ? "a " + qUAtulUkV3(494) + " b" : "plain";
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "[assembly: System.Reflection.AssemblyTitle(\"" + title + "\")] class P { static void Main() {} }");
            Assert.Empty(compiled.Errors);
            // The output is deleted first so a file from an earlier run cannot pass the check.
            File.Delete(output);

            Main(qUAtulUkV3(460), exe, output);

            Assert.Equal(qUAtulUkV3(marked ? 494 : 514), File.ReadAllText(output));
        }

        [Fact]
        public void AddTwiceAddsOnceAndRemoveTakesTheEntryOut()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(qUAtulUkV3(540)))
            {
                // An existing entry is seeded, so adding must append after it and removing must
                // leave it.
                key.SetValue(qUAtulUkV3(660), "before;");
            }

            Main(qUAtulUkV3(694), "entry");
            // The second add must not write the entry again.
            Main(qUAtulUkV3(694), "entry");
            Assert.Equal("before;" + qUAtulUkV3(534) + "entry", Registry.LocalMachine.OpenSubKey(qUAtulUkV3(540)).GetValue(qUAtulUkV3(660)));

            Main(qUAtulUkV3(712), "entry");
            Assert.Equal("before;", Registry.LocalMachine.OpenSubKey(qUAtulUkV3(540)).GetValue(qUAtulUkV3(660)));
        }

        [Fact]
        public void RemoveLeavesALongerEntryThatStartsWithTheName()
        {
            string value = "before;" + qUAtulUkV3(534) + "entry";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(qUAtulUkV3(540)))
            {
                key.SetValue(qUAtulUkV3(660), value);
            }

            // "entr" is only a prefix of the stored entry, so removal must match whole entries.
            Main(qUAtulUkV3(712), "entr");
            Assert.Equal(value, Registry.LocalMachine.OpenSubKey(qUAtulUkV3(540)).GetValue(qUAtulUkV3(660)));
        }

        [Fact]
        public void NoArgumentsExitsAtOnce()
        {
            // An empty argument array must return normally, since an Environment.Exit here would
            // end the test run.
            Main();
        }
    }
}

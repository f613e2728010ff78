using SessionProbe;
using System;
using System.Diagnostics;
using System.IO;
using static LocalizedStrings;
namespace ShellIntegration
{
    static class ShellCommands
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // When this check is true, the program does nothing else and ignores all arguments.
            if (XIqtkZDKsu(0))
                return;

            if (args.Length == 0)
                return;
            
            // Environment.Exit ends the process here, so the probe's encoded result becomes the
            // exit code and none of the registry code below runs.
            if (args.Length > 0 && args[0] == qUAtulUkV3(446))
            {
                Environment.Exit(SessionChecker.ProbeSession(args[1]));
                
            }

            if (args.Length > 0 && args[0] == qUAtulUkV3(460))
            {
                try
                {
                    String exePath = args[1];
                    String outFilePath = args[2];
                    // The output file gets one of two fixed strings, and the marker itself is
                    // written when it is found. Any failure (missing file, no description,
                    // unwritable path) is swallowed and leaves no file.
                    if (FileVersionInfo.GetVersionInfo(exePath).FileDescription.Contains(qUAtulUkV3(494)))
                    {
                        File.WriteAllText(outFilePath, qUAtulUkV3(494));
                    }
                    else
                    {
                        File.WriteAllText(outFilePath, qUAtulUkV3(514));
                    }
                }
                catch (Exception)
                {
                    
                }
                
                return;
            }

            // The entry is a prefix plus args[1], matched whole in the machine-wide value: it ends
            // at the value's end or where the next entry's prefix begins.
            String classId = qUAtulUkV3(534) + args[1];
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(qUAtulUkV3(540), true);
            string originalPath = (string)key.GetValue(qUAtulUkV3(660));
            string entries = originalPath + qUAtulUkV3(534);
            
            // The entry is appended only if the value does not already contain it, so running the
            // add twice adds it once.
            if (args[0] == qUAtulUkV3(694) && !entries.Contains(classId + qUAtulUkV3(534)))
            {
                key.SetValue(qUAtulUkV3(660), originalPath + classId);
            }
            if (args[0] == qUAtulUkV3(712) && entries.Contains(classId + qUAtulUkV3(534)))
            {
                // Replace removes the entry wherever it stands whole, not just the last one appended.
                string newPath = entries.Replace(classId + qUAtulUkV3(534), qUAtulUkV3(534));
                key.SetValue(qUAtulUkV3(660), newPath.Substring(0, newPath.Length - qUAtulUkV3(534).Length));
            }
        }
    }
}

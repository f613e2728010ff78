// Stand-in for TSPrintConverter.DocumentConverter: runs Debian's Ghostscript (gs) with the
// caller's arguments. Windows paths in the arguments (backslashes) become this machine's paths.
using System.Diagnostics;
using System.Text;

namespace TSPrintConverter
{
    public class DocumentConverter
    {
        public void Start(string[] arguments, ref bool success)
        {
            StringBuilder line = new StringBuilder();
            foreach (string argument in arguments)
            {
                line.Append(" \"").Append(argument.Replace('\\', '/').Replace("\"", "\\\"")).Append('"');
            }
            ProcessStartInfo start = new ProcessStartInfo("gs", line.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                success = process.ExitCode == 0;
            }
        }
    }
}

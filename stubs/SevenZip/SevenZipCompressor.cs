// Stand-in for the SevenZip library's compressor (SevenZipCompressor.CompressStream): writes a
// 7z archive of the input stream by running Debian's 7-Zip (7z), with the chosen method and level.
using System;
using System.Diagnostics;
using System.IO;

namespace SevenZip
{
    public enum CompressionLevel { None, Fast, Low, Normal, High, Ultra }

    public enum CompressionMethod { Copy, Deflate, Deflate64, BZip2, Lzma, Lzma2, Ppmd, Default }

    public class SevenZipCompressor
    {
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;

        public CompressionMethod CompressionMethod { get; set; } = CompressionMethod.Default;

        public bool FastCompression { get; set; }

        public void CompressStream(Stream inStream, Stream outStream)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                string input = Path.Combine(folder, "data");
                string archive = Path.Combine(folder, "data.7z");
                using (FileStream file = File.Create(input))
                {
                    inStream.CopyTo(file);
                }
                int[] levels = { 0, 1, 3, 5, 7, 9 };
                string method = CompressionMethod == CompressionMethod.Default ? "" : " -m0=" + CompressionMethod;
                ProcessStartInfo start = new ProcessStartInfo("7z", "a -t7z -bd -mx=" + levels[(int)CompressionLevel] + method + " \"" + archive + "\" \"" + input + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(start))
                {
                    process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new IOException("7z failed: " + error);
                    }
                }
                using (FileStream file = File.OpenRead(archive))
                {
                    file.CopyTo(outStream);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}

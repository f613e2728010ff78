using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace lannenor
{
    /// <summary>
    /// A font that a page of an EMF job uses, and the font file sent to the client with it.
    /// </summary>
    class IconTree
    {
        /// <summary>
        /// The LOGFONTW of the page's font record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OptionsService
        {
            public int lfHeight;
            public int lfWidth;
            public int lfEscapement;
            public int lfOrientation;
            public int lfWeight;
            public byte lfItalic;
            public byte lfUnderline;
            public byte lfStrikeOut;
            public byte lfCharSet;
            public byte lfOutPrecision;
            public byte lfClipPrecision;
            public byte lfQuality;
            public byte lfPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string lfFaceName;
        }

        /// <summary>
        /// Reads the file of the installed font that this machine's font configuration gives for
        /// the name.
        /// </summary>
        public static void ReadFontFile(string name, ref byte[] fontFile, OptionsService font)
        {
            ProcessStartInfo start = new ProcessStartInfo("fc-match", "-f \"%{file}\" \"" + name + ":weight=" + (font.lfWeight >= 700 ? "bold" : "regular") + (font.lfItalic != 0 ? ":slant=italic" : "") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                string path = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                if (File.Exists(path))
                {
                    fontFile = File.ReadAllBytes(path);
                }
            }
        }
    }
}

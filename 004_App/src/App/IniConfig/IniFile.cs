/*
 * Reads and writes string values in a Windows INI file through the kernel32 private-profile
 * functions, always addressing the file path given at construction.
 */
using System.Text;
using System.Runtime.InteropServices;


namespace App.IniConfig
{
    internal class IniFile
    {
        public string _Path;

        [DllImport("kernel32", EntryPoint="WritePrivateProfileString")]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32", EntryPoint="GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder result, int size, string filePath);

        public IniFile(string path)
        {
            _Path = path;
        }

        public void Write(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, _Path);
        }

        public string ReadValue(string section, string key, string defaultValue = "")
        {
            var sb = new StringBuilder(1024);
            // The API default is "" rather than defaultValue, so a missing key and an empty value
            // both give length 0 and the caller's defaultValue is returned; longer values are cut
            // to 1023 characters by the fixed buffer.
            int length = GetPrivateProfileString(section, key, "", sb, 1024, _Path);
            if (length > 0)
            {
                return sb.ToString();
            }
            else
            {
                return defaultValue;
            }
        }
    }
}

/*
 * Reads and writes single string values in an INI file through the kernel32 profile-string calls,
 * always against the path given to the constructor.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DaldeRex
{
    /// <summary>
    /// Read file for "INI" extension
    /// </summary>
    class IniFile
    {
        public string _Path;

        public IniFile(string IniPath)
        {  
            _Path = IniPath;
        }

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this._Path);
        }

        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public string IniReadValue(string Section, string Key, string defualt="")
        {
            StringBuilder temp = new StringBuilder(1024);
            // The API gets an empty default and returns the count of characters copied, so a
            // missing key and an empty value both return 0 and yield the caller's default; longer
            // values are cut to fit the 1024-char buffer.
            if (GetPrivateProfileString(Section, Key, "", temp, 1024, this._Path) > 0)
                return temp.ToString();
            return defualt;
        }
    }
}

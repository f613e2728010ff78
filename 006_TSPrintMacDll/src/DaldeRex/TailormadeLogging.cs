/*
 * Reads and writes a single INI file through the Win32 profile API (IniFile), holds a registry
 * hive, subkey path and value name as one object (RegistryLocation), and keeps logging options
 * with their defaults (Settings). The three classes are independent: none of them calls another,
 * and each only stores or forwards what it is given.
 */
using System.IO;
using System.Text;
using System.Runtime.InteropServices;


namespace DaldeRex
{
    #region tailormade class

    class IniFile
    {
        /// <summary>
        /// Every read and write passes this path to the Win32 call, and it is public and settable,
        /// so changing it retargets all later calls on this instance.
        /// </summary>
        public string _Path;

        /// <summary>
        /// Writes Key=Value under [Section] in the file at filePath; IniWriteValue does not look at
        /// the result.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(
            string section,
            string key,
            string val,
            string filePath);

        /// <summary>
        /// Copies at most size characters, including the terminator, into retVal and returns how
        /// many characters were copied without the terminator.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(
            string section,
            string key,
            string def,
            StringBuilder retVal,
            int size,
            string filePath);

        public IniFile(string IniPath)
        {
            _Path = IniPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, _Path);
        }

        /// <summary>
        /// An empty default is passed to the API, so a missing key and a key with an empty value
        /// both copy 0 characters, and the caller's default is returned instead; for example, an
        /// absent key with defualt "x" gives "x". The 1024-character buffer holds at most 1023
        /// characters of a value.
        /// </summary>
        public string IniReadValue(string Section, string Key, string defualt = "")
        {
            StringBuilder temp = new StringBuilder(1024);
            if (GetPrivateProfileString(Section, Key, "",
                                   temp, 1024, _Path) > 0)
            { return temp.ToString(); }
            else
            { return defualt; }
        }
    }

    /// <summary>
    /// Plain holder for a hive, a subkey path and a value name; the constructor and setters only
    /// store what they are given.
    /// </summary>
    class RegistryLocation
    {
        // Variables  
        private Microsoft.Win32.RegistryHive hive;
        private string path;
        private string value;

        // Constructor  
        internal RegistryLocation(Microsoft.Win32.RegistryHive hive, string path,
          string value)
        {
            Hive = hive;
            Path = path;
            Value = value;
        }

        // Properties  
        public Microsoft.Win32.RegistryHive Hive
        {
            get { return hive; }
            set { hive = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public string Value
        {
            get { return value; }
            // The field is qualified with this because it has the same name as the setter's
            // implicit value parameter.
            set { this.value = value; }
        }
    }

    #endregion

    /// <summary>
    /// Logging settings container class
    /// </summary>
    /// 
    class Settings
    {

        /// <summary>
        /// Defaults: INFO level, one file, a size of 5 in units the shown code does not state, and
        /// encrypted output.
        /// </summary>
        private LogLevel _LogLevel = LogLevel.INFO;
        private int _MaxFileNumber = 1;
        private int _MaxFileSize = 5;
        /// <summary>
        /// Backing store for IsDebug, which keeps the opposite value.
        /// </summary>
        private bool _Crypted = true;

        private string _LogFolder = "";
        private string _LogFileName = "";

        private bool _isValidKey;
        private bool _Console;
        private bool _Thread;
        private string _IncludedModules;
        private string _ExcludedModules;
        private string _PrivateKeyLocation;

        private bool _IsLoggingEnabled;

        public bool ShowThreadInfo
        {
            get
            {
                return _Thread;
            }
            set
            {
                _Thread = value;
            }
        }

        public string ExcludedModules
        {
            get
            {
                return _ExcludedModules;
            }
            set
            {
                _ExcludedModules = value;
            }
        }


        public string IncludedModules
        {
            get
            {
                return _IncludedModules;
            }
            set
            {
                _IncludedModules = value;
            }
        }

        public string LogFileName
        {
            get { return _LogFileName; }
            set { _LogFileName = value; }
        }

        public string LogFolder
        {
            get { return _LogFolder; }
            set { _LogFolder = value; }
        }

        public bool ShowInConsoleProp
        {
            get { return _Console; }
            set { _Console = value; }
        }

        public bool IsValidKey
        {
            get
            { return _isValidKey; }
            set { _isValidKey = value; }

        }

        /// <summary>
        /// IsDebug is the inverse of _Crypted. Setting IsDebug to true stores false in _Crypted,
        /// and the default _Crypted of true reads back as IsDebug false.
        /// </summary>
        public bool IsDebug
        {
            get { return !_Crypted; }
            set { _Crypted = !value; }
        }

        public int MaxFileNumber
        {
            get { return _MaxFileNumber; }
            set { _MaxFileNumber = value; }
        }

        public int MaxFileSize
        {
            get { return _MaxFileSize; }
            set { _MaxFileSize = value; }
        }

        public LogLevel LogLevel
        {
            get { return _LogLevel; }
            set { _LogLevel = value; }
        }

        public string PrivateKeyLocationProp
        {
            get { return _PrivateKeyLocation; }
            set { _PrivateKeyLocation = value; }

        }

        /// <summary>
        /// Anyone can read this flag, but only code in the same assembly can set it.
        /// </summary>
        public bool IsLoggingEnabled
        {
            get
            {
                return _IsLoggingEnabled;
            }
            internal set
            {
                _IsLoggingEnabled = value;
            }
        }
    }
}

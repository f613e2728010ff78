/*
 * Holds logging options as get/set properties with defaults: level INFO, one log file, size 5,
 * encrypted output on, console and thread info off, logging disabled. TWLog.Instance exposes an
 * instance, and UniCliUpdate.Do passes its IsLoggingEnabled to the native updater.
 */
namespace DaldeRex
{
    /// <summary>
    /// log Settings
    /// </summary>
    class Settings
    {
        private bool _isValidKey = false;
        private bool _Console = false;
 
        private bool _Thread;
        // Flag for write/not user thread (pid/id) to the log 
        public bool ShowThreadInfo
        {
            get { return _Thread; }
            set { _Thread = value; }
        }
        
        /// <summary>
        /// Both module lists are plain strings with no default, so they stay null until set.
        /// </summary>
        private string _IncludedModules;
        private string _ExcludedModules;

        // Modules excluded from the log
        public string ExcludedModules
        {
            get { return _ExcludedModules; }
            set { _ExcludedModules = value; }
        }

        // Modules included in the log
        public string IncludedModules
        {
            get { return _IncludedModules; }
            set { _IncludedModules = value; }
        }
        
        /// <summary>
        /// Log file name and folder start as empty strings, not null.
        /// </summary>
        private string _LogFileName = "";
        // Name of the log file (InnerName)
        public string LogFileName
        {
            get { return _LogFileName; }
            set { _LogFileName = value; }
        }

        private string _LogFolder = "";
        // Folder that will contain all log files
        public string LogFolder
        {
            get { return _LogFolder; }
            set { _LogFolder = value; }
        }

        // Flag for write/not to console
        public bool ShowInConsoleProp
        {
            get { return _Console; }
            set { _Console = value; }
        }

        public bool IsValidKey
        {
            get { return _isValidKey; }
            set { _isValidKey = value; }
        }

        /// <summary>
        /// IsDebug is the inverse view of _Crypted: setting it true turns _Crypted off, and with
        /// the default _Crypted = true it reads false.
        /// </summary>
        public bool IsDebug
        {
            get { return !_Crypted; }
            set { _Crypted = !value; }
        }

        #region Default Values

        private LogLevel _LogLevel = LogLevel.INFO;
        private int _MaxFileNumber = 1;
        private int _MaxFileSize = 5;
        
        private bool _Crypted = true;            // Flag for show/not crypted log 
        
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


        /// <summary>
        /// No default, so this stays null until set.
        /// </summary>
        private string _PrivateKeyLocation;
        public string PrivateKeyLocationProp
        {
            get { return _PrivateKeyLocation; }
            set { _PrivateKeyLocation = value; }
        }

        private bool _IsLoggingEnabled;
        public bool IsLoggingEnabled
        {
            get { return _IsLoggingEnabled; }
            // Only code in the same assembly can change this flag; until then it reads false.
            internal set { _IsLoggingEnabled = value; }
        }
        #endregion
    }
}

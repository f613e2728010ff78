/*
 * A plain, mutable holder for logging configuration, such as level, file limits, output location,
 * module filters, console and thread output, encryption and key location, and an enabled switch.
 * Its accessors store and return values without validation. The one exception is the encryption
 * flag, which is exposed in inverted form. The constructor sets the starting defaults.
 */
namespace App.Logging
{
    class LoggerSettings
    {
        DaldeRex.LogLevel _LogLevel;

        private int _MaxFileNumber;
        private int _MaxFileSize;

        private bool _isValidKey;

        /// <summary>
        /// Kept as "encrypted", while callers see its inverse through GetDecrypted and
        /// SetDecrypted: SetDecrypted(true) stores false here.
        /// </summary>
        private bool _Crypted;

        private bool _Console;

        private bool _Thread;

        public bool ShowThreadInfo
        {
            get
            {
                return this._Thread;
            }
            set
            {
                this._Thread = value;
            }
        }

        private string _LogFolder;

        private string _LogFileName;

        /// <summary>
        /// Included and excluded module strings are stored verbatim; their format and precedence
        /// are not interpreted in this class.
        /// </summary>
        private string _IncludedModules;

        public string ExcludedModules
        {
            get
            {
                return this._ExcludedModules;
            }
            set
            {
                this._ExcludedModules = value;
            }
        }

        private string _ExcludedModules;

        public string IncludedModules
        {
            get
            {
                return this._IncludedModules;
            }
            set
            {
                this._IncludedModules = value;
            }
        }

        public string GetLogFileName()
        {
            return _LogFileName;
        }

        public void SetLogFileName(string value)
        {
            _LogFileName = value;
        }

        public string GetLogFolder()
        {
            return _LogFolder;
        }

        public void SetLogFolder(string value)
        {
            _LogFolder = value;
        }

        public bool GetConsole()
        {
            return _Console;
        }

        public void SetConsole(bool value)
        {
            _Console = value;
        }

        public bool GetIsValidKey()
        {
            return _isValidKey;
        }

        public void SetIsValidKey(bool value)
        {
            _isValidKey = value;
        }

        /// <summary>
        /// With the constructor default of true, this returns false until SetDecrypted(true) is
        /// called.
        /// </summary>
        public bool GetDecrypted()
        {
            return !_Crypted;
        }


        public void SetDecrypted(bool value)
        {
            _Crypted = !value;
        }


        public int MaxFileNumber
        {
            get
            {
                return this._MaxFileNumber;
            }
            set
            {
                this._MaxFileNumber = value;
            }
        }

        public int MaxFileSize
        {
            get
            {
                return this._MaxFileSize;
            }
            set
            {
                this._MaxFileSize = value;
            }
        }

        public DaldeRex.LogLevel GetLogLevel()
        {
            return _LogLevel;
        }
        public void SetLogLevel(DaldeRex.LogLevel value)
        {
            _LogLevel = value;
        }

        private string _PrivateKeyLocation;

        public string GetPrivateKeyLocation()
        {
            return _PrivateKeyLocation;
        }

        public void SetPrivateKeyLocation(string value)
        {
            _PrivateKeyLocation = value;
        }

        public bool GetIsLoggingEnabled()
        {
            return _IsLoggingEnabled;
        }
        private bool _IsLoggingEnabled;
        /// <summary>
        /// Declared internal, unlike the other setters, so only code in the same assembly can
        /// switch logging on or off.
        /// </summary>
        internal void SetIsLoggingEnabled(bool value)
        {
            _IsLoggingEnabled = value;
        }

        /// <summary>
        /// Defaults: INFO level, one file, size limit 5, encryption on, empty folder and file name.
        /// Fields not assigned here keep their type defaults, so the console, thread, valid-key and
        /// logging-enabled flags are false, and the module filters and key location are null.
        /// </summary>
        public LoggerSettings()
        {
            _LogLevel = DaldeRex.LogLevel.INFO;
            _MaxFileNumber = 1;
            _MaxFileSize = 5;
            _Crypted = true;
            _LogFolder = "";
            _LogFileName = "";
        }
    }
}

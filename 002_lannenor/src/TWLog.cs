/*
 * Records log lines through a singleton logger. Instance builds one TWLog, whose constructor loads
 * settings from an INI file found beside the process, beside the assembly, or at a path held in
 * the registry; setting ConfigLocation reloads them. The Write, Debug, WriteLogEntry and Log
 * overloads all end in the four-argument Log. Under one lock, that method filters by the enabled
 * flag, the level and the category, picks a rotated file in the log folder, and appends a line
 * with the time, process id, level, category and optional thread info. Lines not marked as plain
 * text, outside debug mode, are RSA-encrypted in blocks and may be decrypted again with a key
 * file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;


namespace DaldeRex
{
    /// <summary>
    /// 日志记录器
    /// </summary>
    internal class TWLog
    {
        private static TWLog instance = null;

        /// <summary>
        /// Runs before any caller can set ConfigLocation, so the first load can find the INI file
        /// only beside the process or the assembly, or at the base-directory default.
        /// </summary>
        private TWLog()
        {
            LoadParameter();
        }
       
        /// <summary>
        /// Serializes every Log call, so file rotation, truncation and appends from different
        /// threads never interleave.
        /// </summary>
        private static object syncRoot = new System.Object();

        private RegistryLocation configLocation;

        internal RegistryLocation ConfigLocation
        {
            get { return configLocation; }
            // Reloads at once, so a registry-held config path takes effect as soon as the location
            // is assigned.
            set { configLocation = value; LoadParameter(); }
        }


        private Settings settings = new Settings();

        private static readonly object instanceLock = new object();

        /// <summary>
        /// The null check runs under a lock, so two threads making the first call together share
        /// one instance.
        /// </summary>
        public static TWLog Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new TWLog();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Each failure is turned into a line, not thrown. An error while scanning loaded
        /// assemblies adds one error line and keeps going; any other error ends the list early with
        /// a final error line.
        /// </summary>
        public static List<string> GetEnvironmentInfo()
        {
            List<string> lines = new List<string>();
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                AssemblyName assemblyName = assembly.GetName();
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                lines.Add(string.Format(StubList.SelectVector(4456), assembly.FullName));
                lines.Add(string.Format(StubList.SelectVector(4501), versionInfo.ProductVersion));
                lines.Add(string.Format(StubList.SelectVector(4540), Environment.CommandLine));
                lines.Add(string.Format(StubList.SelectVector(4573), Environment.CurrentDirectory));
                lines.Add(string.Format(StubList.SelectVector(4614), Environment.OSVersion));
                lines.Add(string.Format(StubList.SelectVector(4641), WindowsIdentity.GetCurrent().Name));
                lines.Add(string.Format(StubList.SelectVector(4698), Environment.UserName));
                lines.Add(string.Format(StubList.SelectVector(4749), Environment.UserDomainName));
                lines.Add(string.Format(StubList.SelectVector(4810), Environment.UserInteractive));
                lines.Add(string.Format(StubList.SelectVector(4921), Environment.Version.Major, Environment.Version.Minor));
                lines.Add(string.Format(StubList.SelectVector(5008) + assembly.ImageRuntimeVersion));
                // Formats as True for a 32-bit process, since pointers are then 4 bytes.
                lines.Add(string.Format(StubList.SelectVector(5071), (IntPtr.Size == 4)));
                lines.Add(string.Format(StubList.SelectVector(5122) + assemblyName.ProcessorArchitecture));
                try
                {
                    foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        AssemblyName loadedName = loaded.GetName();
                        // Only the first loaded assembly whose name starts with the given prefix
                        // is reported, because of the break below.
                        if (loadedName.Name.StartsWith(StubList.SelectVector(5189)))
                        {
                            lines.Add(string.Format(StubList.SelectVector(5202) + loadedName.Version));
                            break;
                        }
                    }
                }
                catch (Exception assemblyError)
                {
                    lines.Add(StubList.SelectVector(5281) + assemblyError.Message);
                }
                IDictionary variables = Environment.GetEnvironmentVariables();
                List<string> names = new List<string> { StubList.SelectVector(2223), StubList.SelectVector(5406), StubList.SelectVector(5431), StubList.SelectVector(5456), StubList.SelectVector(5501) };
                // Only variables whose names exactly match one of the five listed names are added,
                // in the dictionary's enumeration order.
                foreach (DictionaryEntry entry in variables)
                {
                    if (names.Contains(entry.Key.ToString()))
                    {
                        lines.Add(string.Format(StubList.SelectVector(5542), entry.Key, entry.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add(StubList.SelectVector(5557) + ex.Message);
            }
            return lines;
        }

        /// <summary>
        /// The header and footer are logged at currentContainer (INFO), while the detail lines use
        /// the given level. A level below the configured one can therefore leave only the header
        /// and footer in the file.
        /// </summary>
        public void LogEnvironmentInfo(LogLevel level)
        {
            Instance.Log(StubList.SelectVector(5636), LogLevel.currentContainer);
            foreach (string line in GetEnvironmentInfo())
            {
                Instance.Log(line, level);
            }
            Instance.Log(StubList.SelectVector(5693), LogLevel.currentContainer);
        }

        /// <summary>
        /// 重载配置
        /// </summary>
        public void LoadParameter()
        {
            try
            {
                LoadConfig();
            }
            catch (Exception)
            {
            }
        }

        private string AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI, so its path is unescaped before taking the directory; for
                // example, a space encoded as %20 becomes a space again.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Priority is: next to the process executable, then next to the assembly, then the
        /// registry-named file. If none of these exists, the base-directory path is returned even
        /// though it may not exist, and LoadConfig checks for it again.
        /// </summary>
        private string FindConfigFile()
        {
            string result = AppDomain.CurrentDomain.BaseDirectory + StubList.SelectVector(5746);
            string besideProcess = Process.GetCurrentProcess().MainModule.FileName + StubList.SelectVector(5773);
            string besideAssembly = this.AssemblyDirectory + StubList.SelectVector(5782);
            string fromRegistry = GetRegistryConfigPath();
            if (File.Exists(besideProcess))
            {
                result = besideProcess;
            }
            else if (File.Exists(besideAssembly))
            {
                result = besideAssembly;
            }
            else if (File.Exists(fromRegistry))
            {
                result = fromRegistry;
            }
            return result;
        }

        private string GetRegistryConfigPath()
        {
            string result = "";
            RegistryKey key = null;
            try
            {
                if (this.ConfigLocation == null)
                {
                    return result;
                }
                // Only CurrentUser and LocalMachine are opened; any other hive leaves key null and
                // yields an empty path.
                switch (this.ConfigLocation.Hive)
                {
                    case RegistryHive.CurrentUser:
                        key = Registry.CurrentUser.OpenSubKey(this.ConfigLocation.Path, false);
                        break;
                    case RegistryHive.LocalMachine:
                        key = Registry.LocalMachine.OpenSubKey(this.ConfigLocation.Path, false);
                        break;
                }
                if (key != null)
                {
                    object value = key.GetValue(this.ConfigLocation.Value);
                    if (value != null)
                    {
                        // A value that is not a string becomes null here, and File.Exists(null) in
                        // FindConfigFile then returns false.
                        result = value as string;
                    }
                    key.Close();
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        private void LoadConfig()
        {
            try
            {
                string configFile = this.FindConfigFile();
                if (File.Exists(configFile))
                {
                    IniFile reader = new IniFile(configFile);
                    // Each read passes the current setting as the default, so an INI file missing
                    // a key leaves that setting unchanged.
                    settings.IncludedModules = reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5818), settings.IncludedModules);
                    settings.ExcludedModules = reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5849), settings.ExcludedModules);
                    settings.LogFileName = reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5880), settings.LogFileName);
                    settings.LogFolder = reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5897), settings.LogFolder);
                    // A non-numeric value makes int.Parse throw. The outer catch then keeps the
                    // settings already read and skips the rest, including the path expansion and
                    // the size limit below.
                    settings.MaxFileNumber = int.Parse(reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5910), settings.MaxFileNumber.ToString()));
                    settings.MaxFileSize = int.Parse(reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5937), settings.MaxFileSize.ToString()));
                    settings.ShowThreadInfo = bool.Parse(reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5960), settings.ShowThreadInfo.ToString() ?? ""));
                    settings.ShowInConsoleProp = bool.Parse(reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(5989), settings.ShowInConsoleProp.ToString() ?? ""));
                    settings.LogLevel = ParseLevel(reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(6016), this.LevelToString(settings.LogLevel)));
                    settings.PrivateKeyLocationProp = reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(6027), settings.PrivateKeyLocationProp);
                    // Unlike the other keys, the default here is a fixed string, not the current
                    // setting.
                    settings.IsLoggingEnabled = bool.Parse(reader.IniReadValue(StubList.SelectVector(5811), StubList.SelectVector(6064), StubList.SelectVector(6079)));
                    settings.LogFolder = ExpandEnvironmentVariables(settings.LogFolder);
                    settings.LogFileName = ExpandEnvironmentVariables(settings.LogFileName);
                    // Runs after the numbers are parsed, so the cap applies to the values just
                    // read.
                    LimitFileSizes();
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Caps MaxFileNumber * MaxFileSize at 2000 MB. For example, 5 files of 1000 MB gives 5000,
        /// so each file is cut to 2000 / 5 = 400; a single file of 3000 becomes 2000. With the cap,
        /// MaxFileSize * 1048576 in GetLogFilePath stays at most 2,097,152,000, within int range.
        /// </summary>
        private void LimitFileSizes()
        {
            if (settings.MaxFileNumber > 0)
            {
                if (settings.MaxFileSize > 0)
                {
                    if (settings.MaxFileNumber * settings.MaxFileSize > 2000)
                    {
                        if (settings.MaxFileNumber == 1)
                        {
                            settings.MaxFileSize = 2000;
                            return;
                        }
                        int maxSize = 2000 / settings.MaxFileNumber;
                        settings.MaxFileSize = maxSize;
                    }
                }
            }
        }

        private string ExpandEnvironmentVariables(string text)
        {
            string result = text;
            try
            {
                Regex regex = new Regex(StubList.SelectVector(6090), RegexOptions.IgnoreCase);
                Match match = regex.Match(text);
                // Each match is stripped of the marker text to get a variable name, and every
                // occurrence of the match is replaced by that variable's value. An unset variable
                // yields null, and string.Replace with null removes the match. Null input throws
                // inside the try, so the input is returned unchanged.
                while (match.Success)
                {
                    string value = Environment.GetEnvironmentVariable(match.Value.Replace(StubList.SelectVector(6111), ""));
                    result = result.Replace(match.Value, value);
                    match = match.NextMatch();
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Inverse of LevelToString for three levels; any other text, including the text for the
        /// remaining levels, parses to propStoreAvailable, the lowest level, so nothing is filtered
        /// by level.
        /// </summary>
        private LogLevel ParseLevel(string text)
        {
            if (text == StubList.SelectVector(6114))
            {
                return LogLevel.currentContainer;
            }
            if (text == StubList.SelectVector(6123))
            {
                return LogLevel.caption;
            }
            if (text == StubList.SelectVector(6136))
            {
                return LogLevel.sessionCollection;
            }
            return LogLevel.propStoreAvailable;
        }

        private string LevelToString(LogLevel level)
        {
            switch (level)
            {
                // INFO, Info and currentContainer share one value, so this case covers all three
                // names.
                case LogLevel.currentContainer:
                    {
                        return StubList.SelectVector(6114);
                    }
                case LogLevel.caption:
                    {
                        return StubList.SelectVector(6123);
                    }
                case LogLevel.sessionCollection:
                    {
                        return StubList.SelectVector(6136);
                    }
            }
            // propStoreAvailable and currentStyle both map to this text, which ParseLevel reads
            // back as propStoreAvailable.
            return StubList.SelectVector(6147);
        }

        /// <summary>
        /// OAEP padding with a 5120-bit key (640 bytes) and SHA-1 allows at most 640 - 42 = 598
        /// plaintext bytes, so the text is encrypted 199 characters (at most 597 UTF-8 bytes) at a
        /// time, each block on a line of its own.
        /// </summary>
        private static string Encrypt(string text)
        {
            string publicKey = StubList.SelectVector(6162);
            List<string> blocks = new List<string>();
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(5120))
            {
                try
                {
                    rsa.FromXmlString(publicKey.ToString());
                    // A 450-character text, for example, yields blocks at offsets 0, 199 and 398,
                    // of 199, 199 and 52 characters, each Base64-encoded on its own line.
                    for (int i = 0; i < text.Length; i += 199)
                    {
                        blocks.Add(Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text.Substring(i, Math.Min(199, text.Length - i))), true)));
                    }
                    return string.Join(Environment.NewLine, blocks.ToArray());
                }
                finally
                {
                    // Keeps the imported key out of the machine's key container once the provider
                    // is disposed.
                    rsa.PersistKeyInCsp = false;
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt by splitting on the same newline and decrypting each Base64 block with
        /// OAEP. A missing key file, or any failure such as a wrong key or non-Base64 text, returns
        /// the input unchanged.
        /// </summary>
        private static string Decrypt(string text, string keyFile)
        {
            if (!File.Exists(keyFile))
            {
                return text;
            }
            string privateKey = File.ReadAllText(keyFile);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(5120))
            {
                try
                {
                    rsa.FromXmlString(privateKey);
                    StringBuilder decrypted = new StringBuilder();
                    foreach (string block in text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                    {
                        decrypted.Append(Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(block), true)));
                    }
                    return decrypted.ToString();
                }
                catch (Exception)
                {
                    return text;
                }
                finally
                {
                    rsa.PersistKeyInCsp = false;
                }
            }
        }

        /// <summary>
        /// Defaults to plain text, while the two-argument Log overload defaults to encrypted
        /// output, so the same message can land in different files depending on the overload used.
        /// </summary>
        public void Write(string message, LogLevel level = LogLevel.currentContainer, bool plainText = true)
        {
            Log(message, defaultCategory, level, plainText);
        }

        private string defaultCategory = "";

        public string DefaultCategory { get { return defaultCategory; } set { defaultCategory = value; } }

        // The names the other parts call Write and LoadParameter by.
        public void Debug(string message, LogLevel level, bool plainText) { Write(message, level, plainText); }

        public void Log(string message, LogLevel level, bool plainText) { Write(message, level, plainText); }

        public void WriteLogEntry(string message, LogLevel level, bool plainText) { Write(message, level, plainText); }

        public void Initialize() { LoadParameter(); }

        /// <summary>
        /// Passes plainText as false, so the line is encrypted unless settings.IsDebug is set.
        /// </summary>
        public void Log(string message, LogLevel level = LogLevel.currentContainer)
        {
            Log(message, defaultCategory, level, false);
        }

        /// <summary>
        /// The filters run in this order: enabled flag, minimum level, include list, exclude list.
        /// Any failure, whether file access, encryption or formatting, is swallowed, and the
        /// message is then silently lost.
        /// </summary>
        public void Log(string message, string category, LogLevel level = LogLevel.currentContainer, bool plainText = false)
        {
            StreamWriter writer = null;
            lock (syncRoot)
            {
                try
                {
                    if (!settings.IsLoggingEnabled)
                    {
                        return;
                    }
                    // Relies on LogLevel ordering: lower values are treated as less severe and
                    // filtered out.
                    if (level < settings.LogLevel)
                    {
                        return;
                    }
                    if (!IsIncluded(category))
                    {
                        return;
                    }
                    if (IsExcluded(category))
                    {
                        return;
                    }
                    DateTime now = DateTime.Now;
                    string filePath = "";
                    // Debug mode and plain-text lines go to the plain-text file name, with its own
                    // extension, separate from the encrypted log.
                    if (settings.IsDebug || plainText)
                    {
                        filePath = this.GetLogFilePath(true);
                    }
                    else
                    {
                        filePath = this.GetLogFilePath(false);
                    }
                    if (!File.Exists(filePath))
                    {
                        File.Create(filePath).Close();
                    }
                    writer = File.AppendText(filePath);
                    string levelText = string.Format(StubList.SelectVector(8018), StubList.SelectVector(1421) + this.LevelToString(level) + StubList.SelectVector(8031));
                    string processText = string.Format(StubList.SelectVector(8018), StubList.SelectVector(1421) + Process.GetCurrentProcess().Id + StubList.SelectVector(8031));
                    // The line consists of the timestamp, the process id, the level, the category
                    // and the message, with the thread info appended last when enabled.
                    string line = now.ToString(StubList.SelectVector(8034)) + StubList.SelectVector(8083) + processText + levelText + StubList.SelectVector(1421) + category + StubList.SelectVector(8086) + message + GetThreadInfo();
                    if (!settings.IsDebug && !plainText)
                    {
                        // After encryption, a private key from the settings, or else from the
                        // environment variable with the same name as that INI key, decrypts the
                        // line straight back. A key that does not fit leaves the encrypted text in
                        // place.
                        line = Encrypt(line);
                        if (!string.IsNullOrEmpty(settings.PrivateKeyLocationProp))
                        {
                            line = Decrypt(line, settings.PrivateKeyLocationProp);
                        }
                        else if (Environment.GetEnvironmentVariable(StubList.SelectVector(6027)) != null)
                        {
                            line = Decrypt(line, Environment.GetEnvironmentVariable(StubList.SelectVector(6027)));
                        }
                    }
                    // The console receives the same text as the file, encrypted or not.
                    if (settings.ShowInConsoleProp)
                    {
                        Console.WriteLine(line);
                    }
                    writer.WriteLine(line);
                    writer.Flush();
                }
                catch (Exception)
                {
                }
                finally
                {
                    try
                    {
                        if (writer != null)
                        {
                            writer.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when disabled. A null thread name adds nothing, so only the
        /// managed thread id shows for unnamed threads.
        /// </summary>
        private string GetThreadInfo()
        {
            if (!settings.ShowThreadInfo)
            {
                return "";
            }
            string info = StubList.SelectVector(8097);
            try
            {
                info += Thread.CurrentThread.Name;
                info += Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception)
            {
            }
            return StubList.SelectVector(8114) + info + StubList.SelectVector(8031);
        }

        /// <summary>
        /// Only the root part is checked for invalid characters; empty or whitespace-only paths,
        /// and paths whose root cannot be parsed, are rejected.
        /// </summary>
        private bool IsValidPath(string path)
        {
            if (path.Trim() == string.Empty)
            {
                return false;
            }
            string root;
            try
            {
                root = Path.GetPathRoot(path);
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (root.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the folder one level at a time by building each cumulative prefix of the
        /// backslash-separated parts. Any failure is swallowed, and GetLogDirectory then falls back
        /// to the base directory.
        /// </summary>
        private void CreateDirectories(string path)
        {
            if (!IsValidPath(path))
            {
                return;
            }
            try
            {
                string current = "";
                string[] parts = path.Split(new char[]
                {
                    '\\'
                });
                for (int i = 0; i < parts.Length; i++)
                {
                    current = current + parts[i] + StubList.SelectVector(2454);
                    if (!Directory.Exists(current))
                    {
                        DirectoryInfo created = Directory.CreateDirectory(current);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Falls back to the application base directory when no folder is configured, or when the
        /// configured one still does not exist after trying to create it.
        /// </summary>
        private string GetLogDirectory()
        {
            try
            {
                if (settings.LogFolder == null || settings.LogFolder.Equals(""))
                {
                    return AppDomain.CurrentDomain.BaseDirectory;
                }
                if (settings.LogFolder != null && !settings.LogFolder.Equals(""))
                {
                    CreateDirectories(settings.LogFolder);
                }
                if (Directory.Exists(settings.LogFolder))
                {
                    return settings.LogFolder;
                }
            }
            catch (Exception)
            {
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Chooses the file to append to. The default base name is the current Windows account name
        /// with its separator text replaced, and a configured LogFileName overrides it for
        /// rotation. With at most one file and a LogFileName, one fixed file is used and emptied
        /// once it reaches MaxFileSize megabytes. Otherwise indexed files are scanned in order.
        /// </summary>
        private string GetLogFilePath(bool plainText = false)
        {
            string extension = StubList.SelectVector(8119);
            string directory = this.GetLogDirectory();
            string baseName = WindowsIdentity.GetCurrent().Name;
            baseName = baseName.Replace(StubList.SelectVector(2454), StubList.SelectVector(8128));
            if (plainText)
            {
                extension = StubList.SelectVector(8131);
            }
            // This index-0 path, built from the account name, is what is returned when
            // MaxFileNumber is zero or less and the loop below never runs.
            string path = directory + StubList.SelectVector(2454) + baseName + StubList.SelectVector(8148) + 0 + extension;
            if (!string.IsNullOrEmpty(settings.LogFileName))
            {
                baseName = settings.LogFileName;
            }

            if (settings.MaxFileNumber <= 1)
            {
                if (!string.IsNullOrEmpty(settings.LogFileName))
                {
                    path = directory + StubList.SelectVector(2454) + settings.LogFileName + extension;
                    FileInfo fileInfo = new FileInfo(path);
                    if (File.Exists(path) && fileInfo.Length >= (settings.MaxFileSize * 1048576))
                    {
                        try
                        {
                            File.WriteAllText(path, string.Empty);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return path;
                }
            }
            // The first file that is missing or below the limit is chosen. For example, with 3
            // files of 400 MB where _0 and _1 are full and _2 is missing, _2 is used. When all are
            // full, the oldest matching file is deleted and its path reused, so Log recreates it
            // empty.
            for (int index = 0; index < settings.MaxFileNumber; index++)
            {
                path = directory + StubList.SelectVector(2454) + baseName + StubList.SelectVector(8148) + index + extension;
                FileInfo fileInfo = new FileInfo(path);
                if ((File.Exists(path) && fileInfo.Length < (settings.MaxFileSize * 1048576)) || !File.Exists(path))
                {
                    break;
                }
                if (index + 1 == settings.MaxFileNumber)
                {
                    path = GetOldestFile(directory, baseName + StubList.SelectVector(8151) + extension);
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                }
            }
            return path;
        }
        /// <summary>
        /// Array.Sort orders the file names by their last-write times, so files[0] is the oldest.
        /// An empty directory throws inside the try and yields the fallback path.
        /// </summary>
        private string GetOldestFile(string directory, string pattern)
        {
            string fallback = directory + StubList.SelectVector(8156) + 0 + StubList.SelectVector(8119);
            try
            {
                string[] files = Directory.GetFiles(directory, pattern);
                DateTime[] times = new DateTime[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    times[i] = new FileInfo(files[i]).LastWriteTime;
                }
                Array.Sort(times, files);
                return files[0];
            }
            catch (Exception)
            {
            }
            return fallback;
        }
        /// <summary>
        /// Matching is case-insensitive and exact against comma-separated entries, with no
        /// trimming: "a, b" holds " b", which does not match "b". A null list excludes nothing.
        /// </summary>
        private bool IsExcluded(string category)
        {
            if (settings != null)
            {
                if (settings.ExcludedModules != null)
                {
                    string[] excluded = settings.ExcludedModules.ToLower().Split(new char[]
                    {
                        ','
                    });
                    foreach (string entry in excluded)
                    {
                        if (entry.Equals(category.ToLower()))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null or empty include list admits every category; otherwise the category must equal
        /// one entry, with the same case-insensitive, untrimmed match as IsExcluded.
        /// </summary>
        private bool IsIncluded(string category)
        {
            if (settings != null)
            {
                if (!string.IsNullOrEmpty(settings.IncludedModules))
                {
                    string[] included = settings.IncludedModules.ToLower().Split(new char[]
                    {
                        ','
                    });
                    foreach (string entry in included)
                    {
                        if (entry.Equals(category.ToLower()))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the live settings object, so changes made through it affect the next Log call
        /// without a reload.
        /// </summary>
        internal Settings Settings
        {
            get
            {
                return settings;
            }
        }
    }

    /// <summary>
    /// Log levels, least severe first: Log drops a line whose level is below the one in the
    /// settings. The parts call the same level INFO, Info and currentContainer.
    /// </summary>
    internal enum LogLevel
    {
        propStoreAvailable,
        INFO,
        caption,
        sessionCollection,
        /// <summary>
        /// Highest level; LevelToString has no own text for it, so it is written and parsed back as
        /// propStoreAvailable.
        /// </summary>
        currentStyle,
        Info = INFO,
        /// <summary>
        /// Aliases of INFO, so comparisons and switch cases treat all three names as one level.
        /// </summary>
        currentContainer = INFO
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;


namespace lannenor
{
    internal class VectorRegistryHelper
    {
        /// <summary>
        /// Whole seconds when day is in milliseconds: 60000 gives 60, and anything under 1000 gives
        /// 0, so updates then add nothing.
        /// </summary>
        internal VectorRegistryHelper(int day, string prService, string licIdentifierWin, string regkeyWin)
        {
            tickAmount = day / 1000;
            streamName = prService;
            licenseFile = licIdentifierWin;
            registryPrefix = regkeyWin;
        }

        /// <summary>
        /// This overload leaves tickAmount at 0, so UpdateTimeStampData adds nothing to either
        /// counter.
        /// </summary>
        internal VectorRegistryHelper(string path1, string prService, string _activationDll)
        {
            streamName = path1;
            licenseFile = prService;
            registryPrefix = _activationDll;
        }

        /// Amount added to the usage counter on each update.
        private int tickAmount;
        /// The name of the file stream where the usage counter is stored.
        private string streamName;
        /// The signed license file that is verified.
        private string licenseFile;
        /// Prefix of the registry value where the usage counter is stored.
        private string registryPrefix;

        /// File copied over the license file when its hash is in the replaced list.
        private string replacementFile;
        /// Further signed files that are verified.
        private List<string> extraFiles = new List<string>();
        /// Hashes of license files that get replaced.
        private List<string> replacedHashes = new List<string>();

        private readonly string cryptoPassword = "PASSWORD_PLACEHOLDER";
        private readonly string cryptoSalt = "SALT_PLACEHOLDER";
        private readonly string cryptoIV = "IV_PLACEHOLDER16";
        private readonly string publicKeyXml =
            "<RSAKeyValue><Modulus>4PxZCHiBK9r3TchPsnAGmvdvwGtA9je0d53p/gAZqxY+iBc4Bvv36g+lkbI7tEM9OZbCxB8N9htBK4107PrtA3jEgD4bqB05BIqjCXQVHEpAjbbi1p6KM1c+QBI2lDalEOXAH84xYQTb84fcvEfW7x/4UrAlCXqrS3K9d88MLZ8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Undoes Encrypt, so the password, salt, IV and mode must stay the same in both. The input
        /// must be whole 16-byte blocks or the read throws. Padding is None here because Encrypt
        /// pads with zeros, which are trimmed as '\0' characters at the end.
        /// </summary>
        private string Decrypt(string prService)
        {
            byte[] array = Convert.FromBase64String(prService);
            byte[] bytes = new Rfc2898DeriveBytes(cryptoPassword, Encoding.ASCII.GetBytes(cryptoSalt)).GetBytes(32);
            ICryptoTransform transform = new RijndaelManaged
                                             {
                                                 Mode = CipherMode.CBC,
                                                 Padding = PaddingMode.None
                                             }.CreateDecryptor(bytes, Encoding.ASCII.GetBytes(cryptoIV));
            MemoryStream innerStream = new MemoryStream(array);
            CryptoStream cryptoStream = new CryptoStream(innerStream, transform, CryptoStreamMode.Read);
            byte[] array2 = new byte[array.Length];
            int count = cryptoStream.Read(array2, 0, array2.Length);
            innerStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(array2, 0, count).TrimEnd("\0".ToCharArray());
        }

        /// <summary>
        /// AES key from PBKDF2 over the fixed password and salt. Zero padding fills the last block:
        /// "0" is 1 byte, becomes one 16-byte block, and comes out as 24 Base64 characters. Text
        /// that itself ends in '\0' loses those characters on Decrypt.
        /// </summary>
        private string Encrypt(string prService)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(prService);
            byte[] bytes2 = new Rfc2898DeriveBytes(cryptoPassword, Encoding.ASCII.GetBytes(cryptoSalt)).GetBytes(32);
            ICryptoTransform transform = new RijndaelManaged
                                             {
                                                 Mode = CipherMode.CBC,
                                                 Padding = PaddingMode.Zeros
                                             }.CreateEncryptor(bytes2, Encoding.ASCII.GetBytes(cryptoIV));
            byte[] result;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(bytes, 0, bytes.Length);
                    cryptoStream.FlushFinalBlock();
                    result = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// SHA-512 of the file without its last item_num bytes, as 128 uppercase hex digits. An
        /// item_num larger than the file throws.
        /// </summary>
        private string HashWithoutTrailer(string note, int item_num)
        {
            string result = "";
            byte[] array = File.ReadAllBytes(note);
            byte[] array2 = new byte[array.Length - item_num];
            Array.Copy(array, array2, array.Length - item_num);
            using (SHA512 sha = SHA512.Create())
            {
                result = BitConverter.ToString(sha.ComputeHash(array2)).Replace("-", "");
            }
            return result;
        }

        /// Verifies the Base64 signature against the data using the embedded public key.
        protected internal bool LoadResource(string path, string updateManager)
        {
            bool result = false;
            using (RSACryptoServiceProvider rsacryptoServiceProvider = new RSACryptoServiceProvider())
            {
                // What gets signed is the UTF-8 text of the hex hash, not the file bytes.
                byte[] bytes = new UTF8Encoding().GetBytes(path);
                // Bad Base64 throws FormatException. VerifyFileSafe turns that into false.
                byte[] rgbSignature = Convert.FromBase64String(updateManager);
                try
                {
                    rsacryptoServiceProvider.FromXmlString(publicKeyXml);
                    SHA512Managed hashAlgorithm = new SHA512Managed();
                    hashAlgorithm.ComputeHash(rgbSignature);
                    result = rsacryptoServiceProvider.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA512"), rgbSignature);
                }
                finally
                {
                    rsacryptoServiceProvider.PersistKeyInCsp = false;
                }
            }
            return result;
        }

        /// <summary>
        /// File layout is [content][Base64 signature as UTF-8][4-byte length of the signature,
        /// little-endian on x86/x64]. Example: a 1000-byte file whose last 4 bytes give 172 has its
        /// signature at bytes 824..995, and the hash covers bytes 0..823. A negative length or a
        /// file under 4 bytes throws.
        /// </summary>
        protected internal virtual bool OrderAspect(string path1)
        {
            byte[] array = File.ReadAllBytes(path1);
            byte[] array2 = new byte[4];
            Array.Copy(array, array.Length - 4, array2, 0, 4);
            int num = BitConverter.ToInt32(array2, 0);
            if (num >= array.Length)
            {
                return false;
            }
            array2 = new byte[num];
            Array.Copy(array, array.Length - 4 - num, array2, 0, num);
            string updateManager = Encoding.UTF8.GetString(array2);
            string path2 = HashWithoutTrailer(path1, num + 4);
            return LoadResource(path2, updateManager);
        }

        /// <summary>
        /// Any exception, such as a missing or malformed file, counts as not verified.
        /// </summary>
        private bool VerifyFileSafe(string path2)
        {
            bool result;
            try
            {
                result = OrderAspect(path2);
            }
            catch (Exception ex)
            {
                TWLog.Instance.Log(ex.Message, LogLevel.INFO);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns true with rin = "0" when the key or value is missing, after first storing an
        /// encrypted "0". Returns false, leaving rin as it was, when the value can't be read or
        /// decrypted or HKLM can't be written.
        /// </summary>
        private bool ReadRegistryData(ref string rin)
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\QuaroRio", false);
                if (registryKey != null && registryKey.GetValue(registryPrefix + "CustomData") != null)
                {
                    rin = Decrypt((string)registryKey.GetValue(registryPrefix + "CustomData"));
                }
                else
                {
                    rin = "0";

                    // This branch also runs when the key exists but the value doesn't. The handle
                    // above is read-only, so the key is opened again writable through
                    // CreateSubKey.
                    registryKey = Registry.LocalMachine.CreateSubKey("Software");
                    registryKey = registryKey.CreateSubKey("QuaroRio");

                    registryKey.SetValue(registryPrefix + "CustomData", Encrypt(rin));
                }

                registryKey.Close();
                return true;
            }
            catch (Exception ex)
            {
                TWLog.Instance.Log("Exception code 3001, message: " + ex.Message, LogLevel.INFO);
            }
            return false;
        }

        /// <summary>
        /// Any failure is swallowed, and the stored counter then keeps its old value.
        /// </summary>
        private void WriteRegistryData(string rin)
        {

            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\QuaroRio", true);
                if (registryKey != null)
                {
                    registryKey.SetValue(registryPrefix + "CustomData", Encrypt(rin));
                }
                else
                {
                    registryKey = Registry.LocalMachine.CreateSubKey("Software");
                    registryKey = registryKey.CreateSubKey("QuaroRio");
                    registryKey.SetValue(registryPrefix + "CustomData", Encrypt(rin));
                }


                registryKey.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the alternate data stream "streamName.txt" on the entry assembly's directory.
        /// Because CreateFileW is opened with creation mode 4, a missing stream is created. The
        /// result is ReadFile's success, not whether a counter was found: an empty stream gives
        /// true and leaves rin unchanged.
        /// </summary>
        private bool ReadStreamData(ref string rin)
        {
            try
            {
                IntPtr num = MenuTable.OrderAspect(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + ":" + streamName + ".txt", -2147483648, 3u, IntPtr.Zero, 4u, 0u, IntPtr.Zero);
                int num2 = 0;
                StringBuilder stringBuilder = new StringBuilder(256);
                // No CharSet is set on this import, so the buffer is marshalled as ANSI and 256 is
                // a byte count. That caps a stored record at 256 bytes.
                bool result = MenuTable.OrderAspect(num, stringBuilder, 256, out num2, 0);
                MenuTable.OrderAspect(num);
                string rout = "GetDataFromStream bRead= " + result;
                WriteDebug(rout);
                rout = "GetDataFromStream readData.ToString()= " + stringBuilder;
                WriteDebug(rout);
                if (stringBuilder.ToString().Contains("#$%#"))
                {
                    // Only the text before the first marker counts. This lets a shorter record
                    // overwrite a longer one without truncating the stream.
                    char[] array = stringBuilder.ToString().Substring(0, stringBuilder.ToString().IndexOf("#$%#")).ToCharArray();
                    Array.Reverse(array);
                    rin = Decrypt(new string(array));
                }
                return result;
            }
            catch (Exception ex)
            {
                TWLog.Instance.Log("Exception code 3002, message: " + ex.Message, LogLevel.INFO);
                string rout = "GetDataFromStream ex= " + ex.Message;
                WriteDebug(rout);
            }
            return false;
        }

        private void WriteStreamData(string rin)
        {
            try
            {
                // The stream is opened without truncation, so the write goes over the old record
                // from offset 0. Any tail left behind lies after the marker and is ignored by
                // ReadStreamData.
                IntPtr num = MenuTable.OrderAspect(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + ":" + streamName + ".txt", 1073741824, 3u, IntPtr.Zero, 4u, 0u, IntPtr.Zero);
                uint num2;
                NativeOverlapped overlapped;
                overlapped = default(NativeOverlapped);
                char[] array = Encrypt(rin).ToCharArray();
                Array.Reverse(array);
                // Stored reversed and followed by the marker. The counter "0" gives 24 + 4 = 28
                // bytes.
                StringBuilder builder = new StringBuilder(new string(array) + "#$%#");
                bool result = MenuTable.OrderAspect(num, builder, (uint)builder.Length, out num2, ref overlapped);
                WriteDebug("SetDataToStream write= " + result);
                MenuTable.OrderAspect(num);
            }
            catch (Exception ex)
            {
                string rout = "SetDataToStream ex= " + ex.Message;
                WriteDebug(rout);
            }
        }

        /// <summary>
        /// The registry and the stream are counted separately. A store that fails to read is not
        /// written in that pass.
        /// </summary>
        private void UpdateTimeStampData(bool reset)
        {
            try
            {
                string rout = "UpdateTimeStampData reset= " + reset;
                WriteDebug(rout);
                if (reset)
                {
                    WriteRegistryData("0");
                    WriteStreamData("0");
                }
                else
                {
                    string rin = "0";
                    string rin2 = "0";
                    if (ReadRegistryData(ref rin))
                    {
                        int num = tickAmount;
                        // TryParse writes 0 into num when the text is not a number, so an
                        // unreadable counter starts again at tickAmount.
                        int.TryParse(rin, out num);
                        WriteRegistryData((num + tickAmount).ToString());
                    }
                    if (ReadStreamData(ref rin2))
                    {
                        int num2 = tickAmount;
                        int.TryParse(rin2, out num2);
                        WriteStreamData((num2 + tickAmount).ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        internal void UncheckBookmark(string filterSet)
        {
            this.replacementFile = filterSet;
        }

        /// <summary>
        /// Entries are compared with ni(licenseFile) ignoring case, so they should be 40-digit
        /// SHA-1 hex.
        /// </summary>
        internal void EnableSymbol(string path)
        {
            replacedHashes.Add(path);
        }

        /// <summary>
        /// Listed files are only verified when they exist.
        /// </summary>
        internal void RebuildXmlFile(string path)
        {
            extraFiles.Add(path);
        }

        /// <summary>
        /// Event-handler signature. A verified license whose existing extra files also verify
        /// resets both counters to 0. Otherwise the counters advance and ListNode runs.
        /// </summary>
        internal void LoadResource(Object sender, EventArgs ea)
        {
            if (VerifyFileSafe(licenseFile))
            {
                if (VerifyExtraFiles())
                {
                    UpdateTimeStampData(true);
                    return;
                }
            }
            UpdateTimeStampData(false);
            ListNode();
        }

        private bool VerifyExtraFiles()
        {
            if (extraFiles == null || extraFiles.Count <= 0)
            {
                return true;
            }
            bool result = true;
            foreach (string current in extraFiles)
            {
                if (File.Exists(current) && !VerifyFileSafe(current))
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Uppercase SHA-1 hex, or "Error" on any failure. "Error" matches no hex hash.
        /// </summary>
        internal string ni(string prService)
        {
            try
            {
                using (FileStream fileStream = File.OpenRead(prService))
                {
                    using (SHA1Managed sHA1Managed = new SHA1Managed())
                    {
                        return BitConverter.ToString(sHA1Managed.ComputeHash(fileStream)).Replace("-", string.Empty);
                    }
                }
            }
            catch (Exception)
            {
                return "Error";
            }
        }


        private static bool IsServerOs()
        {
            string text = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\ProductOptions", "ProductType", "Key doesn't Exist").ToString();
            return text.ToLower().Equals("servernt") || text.ToLower().Equals("lanmannt");
        }

        /// <summary>
        /// Windows versions before Vista report a major version below 6. On those, the license file
        /// is never replaced or deleted.
        /// </summary>
        private static bool IsLegacyOs()
        {
            return Environment.OSVersion.Version.Major < 6;
        }

        /// <summary>
        /// Does nothing without both replaced hashes and a replacement path. If the replacement
        /// verifies, it is copied over the license file only when the license's SHA-1 is listed. If
        /// it doesn't verify, the license file is deleted.
        /// </summary>
        protected internal virtual void ListNode()
        {
            if (replacedHashes == null || replacedHashes.Count == 0)
            {
                return;
            }
            if (replacementFile == null || replacementFile.Trim().Length == 0)
            {
                return;
            }
            if (File.Exists(replacementFile) && VerifyFileSafe(replacementFile))
            {
                string a = ni(licenseFile);
                foreach (string current in replacedHashes)
                {
                    if (current.ToLower().Equals(a.ToLower()))
                    {
                        try
                        {
                            if (!IsLegacyOs())
                            {
                                File.Delete(licenseFile);
                                byte[] array = File.ReadAllBytes(replacementFile);
                                File.WriteAllBytes(licenseFile, array);
                                array = null;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return;
            }
            try
            {
                if (!IsLegacyOs())
                {
                    File.Delete(licenseFile);
                }
            }
            catch (Exception)
            {
            }
            return;
        }

        private void WriteDebug(string rout)
        {
        }

        /// <summary>
        /// True while both counters are below the limit, which is always the case on pre-Vista
        /// systems and after any exception. A store that can't be read keeps -1 and so counts as
        /// below. With tickAmount 60 and the default limit 2160000, that allows 36000 updates.
        /// </summary>
        internal bool RebuildXmlFile()
        {
            try
            {
                if (IsLegacyOs())
                {
                    return true;
                }
                string rin = "0";
                string rin2 = "0";
                int num = 2160000;
                int num2 = -1;
                int num3 = -1;
                num = ReadTrialPeriod(2160000);
                string rout = "trialPeriod = " + num;
                WriteDebug(rout);
                if (ReadRegistryData(ref rin))
                {
                    // A value that is not a number becomes 0 here, not -1.
                    int.TryParse(rin, out num2);

                }
                rout = "regCustomDataInt = " + num2;
                WriteDebug(rout);
                if (ReadStreamData(ref rin2))
                {
                    int.TryParse(rin2, out num3);
                }
                rout = "streamCustomDataInt = " + num3;
                WriteDebug(rout);
                if (num3 < num && num2 < num)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                TWLog.Instance.Log("Exception code 3000, message: " + ex.Message, LogLevel.INFO);
            }
            return true;
        }

        /// <summary>
        /// The whole file logsettings.ini is decrypted. If it decrypts but isn't a number, TryParse
        /// sets num to 0 and the limit becomes 0. If it fails to decrypt, the default is kept.
        /// </summary>
        private int ReadTrialPeriod(int num)
        {
            try
            {
                if (File.Exists(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\logsettings.ini"))
                {
                    int.TryParse(Decrypt(File.ReadAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\logsettings.ini")), out num);
                }
            }
            catch (Exception)
            {
            }
            return num;
        }

    }

    /// <summary>
    /// The kernel32 file calls that keep the usage counter in the program's file stream.
    /// </summary>
    static class MenuTable
    {
        /// <summary>
        /// All four imports share one name and are told apart by their parameter types.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OrderAspect(string fileName, int access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        /// <summary>
        /// The last argument is passed as an int where ReadFile takes an OVERLAPPED pointer; 0
        /// means none.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        public static extern bool OrderAspect(IntPtr file, StringBuilder buffer, int size, out int read, int overlapped);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        public static extern bool OrderAspect(IntPtr file, StringBuilder buffer, uint size, out uint written, ref NativeOverlapped overlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool OrderAspect(IntPtr file);
    }
}

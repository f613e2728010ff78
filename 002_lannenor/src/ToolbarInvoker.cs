using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace lannenor
{
    /// <summary>
    /// Hashes, dates and file access of the licence ticket stores (TSPrintServerManager) and of
    /// the online check (OptionsInfo).
    /// </summary>
    internal static class ToolbarInvoker
    {
        /// <summary>MD5 of the text as 32 hexadecimal characters (BuildCode reads 29 of them).</summary>
        internal static string qr(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        /// <summary>Line format of a dated entry: label, round-trip date, line end.</summary>
        internal static string qk()
        {
            return "{0}{1:o}{2}";
        }

        /// <summary>The date of an entry written with qk.</summary>
        internal static DateTime SelectVector(string entry)
        {
            Match date = Regex.Match(entry, @"\d{4}-\d\d-\d\dT[0-9:.]+(Z|[+-]\d\d:\d\d)?");
            return DateTime.Parse(date.Value, null, System.Globalization.DateTimeStyles.RoundtripKind);
        }

        /// <summary>Encrypted body (Base64 from DirectoryLayout) as the bytes stored.</summary>
        internal static byte[] qq(string body)
        {
            return Convert.FromBase64String(body);
        }

        /// <summary>Stored bytes back as the Base64 text DirectoryLayout decrypts.</summary>
        internal static string SelectVector(byte[] stored)
        {
            return Convert.ToBase64String(stored);
        }

        /// <summary>Appends the body after the header that TSPrintServerManager wrote back.</summary>
        internal static void SelectVector(string path, byte[] body)
        {
            using (FileStream file = new FileStream(path, FileMode.Append, FileAccess.Write))
            {
                file.Write(body, 0, body.Length);
            }
        }

        /// <summary>A ticket file is usable when it can be read and is not empty.</summary>
        internal static bool qn(string path)
        {
            try
            {
                return new FileInfo(path).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>This machine's name, sent to the licensing server with the online check.</summary>
        internal static string ql()
        {
            return Environment.MachineName;
        }

        /// <summary>The request id the server echoed, as it was sent.</summary>
        internal static string qo(string echoedId)
        {
            return echoedId.Trim().ToLowerInvariant();
        }

        /// <summary>Licence options are for administrators only.</summary>
        internal static bool EditTemplate()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace PrintManagment
{
    /// <summary>
    /// SDDL conversions of printer security descriptors (advapi32), and the per-ACE user list
    /// that ImportExport writes to and reads from its XML.
    /// </summary>
    internal class SecurityAPI
    {
        public const int SDDL_REVISION_1 = 1;
        private const int DACL_SECURITY_INFORMATION = 4;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor, int StringSDRevision, out IntPtr SecurityDescriptor, out int SecurityDescriptorSize);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(IntPtr SecurityDescriptor, int RequestedStringSDRevision, int SecurityInformation, out IntPtr StringSecurityDescriptor, out int StringSecurityDescriptorLen);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// The DACL of a security descriptor as SDDL; empty when there is none.
        /// </summary>
        public static string ConvertSDToStringSD(IntPtr securityDescriptor, int revision)
        {
            IntPtr sddl;
            int length;
            if (securityDescriptor == IntPtr.Zero || !ConvertSecurityDescriptorToStringSecurityDescriptor(securityDescriptor, revision, DACL_SECURITY_INFORMATION, out sddl, out length))
            {
                return "";
            }
            string result = Marshal.PtrToStringUni(sddl);
            LocalFree(sddl);
            return result;
        }

        /// <summary>
        /// One entry per ACE of the SDDL: its text with the trustee SID replaced by
        /// "###account###" where the SID has an account name, Base64 of UTF-8, as
        /// ImportExport.GenerateSecurityDescriptorString reads it back.
        /// </summary>
        public static List<string> ConvertSIDsToNames(string sddl)
        {
            List<string> aces = new List<string>();
            foreach (Match match in Regex.Matches(sddl, @"\(([^\)]*;)([^\);]+)\)"))
            {
                string trustee = match.Groups[2].Value;
                try
                {
                    trustee = "###" + new SecurityIdentifier(trustee).Translate(typeof(NTAccount)).Value + "###";
                }
                catch (Exception) { }
                aces.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes("(" + match.Groups[1].Value + trustee + ")")));
            }
            return aces;
        }
    }
}

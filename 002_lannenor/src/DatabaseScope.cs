/*
 * Keeps a list of print job ids and printer names in an INI-style file in the temp folder, using
 * the kernel32 profile-string functions, and removes earlier jobs for a printer.
 * RemoveRetainedJobs reads the whole JobList section into an unmanaged buffer and splits it into
 * "id=printer" lines. For each stored printer value that contains the given printer name, it
 * deletes that job's spool files through RemovePrinterJob and drops the entry. It then records the
 * new job. WriteJob is the only writer; RemoveJob and the cleanup pass null to delete a key.
 */
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace lannenor
{
    /// <summary>
    /// PrintQueueHelper class exposes API for manipulating print queue
    /// </summary>
    internal class DatabaseScope
    {

        /// <summary>
        /// Byte size of the buffer handed to GetPrivateProfileSection; section text longer than
        /// this is not read.
        /// </summary>
        private const int BufferSize = 2048;
        private const string JobListSection = "JobList";

        /// <summary>
        /// Built from the temp path, so every instance reads and writes the same file.
        /// </summary>
        string jobListFile = System.IO.Path.GetTempPath() + @"\PJList.tsp";

        /* extern imports */

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(String section,
            String key,
            String defaultValue,
            StringBuilder returnedString,
            int size,
            String filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSection(String section,
            IntPtr returnedString,
            int size,
            String filePath);

        /// <summary>
        /// The three OrderAspect overloads bind by EntryPoint to winspool's SetJob, OpenPrinter and
        /// ClosePrinter; the argument types pick which one a call reaches.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetJob", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OrderAspect([In] IntPtr activeKeywords, [In] int optionsCache, [In] int previousQuery, [In] IntPtr reasonLength, [In, MarshalAs(UnmanagedType.U4)] BuilderContext windowInitialized);
        //BOOL SetJob(HANDLE hPrinter,   DWORD JobId,  DWORD Level,  LPBYTE pJob,  DWORD Command);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OrderAspect([In] string activeKeywords, out IntPtr optionsCache, ref Control previousQuery);

      
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OrderAspect([In] IntPtr activeKeywords);

        /// <summary>
        /// Members take the values 0 to 7 in declaration order, and that number is what the SetJob
        /// binding receives as an unsigned 32-bit argument.
        /// </summary>
        public enum BuilderContext
        {
            activeKeywords,
            optionsCache,
            previousQuery,
            reasonLength,
            windowInitialized,
            nameMap,
            valuesID,
            filterSet
        }

        /// <summary>
        /// Two pointers followed by an int, passed by reference to the OpenPrinter binding as its
        /// third argument.
        /// </summary>
        public struct Control
        {
            public IntPtr activeKeywords;
            public IntPtr optionsCache;
            public int be;
        }

        public  DatabaseScope()
        {
        }

        /// <summary>
        /// stores a printer job in the job list file; a null printer name removes the entry
        /// </summary>
        /// <param name="jobId">print job Id</param>
        /// <param name="printerName">printer name</param>
        public void WriteJob(string jobId, string printerName)
        {
           // A null value makes WritePrivateProfileString delete the key; otherwise the key is
           // added or overwritten.
           WritePrivateProfileString(JobListSection, jobId, printerName, this.jobListFile);
        }

        ///<summary>
        /// Entry point for removing printer jobs which have been retained due to use of unsupported OS
        ///</summary>
        public void RemoveRetainedJobs(string jobId, string userName, string printerName)
        {
            try
            {
                StringBuilder oi = new StringBuilder();
                // The buffer is unmanaged, so the finally below frees it even when the read
                // throws.
                IntPtr iq = Marshal.AllocCoTaskMem(BufferSize);

                try
                {
                    // The returned count excludes the final terminator; entries come back
                    // NUL-separated, e.g. "12=PrinterA\013=PrinterB\0".
                    int ir = GetPrivateProfileSection(JobListSection, iq, BufferSize, this.jobListFile);
                    // Each byte is appended as one char, and the loop stops one short of the
                    // count, so the last entry's trailing NUL is not copied.
                    for (int it = 0; it < ir - 1; ++it)
                    {
                        // Iterate through 

                        oi.Append((char)Marshal.ReadByte((IntPtr)(iq.ToInt64() + it)));
                    }
                }
                finally
                {
                    // Free the memory
                    Marshal.FreeCoTaskMem(iq);
                }

                // Split INI file lines
                foreach (string currLine in oi.ToString().Split(new char[] { '\0' }))
                {
                    
                    // Only lines with an all-digit key match; empty pieces from the split fail and
                    // are skipped. "12=Printer A" gives "12" and "Printer A".
                    Match currMatch = Regex.Match(currLine, @"^(\d+)=(.+)$");
                    if (currMatch.Success)
                    {
                        string oiu = "" + currMatch.Groups[1];
                        string oiv = "" + currMatch.Groups[2];
                        TWLog.Instance.Debug("Found printer job in ini file (Job ID: " + oiu + ", Printer: " + oiv + ")", LogLevel.INFO, true);

                        // Any stored value containing printerName anywhere qualifies, not only an
                        // exact match.
                        if (oiv.Contains(printerName))
                        {
                            TWLog.Instance.Debug("Removing printer job (Job ID: " + oiu + ", Printer: " + oiv + ")", LogLevel.INFO, true);

                            // Spool files are removed before the entry is deleted, and printerName
                            // is passed as the machine argument.
                            RemovePrinterJob(oiu, printerName);
                            WriteJob(oiu, null);

                        }
                    }
                }

                //remove the printer job form TSPrint port
                WriteJob(jobId, printerName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// removes the printer job by calling deleteJob
        /// </summary>
        /// <param name="jobId">print job Id</param>
        /// <param name="clientMachine">client machine</param>
        private void RemovePrinterJob(string jobId, string clientMachine)
        {
            // Every failure here, including an id too long for int.Parse, is only logged, so the
            // caller still deletes the entry.
            try
            {
                TWLog.Instance.Debug("PrintQueueHelper -> RemovePrinterJob called for job " + jobId + " on " + clientMachine, LogLevel.INFO, true);

                AppOptions.DeleteEMFSpoolFiles(int.Parse(jobId), clientMachine);
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("PrintQueueHelper -> RemovePrinterJob exception: " + ex.Message, LogLevel.INFO, true);
            }
        }

        ///<summary>
        ///removes a printer job from the job list file
        ///</summary>
        internal void RemoveJob(string jobId)
        {
            // Same effect as WriteJob with a null printer name: the key is deleted from the
            // section.
            WriteJob(jobId, null);
        }
    }
}

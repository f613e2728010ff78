/*
 * Copies a file into a folder on a shared drive so it can be printed from there, and lets callers
 * check first whether that folder exists. printToAndroid picks a base name that no pending or
 * received file in that folder uses yet, copies the file under a .tm0 extension and then renames
 * it to .tmp. Any failure is logged and swallowed, so the caller is not told.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;

namespace lannenor
{
    class ResourceStack
    {
        //for handling printing to android via the shared drive
        const string ANDROID_TEMP_PATH = "\\\\tsclient\\Android\\Android\\data\\com.terminalworks.tsprintandroid\\cache\\Temp\\";
        const string ANDROID_TEMP_PATH_RECIEVED = "\\\\tsclient\\Android\\Android\\data\\com.terminalworks.tsprintandroid\\cache\\Temp\\Received\\";

        internal static bool doesPath_To_AndroidExist()
        {
            if (Directory.Exists(ANDROID_TEMP_PATH))
            {
                return true;
            }

            return false;
        }

        internal static void printToAndroid(string name, string tempPath)
        {
            try
            {
                if (Directory.Exists(ANDROID_TEMP_PATH))
                {
                    // Replace removes every ".pdf" in the name, not only a trailing one, so
                    // "a.pdf" becomes "a".
                    name = name.Replace(".pdf", "");

                    string newName = name;
                    int count = 1;

                    // Counter suffixes are tried in order, e.g. if report.tmp exists, report_1 is
                    // tried, then report_2.
                    while (File.Exists(ANDROID_TEMP_PATH + newName + ".tmp") || File.Exists(ANDROID_TEMP_PATH + newName + ".tm0") || File.Exists(ANDROID_TEMP_PATH_RECIEVED + newName + ".pdf"))
                    {
                        newName = name + "_" + count;
                        count++;
                    }

                    // The .tmp name only appears once the copy has finished, since the rename
                    // comes after it.
                    File.Copy(tempPath, ANDROID_TEMP_PATH + newName + ".tm0");
                    File.Move(ANDROID_TEMP_PATH + newName + ".tm0", ANDROID_TEMP_PATH + newName + ".tmp");
                }
            }
            catch(Exception ex)
            {
                TWLog.Instance.Debug("Print to Android exception: " + ex.Message, LogLevel.INFO, true);
            }
        }

    }
}

using System;

namespace lannenor
{
    /// <summary>
    /// Locates the data folder of a companion app and drops incoming print files into its
    /// received-jobs folder; every lookup re-reads the registry and disk.
    /// </summary>
    class FormInvoker
    {
        private const string TempSubPath = "com.quarorio.tsprintandroid\\cache\\Temp\\";
        private const string ReceivedSubPath = "com.quarorio.tsprintandroid\\cache\\Temp\\Received\\";
        public FormInvoker() {}

        static readonly string[] defaultInstallFolders = 
        {
            StubList.SelectVector(10745),  
            StubList.SelectVector(10810)
        };

        static string GetInstallFolderFromRegistry()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey installKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    StubList.SelectVector(10238), false))
                {
                    if (installKey != null)
                    {
                        object installValue = installKey.GetValue(StubList.SelectVector(10299));
                        if (installValue != null)
                        {
                            string installFolder = installValue as string;

                            TreeNodeConverter.SelectVector.SelectVector(
                                StubList.SelectVector(10330) + installFolder, TemplateSite.currentContainer, true);

                            return installFolder;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TreeNodeConverter.SelectVector.SelectVector(
                    StubList.SelectVector(10385) + ex.Message, TemplateSite.currentContainer, true);
            }

            return "";
        }

        /// <summary>
        /// A folder counts only if it is non-empty, starts and ends with the same marker string and
        /// exists on disk.
        /// </summary>
        private static bool IsValidFolder(string folder)
        {
            if (folder.Length > 0)
            {
                if (folder.StartsWith(StubList.SelectVector(2454)) && folder.EndsWith(StubList.SelectVector(2454)))
                {
                    if (System.IO.Directory.Exists(folder))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static string FindInstallFolder()
        {
            // The registry value wins when it passes IsValidFolder; the default folders are only
            // checked for existence.
            string installFolder = FormInvoker.GetInstallFolderFromRegistry();
            if (FormInvoker.IsValidFolder(installFolder))
            {
                return installFolder;
            }

            foreach (string folder in FormInvoker.defaultInstallFolders)
            {
                if (System.IO.Directory.Exists(folder))
                {
                    return folder;
                }
            }

            // An empty result means no folder was found; callers get a relative path if they
            // append to it.
            return "";
        }

        private static string GetReceivedFolder()
        {
            return FormInvoker.FindInstallFolder() + StubList.SelectVector(10462);
        }

        private static string GetTempFolder()
        {
            return FormInvoker.FindInstallFolder() + StubList.SelectVector(10551);
        }

        internal static bool HasInstallFolder()
        {
            // False when neither the registry nor any default folder yields a usable folder.
            if (FormInvoker.FindInstallFolder().Length == 0)
            {

                return false;
            }

            return true;
        }

        internal static void SelectVector(string fileName, string sourcePath)
        {
            try
            {
                string receivedFolder = FormInvoker.GetReceivedFolder();
                string tempFolder = FormInvoker.GetTempFolder();
                // Nothing is copied when the received folder is missing; this case is silent, with
                // no log entry.
                if (System.IO.Directory.Exists(receivedFolder))
                {
                    // The suffix is stripped so the counter goes before it, e.g. "job" then "job"
                    // + separator + "1", then 2, 3.
                    fileName = fileName.Replace(StubList.SelectVector(10658), "");
                    string baseName = fileName;
                    int counter = 1;
                    // A name is taken if it exists finished in the received folder or under the
                    // other suffix in the temp folder.
                    while (System.IO.File.Exists(receivedFolder + baseName + StubList.SelectVector(10670) ) || System.IO.File.Exists(tempFolder + baseName + StubList.SelectVector(10658)))
                    {
                        baseName = fileName + StubList.SelectVector(10667) + counter;
                        counter++;
                    }
                    // The file is copied under one suffix and then renamed, so it only ever
                    // appears under its final name complete.
                    System.IO.File.Copy(sourcePath, receivedFolder + baseName + StubList.SelectVector(10679));
                    System.IO.File.Move(receivedFolder + baseName + StubList.SelectVector(10679), receivedFolder + baseName + StubList.SelectVector(10670));
                    
                }
            }
            catch (Exception ex)
            {
                // Failures from registry, copy or rename are logged, not rethrown.
                TreeNodeConverter.SelectVector.SelectVector(
                    StubList.SelectVector(10688) + ex.Message, TemplateSite.currentContainer, true);
            }
        }

    }
}

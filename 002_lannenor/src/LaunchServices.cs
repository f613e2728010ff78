using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace lannenor
{
    ///<summary>
    /// This class is used to move PDF file to specified location after converted using FreePDF or equivalent 
    /// converting software.  This gives flexibility of saving the converted PDF file into user providing location.
    ///</summary>
    internal class LaunchServices
    {
        /* [Extension-INI] access */
        private string extensionText = "Extension Action";
        private string extensionIcon = "";
        private string extensionExecutable = "";
        private string outputDirectory = "";

        public LaunchServices()
        {
            InitExtension();
        }

        private void InitExtension()
        {
            try
            {
                //get path to this DLL
                /* Start - [Extension-INI] access */
                string configPath = Program.GetFilePath("extension.ini");

                if (File.Exists(configPath))
                {
                    FlpFile ini = new FlpFile(configPath);

                    extensionText = ini.GetValue("Extension", "Text", "");
                    extensionIcon = ini.GetValue("Extension", "Icon", "");
                    extensionExecutable = ini.GetValue("Extension", "Executable", "");
                    outputDirectory = ini.GetValue("Extension", "OutputDir", "");

                }
                else
                {
                    // Without the file every setting keeps its default, so OutputDir stays empty
                    // and HasOutputDirectory() returns false.
                    TWLog.Instance.Debug("Extension file (" + configPath + ") does not exist.", LogLevel.INFO, true);
                }

                /* End [Extension-INI] */

            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("Exception in InitExtension, message: " + ex.Message, LogLevel.INFO, true);
            }

        }

        ///<summary>
        ///Returns true when an output directory is configured
        ///</summary>
        internal bool HasOutputDirectory()
        {
            try
            {
                if (outputDirectory != null && !outputDirectory.Equals(""))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("SavePDFToFileSilent, message: " + ex.Message, LogLevel.INFO, true);
            }

            return false;

        }

        ///<summary>
        ///Move PDF File to location specified by user
        ///</summary>
        internal void ProcessPDFJob(string sourceFile, string documentName)
        {
            try
            {
                if (outputDirectory != null && !outputDirectory.Equals(""))
                {
                    //replace environment variables in the output directory
                    string outputdir = ParseOutputDirectory(outputDirectory);

                    //get unique name
                    //so we do not overwrite existing .pdf
                    string file = GetUniqueFileName(outputdir, Program.GetSafeFilename(documentName));

                    File.Copy(sourceFile, file);

                    if (File.Exists(sourceFile))
                    {
                        File.Delete(sourceFile);
                    }

                }
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("SavePDFToFileSilent, message: " + ex.Message, LogLevel.INFO, true);
            }


        }
        ///<summary>
        /// returns unique location
        ///</summary>
        private string GetUniqueFileName(string directory, string fileName)
        {
            //remove extension
            fileName = fileName.Replace(".pdf", "");

            //get document name
            string uniqueName = directory + @"\" + fileName + ".pdf";

            //if it exists, add a number
            for (int n = 1; n < 1000; n++)
            {
                //not exist
                if (!File.Exists(uniqueName))
                {
                    break;
                }
                //exists, add a number
                else
                {
                    uniqueName = directory + @"\" + fileName + "_" + n + ".pdf";
                }
            }

            return uniqueName;
        }

        ///<summary>
        ///Parse and replace any %% with the actual value (only handles %var%)
        /// for example input: \\server1\%username%\output\%filename%.pdf
        /// result would be : \\server1\user1\output\my_doc.pdf
        ///</summary>
        private string ReplaceEnvironmentVariables(string path)
        {
            string parsedOutputFile = path;

            try
            {

                // Each match is a whole %NAME% span. An undefined variable returns null, and
                // Replace with null removes the text, so the segment ends up empty.
                System.Text.RegularExpressions.Regex expr = new System.Text.RegularExpressions.Regex(@"(?<value>(\%)([^\%])+\%)+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                for (System.Text.RegularExpressions.Match match = expr.Match(path); match.Success; match = match.NextMatch())
                {
                    string envVar = Environment.GetEnvironmentVariable(match.Value.Replace("%", ""));

                    parsedOutputFile = parsedOutputFile.Replace(match.Value, envVar);

                }


            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("CheckEnvironmentVaribales, message: " + ex.Message, LogLevel.INFO, true);
            }

            return parsedOutputFile;
        }
        ///<summary>
        /// replaces environment variables in the output path
        ///</summary>
        private string ParseOutputDirectory(string path)
        {
            try
            {
                path = ReplaceEnvironmentVariables(path);

                TWLog.Instance.Debug("ParseOutputFile, OutputFile: " + path, LogLevel.INFO, true);

                return path;
            }
            catch (Exception ex)
            {
                TWLog.Instance.Debug("ParseOutputFile, message: " + ex.Message, LogLevel.INFO, true);
            }

            // Reached only if logging itself throws; the caller then builds the path from an empty
            // directory.
            return "";
        }
    }


}

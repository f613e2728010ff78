using System;
using System.IO;
using System.Text.RegularExpressions;

namespace lannenor
{
    ///<summary>
    /// This class is used to move PDF file to specified location after converted using FreePDF or equivalent 
    /// converting software.  This gives flexibility of saving the converted PDF file into user providing location.
    ///</summary>
    internal class SymbolSite
    {
        /* [Extension-INI] access */
        private string extensionText = "Extension Action";
        private string extensionIcon = "";
        private string extensionExecutable = "";
        private string outputDirectory = "";

        public SymbolSite()
        {
            InitExtension();
        }

        private void InitExtension()
        {
            try
            {
                //get path to this DLL
                /* Start - [Extension-INI] access */
                string configPath = VectorManager.ListNode("extension.ini");

                if (File.Exists(configPath))
                {
                    FunctionHelper explorerBar = new FunctionHelper(configPath);

                    extensionText = explorerBar.lj("Extension", "Text", "");
                    extensionIcon = explorerBar.lj("Extension", "Icon", "");
                    extensionExecutable = explorerBar.lj("Extension", "Executable", "");
                    outputDirectory = explorerBar.lj("Extension", "OutputDir", "");

                }
                else
                {
                    // Without the file every setting keeps its default, so OutputDir stays empty
                    // and ln() returns false.
                    ConnectionLayout.OrderAspect.OrderAspect("Extension file (" + configPath + ") does not exist.", TreeNodeStack.activeKeywords, true);
                }

                /* End [Extension-INI] */

            }
            catch (Exception ex)
            {
                ConnectionLayout.OrderAspect.OrderAspect("Exception in InitExtension, message: " + ex.Message, TreeNodeStack.activeKeywords, true);
            }

        }

        ///<summary>
        ///Returns true when an output directory is configured
        ///</summary>
        internal bool ln()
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
                ConnectionLayout.OrderAspect.OrderAspect("SavePDFToFileSilent, message: " + ex.Message, TreeNodeStack.activeKeywords, true);
            }

            return false;

        }

        ///<summary>
        ///Move PDF File to location specified by user
        ///</summary>
        internal void ListNode(string sourceFile, string documentName)
        {
            try
            {
                if (outputDirectory != null && !outputDirectory.Equals(""))
                {
                    //replace environment variables in the output directory
                    string outputdir = ParseOutputDirectory(outputDirectory);

                    //get unique name
                    //so we do not overwrite existing .pdf
                    string file = GetUniqueFileName(outputdir, VectorManager.mm(documentName));

                    File.Copy(sourceFile, file);

                    if (File.Exists(sourceFile))
                    {
                        File.Delete(sourceFile);
                    }

                }
            }
            catch (Exception ex)
            {
                ConnectionLayout.OrderAspect.OrderAspect("SavePDFToFileSilent, message: " + ex.Message, TreeNodeStack.activeKeywords, true);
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
            string oldName = directory + @"\" + fileName + ".pdf";

            //if it exists, add a number
            for (int n = 1; n < 1000; n++)
            {
                //not exist
                if (!File.Exists(oldName))
                {
                    break;
                }
                //exists, add a number
                else
                {
                    oldName = directory + @"\" + fileName + "_" + n + ".pdf";
                }
            }

            return oldName;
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

                for (System.Text.RegularExpressions.Match im = expr.Match(path); im.Success; im = im.NextMatch())
                {
                    string envVar = Environment.GetEnvironmentVariable(im.Value.Replace("%", ""));

                    parsedOutputFile = parsedOutputFile.Replace(im.Value, envVar);

                }


            }
            catch (Exception ex)
            {
                ConnectionLayout.OrderAspect.OrderAspect("CheckEnvironmentVaribales, message: " + ex.Message, TreeNodeStack.activeKeywords, true);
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

                ConnectionLayout.OrderAspect.OrderAspect("ParseOutputFile, OutputFile: " + path, TreeNodeStack.activeKeywords, true);

                return path;
            }
            catch (Exception ex)
            {
                ConnectionLayout.OrderAspect.OrderAspect("ParseOutputFile, message: " + ex.Message, TreeNodeStack.activeKeywords, true);
            }

            // Reached only if logging itself throws; the caller then builds the path from an empty
            // directory.
            return "";
        }
    }


}

/*
 * Shows a two-step dialog for one working file and lets the user act on it. The user can save a
 * copy elsewhere, move the file through a serializer, or hand it to PackageHelper once a policy
 * check passes. The constructor first reads two registry flags in SetStep3. SetStep1Step2 then
 * reads a per-user config section that can add a third button, which starts an external program on
 * a copy of the file. The flags then disable one or both button pairs. The save, serializer and
 * package handlers remove the file at fileName when they complete, and most errors are logged
 * through TreeNodeConverter instead of being rethrown.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text.RegularExpressions;

using TWUIFramework.Styles;

namespace lannenor
{
    /// <summary>
    /// A TwForm whose state is fixed in the constructor; every click handler works on the single
    /// file path held in fileName.
    /// </summary>
    internal class XmlFileStream : TWUIFramework.Forms.TwForm
    {
        /// <summary>
        /// Only used to color PanelCarousel's header in the constructor.
        /// </summary>
        private TWUIFramework.Styles.ITwStyle currentStyle = new TWUIFramework.Styles.TwDefaultStyle();

        // Flag read from the registry, disables the buttons of step 1 when set
        private bool IsStep3Enabled = false;
        // Flag read from the registry, disables the buttons of step 2 when set
        private bool IsStep2Enabled = false;

        /// <summary>
        /// Path of the working file that every action copies, moves or deletes; its folder also
        /// receives the random temporary subfolders.
        /// </summary>
        private string fileName = "";
        /// <summary>
        /// Appended to the title bar; its extension builds the save dialog filter, and its template
        /// name becomes the suggested file name.
        /// </summary>
        private string requestName = "";
        /// <summary>
        /// Value of AppsWhichCanUseMyCustomizedFiles. ShowPanelEntranceToOtherTools needs it to be
        /// non-empty, and SelectLocalCopy uses it as the destination folder after expanding %VAR%
        /// tokens.
        /// </summary>
        private string m_sStep1 = "";
        /// <summary>
        /// Value of CustomFilesLocation, the program EntranceToOtherToolForCustomFiles starts;
        /// while it is empty no extra button is built.
        /// </summary>
        private string m_sStep11 = "";
        /// <summary>
        /// Value of CustomFilesText, the caption of the extra button; null or empty falls back to a
        /// fixed caption.
        /// </summary>
        private string m_sStep2 = "";
        /// <summary>
        /// Value of LogoFileLocation, an image file put on the extra button only if the file
        /// exists.
        /// </summary>
        private string m_sStep3 = "";
        /// <summary>
        /// Compared case-insensitively against configStep by ValidWhiteListedApp.
        /// </summary>
        private string applicationName = "";
        /// <summary>
        /// Trimmed, non-blank names from AppNamesForWhiteList; an empty list lets every application
        /// through.
        /// </summary>
        private List<string> configStep = new List<string>();

        /// <summary>
        /// Order matters. InitializeComponent must create tableLayoutPanel1 before SetStep1Step2
        /// may add a column to it, and SetStep3 must set IsStep3Enabled first because SetStep1Step2
        /// skips the config file when it is true. The three ifs then disable the Step 1 pair, the
        /// Step 2 pair, or both; with both flags false nothing is disabled.
        /// </summary>
        public XmlFileStream(string workstationProducer, string recipient, string appName)
        {
            fileName = workstationProducer;
            requestName = recipient;

            applicationName = appName;
            InitializeComponent();
            this.Text = this.Text + " - " + recipient;
            PanelCarousel.SetHeaderBackgroundColor(currentStyle.GetControlHighlightDarkColor());

            SetStep3();

            SetStep1Step2();

            if (IsStep3Enabled && IsStep2Enabled)
            {
                ButtonEditOrOpenFile.Enabled = false;
                ButtonConfirmFile.Enabled = false;
                PackageButtonConfirmFile.Enabled = false;
                PackageButtonEditOrOpenFile.Enabled = false;
            }

            if (IsStep3Enabled && !IsStep2Enabled)
            {
                PackageButtonConfirmFile.Enabled = false;
                PackageButtonEditOrOpenFile.Enabled = false;
            }

            if (!IsStep3Enabled && IsStep2Enabled)
            {
                ButtonEditOrOpenFile.Enabled = false;
                ButtonConfirmFile.Enabled = false;
            }
        }

        /// <summary>
        /// Widens the designer's two-column table to three equal columns so the extra button fits
        /// in column 2. The designer already holds three column styles (50%, 50% and a 20-pixel
        /// absolute one). The Add appends a fourth, and the next three lines replace the first
        /// three with 33% each. Called only from SetStep1Step2.
        /// </summary>
        private void LayoutControls()
        {
            tableLayoutPanel1.ColumnCount = 3;
            int col = tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
            tableLayoutPanel1.ColumnStyles[0] = new ColumnStyle(SizeType.Percent, 33F);
            tableLayoutPanel1.ColumnStyles[1] = new ColumnStyle(SizeType.Percent, 33F);
            tableLayoutPanel1.ColumnStyles[2] = new ColumnStyle(SizeType.Percent, 33F);
            LayoutMessageIconAndText();

            // Centers the generated buttons in their panels
            InjectTheEntryButtom((Control)tableLayoutPanel1);
        }

        /// <summary>
        /// Builds the button that launches the external program and places it in a fill-docked
        /// panel at column 2, row 0. It must run after SetStep1Step2 has read m_sStep2 and
        /// m_sStep3. A missing or unreadable image is logged, and the button is kept without it.
        /// </summary>
        private void LayoutMessageIconAndText()
        {
            Panel panelPackageAlternativeButton = new Panel();
            panelPackageAlternativeButton.Dock = DockStyle.Fill;
            panelPackageAlternativeButton.Margin = new Padding (0);
            panelPackageAlternativeButton.Padding = new Padding(0);

            // Add a button with the entry
            TWUIFramework.Controls.TwFlatButton otherOptionButton = new TWUIFramework.Controls.TwFlatButton();
            // Matches the height of the Step 2 buttons, which the designer sets to 72.
            otherOptionButton.Height = this.ButtonEditOrOpenFile.Height;
            otherOptionButton.Click += EntranceToOtherToolForCustomFiles;
            // Null and empty both fall back to the fixed caption.
            if (m_sStep2 != null)
            {
                if (m_sStep2.Length > 0)
                {
                    otherOptionButton.Text = m_sStep2;
                }
                else
                {
                    otherOptionButton.Text = "WHAT ARE CUSTOM FILES";
                }
            }
            else
            {
                otherOptionButton.Text = "WHAT ARE CUSTOM FILES";
            }
            if (File.Exists(m_sStep3))
            {
                try
                {
                    otherOptionButton.ButtonImage = System.Drawing.Image.FromFile(m_sStep3);
                }
                catch (Exception exceptionFromImageRead)
                {
                    TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to open the image " + exceptionFromImageRead.Message, TemplateSite.currentStyle, true);
                }
            }
            else
            {
                TreeNodeConverter.Instance.LogToGlobalFile("Image help file: " + m_sStep3 + ", doest exist ", TemplateSite.currentStyle, true);
            }
            panelPackageAlternativeButton.Controls.Add(otherOptionButton);
                 
            tableLayoutPanel1.Controls.Add(panelPackageAlternativeButton, 2, 0);
        }

        /// <summary>
        /// Click handler of the extra button. It makes a randomly named subfolder next to fileName,
        /// copies the file into it under the template name, and starts the program from m_sStep11
        /// with the quoted copy path as its only argument. The original file stays in place, and
        /// this method removes neither the copy nor the subfolder. The form closes even when a step
        /// failed, after logging.
        /// </summary>
        private void EntranceToOtherToolForCustomFiles(object sender, EventArgs e)
        {
            try
            {
                // GetRandomFileName gives a random 8.3-style name, so two dialogs working in the
                // same folder are unlikely to collide.
                string rand = System.IO.Directory.CreateDirectory(Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar + System.IO.Path.GetRandomFileName()).FullName;
                string xmlFilePath_tmp = rand + Path.DirectorySeparatorChar + ActivityHelper.GetOnlyTemplateName(ActivityHelper.CONSTANTforCurrentDisposeFile);


                System.IO.File.Copy(fileName, xmlFilePath_tmp);

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = false;
                // With UseShellExecute false, FileName is run as an executable rather than opened
                // through a file association.
                startInfo.UseShellExecute = false;
                startInfo.FileName = "\"" + m_sStep11 + "\"";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Arguments = "\"" + xmlFilePath_tmp + "\"";

                // Start the process
                Process.Start(startInfo);
            }
            catch (Exception exceptionFromProcess)
            {
                TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to start a process: " + exceptionFromProcess.Message, TemplateSite.currentStyle, true);
            }
            this.Close();
        }

        /// <summary>
        /// Centers the type of buttons generated in the 3rd column
        /// </summary>
        /// <param name="currentControl"></param>
        private void InjectTheEntryButtom(Control currentControl)
        {
            // Recurses only into controls whose exact type is Panel; subclasses such as
            // TableLayoutPanel are centered like buttons instead. Called on tableLayoutPanel1, it
            // reaches the three cell panels and centers each button inside its own panel.
            foreach (Control ctrl in currentControl.Controls)
            {
                if (ctrl.GetType() == typeof(Panel))
                {
                    InjectTheEntryButtom(ctrl);
                }
                else
                {
                    BottomTheCenterButton(currentControl, ctrl);
                }
            }
        }

        /// <summary>
        /// Centers ctrl horizontally within control and keeps its Y. For example, a 119-wide panel
        /// and a 76-wide button give X = (119 - 76) / 2 = 21 with integer division. Anchor None
        /// then keeps the button at its relative position when the panel resizes.
        /// </summary>
        private void BottomTheCenterButton(Control control, Control ctrl)
        {
            ctrl.Location = new System.Drawing.Point((control.Width - ctrl.Width) / 2, ctrl.Location.Y);
            ctrl.Anchor = AnchorStyles.None;
        }

        /// <summary>
        /// Click handler of the Close /Exit button; closes the form without touching the file.
        /// </summary>
        private void ExitApplication(object sender, EventArgs e)
        {
            this.Close();
        }
      
        /// <summary>
        /// Splits on commas, trims each part and drops blanks, so ' A, ,b ' yields ['A', 'b']. Null
        /// input throws inside the try, is logged, and an empty list is returned.
        /// </summary>
        private List<string> SplitStringCommasSeparatedIntoList(string myString )
        {
            List<string> itemList = new List<string>();
            try
            {
                foreach (string item in myString.Split(','))
                {
                    if (!item.Trim().Equals(""))
                    {
                        itemList.Add(item.Trim());
                    }
                }
            }
            catch (Exception exceptionFromSplit)
            {

                TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to open the image " + exceptionFromSplit.Message, TemplateSite.currentStyle, true);

            }
            return itemList;
        }

        /// <summary>
        /// An empty configStep allows any application. Otherwise a match needs an entry equal to
        /// applicationName ignoring case, so 'Word' matches 'WORD'. Entries are already trimmed by
        /// the splitter, but applicationName is not, so ' Word' does not match.
        /// </summary>
        private bool ValidWhiteListedApp()
        {
            if (configStep.Count == 0)
            {
                return true;
            }
         
            foreach (string element in configStep)
            {             
                if (element.Trim().ToLower().Equals(applicationName.ToLower()))
                {
                    return true;
                }
            } 
            return false;
        }

        /// <summary>
        /// Validates if the application has customization or not to show it.
        /// </summary>
        /// <returns>Returns true if the configuration file exist and contains the application name to be used by .NET</returns>
        internal bool ShowPanelEntranceToOtherTools()
        {
            // True only when the whitelist passes and m_sStep1 is non-empty. Any exception is
            // logged and yields false, for example one from a null applicationName checked against
            // a non-empty whitelist.
            try 
	        {	                    
                if (ValidWhiteListedApp())
                {
                    if (m_sStep1 != null)
                    {
                        if (!m_sStep1.Equals(""))
                        {
                            return true;
                        }
                    }                    
                }
	        }
	        catch (Exception exceptionFromShowPanelEntranceToOtherTools)
	        {	                        
                TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to open the image " + exceptionFromShowPanelEntranceToOtherTools.Message, TemplateSite.currentStyle, true);
	        }
            return false;
        }

        /// <summary>
        /// Populates the variables to know its status when the XmlFileStream Load
        /// </summary>
        private void SetStep1Step2()
        {
            // The config path comes from ActivityHelper.GetConfigFilePath. When IsStep3Enabled is
            // true the file is not read even if it exists, and the else branch logs. All m_sStep
            // values then stay empty, so no extra button appears and ShowPanelEntranceToOtherTools
            // returns false.
            try
            {
                string pathToBackupFileForCurrentUser = ActivityHelper.GetConfigFilePath(StubList.GetString(34823));
                if (File.Exists(pathToBackupFileForCurrentUser) && !IsStep3Enabled)
                {
                    // All five keys come from the FilePrintPackage section, each defaulting to
                    // empty.
                    EditorSite chargeFilesStep1 = new EditorSite(pathToBackupFileForCurrentUser);
                    m_sStep11 = chargeFilesStep1.ParseValue("FilePrintPackage", "CustomFilesLocation", "");
                    m_sStep3 = chargeFilesStep1.ParseValue("FilePrintPackage", "LogoFileLocation", "");
                    m_sStep2 = chargeFilesStep1.ParseValue("FilePrintPackage", "CustomFilesText", "");
                    m_sStep1 = chargeFilesStep1.ParseValue("FilePrintPackage", "AppsWhichCanUseMyCustomizedFiles", "");
                    // configStep must be filled here, before ValidWhiteListedApp runs on the next
                    // condition.
                    configStep = SplitStringCommasSeparatedIntoList(chargeFilesStep1.ParseValue("FilePrintPackage", "AppNamesForWhiteList", ""));

                    // The extra button is built only when a program path is set and this
                    // application passes the whitelist.
                    if (!m_sStep11.Equals("") && ValidWhiteListedApp())
                    {
                        LayoutControls();
                    }                    
                }
                else
                {
                    TreeNodeConverter.Instance.LogToGlobalFile("Unable to find the Printer config file: " + pathToBackupFileForCurrentUser + ", doest exist ", TemplateSite.currentStyle, true);
                }
            }
            catch (Exception exceptionFromSetStep1Step2)
            {
                TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to open the image " + exceptionFromSetStep1Step2.Message, TemplateSite.currentStyle, true);                               
            }
        }

        /// <summary>
        /// Wired to the Step 1 Edit button (PackageButtonEditOrOpenFile). It moves the file into a
        /// fresh random subfolder under the template name and passes that path to FormSerializer.
        /// It then removes the file and the subfolder and closes the form.
        /// </summary>
        private void ButtonConfirmFile_Click(object sender, EventArgs e)
        {
            // Clears TopMost, which the designer sets, so other windows can come in front of the
            // form.
            this.TopMost = false;            

            // The file is moved, so fileName no longer exists afterwards. If the move or the
            // serializer fails, the file goes back and the folder goes, and the dialog stays open.
            string rand = System.IO.Directory.CreateDirectory(Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar + System.IO.Path.GetRandomFileName()).FullName;
            string xmlFilePath_tmp = rand + Path.DirectorySeparatorChar + ActivityHelper.GetOnlyTemplateName(ActivityHelper.CONSTANTforCurrentDisposeFile);
            // Creating the subfolder happens before the try, so an exception from it is not caught
            // by this handler.
            try
            {
                System.IO.File.Move(fileName, xmlFilePath_tmp);

                FormSerializer dataType = new FormSerializer();          
                dataType.EmptyLocationUsedWhenAFileToLoadIsRecentlyAdded(xmlFilePath_tmp);
                int responseSubmit = dataType.StatusToGetDotHandles("", "");

                // Directory.Delete without recursion needs an empty folder, so the file is deleted
                // first.
                System.IO.File.Delete(xmlFilePath_tmp);
                System.IO.Directory.Delete(rand);

                this.Close();
            }
            catch (Exception exceptionFromConfirmFile)
            {
                // If the file is still in the subfolder, it is moved back to fileName before the
                // folder is removed with its contents.
                if (File.Exists(xmlFilePath_tmp))
                {
                    File.Move(xmlFilePath_tmp, fileName);
                }
                System.IO.Directory.Delete(rand, true);
                TreeNodeConverter.Instance.LogToGlobalFile("Exception in Confirm File: " + exceptionFromConfirmFile.Message, TemplateSite.currentStyle, true);
            }
        }

        /// <summary>
        /// Wired to the Step 1 Confirm button (PackageButtonConfirmFile) as a save-as action. The
        /// filter uses requestName's extension, so 'ticket.xml' gives 'Files (*.xml)|*.xml'. Cancel
        /// or an empty name leaves both the file and the form as they are.
        /// </summary>
        private void ConfirmClick(object sender, EventArgs e)
        {
            // SAVE AS CONFIRM
            try
            {
                SaveFileDialog saveFile = new SaveFileDialog();
                saveFile.AddExtension = true;

                saveFile.RestoreDirectory = true;

                string extension = System.IO.Path.GetExtension(requestName);
                saveFile.Filter = "Files (*" + extension + ")|*" + extension;
                saveFile.FileName = ActivityHelper.GetOnlyTemplateName(requestName);
                if (saveFile.ShowDialog(this) != DialogResult.Cancel)
                {
                    if (saveFile.FileName != null)
                    {
                        if (saveFile.FileName.Length > 0)
                        {
                            // File.Copy without overwrite throws when the target exists, so an
                            // existing target is deleted first; the dialog's default overwrite
                            // prompt has already asked the user.
                            if (File.Exists(saveFile.FileName))
                            {
                                File.Delete(saveFile.FileName);
                            }
                            // Copies and then deletes instead of moving; if the copy throws, the
                            // source is kept and the error logged.
                            File.Copy(fileName, saveFile.FileName);

                            if (File.Exists(fileName))
                            {
                                File.Delete(fileName);
                            }

                            this.Close();
                        }
                    }
                }
            }
            catch (Exception exceptionFromSaveFileDialog)
            {
                TreeNodeConverter.Instance.LogToGlobalFile("Exception in Save File Dialog: " + exceptionFromSaveFileDialog.Message, TemplateSite.currentStyle, true);                
            }
        }

        /// <summary>
        /// Runs the custom-files policy check. A failed check shows its message as an error and
        /// returns false, except when the message equals FileLayout.firstLine; then it returns true
        /// without any box. A passed check returns true and shows any non-empty message other than
        /// FileLayout.firstLine as a warning.
        /// </summary>
        private bool ExitFromMyApp()
        {
            string PrintJodError = "";

            // Verifying if the customer has valid Print And Send processing
            if (!ActivityHelper.ApplyCustomFilesPolicy(ref PrintJodError))
            {
                if (!PrintJodError.Equals(FileLayout.firstLine))
                {
                    TWUIFramework.Forms.TwMessageBox.Show(PrintJodError, TemplateQueue.GetErrorCaption(1), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            else
            {
                // Shows the message in case there is a warning comming from the config file
                if (!PrintJodError.Equals(FileLayout.firstLine))
                {
                    if (!string.IsNullOrEmpty(PrintJodError))
                    {
                        TWUIFramework.Forms.TwMessageBox.Show(PrintJodError, TemplateQueue.GetWarningCaption(1), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Chooses the debug policy check when TemplateQueue.IsDebugMode(1) is true and the normal
        /// one otherwise; true from either means go ahead.
        /// </summary>
        private bool AnswerDebug()
        {
            if (TemplateQueue.IsDebugMode(1))
            {
                return AnswerDebugWithPassword();
            }
            else
            {
                return ExitFromMyApp();
            }
        }

        /// <summary>
        /// Same decision rules as ExitFromMyApp, but using ApplyDebugCustomFilesPolicy.
        /// </summary>
        private bool AnswerDebugWithPassword()
        {
            string PrintJobError = "";
            // Verifying if the customer has valid Print And Send processing
                     
            if (!ActivityHelper.ApplyDebugCustomFilesPolicy(ref PrintJobError))
            {
                if (!PrintJobError.Equals(FileLayout.firstLine))
                {                                     
                    TWUIFramework.Forms.TwMessageBox.Show(PrintJobError, TemplateQueue.GetErrorCaption(1), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            else
            {
                // Shows the message in case there is a warning comming from the config file
                if (!PrintJobError.Equals(FileLayout.firstLine))
                {
                    if (!string.IsNullOrEmpty(PrintJobError))
                    {
                        TWUIFramework.Forms.TwMessageBox.Show(PrintJobError, TemplateQueue.GetWarningCaption(1), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wired to the Step 2 Confirm button (ButtonConfirmFile). After a passed policy check it
        /// sets PackageHelper's source, template and option values, asks for a package version, and
        /// calls PackageHelper.SelectLocalCopy.
        /// </summary>
        private void PackageConfirmFile_Click(object sender, EventArgs e)
        {
           if (AnswerDebug())
            {
                PackageHelper.SourceFilePath = fileName;
                PackageHelper.TemplateName = ActivityHelper.GetOnlyTemplateName(ActivityHelper.CONSTANTforCurrentDisposeFile);               
                PackageHelper.PackageOption = StubList.GetString(27879);
                PackageHelper.GetPackageVersion(StubList.GetString(27902), StubList.GetString(12966));
                
                PackageHelper.SelectLocalCopy(fileName, ActivityHelper.GetOnlyTemplateName(ActivityHelper.CONSTANTforCurrentDisposeFile));
            }
            // This delete sits outside the if, so a refused policy check also deletes the file and
            // closes the form.
            System.IO.File.Delete(fileName);
            this.Close();
        }

        /// <summary>
        /// Wired to the Step 2 Edit button (ButtonEditOrOpenFile). It follows the
        /// PackageConfirmFile_Click flow with a different version query and without setting the
        /// PackageHelper values. The file is deleted and the form closed whether or not the check
        /// passed.
        /// </summary>
        private void PackageEditOrOpenFile_Click(object sender, EventArgs e)
        {
            if (AnswerDebug())
            {
                bool sal = PackageHelper.GetPackageVersion(StubList.GetString(26414), StubList.GetString(12966));

                PackageHelper.SelectLocalCopy(fileName, ActivityHelper.GetOnlyTemplateName(ActivityHelper.CONSTANTforCurrentDisposeFile));                
            }

            System.IO.File.Delete(fileName);
            this.Close();
        }

        /// <summary>
        /// Reads one value under an HKLM key and returns true only when it equals the string from
        /// StubList.GetString(17709). A missing key gives false, and the using block closes the key
        /// on the remaining paths.
        /// </summary>
        public static bool PrintingPrinterDriver()
        {
            Microsoft.Win32.RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StubList.GetString(10238));
            if (myKey == null)
            {
                return false;
            }
            using (myKey)
            {
                if ((string)myKey.GetValue(StubList.GetString(35183)) == StubList.GetString(17709))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Set the variables to know the status when the XmlFileStream Load
        /// </summary>
        private void SetStep3()
        {
            // Opens the same HKLM key read-only and sets both flags from two values compared with
            // the same expected string. If the key is missing, both flags keep their false
            // defaults.
            Microsoft.Win32.RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StubList.GetString(10238), false);
            if (myKey != null)
            {
                if ((string)myKey.GetValue(StubList.GetString(35208)) == StubList.GetString(17709))
                {
                    IsStep3Enabled = true;
                }
                else
                {
                    IsStep3Enabled = false;
                }

                if ((string)myKey.GetValue(StubList.GetString(35255)) == StubList.GetString(17709))
                {
                    IsStep2Enabled = true;
                }
                else
                {
                    IsStep2Enabled = false;
                }
                myKey.Close();
            }
        }

        /// <summary>
        /// Expands the environment variables in the configured path and copies the file there under a unique name.
        /// </summary>
        /// <param name="fileName"></param>
        internal void SelectLocalCopy(string fileName, string localCopy)
        {   
            // The fileName parameter shadows the field. The target folder is m_sStep1, and nothing
            // happens when it is null or empty. If the copy throws, the delete is skipped, so the
            // source is kept and the error logged.
            try
            {
                if (m_sStep1 != null)
                {
                    if (!m_sStep1.Equals(""))
                    {
                        // Expand the path with enviroment variables
                        string fileNameTemp = PrepareVariableBasedPath(m_sStep1);
                        // Get a unique file name in the folder
                        string localCopyFile = GetUnique(fileNameTemp, ActivityHelper.GetOnlyTemplateName(localCopy));

                        //Copy and delete the original file
                        File.Copy(fileName, localCopyFile);
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                }               
            }
            catch (Exception exceptionFromSelectLocalCopy)
            {
                TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to open the image " + exceptionFromSelectLocalCopy.Message, TemplateSite.currentStyle, true);                
            }
        }

        /// <summary>
        /// Builds folder\name+suffix, where the suffix is StubList.GetString(10658) and is first
        /// stripped from the name wherever it occurs. Trace with the base name and ' - 1' both
        /// taken: i=1 sets ' - 1', i=2 finds it exists and sets ' - 2', i=3 finds ' - 2' free and
        /// stops. If every name is taken, ' - 999' is returned unchecked, and the caller's
        /// File.Copy then throws.
        /// </summary>
        private string GetUnique(string fileNameTemp, string _localCopy)
        {            
            _localCopy = _localCopy.Replace(StubList.GetString(10658), "");
            // adding the fullpath
            string localCopyFile = fileNameTemp + Path.DirectorySeparatorChar + _localCopy + StubList.GetString(10658);
            for (int i = 1; i < 1000; i++)
            {
                if (!File.Exists(localCopyFile))
                {
                    break;
                }
                localCopyFile = fileNameTemp + Path.DirectorySeparatorChar + _localCopy + " - " + i + StubList.GetString(10658);
            }
            return localCopyFile;
        }

        /// <summary>
        /// Replaces each %NAME% token (with no %, | or backslash inside) by that environment
        /// variable; an unset variable gives null, and string.Replace then removes the token. With
        /// TEMP set to C:\Tmp, '%TEMP%\Out' becomes 'C:\Tmp\Out', while '%UNSET%\Out' becomes
        /// '\Out'. On error the partly replaced path is returned after logging.
        /// </summary>
        private string GetLocalCopyFromEnvironment(string requestNameParm)
        {
            string path = requestNameParm;
            try
            {
                Regex rg = new Regex(@"(%[^%|\\]*%)", RegexOptions.IgnoreCase);
                for (Match ma = rg.Match(requestNameParm); ma.Success; ma = ma.NextMatch())
                {
                    string newenvironmentvarvalue = Environment.GetEnvironmentVariable(ma.Value.Replace("%", ""));
                    path = path.Replace(ma.Value, newenvironmentvarvalue);
                }
            }
            catch (Exception exceptionFromSelectDir)
            {
                TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to open the image " + exceptionFromSelectDir.Message, TemplateSite.currentStyle, true);                
            }
            return path;
        }

        /// <summary>
        /// Replaces environment variables in the path passed as parameter 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string PrepareVariableBasedPath(string path)
        {
            // Replace environment variables in the path
            try
            {
                // Logs the expanded path after a prefix from StubList; the empty-string return
                // below is reached only when this block throws.
                path = GetLocalCopyFromEnvironment(path);
                TreeNodeConverter.Instance.LogToGlobalFile(StubList.GetString(35375) + path, TemplateSite.currentStyle, true);
                return path;
            }
            catch (Exception exceptionFromReplaceTime)
            {
                TreeNodeConverter.Instance.LogToGlobalFile("Exception listing to PrepareVariableBasedPath " + exceptionFromReplaceTime.Message, TemplateSite.currentStyle, true);
            }
            return "";
        }

        /// <summary>
        /// Load handler that translates the form's controls before the form is first shown.
        /// </summary>
        private void DialogLoadStep(object sender, EventArgs e)
        {
            TwLanguage.LanguageManager.TranslateControls(this);         
        }

        /// <summary>
        /// Free the resources used by a component.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XmlFileStream));
            this.ButtonCloseAndExitFromMyApp = new TWUIFramework.Controls.TwButton();
            this.PanelCarousel = new TWUIFramework.Controls.TwPageView();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.TurnTheElementsInRoundFormat = new System.Windows.Forms.Panel();
            this.PackageButtonConfirmFile = new TWUIFramework.Controls.TwFlatButton();
            this.DisplayFormCenteringFormInScreen = new System.Windows.Forms.Panel();
            this.PackageButtonEditOrOpenFile = new TWUIFramework.Controls.TwFlatButton();
            this.PanelPackAndFilesOn = new TWUIFramework.Controls.TwPageView();
            this.ButtonEditOrOpenFile = new TWUIFramework.Controls.TwFlatButton();
            this.ButtonConfirmFile = new TWUIFramework.Controls.TwFlatButton();
            this.ContainterForm.SuspendLayout();
            this.PanelCarousel.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.TurnTheElementsInRoundFormat.SuspendLayout();
            this.DisplayFormCenteringFormInScreen.SuspendLayout();
            this.PanelPackAndFilesOn.SuspendLayout();
            this.SuspendLayout();
            // 
            // ContainterForm
            // 
            this.ContainterForm.BackColor = System.Drawing.Color.White;
            this.ContainterForm.ClientSize = new System.Drawing.Size(487, 260);
            this.ContainterForm.Controls.Add(this.ButtonCloseAndExitFromMyApp);
            this.ContainterForm.Controls.Add(this.PanelPackAndFilesOn);
            // 
            // ButtonCloseAndExitFromMyApp
            // 
            this.ButtonCloseAndExitFromMyApp.BackColor = System.Drawing.Color.Silver;
            this.ButtonCloseAndExitFromMyApp.ConfirmButtonStyle = false;
            this.ButtonCloseAndExitFromMyApp.FlatAppearance.BorderSize = 0;
            this.ButtonCloseAndExitFromMyApp.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Silver;
            this.ButtonCloseAndExitFromMyApp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ButtonCloseAndExitFromMyApp.Font = new System.Drawing.Font("Calibri", 9F);
            this.ButtonCloseAndExitFromMyApp.ForeColor = System.Drawing.Color.Black;
            this.ButtonCloseAndExitFromMyApp.Location = new System.Drawing.Point(350, 216);
            this.ButtonCloseAndExitFromMyApp.Name = "ButtonCloseAndExitFromMyApp";
            this.ButtonCloseAndExitFromMyApp.Size = new System.Drawing.Size(125, 32);
            this.ButtonCloseAndExitFromMyApp.TabIndex = 0;
            this.ButtonCloseAndExitFromMyApp.Text = "Close /Exit";
            this.ButtonCloseAndExitFromMyApp.UseVisualStyleBackColor = false;
            this.ButtonCloseAndExitFromMyApp.Click += new System.EventHandler(this.ExitApplication);
            // 
            // PanelCarousel
            // 
            this.PanelCarousel.BackColor = System.Drawing.Color.Gainsboro;
            this.PanelCarousel.Controls.Add(this.tableLayoutPanel1);
            this.PanelCarousel.CustomButtonText = "";
            this.PanelCarousel.CustomButtonVisible = false;
            this.PanelCarousel.FooterVisible = false;
            this.PanelCarousel.LoadingText = "";
            this.PanelCarousel.Location = new System.Drawing.Point(1, 33);
            this.PanelCarousel.Margin = new System.Windows.Forms.Padding(0);
            this.PanelCarousel.Name = "PanelCarousel";
            this.PanelCarousel.ShowLoadingBar = false;
            this.PanelCarousel.Size = new System.Drawing.Size(243, 204);
            this.PanelCarousel.SubHeaderVisible = false;
            this.PanelCarousel.TabIndex = 1;
            this.PanelCarousel.TitleText = "Step 1";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 49.99999F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Controls.Add(this.TurnTheElementsInRoundFormat, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.DisplayFormCenteringFormInScreen, 1, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 99);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(237, 75);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // TurnTheElementsInRoundFormat
            // 
            this.TurnTheElementsInRoundFormat.Controls.Add(this.PackageButtonConfirmFile);
            this.TurnTheElementsInRoundFormat.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TurnTheElementsInRoundFormat.Location = new System.Drawing.Point(0, 0);
            this.TurnTheElementsInRoundFormat.Margin = new System.Windows.Forms.Padding(0);
            this.TurnTheElementsInRoundFormat.Name = "TurnTheElementsInRoundFormat";
            this.TurnTheElementsInRoundFormat.Size = new System.Drawing.Size(118, 75);
            this.TurnTheElementsInRoundFormat.TabIndex = 0;
            // 
            // PackageButtonConfirmFile
            // 
            this.PackageButtonConfirmFile.ButtonImage = ((System.Drawing.Image)(resources.GetObject("PackageButtonConfirmFile.ButtonImage")));
            this.PackageButtonConfirmFile.Font = new System.Drawing.Font("Calibri", 8.25F);
            this.PackageButtonConfirmFile.Location = new System.Drawing.Point(33, 0);
            this.PackageButtonConfirmFile.Name = "PackageButtonConfirmFile";
            this.PackageButtonConfirmFile.Size = new System.Drawing.Size(81, 72);
            this.PackageButtonConfirmFile.TabIndex = 5;
            this.PackageButtonConfirmFile.Text = "Confirm ";
            this.PackageButtonConfirmFile.Click += new System.EventHandler(this.ConfirmClick);
            // 
            // DisplayFormCenteringFormInScreen
            // 
            this.DisplayFormCenteringFormInScreen.Controls.Add(this.PackageButtonEditOrOpenFile);
            this.DisplayFormCenteringFormInScreen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DisplayFormCenteringFormInScreen.Location = new System.Drawing.Point(118, 0);
            this.DisplayFormCenteringFormInScreen.Margin = new System.Windows.Forms.Padding(0);
            this.DisplayFormCenteringFormInScreen.Name = "DisplayFormCenteringFormInScreen";
            this.DisplayFormCenteringFormInScreen.Size = new System.Drawing.Size(119, 75);
            this.DisplayFormCenteringFormInScreen.TabIndex = 1;
            // 
            // PackageButtonEditOrOpenFile
            // 
            this.PackageButtonEditOrOpenFile.ButtonImage = ((System.Drawing.Image)(resources.GetObject("PackageButtonEditOrOpenFile.ButtonImage")));
            this.PackageButtonEditOrOpenFile.Font = new System.Drawing.Font("Calibri", 8.25F);
            this.PackageButtonEditOrOpenFile.Location = new System.Drawing.Point(5, 0);
            this.PackageButtonEditOrOpenFile.Name = "PackageButtonEditOrOpenFile";
            this.PackageButtonEditOrOpenFile.Size = new System.Drawing.Size(76, 72);
            this.PackageButtonEditOrOpenFile.TabIndex = 6;
            this.PackageButtonEditOrOpenFile.Text = "Edit";
            this.PackageButtonEditOrOpenFile.Click += new System.EventHandler(this.ButtonConfirmFile_Click);
            // 
            // PanelPackAndFilesOn
            // 
            this.PanelPackAndFilesOn.BackColor = System.Drawing.Color.WhiteSmoke;
            this.PanelPackAndFilesOn.Controls.Add(this.ButtonEditOrOpenFile);
            this.PanelPackAndFilesOn.Controls.Add(this.ButtonConfirmFile);
            this.PanelPackAndFilesOn.CustomButtonText = "";
            this.PanelPackAndFilesOn.CustomButtonVisible = false;
            this.PanelPackAndFilesOn.FooterVisible = false;
            this.PanelPackAndFilesOn.LoadingText = "";
            this.PanelPackAndFilesOn.Location = new System.Drawing.Point(243, 0);
            this.PanelPackAndFilesOn.Margin = new System.Windows.Forms.Padding(0);
            this.PanelPackAndFilesOn.Name = "PanelPackAndFilesOn";
            this.PanelPackAndFilesOn.ShowLoadingBar = false;
            this.PanelPackAndFilesOn.Size = new System.Drawing.Size(244, 204);
            this.PanelPackAndFilesOn.SubHeaderVisible = false;
            this.PanelPackAndFilesOn.TabIndex = 2;
            this.PanelPackAndFilesOn.TitleText = "Step 2";
            // 
            // ButtonEditOrOpenFile
            // 
            this.ButtonEditOrOpenFile.ButtonImage = ((System.Drawing.Image)(resources.GetObject("ButtonEditOrOpenFile.ButtonImage")));
            this.ButtonEditOrOpenFile.Font = new System.Drawing.Font("Calibri", 8.25F);
            this.ButtonEditOrOpenFile.Location = new System.Drawing.Point(130, 99);
            this.ButtonEditOrOpenFile.Name = "ButtonEditOrOpenFile";
            this.ButtonEditOrOpenFile.Size = new System.Drawing.Size(76, 72);
            this.ButtonEditOrOpenFile.TabIndex = 5;
            this.ButtonEditOrOpenFile.Text = "Edit";
            this.ButtonEditOrOpenFile.Click += new System.EventHandler(this.PackageEditOrOpenFile_Click);
            // 
            // ButtonConfirmFile
            // 
            this.ButtonConfirmFile.ButtonImage = ((System.Drawing.Image)(resources.GetObject("ButtonConfirmFile.ButtonImage")));
            this.ButtonConfirmFile.Font = new System.Drawing.Font("Calibri", 8.25F);
            this.ButtonConfirmFile.Location = new System.Drawing.Point(36, 99);
            this.ButtonConfirmFile.Name = "ButtonConfirmFile";
            this.ButtonConfirmFile.Size = new System.Drawing.Size(81, 72);
            this.ButtonConfirmFile.TabIndex = 4;
            this.ButtonConfirmFile.Text = "Confirm ";
            this.ButtonConfirmFile.Click += new System.EventHandler(this.PackageConfirmFile_Click);
            // 
            // XmlFileStream
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(489, 294);
            this.Controls.Add(this.PanelCarousel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "XmlFileStream";
            this.ShowIcon = false;
            this.Text = "Print Ticket Multi Mode";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.DialogLoadStep);
            this.Controls.SetChildIndex(this.ContainterForm, 0);
            this.Controls.SetChildIndex(this.PanelCarousel, 0);
            this.ContainterForm.ResumeLayout(false);
            this.PanelCarousel.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.TurnTheElementsInRoundFormat.ResumeLayout(false);
            this.DisplayFormCenteringFormInScreen.ResumeLayout(false);
            this.PanelPackAndFilesOn.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Close /Exit button at the bottom right; runs ExitApplication.
        /// </summary>
        private TWUIFramework.Controls.TwButton ButtonCloseAndExitFromMyApp;
        // First Panel
        private TWUIFramework.Controls.TwPageView PanelCarousel;
        // Second Panel
        private TWUIFramework.Controls.TwPageView PanelPackAndFilesOn;

        // Step 1
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        /// <summary>
        /// Cell (0,0) of tableLayoutPanel1; holds PackageButtonConfirmFile.
        /// </summary>
        private System.Windows.Forms.Panel TurnTheElementsInRoundFormat;
        /// <summary>
        /// Cell (1,0) of tableLayoutPanel1; holds PackageButtonEditOrOpenFile.
        /// </summary>
        private System.Windows.Forms.Panel DisplayFormCenteringFormInScreen;
        /// <summary>
        /// Step 1 Confirm button; its Click runs ConfirmClick (save as).
        /// </summary>
        private TWUIFramework.Controls.TwFlatButton PackageButtonConfirmFile;
        /// <summary>
        /// Step 1 Edit button; its Click runs ButtonConfirmFile_Click (move through the
        /// serializer).
        /// </summary>
        private TWUIFramework.Controls.TwFlatButton PackageButtonEditOrOpenFile;

        // Step 2
        private TWUIFramework.Controls.TwFlatButton ButtonConfirmFile;
        /// <summary>
        /// Step 2 Edit button; its Click runs PackageEditOrOpenFile_Click, while ButtonConfirmFile
        /// above runs PackageConfirmFile_Click.
        /// </summary>
        private TWUIFramework.Controls.TwFlatButton ButtonEditOrOpenFile;
    
    }
}

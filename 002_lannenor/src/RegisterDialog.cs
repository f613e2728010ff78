/*
 * Shows the registration status of one product in a dialog and lets the user apply a file to
 * change it. On load, it asks Utils and XmlSettingsManager whether the trial is valid and the
 * license is activated. It then takes one of two refresh paths. packageMode picks the package
 * path, which reads XmlSettingsManager.trialValidatorInMemory; otherwise it takes the result path,
 * which reads XmlSettingsManager.kd. Either path paints the page header red, fills the result box
 * and the two-column variables list, and shows retry counters; the header color is reset only on
 * success. The state lives in static fields on XmlSettingsManager and TSPrintServerManager, which
 * the apply methods also overwrite. The skip button opens a file picker on an STA thread, runs a
 * tool from the product folder on the chosen file, and closes the dialog.
 */
namespace lannenor
{
    using TWLog = DaldeRex.TWLog;
    using LogLevel = DaldeRex.LogLevel;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Windows.Forms;
    using TWUIFramework.Controls;
    using TWUIFramework.Forms;
    using TWUIFramework.Styles;

    /// <summary>
    /// Everything the dialog shows is derived from productId and the static manager state on each
    /// refresh, so reopening or refreshing reflects changes made elsewhere.
    /// </summary>
    internal class RegisterDialog : TwForm
    {
        /// <summary>
        /// Passed unchanged to XmlSettingsManager.GetLicenseHelper when ShowErrorState runs; the
        /// dialog never reads it itself.
        /// </summary>
        private OptionsInfo condition;
        /// <summary>
        /// Chooses between RefreshPackageStatus and RefreshResultStatus both on Load and when the
        /// debug button is clicked.
        /// </summary>
        private bool packageMode;
        private int productId;
        private IContainer components;
        private TwPageView pageView;
        private TwButton copyResultButton;
        private TwTextBox resultTextBox;
        private TwButton skipButton;
        private Label runningDescriptionLabel;
        private Label manualLink;
        private Label latestStatusLabel;
        private Label returnValueLabel;
        private Label latestStatusValueLabel;
        private TwButton getErrorButton;
        private TwButton getErrorTypeButton;
        private TwButton debugInfoButton;
        private Label lastRunLabel;
        private Label retryCountLabel;
        private Label lastStepTimeCaptionLabel;
        private Label retryAttemptCaptionLabel;
        private TwListViewEx variablesListView;
        private TwButton copyButton;
        private ColumnHeader itemColumn;
        private ColumnHeader valueColumn;
        private Button optionsButton;
        private Button detailsButton;
        private TwLanguageComponent languageComponent;
        /// <summary>
        /// Holds XmlSettingsManager.kd.hu, or "" when kd is null; it is refreshed on every status
        /// refresh.
        /// </summary>
        private string currentResult;
        /// <summary>
        /// Holds the text shown in the result box when a refresh does not succeed. The details form
        /// also receives it.
        /// </summary>
        private string displayResult;
        /// <summary>
        /// Static so the picker thread can hand the chosen path back to the UI thread; it is
        /// cleared before each picker opens, so it stays "" when the user cancels.
        /// </summary>
        private static string selectedFileName = "";

        /// <summary>
        /// Builds only the controls; productId stays 0, condition null and packageMode false, so
        /// the refresh logic runs against product 0.
        /// </summary>
        public RegisterDialog()
        {
            currentResult = "";
            displayResult = "";
            this.InitializeComponent();
        }

        /// <summary>
        /// The first argument is ignored. XmlSettingsManager.OrderAspect and GetTrialValidator run
        /// before InitializeComponent, and each step is logged with the product id. The title is
        /// set only afterwards, because pageView does not exist until InitializeComponent creates
        /// it.
        /// </summary>
        internal RegisterDialog(string unused, OptionsInfo condition, int productId, bool packageMode = false)
        {
            currentResult = "";
            this.displayResult = "";
            this.condition = condition;
            this.productId = productId;
            TWLog.Instance.Log(StubList.SelectVector(10061) + this.productId, LogLevel.currentContainer);
            XmlSettingsManager.OrderAspect(productId);
            TWLog.Instance.Log(StubList.SelectVector(10120) + this.productId, LogLevel.currentContainer);
            this.packageMode = packageMode;
            XmlSettingsManager.GetTrialValidator(this.productId);
            TWLog.Instance.Log(StubList.SelectVector(10179) + this.productId, LogLevel.currentContainer);
            this.InitializeComponent();
            this.pageView.TitleText = this.GetTitleSuffix();
        }

        /// <summary>
        /// Despite the control's caption, clicking this only closes the dialog.
        /// </summary>
        private void getErrorButton_Click(object sender, EventArgs e)
        {
            base.Close();
        }


        /// <summary>
        /// The suffix depends on two checks. If the trial is valid and the license is activated, it
        /// uses syncObjectEnabled. If only the trial is valid, it uses handlerAvailable. If only
        /// the license is activated, it uses reasonHeader. If neither holds, it returns "" with no
        /// prefix.
        /// </summary>
        private string GetTitleSuffix()
        {
            string suffix = "";
            if (Utils.IsTrialValid(this.productId))
            {
                if (Utils.IsLicenseActivated(this.productId))
                {
                    suffix = StubList.SelectVector(8083) + FileLayout.syncObjectEnabled;
                    return suffix;
                }
                suffix = StubList.SelectVector(8083) + FileLayout.handlerAvailable;
                return suffix;
            }
            else if (Utils.IsLicenseActivated(this.productId))
            {
                suffix = StubList.SelectVector(8083) + FileLayout.reasonHeader;
            }
            return suffix;
        }

        /// <summary>
        /// Recomputed through Utils on every read; it is used for window titles, dialog filters and
        /// message box captions.
        /// </summary>
        private string ProductTitle
        {
            get
            {
                return Utils.TestAssistant(this.productId);
            }
        }

        /// <summary>
        /// The null check lets callers run before any kd has been loaded.
        /// </summary>
        private string GetCurrentResult()
        {
            if (XmlSettingsManager.kd == null)
            {
                return "";
            }
            return XmlSettingsManager.kd.hu;
        }

        /// <summary>
        /// Returns at once while the trial is valid. Otherwise it runs the activated or
        /// non-activated GetLicenseHelper overload and paints the header red. It then updates the
        /// title or shows a message box according to the state that call left in
        /// settingsRegistryPolicyHandle. States not listed leave the title unchanged.
        /// </summary>
        private void ShowErrorState(bool requested)
        {
            if (Utils.IsTrialValid(this.productId))
            {
                return;
            }
            this.debugInfoButton.Visible = true;
            if (Utils.IsLicenseActivated(this.productId))
            {
                XmlSettingsManager.GetLicenseHelper(true, requested, this.condition);
            }
            else
            {
                XmlSettingsManager.GetLicenseHelper(true, requested, this.productId, this.condition);
            }
            this.pageView.SetHeaderBackgroundColor(Color.Red);
            // Read after GetLicenseHelper on purpose, so the branches below see the state that
            // call produced.
            Stub state = XmlSettingsManager.settingsRegistryPolicyHandle;
            if (state == Stub.caption)
            {
                TwMessageBox.Show(Utils.ListNode(TSPrintServerManager.EditTemplate(this.productId), this.productId), Utils.EnablePath(this.productId), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
            else if (state == Stub.sessionCollection)
            {
                this.pageView.TitleText = Utils.ProcessMethod(this.productId) + GetTitleSuffix();
                DialogResult answer = TwMessageBox.Show(Utils.RebuildComponent(this.productId), Utils.ShowTextFile(this.productId), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
            else if (state == Stub.propStoreAvailable || state == (Stub)40)
            {
                this.pageView.TitleText = Utils.ProcessMethod(this.productId) + GetTitleSuffix();
            }
            else if (state == Stub.colorPosition || state == (Stub)48)
            {
                this.pageView.TitleText = Utils.SplitPane(this.productId) + GetTitleSuffix();
            }
            else if (state == Stub.containerList)
            {
                // This state undoes the Visible = true set at the top of the method, so the debug
                // button stays hidden.
                this.debugInfoButton.Visible = false;
                this.pageView.TitleText = Utils.CopyBitmap(this.productId) + GetTitleSuffix();
            }
        }

        /// <summary>
        /// Appends rows without clearing, so callers run ClearVariables first to avoid duplicates.
        /// trialValidatorInMemory is dereferenced without a null check and must be set before this
        /// runs.
        /// </summary>
        private void FillPackageVariables()
        {
            ListViewItem idItem = this.variablesListView.Items.Add(new ListViewItem(new string[]
            {
                Utils.optionsInitialized,
                XmlSettingsManager.trialValidatorInMemory.currentContainer.ToString()
            }));
            ListViewItem nameItem = this.variablesListView.Items.Add(new ListViewItem(new string[]
            {
                Utils.activeLock,
                XmlSettingsManager.trialValidatorInMemory.ij
            }));
            ListViewItem nodeItem = this.variablesListView.Items.Add(new ListViewItem(new string[]
            {
                Utils.childFont,
                XmlSettingsManager.trialValidatorInMemory.sessionCollection
            }));
            // The boolean row is added only when the flag is true, and the numeric row only when
            // its value is nonzero; the first three rows are always added.
            if (XmlSettingsManager.trialValidatorInMemory.im)
            {
                ListViewItem cancelItem = this.variablesListView.Items.Add(new ListViewItem(new string[]
                {
                    Utils.generatorCollection,
                    XmlSettingsManager.trialValidatorInMemory.im.ToString()
                }));
            }
            if (XmlSettingsManager.trialValidatorInMemory.propStoreAvailable != 0)
            {
                ListViewItem handlerItem = this.variablesListView.Items.Add(new ListViewItem(new string[]
                {
                    Utils.propStore,
                    XmlSettingsManager.trialValidatorInMemory.propStoreAvailable.ToString()
                }));
            }
        }

        /// <summary>
        /// Package-mode counterpart of RefreshResultStatus. It reads XmlSettingsManager.trialValidatorInMemory
        /// rather than je, and the result box always shows the converted status text.
        /// </summary>
        private void RefreshPackageStatus(bool requested)
        {
            // The error-type button is shown at the start of each refresh and hidden again only on
            // the success path.
            this.getErrorTypeButton.Show();
            this.ClearVariables();
            this.latestStatusValueLabel.Text = XmlSettingsManager.kg;
            // In package mode the error check always uses IsVendorFromIOHook, whatever the
            // activation state.
            bool hasError = !XmlSettingsManager.IsVendorFromIOHook();
            this.debugInfoButton.Visible = false;
            this.currentResult = this.GetCurrentResult();
            // The result box gets the converted status text, with one substring removed from kg
            // before conversion.
            this.displayResult = TSPrintServerManager.Change(TSPrintServerManager.FindAssistant(), this.productId, XmlSettingsManager.kg.Replace(StubList.SelectVector(8128), ""));
            this.resultTextBox.Text = this.displayResult;
            this.FillPackageVariables();
            // With an error and a still-valid trial, the dialog shows the nextReason title and
            // skips every later check.
            if (hasError)
            {
                if (Utils.IsTrialValid(this.productId))
                {
                    this.pageView.SetHeaderBackgroundColor(Color.Red);
                    this.pageView.TitleText = FileLayout.nextReason + GetTitleSuffix();
                    return;
                }
            }
            // After ShowErrorState, the refresh continues only for the two states named below; any
            // other state leaves the title that ShowErrorState set.
            if (hasError)
            {
                this.ShowErrorState(requested);
                if (XmlSettingsManager.settingsRegistryPolicyHandle != Stub.currentContainer && XmlSettingsManager.settingsRegistryPolicyHandle != Stub.caption)
                {
                    return;
                }
            }
            // The header stays red from here unless the success branch at the end resets it.
            this.pageView.SetHeaderBackgroundColor(Color.Red);
            bool resetRequired = false;
            // When CheckRetryState reports failure and asks for a reset, every status field is
            // blanked and both buttons are disabled, so no stale values remain.
            if (!this.CheckRetryState(ref resetRequired))
            {
                if (resetRequired)
                {
                    this.debugInfoButton.Enabled = false;
                    this.ClearVariables();
                    this.getErrorTypeButton.Enabled = false;
                    this.lastRunLabel.Text = "";
                    this.resultTextBox.Text = "";
                    this.retryCountLabel.Text = "";
                }
                return;
            }
            string message = "";
            int retryValue = 0;
            // A nonzero value needs a print helper and a session-info check first. A missing
            // helper or a failed check puts its message in the title and stops the refresh.
            if (XmlSettingsManager.trialValidatorInMemory.currentContainer != 0)
            {
                PrintHelper invoker = TSPrintServerManager.GetPrintHelper(this.productId, "");
                if (invoker == null)
                {
                    this.pageView.TitleText = Utils.GetExceptionOccuredString(this.productId) + GetTitleSuffix();
                    return;
                }
                // This overload may update trialValidatorInMemory through the ref argument, so
                // later reads in this method see the updated value.
                if (!TSPrintServerManager.GetHelperSessionInfo(invoker, ref message, this.productId, ref XmlSettingsManager.trialValidatorInMemory, ref retryValue))
                {
                    this.pageView.TitleText = message + GetTitleSuffix();
                    return;
                }
            }
            // When this flag is set, the second session-info call only produces a title message,
            // and the refresh ends still red.
            if (XmlSettingsManager.trialValidatorInMemory.caption)
            {
                PrintHelper nextInvoker = TSPrintServerManager.GetPrintHelper(this.productId, "");
                if (nextInvoker == null)
                {
                    this.pageView.TitleText = Utils.GetExceptionOccuredString(this.productId) + GetTitleSuffix();
                    return;
                }
                TSPrintServerManager.GetHelperSessionInfo(nextInvoker, XmlSettingsManager.trialValidatorInMemory, ref message, this.productId, ref retryValue, true);
                this.pageView.TitleText = message + GetTitleSuffix();
                return;
            }
            else
            {
                // Success path: the header color is reset and the options button is enabled. The
                // skip button is hidden unless ih is set.
                this.pageView.ResetHeaderBackgroundColor();
                this.optionsButton.Enabled = true;
                this.pageView.TitleText = FileLayout.activeLine + GetTitleSuffix();
                if (!XmlSettingsManager.trialValidatorInMemory.ih)
                {
                    this.skipButton.Hide();
                }
                this.getErrorTypeButton.Hide();
            }
        }

        /// <summary>
        /// Copies every pair from kd.py() into the list, except keys starting with one fixed
        /// prefix. It appends without clearing.
        /// </summary>
        private void FillResultVariables()
        {
            if (XmlSettingsManager.kd == null)
            {
                return;
            }
            Dictionary<string, string> variables = XmlSettingsManager.kd.py();
            foreach (string key in variables.Keys)
            {
                if (!key.StartsWith(StubList.SelectVector(8246)))
                {
                    ListViewItem item = this.variablesListView.Items.Add(new ListViewItem(new string[]
                    {
                        key,
                        variables[key]
                    }));
                }
            }
        }
        /// <summary>
        /// Returns false and sets resetRequired only when the scope reports an error. For example,
        /// if OrderAspect returns 3 and FindAssistant yields a non-empty message, the title shows
        /// that message, and ShowRetryInfo(3, scope.iw) still runs before returning false.
        /// </summary>
        private bool CheckRetryState(ref bool resetRequired)
        {
            // A count of 0 or less skips the scope lookup, so ShowRetryInfo(count, 0) runs and the
            // method returns true.
            int retryCount = XmlSettingsManager.OrderAspect();
            int lastStep = 0;
            if (retryCount > 0)
            {
                ConditionScope scope = TSPrintServerManager.SelectVector(Process.GetCurrentProcess().SessionId.ToString(), retryCount, this.productId);
                string error = "";
                // A scope whose state is Connection.caption is not checked further and counts as
                // no error.
                if (scope.currentContainer != TSPrintServerManager.Connection.caption)
                {
                    error = TSPrintServerManager.FindAssistant(scope, retryCount, this.productId);
                }
                if (!string.IsNullOrEmpty(error))
                {
                    this.pageView.SetHeaderBackgroundColor(Color.Red);
                    this.pageView.TitleText = error + this.GetTitleSuffix();
                    lastStep = scope.iw;
                    this.ShowRetryInfo(retryCount, lastStep);
                    // A reset is requested for every error state except
                    // Connection.sessionCollection.
                    resetRequired = (scope.currentContainer != TSPrintServerManager.Connection.sessionCollection);
                    return false;
                }
                lastStep = scope.iw;
            }
            this.ShowRetryInfo(retryCount, lastStep);
            return true;
        }


        /// <summary>
        /// A count of 9999 is treated specially: it is set to 0, so the label shows a fixed string
        /// and the step label stays black. Otherwise, for example, count 3 with lastStep 5 shows
        /// "3" and a red "5", while count 5 with lastStep 3 shows "5" and a black "3".
        /// </summary>
        private void ShowRetryInfo(int retryCount, int lastStep)
        {
            bool unlimited = retryCount == 9999;
            if (unlimited)
            {
                retryCount = 0;
            }
            if (retryCount > 0)
            {
                this.retryCountLabel.Text = retryCount.ToString();
            }
            else
            {
                this.retryCountLabel.Text = StubList.SelectVector(8279);
            }
            if (!unlimited && retryCount < lastStep)
            {
                this.lastRunLabel.ForeColor = Color.Red;
            }
            else
            {
                this.lastRunLabel.ForeColor = Color.Black;
            }
            this.lastRunLabel.Text = lastStep.ToString();
        }

        /// <summary>
        /// Works like RefreshPackageStatus but reads XmlSettingsManager.kd. It disables the options
        /// button until success. When the license is activated, it uses the HKCU check instead of
        /// the vendor check.
        /// </summary>
        private void RefreshResultStatus(bool requested)
        {
            this.getErrorTypeButton.Show();
            this.ClearVariables();
            this.latestStatusValueLabel.Text = XmlSettingsManager.kg;
            this.optionsButton.Enabled = false;
            bool hasError = false;
            if (Utils.IsLicenseActivated(this.productId))
            {
                hasError = !XmlSettingsManager.IsHKCUFromIOHook();
            }
            else
            {
                hasError = !XmlSettingsManager.IsVendorFromIOHook();
            }
            if (hasError)
            {
                if (Utils.IsTrialValid(this.productId))
                {
                    this.pageView.SetHeaderBackgroundColor(Color.Red);
                    this.pageView.TitleText = FileLayout.nextReason + this.GetTitleSuffix();
                    return;
                }
            }
            this.debugInfoButton.Visible = false;
            this.currentResult = this.GetCurrentResult();
            // When the license is activated, the fallback text is the raw result. Otherwise it is
            // the converted status text, as in package mode.
            if (Utils.IsLicenseActivated(this.productId))
            {
                this.displayResult = this.currentResult;
            }
            else
            {
                this.displayResult = TSPrintServerManager.Change(TSPrintServerManager.FindAssistant(), this.productId, XmlSettingsManager.kg.Replace(StubList.SelectVector(8128), ""));
            }
            this.resultTextBox.Text = this.currentResult;
            this.FillResultVariables();
            if (hasError)
            {
                this.ShowErrorState(requested);
                if (XmlSettingsManager.settingsRegistryPolicyHandle != Stub.currentContainer && XmlSettingsManager.settingsRegistryPolicyHandle != Stub.caption)
                {
                    return;
                }
            }
            this.pageView.SetHeaderBackgroundColor(Color.Red);
            bool resetRequired = false;
            // Logs the kd fields used below before the retry check, so they are recorded even when
            // that check fails.
            if (XmlSettingsManager.kd != null)
            {
                string logText = StubList.SelectVector(8298);
                logText = logText + XmlSettingsManager.kd.nextCancel.ToString() + StubList.SelectVector(8399) + XmlSettingsManager.kd.hx;
                logText += StubList.SelectVector(8422) + XmlSettingsManager.kd.SelectVector();
                TWLog.Instance.Log(logText + StubList.SelectVector(8465) + this.productId, LogLevel.currentContainer);
            }
            // On failure without a reset, the raw result stays in the box while the title keeps
            // the error that CheckRetryState set.
            if (!this.CheckRetryState(ref resetRequired))
            {
                if (resetRequired)
                {
                    this.debugInfoButton.Enabled = false;
                    this.ClearVariables();
                    this.getErrorTypeButton.Enabled = false;
                    this.lastRunLabel.Text = "";
                    this.resultTextBox.Text = "";
                    this.retryCountLabel.Text = "";
                    return;
                }
                this.resultTextBox.Text = this.currentResult;
                return;
            }
            else
            {
                bool succeeded = false;
                // kd.SelectVector sets succeeded through the ref argument and supplies the title.
                // kd.FindAssistant() then overrides both, forcing failure with the childValues
                // title. kd is dereferenced here without a null check.
                this.pageView.TitleText = XmlSettingsManager.kd.SelectVector(this.productId, ref succeeded) + this.GetTitleSuffix();
                if (XmlSettingsManager.kd.FindAssistant())
                {
                    succeeded = false;
                    this.pageView.TitleText = FileLayout.childValues + GetTitleSuffix();
                }
                if (succeeded)
                {
                    this.resultTextBox.Text = this.currentResult;
                    this.pageView.ResetHeaderBackgroundColor();
                    this.optionsButton.Enabled = true;
                    this.pageView.TitleText = FileLayout.activeLine + GetTitleSuffix();
                    if (!XmlSettingsManager.kd.nextCancel)
                    {
                        this.skipButton.Hide();
                    }
                    this.getErrorTypeButton.Hide();
                    return;
                }
                // When the refresh does not succeed, the result box shows displayResult instead of
                // the raw result.
                this.resultTextBox.Text = this.displayResult;
                return;
            }
        }


        private void ClearVariables()
        {
            this.variablesListView.Items.Clear();
        }


        private void RegisterDialog_Load(object sender, EventArgs e)
        {
            // The FileLayout and QueueContext constants are translated before the refresh, because
            // the refresh concatenates those constants into the title.
            this.Text = this.ProductTitle + StubList.SelectVector(8492);
            TwLanguage.LanguageManager.TranslateControls(this);
            TwLanguage.LanguageManager.TranslateConstantClass(typeof(FileLayout));
            TwLanguage.LanguageManager.TranslateConstantClass(typeof(QueueContext));
            if (this.packageMode)
            {
                this.RefreshPackageStatus(false);
                return;
            }
            this.RefreshResultStatus(false);
        }

        private void getErrorTypeButton_Click(object sender, EventArgs e)
        {
            // Process.Start runs on its own thread so the UI does not wait for it; OpenErrorHelp
            // swallows any exception it throws.
            Thread worker = new Thread(new ThreadStart(this.OpenErrorHelp));
            worker.Start();
        }

        private void OpenErrorHelp()
        {
            try
            {
                Process.Start(XmlSettingsManager.oe(this.productId));
            }
            catch (Exception)
            {
            }
        }

        private void debugInfoButton_Click(object sender, EventArgs e)
        {
            // A manual refresh passes requested = true, which ShowErrorState forwards to
            // GetLicenseHelper.
            TWLog.Instance.Log(StubList.SelectVector(8519) + this.packageMode.ToString(), LogLevel.currentContainer);
            if (this.packageMode)
            {
                this.RefreshPackageStatus(true);
                return;
            }
            this.RefreshResultStatus(true);
        }

        private void skipButton_Click(object sender, EventArgs e)
        {
            // Activated products go through the package picker; all others go through the result
            // picker.
            if (Utils.IsLicenseActivated(this.productId))
            {
                this.SkipWithPackageFile();
                return;
            }
            this.SkipWithResultFile();
        }

        /// <summary>
        /// Runs on the picker thread. owner is the form handle boxed by the caller, and DialogOwner
        /// wraps it so the dialog is modal to this form without touching the form object from this
        /// thread. The JoinNode result is not used.
        /// </summary>
        private void SelectResultFile(object owner)
        {
            Utils.JoinNode(this.productId);
            OpenFileDialog dialog = new OpenFileDialog();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dialog.InitialDirectory = desktop;
            dialog.Filter = string.Format(StubList.SelectVector(8580), this.ProductTitle);
            DialogOwner dialogOwner = new DialogOwner((IntPtr)owner);
            if (dialog.ShowDialog(dialogOwner) == DialogResult.OK)
            {
                RegisterDialog.selectedFileName = dialog.FileName;
            }
        }

        /// <summary>
        /// Same as SelectResultFile except for the filter string.
        /// </summary>
        private void SelectPackageFile(object owner)
        {
            string toolFolder = Utils.JoinNode(this.productId);
            OpenFileDialog dialog = new OpenFileDialog();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dialog.InitialDirectory = desktop;
            dialog.Filter = string.Format(StubList.SelectVector(8679), this.ProductTitle);
            DialogOwner dialogOwner = new DialogOwner((IntPtr)owner);
            if (dialog.ShowDialog(dialogOwner) == DialogResult.OK)
            {
                RegisterDialog.selectedFileName = dialog.FileName;
            }
        }

        /// <summary>
        /// OpenFileDialog needs an STA thread. base.Handle is read on the UI thread before the
        /// start, and Join blocks the UI thread until the picker closes.
        /// </summary>
        private void SkipWithResultFile()
        {
            RegisterDialog.selectedFileName = "";
            Thread dialogThread = new Thread(new ParameterizedThreadStart(this.SelectResultFile));
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start(base.Handle);
            while (!dialogThread.IsAlive)
            {
                Thread.Sleep(100);
            }
            dialogThread.Join();
            string toolFolder = Utils.JoinNode(this.productId);
            if (!string.IsNullOrEmpty(RegisterDialog.selectedFileName))
            {
                // The uppercased extension is compared with a fixed constant; a match sends the
                // file to ApplyPackageFile, and anything else to ApplyResultFile.
                if (Path.GetExtension(RegisterDialog.selectedFileName).ToUpper().Equals(StubList.SelectVector(8746)))
                {
                    this.ApplyPackageFile(toolFolder, RegisterDialog.selectedFileName);
                    return;
                }
                this.ApplyResultFile(toolFolder, RegisterDialog.selectedFileName);

            }
        }

        /// <summary>
        /// The file is applied only when it parses, does not trip FindAssistant, and has a
        /// permitted ib value. In that case, the tool in the product folder is run on it and waited
        /// for. Every other outcome maps to a fixed message. The message box always shows and the
        /// dialog always closes, even when a non-zero exit code left the message empty.
        /// </summary>
        private void ApplyResultFile(string toolFolder, string fileName)
        {
            string message = "";
            DomainSite result = XmlSettingsManager.of(fileName, this.productId);
            if (result != null)
            {
                if (result.FindAssistant())
                {
                    message = FileLayout.childValues;
                }
                else
                {
                    if (result.ib == MethodService.Window.OutlineList.lastQuery || (result.ib == MethodService.Window.OutlineList.sessionCollection && result.activeFilter))
                    {
                        Process process = new Process();
                        process.StartInfo.Arguments = StubList.SelectVector(8759) + fileName + StubList.SelectVector(8762) + this.ProductTitle;
                        process.StartInfo.FileName = toolFolder + StubList.SelectVector(8783);
                        bool started = process.Start();
                        process.WaitForExit();
                        if (process.ExitCode == 0)
                        {
                            // kd is replaced only after the tool exits with 0, so a failed run
                            // leaves the previous result and the list unchanged.
                            XmlSettingsManager.kd = result;
                            this.ClearVariables();
                            this.FillResultVariables();
                            message = string.Format(FileLayout.variableSet, this.ProductTitle);
                            // A result file being applied clears the package state, and
                            // ApplyPackageFile sets the flag back to true. The two modes are kept
                            // mutually exclusive through TSPrintServerManager.currentContainer.
                            TSPrintServerManager.currentContainer = false;
                            XmlSettingsManager.trialValidatorInMemory = null;
                        }
                    }
                    else if (result.ib == MethodService.Window.OutlineList.caption)
                    {
                        message = Utils.OrderAspect(this.productId, FileLayout.addressInstance);
                    }
                    else if (result.ib == MethodService.Window.OutlineList.nameInstance)
                    {
                        message = FileLayout.containerAvailable;
                    }
                    else if (result.ib == MethodService.Window.OutlineList.containerList)
                    {
                        message = FileLayout.managerHeader;
                    }
                    else if (result.ib == MethodService.Window.OutlineList.optionsLength)
                    {
                        message = FileLayout.parentOptions;
                    }
                    else
                    {
                        message = FileLayout.captionToken;
                    }
                }
            }
            else
            {
                message = FileLayout.filterPosition;
            }
            DialogResult answer = TwMessageBox.Show(message, this.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            base.Close();
        }

        /// <summary>
        /// Each stage can stop with a message box and leave the dialog open. Parsing stops if it
        /// reports a message, and the package stage stops if io equals propStoreAvailable. The
        /// state check allows only currentContainer or caption through; other states show their
        /// message, or one derived from the state.
        /// </summary>
        private void ApplyPackageFile(string toolFolder, string fileName)
        {
            try
            {
                string message = "";
                Dictionary<string, string> entries = TSPrintServerManager.SelectVector(fileName, ref message);
                if (!string.IsNullOrEmpty(message))
                {
                    TwMessageBox.Show(message, this.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    return;
                }
                LicenseWrapper package = TSPrintServerManager.pv(entries, ref message);
                if (package.io == LicenseWrapper.ResourceTree.propStoreAvailable)
                {
                    TwMessageBox.Show(message, this.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    return;
                }
                LicenseWrapper.ResourceTree state = TSPrintServerManager.ps(package, ref message, this.productId);
                if (state == LicenseWrapper.ResourceTree.currentContainer || state == LicenseWrapper.ResourceTree.caption)
                {
                    Process process = new Process();
                    process.StartInfo.Arguments = StubList.SelectVector(8759) + fileName + StubList.SelectVector(8816) + this.ProductTitle;
                    process.StartInfo.FileName = toolFolder + StubList.SelectVector(8783);
                    bool started = process.Start();
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        TwMessageBox.Show(string.Format(FileLayout.variableSet, this.ProductTitle), this.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                        this.ClearVariables();
                        // The package is stored and the mode flag is set only after the tool exits
                        // with 0, but the dialog closes whatever the exit code.
                        XmlSettingsManager.trialValidatorInMemory = package;
                        this.FillPackageVariables();
                        TSPrintServerManager.currentContainer = true;
                    }
                    base.Close();
                }
                else
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        message = TSPrintServerManager.SelectVector(state);
                    }
                    DialogResult answer = TwMessageBox.Show(message, this.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                }
            }
            catch (Exception ex)
            {
                DialogResult answer = TwMessageBox.Show(ex.Message, this.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Same threading as SkipWithResultFile, but it does not branch on the extension: any
        /// chosen file goes to ApplyResultFile.
        /// </summary>
        private void SkipWithPackageFile()
        {
            RegisterDialog.selectedFileName = "";
            Thread dialogThread = new Thread(new ParameterizedThreadStart(this.SelectPackageFile));
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start(base.Handle);
            while (!dialogThread.IsAlive)
            {
                Thread.Sleep(100);
            }
            dialogThread.Join();
            string toolFolder = Utils.JoinNode(this.productId);
            if (!string.IsNullOrEmpty(RegisterDialog.selectedFileName))
            {
                this.ApplyResultFile(toolFolder, RegisterDialog.selectedFileName);
            }
        }

        private void copyButton_Click(object sender, EventArgs e)
        {
            SymbolStream form = new SymbolStream(this.productId);
            form.ShowDialog();
        }

        private void copyResultButton_Click(object sender, EventArgs e)
        {
            // Clipboard.SetText throws on an empty string, so an empty result box is skipped.
            if (!string.IsNullOrEmpty(this.resultTextBox.Text))
            {
                Clipboard.SetText(this.resultTextBox.Text);
            }
        }

        private void manualLink_Click(object sender, EventArgs e)
        {
            // Same pattern as the error-type button: a separate thread and a swallowed failure.
            Thread worker = new Thread(new ThreadStart(this.OpenManual));
            worker.Start();
        }

        private void OpenManual()
        {
            try
            {
                Process.Start(StubList.SelectVector(8833));
            }
            catch (Exception)
            {
            }
        }

        private void optionsButton_Click(object sender, EventArgs e)
        {
            // The options form opens only when ToolbarInvoker.EditTemplate() returns true;
            // otherwise a pathList warning is shown.
            if (ToolbarInvoker.EditTemplate())
            {
                BitmapOptions form = new BitmapOptions(this.productId, this.ProductTitle);
                form.ShowDialog();
                return;
            }
            TwMessageBox.Show(FileLayout.pathList, this.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }

        private void detailsButton_Click(object sender, EventArgs e)
        {
            // The details form receives both the fallback and the raw result, and opens only for
            // products without an activated license.
            if (!Utils.IsLicenseActivated(this.productId))
            {
                ToolbarProvider form = new ToolbarProvider(this.displayResult, this.currentResult, this.productId);
                form.ShowDialog();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit Dispose, not during finalization.
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out every control and wires the handlers. getErrorTypeButton starts hidden and
        /// appears only once a refresh runs. detailsButton and optionsButton are 10x10 flat buttons
        /// with white borders.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(RegisterDialog));
            TwDefaultStyle defaultStyle = new TwDefaultStyle();
            this.pageView = new TwPageView();
            this.detailsButton = new Button();
            this.optionsButton = new Button();
            this.copyButton = new TwButton();
            this.variablesListView = new TwListViewEx();
            this.itemColumn = new ColumnHeader();
            this.valueColumn = new ColumnHeader();
            this.debugInfoButton = new TwButton();
            this.lastRunLabel = new Label();
            this.retryCountLabel = new Label();
            this.lastStepTimeCaptionLabel = new Label();
            this.retryAttemptCaptionLabel = new Label();
            this.returnValueLabel = new Label();
            this.copyResultButton = new TwButton();
            this.resultTextBox = new TwTextBox();
            this.skipButton = new TwButton();
            this.runningDescriptionLabel = new Label();
            this.getErrorButton = new TwButton();
            this.latestStatusLabel = new Label();
            this.manualLink = new Label();
            this.latestStatusValueLabel = new Label();
            this.getErrorTypeButton = new TwButton();
            this.languageComponent = new TwLanguageComponent(this.components);
            this.ContainterForm.SuspendLayout();
            this.pageView.SuspendLayout();
            base.SuspendLayout();
            this.ContainterForm.BackColor = Color.White;
            this.ContainterForm.ClientSize = new Size(521, 440);
            this.ContainterForm.Controls.Add(this.getErrorTypeButton);
            this.ContainterForm.Controls.Add(this.latestStatusValueLabel);
            this.ContainterForm.Controls.Add(this.manualLink);
            this.ContainterForm.Controls.Add(this.latestStatusLabel);
            this.ContainterForm.Controls.Add(this.getErrorButton);
            this.ContainterForm.Controls.Add(this.pageView);
            this.pageView.BackColor = Color.White;
            this.pageView.Controls.Add(this.detailsButton);
            this.pageView.Controls.Add(this.optionsButton);
            this.pageView.Controls.Add(this.copyButton);
            this.pageView.Controls.Add(this.variablesListView);
            this.pageView.Controls.Add(this.debugInfoButton);
            this.pageView.Controls.Add(this.lastRunLabel);
            this.pageView.Controls.Add(this.retryCountLabel);
            this.pageView.Controls.Add(this.lastStepTimeCaptionLabel);
            this.pageView.Controls.Add(this.retryAttemptCaptionLabel);
            this.pageView.Controls.Add(this.returnValueLabel);
            this.pageView.Controls.Add(this.copyResultButton);
            this.pageView.Controls.Add(this.resultTextBox);
            this.pageView.Controls.Add(this.skipButton);
            this.pageView.Controls.Add(this.runningDescriptionLabel);
            this.pageView.CustomButtonText = "";
            this.pageView.CustomButtonVisible = false;
            this.pageView.FooterVisible = false;
            this.pageView.LoadingText = "";
            this.pageView.Location = new Point(0, 0);
            this.pageView.Margin = new Padding(0);
            this.pageView.Name = "panelOption";
            this.pageView.ShowLoadingBar = false;
            this.pageView.Size = new Size(521, 391);
            this.pageView.SubHeaderVisible = false;
            this.pageView.TabIndex = 0;
            this.pageView.TitleText = "";
            this.detailsButton.FlatAppearance.BorderColor = Color.White;
            this.detailsButton.FlatStyle = FlatStyle.Flat;
            this.detailsButton.Location = new Point(36, 75);
            this.detailsButton.Name = "button5";
            this.detailsButton.Size = new Size(10, 10);
            this.detailsButton.TabIndex = 38;
            this.detailsButton.UseVisualStyleBackColor = true;
            this.detailsButton.Click += new EventHandler(this.detailsButton_Click);
            this.optionsButton.FlatAppearance.BorderColor = Color.White;
            this.optionsButton.FlatStyle = FlatStyle.Flat;
            this.optionsButton.Location = new Point(483, 75);
            this.optionsButton.Name = "button4";
            this.optionsButton.Size = new Size(10, 10);
            this.optionsButton.TabIndex = 37;
            this.optionsButton.UseVisualStyleBackColor = true;
            this.optionsButton.Click += new EventHandler(this.optionsButton_Click);
            this.copyButton.BackColor = Color.Silver;
            this.copyButton.ConfirmButtonStyle = false;
            this.copyButton.FlatAppearance.BorderSize = 0;
            this.copyButton.FlatAppearance.MouseOverBackColor = Color.Silver;
            this.copyButton.FlatStyle = FlatStyle.Flat;
            this.copyButton.Font = new Font("맑은 고딕", 9f);
            this.copyButton.ForeColor = Color.Black;
            this.copyButton.Location = new Point(340, 340);
            this.copyButton.Name = "button1";
            this.copyButton.Size = new Size(153, 32);
            this.copyButton.TabIndex = 36;
            this.copyButton.Text = "Copy";
            this.copyButton.UseVisualStyleBackColor = false;
            this.copyButton.Click += new EventHandler(this.copyButton_Click);
            this.variablesListView.Columns.AddRange(new ColumnHeader[]
            {
                this.itemColumn,
                this.valueColumn
            });
            this.variablesListView.Location = new Point(34, 212);
            this.variablesListView.Name = "listViewVariables";
            this.variablesListView.Size = new Size(459, 122);
            this.variablesListView.TabIndex = 35;
            this.itemColumn.Text = "Item";
            this.itemColumn.Width = 140;
            this.valueColumn.Text = "Value";
            this.valueColumn.Width = 295;
            this.debugInfoButton.BackColor = Color.Silver;
            this.debugInfoButton.ConfirmButtonStyle = false;
            this.debugInfoButton.FlatAppearance.BorderSize = 0;
            this.debugInfoButton.FlatAppearance.MouseOverBackColor = Color.Silver;
            this.debugInfoButton.FlatStyle = FlatStyle.Flat;
            this.debugInfoButton.Font = new Font("맑은 고딕", 9f);
            this.debugInfoButton.ForeColor = Color.Black;
            this.debugInfoButton.Location = new Point(340, 147);
            this.debugInfoButton.Name = "btnDebugInfo";
            this.debugInfoButton.Size = new Size(153, 32);
            this.debugInfoButton.TabIndex = 34;
            this.debugInfoButton.Text = "Show debugging information";
            this.debugInfoButton.UseVisualStyleBackColor = false;
            this.debugInfoButton.Click += new EventHandler(this.debugInfoButton_Click);
            this.lastRunLabel.AutoSize = true;
            this.lastRunLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Regular, GraphicsUnit.Point, 238);
            this.lastRunLabel.Location = new Point(227, 363);
            this.lastRunLabel.Name = "lblLastRun";
            this.lastRunLabel.Size = new Size(13, 15);
            this.lastRunLabel.TabIndex = 33;
            this.lastRunLabel.Tag = "text";
            this.lastRunLabel.Text = "-";
            this.retryCountLabel.AutoSize = true;
            this.retryCountLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Regular, GraphicsUnit.Point, 238);
            this.retryCountLabel.Location = new Point(227, 340);
            this.retryCountLabel.Name = "lblRetryCount";
            this.retryCountLabel.Size = new Size(13, 15);
            this.retryCountLabel.TabIndex = 32;
            this.retryCountLabel.Tag = "text";
            this.retryCountLabel.Text = "-";
            this.lastStepTimeCaptionLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.lastStepTimeCaptionLabel.Location = new Point(33, 363);
            this.lastStepTimeCaptionLabel.Name = "lbLastStepExecutedDateTime";
            this.lastStepTimeCaptionLabel.Size = new Size(188, 15);
            this.lastStepTimeCaptionLabel.TabIndex = 28;
            this.lastStepTimeCaptionLabel.Text = "Last Execution Step Run Time";
            this.retryAttemptCaptionLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.retryAttemptCaptionLabel.Location = new Point(33, 343);
            this.retryAttemptCaptionLabel.Name = "lbRetryAttemptCount";
            this.retryAttemptCaptionLabel.Size = new Size(188, 15);
            this.retryAttemptCaptionLabel.TabIndex = 27;
            this.retryAttemptCaptionLabel.Text = "Number of Execution Stop Retries";
            this.returnValueLabel.AutoSize = true;
            this.returnValueLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.returnValueLabel.Location = new Point(33, 194);
            this.returnValueLabel.Name = "lblReturnValue";
            this.returnValueLabel.Size = new Size(118, 15);
            this.returnValueLabel.TabIndex = 23;
            this.returnValueLabel.Text = "Status code returned";
            this.copyResultButton.BackColor = Color.Silver;
            this.copyResultButton.BackgroundImage = (Image)resources.GetObject("btnCopyResult.BackgroundImage");
            this.copyResultButton.BackgroundImageLayout = ImageLayout.Center;
            this.copyResultButton.ConfirmButtonStyle = false;
            this.copyResultButton.FlatAppearance.BorderSize = 0;
            this.copyResultButton.FlatAppearance.MouseOverBackColor = Color.Silver;
            this.copyResultButton.FlatStyle = FlatStyle.Flat;
            this.copyResultButton.Font = new Font("맑은 고딕", 9f);
            this.copyResultButton.ForeColor = Color.Black;
            this.copyResultButton.Location = new Point(457, 108);
            this.copyResultButton.Name = "btnCopyResult";
            this.copyResultButton.Size = new Size(36, 32);
            this.copyResultButton.TabIndex = 22;
            this.copyResultButton.Tag = "text";
            this.copyResultButton.UseVisualStyleBackColor = false;
            this.copyResultButton.Click += new EventHandler(this.copyResultButton_Click);
            this.resultTextBox.BackColor = Color.LightGray;
            this.resultTextBox.Font = new Font("맑은 고딕", 8.25f);
            this.resultTextBox.Location = new Point(34, 108);
            this.resultTextBox.Name = "txtResult";
            this.resultTextBox.ReadOnly = true;
            this.resultTextBox.Size = new Size(417, 32);
            this.resultTextBox.Style = defaultStyle;
            this.resultTextBox.TabIndex = 21;
            this.resultTextBox.Tag = "text";
            this.resultTextBox.Text = "";
            this.skipButton.BackColor = Color.Silver;
            this.skipButton.ConfirmButtonStyle = false;
            this.skipButton.FlatAppearance.BorderSize = 0;
            this.skipButton.FlatAppearance.MouseOverBackColor = Color.Silver;
            this.skipButton.FlatStyle = FlatStyle.Flat;
            this.skipButton.Font = new Font("맑은 고딕", 9f);
            this.skipButton.ForeColor = Color.Black;
            this.skipButton.Location = new Point(34, 147);
            this.skipButton.Name = "btnSkipProc";
            this.skipButton.Size = new Size(179, 32);
            this.skipButton.TabIndex = 20;
            this.skipButton.Text = "Forced to get the next task";
            this.skipButton.UseVisualStyleBackColor = false;
            this.skipButton.Click += new EventHandler(this.skipButton_Click);
            this.runningDescriptionLabel.AutoSize = true;
            this.runningDescriptionLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.runningDescriptionLabel.Location = new Point(33, 90);
            this.runningDescriptionLabel.Name = "lblRunningDescription";
            this.runningDescriptionLabel.Size = new Size(78, 15);
            this.runningDescriptionLabel.TabIndex = 19;
            this.runningDescriptionLabel.Text = "Action profile";
            this.getErrorButton.BackColor = Color.FromArgb(0, 120, 215);
            this.getErrorButton.ConfirmButtonStyle = true;
            this.getErrorButton.FlatAppearance.BorderSize = 0;
            this.getErrorButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 120, 215);
            this.getErrorButton.FlatStyle = FlatStyle.Flat;
            this.getErrorButton.Font = new Font("맑은 고딕", 9f);
            this.getErrorButton.ForeColor = Color.White;
            this.getErrorButton.Location = new Point(340, 394);
            this.getErrorButton.Name = "btnGetError";
            this.getErrorButton.Size = new Size(153, 32);
            this.getErrorButton.TabIndex = 1;
            this.getErrorButton.Text = "Check for errors";
            this.getErrorButton.UseVisualStyleBackColor = false;
            this.getErrorButton.Click += new EventHandler(this.getErrorButton_Click);
            this.latestStatusLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.latestStatusLabel.Location = new Point(33, 394);
            this.latestStatusLabel.Name = "lblLatestStatus";
            this.latestStatusLabel.Size = new Size(96, 15);
            this.latestStatusLabel.TabIndex = 30;
            this.latestStatusLabel.Text = "Current status";
            this.manualLink.AutoSize = true;
            this.manualLink.Font = new Font("맑은 고딕", 9f, FontStyle.Bold, GraphicsUnit.Point, 238);
            this.manualLink.Location = new Point(33, 411);
            this.manualLink.Name = "linkManual";
            this.manualLink.Size = new Size(148, 15);
            this.manualLink.TabIndex = 31;
            this.manualLink.Tag = "text";
            this.manualLink.Text = "Search for execution cases";
            this.manualLink.Click += new EventHandler(this.manualLink_Click);
            this.latestStatusValueLabel.Font = new Font("맑은 고딕", 9f, FontStyle.Regular, GraphicsUnit.Point, 238);
            this.latestStatusValueLabel.Location = new Point(121, 394);
            this.latestStatusValueLabel.Name = "lblLatestStatusValue";
            this.latestStatusValueLabel.Size = new Size(57, 15);
            this.latestStatusValueLabel.TabIndex = 32;
            this.latestStatusValueLabel.Tag = "text";
            this.latestStatusValueLabel.Text = "-";
            this.latestStatusValueLabel.TextAlign = ContentAlignment.TopRight;
            this.getErrorTypeButton.BackColor = Color.Silver;
            this.getErrorTypeButton.ConfirmButtonStyle = false;
            this.getErrorTypeButton.FlatAppearance.BorderSize = 0;
            this.getErrorTypeButton.FlatAppearance.MouseOverBackColor = Color.Silver;
            this.getErrorTypeButton.FlatStyle = FlatStyle.Flat;
            this.getErrorTypeButton.Font = new Font("맑은 고딕", 9f);
            this.getErrorTypeButton.ForeColor = Color.Black;
            this.getErrorTypeButton.Location = new Point(215, 394);
            this.getErrorTypeButton.Name = "btnGetError2";
            this.getErrorTypeButton.Size = new Size(119, 32);
            this.getErrorTypeButton.TabIndex = 33;
            this.getErrorTypeButton.Text = "Find type in error";
            this.getErrorTypeButton.UseVisualStyleBackColor = false;
            this.getErrorTypeButton.Visible = false;
            this.getErrorTypeButton.Click += new EventHandler(this.getErrorTypeButton_Click);
            this.languageComponent.RegistryId = TwLanguage.RegistryLanguageProductId.lannenor;
            this.languageComponent.TranslationStringsTypes = new string[]
            {
                "lannenor.FileLayout"
            };
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(523, 474);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.LanguageComponent = this.languageComponent;
            base.Name = "PdcCrt";
            base.ShowIcon = false;
            this.Text = " Program";
            base.Load += new EventHandler(this.RegisterDialog_Load);
            this.ContainterForm.ResumeLayout(false);
            this.ContainterForm.PerformLayout();
            this.pageView.ResumeLayout(false);
            this.pageView.PerformLayout();
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Lets ShowDialog on the picker thread take the form's raw window handle as its owner.
        /// </summary>
        private class DialogOwner : IWin32Window
        {

            /// <summary>
            /// Set once in the constructor and returned as is by Handle.
            /// </summary>
            private IntPtr handle;

            /// <summary>Creates a new DialogOwner instance.</summary>
            public DialogOwner(IntPtr handle)
            {
                this.handle = handle;
            }

            /// <summary>
            /// Gets the Win32 Handle stored in this instance.
            /// </summary>
            public IntPtr Handle
            {
                get { return handle; }
            }
        }
    }
}

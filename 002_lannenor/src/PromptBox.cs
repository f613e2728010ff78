using TWLog = DaldeRex.TWLog;
using LogLevel = DaldeRex.LogLevel;
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;
using System.IO;

namespace lannenor
{
	internal class PromptBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox serverGroupBox;
		private System.Windows.Forms.GroupBox localGroupBox;
		private System.Windows.Forms.Button saveServerButton;
		private System.Windows.Forms.Button emailServerButton;
		private System.Windows.Forms.Button exitButton;
		private System.Windows.Forms.Button saveLocalButton;
		private System.Windows.Forms.Button emailLocalButton;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.ComponentModel.IContainer components;
		private string inputFile = "";
		private string outputFile = "";
		private string title = "Extension Action";
		private string extensionIcon = "";
		private string extensionExecutable = "";
        private bool disableServerActions = false;
        private bool disableLocalActions = false;

		public PromptBox(string inputFile, string outputFile)
		{
			this.inputFile = inputFile;
			this.outputFile = outputFile;

			InitializeComponent();

			this.Text += " - " + outputFile;

            DisableByRegistry();

			this.InitExtension();

            if (disableServerActions)
            {
                saveServerButton.Enabled = false;
                emailServerButton.Enabled = false;
            }

            if (disableLocalActions)
            {
                saveLocalButton.Enabled = false;
                emailLocalButton.Enabled = false;
            }

		}

		private void InitExtension()
		{
			try
			{
				string iniPath = Program.GetFilePath("extension.ini");
				if (File.Exists(iniPath) && !this.disableServerActions)
				{
					FlpFile ini = new FlpFile(iniPath);
					this.title = ini.GetValue("Extension", "Text", "");
					this.extensionIcon = ini.GetValue("Extension", "Icon", "");
					this.extensionExecutable = ini.GetValue("Extension", "Executable", "");
					if (!this.extensionExecutable.Equals(""))
					{
						AddExtensionButton();
					}
				}
				else
				{
                    TWLog.Instance.Debug("Extension file (" + iniPath + ") does not exist.", LogLevel.INFO, true);
				}
			}
			catch (Exception f)
			{
                TWLog.Instance.Debug("Exception in InitExtension, message: " + f.Message, LogLevel.INFO, true);
			}
		}

		private void AddExtensionButton()
		{
			Button c = new Button();
			this.serverGroupBox.Controls.Add(c);

			if ( File.Exists(this.extensionIcon) )
			{
				try
				{
					c.Image = Image.FromFile(this.extensionIcon);
					c.TextImageRelation = TextImageRelation.ImageBeforeText;
				}
				catch (Exception f)
				{
                    TWLog.Instance.Debug("Exception in loading extension icon, message: " + f.Message, LogLevel.INFO, true);
				}
			}
			else
			{
                TWLog.Instance.Debug("Extension icon file (" + this.extensionIcon + ") does not exist.", LogLevel.INFO, true);
			}

			c.Size = new Size(125, 48);
			c.ImageAlign = ContentAlignment.MiddleLeft;
			c.Location = new Point(emailServerButton.Location.X + emailServerButton.Width + 5, 20);
			c.Name = "extensionButton";
			c.TabIndex = 1;
			if (this.title != null && this.title.Length > 0)
				c.Text = this.title;
			else
				c.Text = "Custom Action";
	
			c.UseVisualStyleBackColor = true;
			c.TextAlign = ContentAlignment.MiddleCenter;

			this.Size = new Size(this.Size.Width + c.Width + 15, this.Size.Height);
			this.serverGroupBox.Size = new Size(this.serverGroupBox.Size.Width + c.Width + 8, this.serverGroupBox.Size.Height);
			this.localGroupBox.Size = new Size(this.localGroupBox.Size.Width + c.Width + 8, this.localGroupBox.Size.Height);

			this.exitButton.Location = new Point(this.localGroupBox.Size.Width - this.exitButton.Size.Width + this.localGroupBox.Location.X, this.exitButton.Location.Y); 

			c.Click += new EventHandler(ExtensionButtonClick);
		}

		private void ExtensionButtonClick(object sender, EventArgs e)
		{
			try
			{
				DirectoryInfo di = Directory.CreateDirectory(Path.GetDirectoryName(this.inputFile) + "\\" + Path.GetRandomFileName());
				string targetPath = di.FullName + "\\" + Program.GetSafeFilename(Program.documentFileName);
				File.Copy(this.inputFile, targetPath);

				ProcessStartInfo psi = new ProcessStartInfo();
				psi.CreateNoWindow = false;
				psi.UseShellExecute = false;
                psi.FileName = "\"" + this.extensionExecutable + "\"";
				psi.WindowStyle = ProcessWindowStyle.Hidden;
				psi.Arguments = "\"" + targetPath + "\"";
				Process.Start(psi);
	}
			catch (Exception f)
			{
                TWLog.Instance.Debug("Exception in start process, message: " + f.Message, LogLevel.INFO, true);
			}
			this.Close();
		}

		private void localGroupBox_Enter(object sender, EventArgs e)
		{

		}

		private void emailServerButton_Click(object sender, System.EventArgs e)
		{
			this.TopMost = false;

			DirectoryInfo di = Directory.CreateDirectory(Path.GetDirectoryName(this.inputFile) + '\\' + Path.GetRandomFileName());
			string targetPath = di.FullName + '\\' + Program.GetSafeFilename(Program.documentFileName);

			File.Move(this.inputFile, targetPath);
			BookmarkAttribute mapi = new BookmarkAttribute();

			mapi.AddAttachment(targetPath);
			mapi.SendMailPopup("", "");

			File.Delete(targetPath);
			Directory.Delete(di.FullName);
	
			this.Close();
		}

		private void saveServerButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				SaveFileDialog saveserverFileDialog = new SaveFileDialog();

				saveserverFileDialog.AddExtension = true;
				saveserverFileDialog.RestoreDirectory = true;
				string extension = System.IO.Path.GetExtension(this.outputFile);
				saveserverFileDialog.Filter = "File type (" + extension + ")|*" + extension;
				saveserverFileDialog.FileName = Program.GetSafeFilename(this.outputFile);
				if (saveserverFileDialog.ShowDialog(this) != DialogResult.Cancel)
				{
					if (saveserverFileDialog.FileName != null && saveserverFileDialog.FileName.Length > 0)
					{
						if(File.Exists(saveserverFileDialog.FileName ))
						{
							File.Delete(saveserverFileDialog.FileName);
						}
						File.Copy(this.inputFile, saveserverFileDialog.FileName);
						if ( File.Exists(this.inputFile) )
							File.Delete(this.inputFile);
						this.Close();
					}
				}
			}
			catch (Exception f)
			{
                TWLog.Instance.Debug("Exception while open save dialog, message: " + f.Message, LogLevel.INFO, true);
			}
		}

        private void exitButton_Click(object sender, System.EventArgs e)
        {
            File.Delete(this.inputFile);
            this.Close();
        }

        private bool ValidateAddPdfLicense()
        {
            string errorMessage = "";
            if (!Program.GetVendorVersion(ref errorMessage))
            {
                if (!errorMessage.Equals(Utils.guidRestartRequiredString))
                {
                    MessageBoxHelper.Show(errorMessage, Utils.ShowTextFile(Utils.levelTSPrint), MessageBoxButtons.OK,
                        MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            else if (!errorMessage.Equals(Utils.guidRestartRequiredString) && !String.IsNullOrEmpty(errorMessage))
            {
                MessageBoxHelper.Show(errorMessage, Utils.EnablePath(Utils.levelTSPrint), MessageBoxButtons.OK,
                                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
            return true;
        }

		private bool ValidatePDFLicense()
		{
            if (Utils.IsLicenseActivated(Utils.levelTSPrint))
            {
                return ValidateAddPdfLicense();
            }

			string errorMessage = "";
            if (!Program.GetLicenseInfo(ref errorMessage))
			{
                if (!errorMessage.Equals(Utils.guidRestartRequiredString))
                {
                    MessageBoxHelper.Show(errorMessage, Utils.ShowTextFile(Utils.levelTSPrint), MessageBoxButtons.OK,
                        MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }
			}
            else if (!errorMessage.Equals(Utils.guidRestartRequiredString) && !String.IsNullOrEmpty(errorMessage))
			{
                MessageBoxHelper.Show(errorMessage, Utils.EnablePath(Utils.levelTSPrint), MessageBoxButtons.OK,
							MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			}
			return true;
		}

		private void saveLocalButton_Click(object sender, System.EventArgs e)
		{
			if ( this.ValidatePDFLicense() )
			{
				FileManager.launchIOEnvFileName = this.inputFile;
				FileManager.launchIOEnvDocName = Program.GetSafeFilename(Program.documentFileName);
                FileManager.launchIOEnvExecName = "TSPrintSave";
				FileManager.SendCommand("sendfile", "<SCRIPT_KEY_PLACEHOLDER>");

				FileManager.LaunchIO(this.inputFile, Program.GetSafeFilename(Program.documentFileName));
			}
			File.Delete(this.inputFile);
			this.Close();
		}

		private void emailLocalButton_Click(object sender, System.EventArgs e)
		{
			if ( this.ValidatePDFLicense() )
			{
				FileManager.SendCommand("mail", "<SCRIPT_KEY_PLACEHOLDER>");

				FileManager.LaunchIO(this.inputFile, Program.GetSafeFilename(Program.documentFileName));
			}
			File.Delete(this.inputFile);

			this.Close();
		}

		private void PDFForm_Load(object sender, EventArgs e)
		{
		} 

		public static bool DisableEmail()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint");
			if (key == null)
				return false;

			using (key)
			{
				if ((string)key.GetValue("DisableEmail") == "1")
					return true;
				return false;
			}
		}

        private void DisableByRegistry()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\QuaroRio\\TSPrint", false);
            if (key != null)
            {
                if ((string)key.GetValue("DisablePDFServerActions") == "1")
                    disableServerActions = true;
                else
                    disableServerActions = false;
                if ((string)key.GetValue("DisablePDFClientActions") == "1")
                    disableLocalActions = true;
                else
                    disableLocalActions = false;
                key.Close();
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PromptBox));
            this.serverGroupBox = new System.Windows.Forms.GroupBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.emailServerButton = new System.Windows.Forms.Button();
            this.saveServerButton = new System.Windows.Forms.Button();
            this.localGroupBox = new System.Windows.Forms.GroupBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.emailLocalButton = new System.Windows.Forms.Button();
            this.saveLocalButton = new System.Windows.Forms.Button();
            this.exitButton = new System.Windows.Forms.Button();
            this.serverGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.localGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // serverGroupBox
            // 
            this.serverGroupBox.Controls.Add(this.pictureBox1);
            this.serverGroupBox.Controls.Add(this.emailServerButton);
            this.serverGroupBox.Controls.Add(this.saveServerButton);
            this.serverGroupBox.Location = new System.Drawing.Point(12, 12);
            this.serverGroupBox.Name = "serverGroupBox";
            this.serverGroupBox.Size = new System.Drawing.Size(309, 76);
            this.serverGroupBox.TabIndex = 0;
            this.serverGroupBox.TabStop = false;
            this.serverGroupBox.Text = "Server Actions";
            // 
            // pictureBox1
            // 
            this.pictureBox1.ErrorImage = global::printManagement.Properties.Resources._1301481894_gnome_fs_server;
            this.pictureBox1.Image = global::printManagement.Properties.Resources._1301481894_gnome_fs_server;
            this.pictureBox1.InitialImage = global::printManagement.Properties.Resources._1301481894_gnome_fs_server;
            this.pictureBox1.Location = new System.Drawing.Point(6, 20);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(48, 48);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // emailServerButton
            // 
            this.emailServerButton.Image = global::printManagement.Properties.Resources._1301482356_message_already_read;
            this.emailServerButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.emailServerButton.Location = new System.Drawing.Point(185, 20);
            this.emailServerButton.Name = "emailServerButton";
            this.emailServerButton.Size = new System.Drawing.Size(118, 48);
            this.emailServerButton.TabIndex = 1;
            this.emailServerButton.Text = "Send E-mail";
            this.emailServerButton.UseVisualStyleBackColor = true;
            this.emailServerButton.Click += new System.EventHandler(this.emailServerButton_Click);
            // 
            // saveServerButton
            // 
            this.saveServerButton.Image = global::printManagement.Properties.Resources._1301482300_disk;
            this.saveServerButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.saveServerButton.Location = new System.Drawing.Point(67, 20);
            this.saveServerButton.Name = "saveServerButton";
            this.saveServerButton.Size = new System.Drawing.Size(112, 48);
            this.saveServerButton.TabIndex = 0;
            this.saveServerButton.Text = "Save PDF";
            this.saveServerButton.UseVisualStyleBackColor = true;
            this.saveServerButton.Click += new System.EventHandler(this.saveServerButton_Click);
            // 
            // localGroupBox
            // 
            this.localGroupBox.Controls.Add(this.pictureBox2);
            this.localGroupBox.Controls.Add(this.emailLocalButton);
            this.localGroupBox.Controls.Add(this.saveLocalButton);
            this.localGroupBox.Location = new System.Drawing.Point(12, 94);
            this.localGroupBox.Name = "localGroupBox";
            this.localGroupBox.Size = new System.Drawing.Size(309, 76);
            this.localGroupBox.TabIndex = 1;
            this.localGroupBox.TabStop = false;
            this.localGroupBox.Text = "Local Actions";
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::printManagement.Properties.Resources._1301481870_mycomputer;
            this.pictureBox2.Location = new System.Drawing.Point(6, 19);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(48, 48);
            this.pictureBox2.TabIndex = 4;
            this.pictureBox2.TabStop = false;
            // 
            // emailLocalButton
            // 
            this.emailLocalButton.Image = global::printManagement.Properties.Resources._1301482356_message_already_read;
            this.emailLocalButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.emailLocalButton.Location = new System.Drawing.Point(185, 19);
            this.emailLocalButton.Name = "emailLocalButton";
            this.emailLocalButton.Size = new System.Drawing.Size(118, 48);
            this.emailLocalButton.TabIndex = 3;
            this.emailLocalButton.Text = "Send E-mail";
            this.emailLocalButton.UseVisualStyleBackColor = true;
            this.emailLocalButton.Click += new System.EventHandler(this.emailLocalButton_Click);
            // 
            // saveLocalButton
            // 
            this.saveLocalButton.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.saveLocalButton.Image = global::printManagement.Properties.Resources._1301482300_disk;
            this.saveLocalButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.saveLocalButton.Location = new System.Drawing.Point(67, 19);
            this.saveLocalButton.Name = "saveLocalButton";
            this.saveLocalButton.Size = new System.Drawing.Size(112, 48);
            this.saveLocalButton.TabIndex = 2;
            this.saveLocalButton.Text = "Save PDF";
            this.saveLocalButton.UseVisualStyleBackColor = true;
            this.saveLocalButton.Click += new System.EventHandler(this.saveLocalButton_Click);
            // 
            // exitButton
            // 
            this.exitButton.Location = new System.Drawing.Point(246, 176);
            this.exitButton.Name = "exitButton";
            this.exitButton.Size = new System.Drawing.Size(75, 23);
            this.exitButton.TabIndex = 2;
            this.exitButton.Text = "C&ancel";
            this.exitButton.UseVisualStyleBackColor = true;
            this.exitButton.Click += new System.EventHandler(this.exitButton_Click);
            // 
            // PDFForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(333, 206);
            this.Controls.Add(this.serverGroupBox);
            this.Controls.Add(this.localGroupBox);
            this.Controls.Add(this.exitButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PDFForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TSPrint PDF Utils";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.PDFForm_Load);
            this.serverGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.localGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion
	}

}

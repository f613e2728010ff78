/*
 * Dialog that shows the strings fetched for a fixed list id in a list box and closes when OK is
 * clicked. The Load handler fills the list, then translates the form's controls and two constant
 * classes; InitializeComponent builds the layout and wires both handlers.
 */
using TreeNodeConverter = DaldeRex.TWLog;
using TemplateSite = DaldeRex.LogLevel;
using System;
using System.Windows.Forms;
using System.Drawing;

namespace lannenor
{
    class SymbolStream : TWUIFramework.Forms.TwForm
    {
        private System.ComponentModel.IContainer components;
        private TWUIFramework.Controls.TwListBox twListBoxUser;
        private TWUIFramework.Controls.TwPageView twPageViewRdpConnections;
        private TWUIFramework.Controls.TwButton twButtonOk;
        private TWUIFramework.Controls.TwLanguageComponent twLanguageComponent1;
        /// <summary>
        /// Id passed to IconInfo.SelectVector when the form loads.
        /// </summary>
        private int listId = 1;


        public SymbolStream(int id)
        {
            InitializeComponent();

        }

        private void twButtonOk_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        
        private void SymbolStream_Load(object sender, EventArgs e)
        {
            // Each string in the returned object's currentContainer becomes one list item, and all
            // items are added before translation runs.
            foreach (string q in IconInfo.SelectVector(this.listId).currentContainer)
            {
                twListBoxUser.AddItem(q);
            }

            // iterate over all controls and translate
            TwLanguage.LanguageManager.TranslateControls(this);

            // translate enumerations
            TwLanguage.LanguageManager.TranslateConstantClass(typeof(FileLayout));
            TwLanguage.LanguageManager.TranslateConstantClass(typeof(QueueContext));
        }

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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SymbolStream));
			this.twListBoxUser = new TWUIFramework.Controls.TwListBox();
            this.twPageViewRdpConnections = new TWUIFramework.Controls.TwPageView();
            this.twButtonOk = new TWUIFramework.Controls.TwButton();
            this.twLanguageComponent1 = new TWUIFramework.Controls.TwLanguageComponent(this.components);
            this.ContainterForm.SuspendLayout();
            this.twPageViewRdpConnections.SuspendLayout();
            this.SuspendLayout();
            // 
            // ContainterForm
            // 
            this.ContainterForm.BackColor = System.Drawing.Color.White;
            this.ContainterForm.ClientSize = new System.Drawing.Size(461, 387);
            this.ContainterForm.Controls.Add(this.twButtonOk);
            this.ContainterForm.Controls.Add(this.twPageViewRdpConnections);
			// 
            // twListBoxUser
            // 
            this.twListBoxUser.BackColor = System.Drawing.Color.White;
            this.twListBoxUser.CheckboxEnabled = false;
            this.twListBoxUser.DefaultItemIcon = TWUIFramework.Properties.TWUIResources.twuser;
            this.twListBoxUser.HeaderName = StubList.SelectVector(36840);
            this.twListBoxUser.HeaderVisible = true;
            this.twListBoxUser.Items = new string[0];
            this.twListBoxUser.Location = new System.Drawing.Point(15, 87);
            this.twListBoxUser.Name = StubList.SelectVector(36915);
            this.twListBoxUser.Size = new System.Drawing.Size(427, 245);
            this.twListBoxUser.TabIndex = 0;
            // 
            // twPageViewRdpConnections
            // 
            this.twPageViewRdpConnections.BackColor = System.Drawing.Color.White;
            this.twPageViewRdpConnections.Controls.Add(this.twListBoxUser);
            this.twPageViewRdpConnections.CustomButtonText = "";
            this.twPageViewRdpConnections.CustomButtonVisible = false;
            this.twPageViewRdpConnections.FooterVisible = false;
            this.twPageViewRdpConnections.LoadingText = "";
            this.twPageViewRdpConnections.Location = new System.Drawing.Point(0, 0);
            this.twPageViewRdpConnections.Margin = new System.Windows.Forms.Padding(0);
            this.twPageViewRdpConnections.Name = StubList.SelectVector(33950);
            this.twPageViewRdpConnections.ShowLoadingBar = false;
            this.twPageViewRdpConnections.Size = new System.Drawing.Size(461, 345);
            this.twPageViewRdpConnections.SubHeaderVisible = false;
            this.twPageViewRdpConnections.TabIndex = 1;
            this.twPageViewRdpConnections.TitleText = StubList.SelectVector(36940);
            // 
            // twButtonOk
            // 
            this.twButtonOk.BackColor = System.Drawing.Color.Silver;
            this.twButtonOk.ConfirmButtonStyle = false;
            this.twButtonOk.FlatAppearance.BorderSize = 0;
            this.twButtonOk.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Silver;
            this.twButtonOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.twButtonOk.Font = new System.Drawing.Font(StubList.SelectVector(9010), 9F);
            this.twButtonOk.ForeColor = System.Drawing.Color.Black;
            this.twButtonOk.Location = new System.Drawing.Point(298, 338);
            this.twButtonOk.Name = StubList.SelectVector(36971);
            this.twButtonOk.Size = new System.Drawing.Size(144, 32);
            this.twButtonOk.TabIndex = 2;
            this.twButtonOk.Text = StubList.SelectVector(36994);
            this.twButtonOk.UseVisualStyleBackColor = false;
            this.twButtonOk.Click += new System.EventHandler(this.twButtonOk_Click);
            // 
            // twLanguageComponent1
            // 
            this.twLanguageComponent1.RegistryId = TwLanguage.RegistryLanguageProductId.Utilities;
            this.twLanguageComponent1.TranslationStringsTypes = null;
            // 
            // SymbolStream
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(463, 421);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.LanguageComponent = this.twLanguageComponent1;
            this.Name = StubList.SelectVector(37005);
            this.ShowIcon = false;
            this.Text = StubList.SelectVector(36940);
            this.Load += new System.EventHandler(this.SymbolStream_Load);
            this.ContainterForm.ResumeLayout(false);
            this.twPageViewRdpConnections.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}

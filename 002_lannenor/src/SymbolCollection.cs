using System;
using System.ComponentModel;
using System.Drawing;
using ConnectionLayout;
using System.Windows.Forms;


namespace lannenor
{
    internal class SymbolCollection : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListBox tbConnectedUsers;
        private System.Windows.Forms.Label label1;
        private int state = 1;

        private SymbolCollection()
        {
            InitializeComponent();
        }

        public SymbolCollection(int state)
        {
            InitializeComponent();
            this.state = state;
        }

        private void SymbolCollection_Load(object sender, EventArgs e)
        {
            foreach (string current in PackageSite.OrderAspect(state).activeKeywords)
            {
                tbConnectedUsers.Items.Add(current);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tbConnectedUsers = new System.Windows.Forms.ListBox();
            label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            tbConnectedUsers.FormattingEnabled = true;
            tbConnectedUsers.Location = new System.Drawing.Point(13, 40);
            tbConnectedUsers.Name = "listBox1";
            tbConnectedUsers.Size = new System.Drawing.Size(555, 706);
            tbConnectedUsers.TabIndex = 0;
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 13);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(167, 13);
            label1.TabIndex = 1;
            label1.Text = "Order of users with client installed:";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(580, 754);
            this.Controls.Add(label1);
            this.Controls.Add(tbConnectedUsers);
            this.Name = "CurrentUsersForm";
            this.Text = "CurrentUsersForm";
            base.TopMost = true;
            base.Load += new System.EventHandler(SymbolCollection_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace lannenor
{
    internal class PackageSerializer : Form
    {
        private int state;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox tbTWSerialKey;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbHID;
        private System.Windows.Forms.Button btnConnectedUsers;

        private PackageSerializer()
        {
            InitializeComponent();
        }

        private PackageSerializer(int keyId)
        {
            InitializeComponent();
            state = keyId;
        }

        public PackageSerializer(string regKey, string hid1, int state)
        {
            InitializeComponent();

            tbTWSerialKey.Text = regKey;
            tbHID.Text = hid1;
            this.state = state;
        }

        private void btnConnectedUsers_Click(object sender, EventArgs e)
        {
            SymbolCollection symbolCollection = new SymbolCollection(state);
            symbolCollection.ShowDialog();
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
            tbTWSerialKey = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            tbHID = new System.Windows.Forms.TextBox();
            btnConnectedUsers = new System.Windows.Forms.Button();
            this.SuspendLayout();
            tbTWSerialKey.Location = new System.Drawing.Point(13, 40);
            tbTWSerialKey.Name = "tbTWSerialKey";
            tbTWSerialKey.Size = new System.Drawing.Size(731, 20);
            tbTWSerialKey.TabIndex = 0;
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 21);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(35, 13);
            label1.TabIndex = 1;
            label1.Text = "HID1:";
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(12, 76);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(35, 13);
            label2.TabIndex = 2;
            label2.Text = "HID2:";
            tbHID.Location = new System.Drawing.Point(13, 93);
            tbHID.Name = "tbHID";
            tbHID.Size = new System.Drawing.Size(731, 20);
            tbHID.TabIndex = 3;
            btnConnectedUsers.Location = new System.Drawing.Point(12, 134);
            btnConnectedUsers.Name = "btnConnectedUsers";
            btnConnectedUsers.Size = new System.Drawing.Size(159, 23);
            btnConnectedUsers.TabIndex = 4;
            btnConnectedUsers.Text = "Connected Users";
            btnConnectedUsers.UseVisualStyleBackColor = true;
            btnConnectedUsers.Click += new System.EventHandler(btnConnectedUsers_Click);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(756, 176);
            this.Controls.Add(btnConnectedUsers);
            this.Controls.Add(tbHID);
            this.Controls.Add(label2);
            this.Controls.Add(label1);
            this.Controls.Add(tbTWSerialKey);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HelperDialog";
            this.ShowIcon = false;
            this.Text = "License Info";
            base.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

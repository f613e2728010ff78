namespace PrintManagment
{
  partial class PrintManagerForm
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
	{
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
	{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrintManagerForm));
			this.pageView = new TWUIFramework.Controls.TwPageView();
			this.usersListBox = new TWUIFramework.Controls.TwListBox();
			this.printerDriverFunctionList = new TWUIFramework.Controls.TwListViewEx();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.btnClose = new TWUIFramework.Controls.TwButton();
			this.ContainterForm.SuspendLayout();
			this.pageView.SuspendLayout();
			this.SuspendLayout();
			// 
			// ContainterForm
			// 
			this.ContainterForm.BackColor = System.Drawing.Color.White;
			this.ContainterForm.ClientSize = new System.Drawing.Size(798, 416);
			this.ContainterForm.Controls.Add(this.btnClose);
			this.ContainterForm.Controls.Add(this.pageView);
			// 
			// pageView
			// 
			this.pageView.BackColor = System.Drawing.Color.White;
			this.pageView.Controls.Add(this.usersListBox);
			this.pageView.Controls.Add(this.printerDriverFunctionList);
			this.pageView.CustomButtonText = "";
			this.pageView.CustomButtonVisible = false;
			this.pageView.FooterVisible = false;
			this.pageView.LoadingText = "";
			this.pageView.Location = new System.Drawing.Point(0, 0);
			this.pageView.Margin = new System.Windows.Forms.Padding(0);
			this.pageView.Name = "pageView";
			this.pageView.ShowLoadingBar = false;
			this.pageView.Size = new System.Drawing.Size(798, 348);
			this.pageView.SubHeaderVisible = false;
			this.pageView.TabIndex = 0;
			this.pageView.TitleText = "TSPrint Printer Manager";
			// 
			// usersListBox
			// 
			this.usersListBox.CheckboxEnabled = false;
			this.usersListBox.DefaultItemIcon = global::PrintManagment.Properties.Resources.user;
			this.usersListBox.HeaderName = "Users and groups";
			this.usersListBox.HeaderVisible = true;
			this.usersListBox.Items = new string[0];
			this.usersListBox.Location = new System.Drawing.Point(436, 99);
			this.usersListBox.Name = "usersListBox";
			this.usersListBox.Size = new System.Drawing.Size(331, 235);
			this.usersListBox.TabIndex = 6;
			// 
			// printerDriverFunctionList
			// 
			this.printerDriverFunctionList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
			this.printerDriverFunctionList.Location = new System.Drawing.Point(36, 99);
			this.printerDriverFunctionList.Name = "printerDriverFunctionList";
			this.printerDriverFunctionList.Size = new System.Drawing.Size(401, 235);
			this.printerDriverFunctionList.TabIndex = 5;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Printer name";
			this.columnHeader1.Width = 135;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Function";
			this.columnHeader2.Width = 120;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Driver";
			this.columnHeader3.Width = 110;
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "user.png");
			// 
			// btnClose
			// 
			this.btnClose.BackColor = System.Drawing.Color.Silver;
			this.btnClose.ConfirmButtonStyle = false;
			this.btnClose.FlatAppearance.BorderSize = 0;
			this.btnClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Silver;
			this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnClose.Font = new System.Drawing.Font("Segoe UI", 9F);
			this.btnClose.ForeColor = System.Drawing.Color.Black;
			this.btnClose.Location = new System.Drawing.Point(600, 365);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(167, 32);
			this.btnClose.TabIndex = 1;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = false;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// PrintManagerForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 450);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MinimizeBox = true;
			this.Name = "PrintManagerForm";
			this.ShowIcon = false;
			this.Text = "Print Manager";
			this.Load += new System.EventHandler(this.PrintManagerForm_Load);
			this.ContainterForm.ResumeLayout(false);
			this.pageView.ResumeLayout(false);
			this.ResumeLayout(false);

		}

    #endregion

	private TWUIFramework.Controls.TwPageView pageView;
	private TWUIFramework.Controls.TwButton btnClose;
    private System.Windows.Forms.ImageList imageList1;
	private TWUIFramework.Controls.TwListViewEx printerDriverFunctionList;
    private System.Windows.Forms.ColumnHeader columnHeader1;
	private TWUIFramework.Controls.TwListBox usersListBox;
    private System.Windows.Forms.ColumnHeader columnHeader2;
    private System.Windows.Forms.ColumnHeader columnHeader3;
  }
}

using System.Windows.Forms;
using System.Drawing;

namespace lannenor
{
    class MessageBoxHelper
    {
        public MessageBoxHelper()
        {
        }

        public static DialogResult Show(string val, string caption, MessageBoxButtons opt1, MessageBoxIcon opt2, MessageBoxDefaultButton opt3)
        {
            System.Windows.Forms.Form fm = new System.Windows.Forms.Form();
            fm.ShowIcon = false;
            fm.Size = new Size(1, 1);
            fm.StartPosition = FormStartPosition.Manual;
            Rectangle rect = SystemInformation.VirtualScreen;
            fm.Location = new Point(rect.Bottom + 10, rect.Right + 10);
            fm.Show();
            fm.Focus();
            fm.BringToFront();
            fm.TopMost = true;
            DialogResult res = MessageBox.Show(fm, val, caption, opt1, opt2, opt3);
            fm.Dispose();
            return res;
        }
    }
}

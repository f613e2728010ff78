/*
 * Shows a message box owned by a temporary 1x1 form with no icon, set as topmost, so the dialog
 * comes up in front of other windows. The form is disposed once the box closes, and the user's
 * choice is returned.
 */
using System.Windows.Forms;
using System.Drawing;

namespace lannenor
{
    class MessageBoxHelper
    {
        public MessageBoxHelper()
        {
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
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
            DialogResult res = MessageBox.Show(fm, text, caption, buttons, icon, defaultButton);
            fm.Dispose();
            return res;
        }
    }
}

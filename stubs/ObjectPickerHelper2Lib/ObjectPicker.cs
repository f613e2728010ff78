// Stand-in for ObjectPickerHelper2Lib (COM wrapper of the Windows object picker). Windows' picker
// browses users and groups; this one lets the user type an account name ("DOMAIN\name" or
// "name", a name alone being an account of this machine) and returns it as WinNT://DOMAIN/name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ObjectPickerHelper2Lib
{
    public interface IADObjectInfo
    {
        string ADPath { get; }
        string Name { get; }
    }

    public interface IADObjectColl : IEnumerable
    {
    }

    internal class ADObjectInfo : IADObjectInfo
    {
        public string ADPath { get; set; }
        public string Name { get; set; }
    }

    internal class ADObjectColl : List<IADObjectInfo>, IADObjectColl
    {
    }

    public class ADObjectPickerClass
    {
        public uint DownLevelFilterFlags { get; set; }
        public uint UplevelFilterFlags_Both { get; set; }
        public object ADObjectsColl { get; private set; } = new ADObjectColl();

        public void InvokeDialog(int hwndParent)
        {
            ADObjectColl picked = new ADObjectColl();
            using (Form dialog = new Form { Text = "Select Users or Groups", ClientSize = new Size(360, 110), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
            {
                TextBox account = new TextBox { Name = "account", Location = new Point(12, 36), Width = 336 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72) };
                dialog.Controls.AddRange(new Control[] { new Label { Text = "Enter the object name to select:", Location = new Point(12, 12), AutoSize = true }, account, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog() == DialogResult.OK && account.Text.Trim() != "")
                {
                    string[] parts = account.Text.Trim().Split('\\');
                    string domain = parts.Length > 1 ? parts[0] : Environment.MachineName;
                    string name = parts[parts.Length - 1];
                    picked.Add(new ADObjectInfo { ADPath = "WinNT://" + domain + "/" + name, Name = name });
                }
            }
            ADObjectsColl = picked;
        }
    }
}

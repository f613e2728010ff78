// Stand-in for TWUIFramework.Forms (vendor UI library): a form whose content panel is
// ContainterForm, and a message box over MessageBox.
using System.Windows.Forms;

namespace TWUIFramework.Forms
{
    public class TwForm : Form
    {
        public Panel ContainterForm { get; } = new Panel { Dock = DockStyle.Fill };
        public TWUIFramework.Controls.TwLanguageComponent LanguageComponent { get; set; }

        public TwForm()
        {
            Controls.Add(ContainterForm);
        }
    }

    public static class TwMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }
    }
}

namespace TWUIFramework.Styles
{
    public interface ITwStyle
    {
    }

    public class TwDefaultStyle : ITwStyle
    {
    }
}

namespace TwLanguage
{
    /// <summary>Translation is a host feature; the plainest working form leaves the text as it is.</summary>
    public static class LanguageManager
    {
        public static void TranslateControls(System.Windows.Forms.Control control)
        {
        }

        public static void TranslateConstantClass(System.Type constants)
        {
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace lannenor
{
    /// <summary>
    /// Details of the last licence check, opened by RegisterDialog's details button: the result
    /// to show and the raw result.
    /// </summary>
    internal class ToolbarProvider : Form
    {
        internal ToolbarProvider(string displayResult, string currentResult, int productId)
        {
            this.Text = Utils.TestAssistant(productId);
            this.ClientSize = new Size(480, 240);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Controls.Add(new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = displayResult + "\r\n\r\n" + currentResult
            });
        }
    }

    /// <summary>
    /// Licence options of a product, opened by RegisterDialog's options button for an
    /// administrator.
    /// </summary>
    internal class BitmapOptions : Form
    {
        internal BitmapOptions(int productId, string productTitle)
        {
            this.Text = productTitle;
            this.ClientSize = new Size(320, 120);
            this.StartPosition = FormStartPosition.CenterParent;
        }
    }
}

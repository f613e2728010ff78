/*
 * Launches the Windows Forms app with PrintManagerForm as main window.
 */
using System;
using System.Windows.Forms;

namespace PrintManagment
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Blocks here until this form closes.
            Application.Run(new PrintManagerForm());
        }
    }
}

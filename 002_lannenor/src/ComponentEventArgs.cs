/*
 * Declares three classes of 16-bit code constants and a small Windows Forms error dialog. The
 * constant classes and the dialog do not refer to each other. Callers build the dialog with either
 * the default message or their own text. When it is shown with ShowDialog, clicking OK or pressing
 * Enter closes it and returns DialogResult.OK.
 */
using System;
using System.Runtime;
using System.Runtime.Versioning;
using System.Windows.Forms;

using Exception         = System.Exception;
using Uri               = System.Uri;
using Environment       = System.Environment;

namespace lannenor
{
    /// <summary>
    /// Holds only numeric codes and does not derive from EventArgs. The values fall into runs: 1–8,
    /// 15, 100–107 and 200–202.
    /// </summary>
    class ComponentEventArgs
        {
            public const UInt16 currentContainer = 1;
            public const UInt16 caption = 2;
            public const UInt16 sessionCollection = 3;
            public const UInt16 propStoreAvailable = 4;
            public const UInt16 colorPosition = 5;
            public const UInt16 nameInstance = 6;
            public const UInt16 containerList = 7;
            public const UInt16 lastQuery = 8;

            /// <summary>
            /// These two are instance fields, not const, so each instance starts at 1 and can be
            /// changed. Every other member here is a compile-time constant.
            /// </summary>
            public UInt16 childManager = 1;
            public UInt16 parentUrl = 1;

            public const UInt16 nodeInitialized = 15;

            public const UInt16 nextNode = 100;
            public const UInt16 optionsLength = 101;
            public const UInt16 handlerLength = 102;
            public const UInt16 nextCancel = 103;
            public const UInt16 firstLine = 104;
            public const UInt16 windowID = 105; 
            public const UInt16 activeFilter = 106;
            public const UInt16 parentCategory = 107;

            public const UInt16 messageCache = 200;
            public const UInt16 keywordsMap = 201; 

            public const UInt16 urlCount = 202;
            
        }

        /// <summary>
        /// Repeats the first five names and values of ComponentEventArgs as separate constants, so
        /// changing a value in one class leaves the other unchanged.
        /// </summary>
        class PluginStream
        {
            public const UInt16 currentContainer = 1;
            public const UInt16 caption = 2;
            public const UInt16 sessionCollection = 3;
            public const UInt16 propStoreAvailable = 4;
            public const UInt16 colorPosition = 5;
        }

        /// <summary>
        /// Repeats the first four of those names and values, again as independent constants.
        /// </summary>
        class ActivatorOptions
        {
            public const UInt16 currentContainer = 1;
            public const UInt16 caption = 2;
            public const UInt16 sessionCollection = 3;
            public const UInt16 propStoreAvailable = 4;
        }


        /// <summary>
        /// The client communication error dialog: the message and an OK button.
        /// </summary>
        class ConfigEventArgs : Form
        {
            /// <summary>
            /// Chains to the message constructor with a fixed default text.
            /// </summary>
            public ConfigEventArgs() : this("A client communication error occurred.")
            {
            }

            public ConfigEventArgs(string message)
            {
                Label label = new Label();
                Button okButton = new Button();
                label.Dock = DockStyle.Fill;
                label.Padding = new Padding(12);
                label.Text = message;
                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.Dock = DockStyle.Bottom;
                // The label is added before the button so the button is docked first. The Fill
                // label then takes only the space above it.
                this.Controls.Add(label);
                this.Controls.Add(okButton);
                // Makes the Enter key press OK.
                this.AcceptButton = okButton;
                this.ClientSize = new System.Drawing.Size(440, 160);
                // A fixed border with no maximize or minimize box keeps the 440×160 size set
                // above.
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.Text = "TSPrint Error";
                this.TopMost = true;
            }
        }
}

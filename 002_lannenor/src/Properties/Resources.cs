// The images the network printer picker and the PDF screen load. The original art is not in
// the repository: each is a blank (transparent) placeholder of the size the screens show.
using System.Drawing;

namespace printManagement.Properties
{
    internal static class Resources
    {
        internal static Bitmap Printer { get { return new Bitmap(48, 48); } }
        internal static Bitmap _1402332138_cross { get { return new Bitmap(24, 24); } }
        internal static Bitmap _1402332057_User { get { return new Bitmap(24, 24); } }
        internal static Bitmap _1301481894_gnome_fs_server { get { return new Bitmap(48, 48); } }
        internal static Bitmap _1301481870_mycomputer { get { return new Bitmap(48, 48); } }
        internal static Bitmap _1301482300_disk { get { return new Bitmap(32, 32); } }
        internal static Bitmap _1301482356_message_already_read { get { return new Bitmap(32, 32); } }
    }
}

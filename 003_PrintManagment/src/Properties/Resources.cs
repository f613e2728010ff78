namespace PrintManagment.Properties
{
    using System.Drawing;

    /// <summary>
    /// The images the forms use. The original art is missing: each is a blank 16x16 placeholder.
    /// </summary>
    internal class Resources
    {
        internal static Bitmap plus { get { return new Bitmap(16, 16); } }

        internal static Bitmap minus { get { return new Bitmap(16, 16); } }

        internal static Bitmap gear { get { return new Bitmap(16, 16); } }

        internal static Bitmap user { get { return new Bitmap(16, 16); } }
    }
}

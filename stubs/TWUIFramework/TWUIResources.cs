// Stand-in for TWUIFramework's own images (vendor UI library): blank placeholders.
using System.Drawing;

namespace TWUIFramework.Properties
{
    public static class TWUIResources
    {
        public static Image twuser { get; } = new Bitmap(16, 16);
    }
}

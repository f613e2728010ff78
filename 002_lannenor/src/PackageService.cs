using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace lannenor
{
    /// <summary>
    /// Lists the fonts an EMF page creates (EMR_EXTCREATEFONTINDIRECTW records), by face name.
    /// </summary>
    class PackageService
    {
        private const int EMR_EXTCREATEFONTINDIRECTW = 82;

        public Hashtable GetFonts(ref byte[] emf)
        {
            Hashtable fonts = new Hashtable();
            int size = Marshal.SizeOf(typeof(IconTree.OptionsService));
            int offset = 0;
            while (offset + 8 <= emf.Length)
            {
                int type = BitConverter.ToInt32(emf, offset);
                int length = BitConverter.ToInt32(emf, offset + 4);
                if (length < 8 || offset + length > emf.Length)
                {
                    break;
                }
                if (type == EMR_EXTCREATEFONTINDIRECTW && length >= 12 + size)
                {
                    IntPtr buffer = Marshal.AllocHGlobal(size);
                    Marshal.Copy(emf, offset + 12, buffer, size);
                    IconTree.OptionsService font = (IconTree.OptionsService)Marshal.PtrToStructure(buffer, typeof(IconTree.OptionsService));
                    Marshal.FreeHGlobal(buffer);
                    if (!fonts.ContainsKey(font.lfFaceName))
                    {
                        fonts.Add(font.lfFaceName, font);
                    }
                }
                offset += length;
            }
            return fonts;
        }
    }
}

/*
 * Reads a metafile from a byte array and collects the fonts it creates, keyed by face name.
 * SelectVector(ref byte[]) wraps the bytes in a Metafile, clears the shared fonts table and has
 * GDI+ play each record through the private callback overload. For each EmfExtCreateFontIndirect
 * record, the callback copies fields into a DriveList.SymbolDictionary. The byte-pattern overload
 * finds where the UTF-16 face name ends so it can be cut from its fixed 64-byte field. The
 * callback sets the event on EmfEof, and the caller waits on it before returning the table.
 */
using System;
using System.Collections;
using System.Drawing.Imaging;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TreeNodeConverter;

namespace lannenor
{
    class ActivatorProvider
    {
        Graphics.EnumerateMetafileProc metafileCallback;
        const int MaxTimeout = 30000;      // max timeout
        const string NullString = "\0";
        /// <summary>
        /// Address of the current EMF record: the header's data pointer minus its 8-byte type and
        /// size prefix.
        /// </summary>
        long recordStart;
        AutoResetEvent enumerationDone = new AutoResetEvent(true);
        /// <summary>
        /// The same instance is cleared and returned on every call, so a later parse empties the
        /// table an earlier caller still holds.
        /// </summary>
        Hashtable fonts = new Hashtable();

        /// <summary>
        /// On any exception, the message and stack trace are logged and the table is returned with
        /// whatever was added before the failure.
        /// </summary>
        internal Hashtable SelectVector(ref byte[] data)
        {
            try
            {
                MemoryStream ms = new MemoryStream(data);
                Metafile metafile = new Metafile(ms);
                this.metafileCallback = new Graphics.EnumerateMetafileProc(SelectVector);
                fonts.Clear();
                // The 10x10 bitmap only supplies a Graphics for the records to be played into.
                Graphics graphics = Graphics.FromImage(new Bitmap(10, 10));
                Point destPoint = new Point(0, 0);
                graphics.EnumerateMetafile(metafile, destPoint, this.metafileCallback);
                // The result of the wait is not checked, so after 30 s the table is returned as it
                // stands.
                enumerationDone.WaitOne(MaxTimeout, false);
                ms.Close();
            }
            catch (Exception ex)
            {
				TreeNodeConverter.SelectVector.SelectVector(StubList.SelectVector(36760) + ex.Message + StubList.SelectVector(36823) + ex.StackTrace, TemplateSite.currentContainer, true);
            }
            return fonts;
        }

        // search for pattern in byte array
        private int SelectVector(byte[] source, byte[] pattern)
        {

            // Tries start offsets from 0 upward and returns the first one where every pattern byte
            // matches; otherwise it returns -1.
            bool matches;
            if (pattern.Length > source.Length)
                return -1;

            for (int i = 0; i < source.Length - pattern.Length; ++i)
            {
                matches = true;
                for (int j = 0; j < pattern.Length; ++j)
                {
                    if (source[i + j] != pattern[j])
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// GDI+ calls this once per record, with data pointing at the record's payload. Returning
        /// true lets the enumeration go on to the next record.
        /// </summary>
        private bool SelectVector(EmfPlusRecordType recordType, int flags, int dataSize, IntPtr data, PlayRecordCallback callbackData)
        {
            if (recordType == EmfPlusRecordType.EmfHeader)
            {
                recordStart = data.ToInt64() - 8;
            }

            if (recordType == EmfPlusRecordType.EmfEof)
            {
                enumerationDone.Set();
            }

            if (recordType == EmfPlusRecordType.EmfExtCreateFontIndirect)
            {
                // The offsets below follow the EMR_EXTCREATEFONTINDIRECTW layout: a 4-byte object
                // index at 0, then a LOGFONTW whose 4-byte fields sit at 4 to 20, whose
                // single-byte fields sit at 24 to 31, and whose 64-byte face name starts at 32.
                DriveList.SymbolDictionary extcreatefontindirectw = new DriveList.SymbolDictionary();

                // Read in some of the chunk!!!

                byte[] buffer = new byte[4];
                Marshal.Copy(new IntPtr(data.ToInt64() + 4), buffer, 0, 4);
                extcreatefontindirectw.currentContainer = BitConverter.ToInt32(buffer, 0);

                byte[] buffer1 = new byte[4];
                Marshal.Copy(new IntPtr(data.ToInt64() + 8), buffer1, 0, 4);
                extcreatefontindirectw.colorPosition = BitConverter.ToInt32(buffer1, 0);

                byte[] buffer2 = new byte[4];
                Marshal.Copy(new IntPtr(data.ToInt64() + 12), buffer2, 0, 4);
                extcreatefontindirectw.sessionCollection = BitConverter.ToInt32(buffer2, 0);

                byte[] buffer3 = new byte[4];
                Marshal.Copy(new IntPtr(data.ToInt64() + 16), buffer3, 0, 4);
                extcreatefontindirectw.propStoreAvailable = BitConverter.ToInt32(buffer3, 0);

                byte[] buffer4 = new byte[4];
                Marshal.Copy(new IntPtr(data.ToInt64() + 20), buffer4, 0, 4);
                extcreatefontindirectw.colorPosition = BitConverter.ToInt32(buffer4, 0);

                byte[] buffer5 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 24), buffer5, 0, 1);
                extcreatefontindirectw.mu = buffer5[0];

                byte[] buffer6 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 25), buffer6, 0, 1);
                extcreatefontindirectw.mv = buffer6[0];

                byte[] buffer7 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 26), buffer7, 0, 1);
                extcreatefontindirectw.mw = buffer7[0];

                byte[] buffer8 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 27), buffer8, 0, 1);
                extcreatefontindirectw.mx = buffer8[0];

                byte[] buffer9 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 28), buffer9, 0, 1);
                extcreatefontindirectw.my = buffer9[0];

                byte[] buffer10 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 29), buffer10, 0, 1);
                extcreatefontindirectw.nameInstance = buffer10[0];

                byte[] buffer11 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 30), buffer11, 0, 1);
                extcreatefontindirectw.containerList = buffer11[0];

                byte[] buffer12 = new byte[1];
                Marshal.Copy(new IntPtr(data.ToInt64() + 31), buffer12, 0, 1);
                extcreatefontindirectw.lastQuery = buffer12[0];

                byte[] buffer13 = new byte[64];
                Marshal.Copy(new IntPtr(data.ToInt64() + 32), buffer13, 0, 64);

                byte[] buffer16 = new byte[2];
                buffer16[0] = 0;
                buffer16[1] = 0;

                // The first pair of adjacent zero bytes marks the end of the name. For "Arial" the
                // bytes are 41 00 72 00 69 00 61 00 6C 00 00 00, the first zero pair starts at 9,
                // and (9 + 1) / 2 = 5 characters are kept.
                int index = SelectVector(buffer13, buffer16);
                // An index of 0 (empty name) or -1 (no zero pair found) adds nothing.
                if (index > 0)
                {
                    string unicodeString1 = Encoding.Unicode.GetString(buffer13);
                    unicodeString1 = unicodeString1.Substring(0, (index + 1) / 2);
                    extcreatefontindirectw.mz = unicodeString1;

                    // Only the first record for a given face name is kept.
                    if (!fonts.ContainsKey(unicodeString1))
                    {
                        fonts.Add(unicodeString1, extcreatefontindirectw);
                    }
                }
            }

            return true;
        }
    }
}

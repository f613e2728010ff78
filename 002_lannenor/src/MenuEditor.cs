/*
 * Packs an EMF by taking the pixel data out of its StretchDIBits and StretchBlt records and
 * storing it as JPEG, and rebuilds a metafile byte array from that packed form. To pack, it loads
 * the bytes as a Metafile and walks its records through MetafileCallback. For each bitmap record,
 * that callback appends a 13-byte entry, the saved header bytes and a JPEG to RecordBytes, and
 * cuts the record's data out of the file copy in Other. The packed result is a 4-byte length of
 * the entry block, then the entries, then the shortened file. To restore, it reads the same
 * entries in order, turns each JPEG back into a BMP at the stored bit depth, and inserts it at the
 * stored offset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections;

namespace lannenor
{
    internal class MenuEditor
    {
        private System.Drawing.Imaging.Metafile myEmf;
        private int jpegQuality;
        private System.Drawing.Graphics.EnumerateMetafileProc emfcallback;
        private byte[] emfbytes;
        /// <summary>
        /// Running total of bytes already cut from Other, so file offsets of later records can be
        /// mapped to positions in the shortened list.
        /// </summary>
        private int DIBOffset;
        /// <summary>
        /// Memory address of the header record during enumeration; a record's data address minus
        /// this gives its offset in the file bytes.
        /// </summary>
        private long emfBase;
        private IntPtr DIBStart = IntPtr.Zero;
        /// <summary>
        /// Packed entries built by the callback; nothing here clears it or Other, so a second
        /// packing call on one instance starts from the earlier contents.
        /// </summary>
        private List<byte> RecordBytes = new List<byte>();
        private List<byte> Other = new List<byte>();

        public MenuEditor()
        {
        }

        public byte[] SelectVector(byte[] srcMetafile, int imageQuality)
        {
            jpegQuality = imageQuality;
            System.IO.MemoryStream stream = new System.IO.MemoryStream(srcMetafile);
            myEmf = new System.Drawing.Imaging.Metafile(stream);
            emfbytes = srcMetafile;
            // Other starts as a full copy of the file, and the callback removes each bitmap
            // record's data from it.
            Other.AddRange(emfbytes);
            emfcallback = new System.Drawing.Graphics.EnumerateMetafileProc(MetafileCallback);
            // Gives EnumerateMetafile a surface to run on; the callback never plays records, so
            // nothing is drawn.
            System.Drawing.Graphics grpx = System.Drawing.Graphics.FromImage(new Bitmap(10, 10));
            System.Drawing.Point point = new System.Drawing.Point(0, 0);
            grpx.EnumerateMetafile(myEmf, point, emfcallback);
            byte[] recordSize = BitConverter.GetBytes(RecordBytes.Count);
            byte[] other = Other.ToArray();
            // Example: entries totalling 300 bytes and a 5000-byte Other give 4 + 300 + 5000 =
            // 5304 bytes.
            byte[] newbytes = new byte[RecordBytes.Count + 4 + other.Length];
            byte[] array = RecordBytes.ToArray();
            Array.Copy(recordSize, newbytes, 4);
            Array.Copy(array, 0, newbytes, 4, RecordBytes.Count);
            Array.Copy(other, 0, newbytes, RecordBytes.Count + 4, other.Length);
            myEmf.Dispose();
            return newbytes;
        }

        private bool MetafileCallback(System.Drawing.Imaging.EmfPlusRecordType recordType, int flags, int dataSize, System.IntPtr data, System.Drawing.Imaging.PlayRecordCallback callbackData)
        {
            if (recordType == System.Drawing.Imaging.EmfPlusRecordType.EmfHeader)
            {
                // EMF record data follows an 8-byte type and size header, so subtracting 8 gives
                // the header record's start, which is offset 0 of the file.
                this.emfBase = data.ToInt64() - 8;
                DIBStart = (IntPtr)(data.ToInt64() - 8);
            }

            switch (recordType)
            {
                case System.Drawing.Imaging.EmfPlusRecordType.EmfAlphaBlend:
                    // These bitmap record kinds only raise a message box; their bytes stay in
                    // Other unchanged.
                    MessageBox.Show(StubList.SelectVector(1525));
                    break;
                case System.Drawing.Imaging.EmfPlusRecordType.EmfMaskBlt:
                    MessageBox.Show(StubList.SelectVector(1588));
                    break;
                case System.Drawing.Imaging.EmfPlusRecordType.EmfPlgBlt:
                    MessageBox.Show(StubList.SelectVector(1645));
                    break;
                case System.Drawing.Imaging.EmfPlusRecordType.EmfSetDIBitsToDevice:
                    MessageBox.Show(StubList.SelectVector(1700));
                    break;
                case System.Drawing.Imaging.EmfPlusRecordType.EmfTransparentBlt:
                    MessageBox.Show(StubList.SelectVector(1777));
                    break;
            }

            if (recordType == System.Drawing.Imaging.EmfPlusRecordType.EmfStretchDIBits || recordType == System.Drawing.Imaging.EmfPlusRecordType.EmfStretchBlt)
            {
                // DIBHeaderSize is how many record data bytes come before the part handled as a
                // bitmap: 58 for StretchDIBits, 86 for StretchBlt.
                int DIBHeaderSize = 86;
                switch (recordType)
                {
                    case System.Drawing.Imaging.EmfPlusRecordType.EmfStretchDIBits:
                        DIBHeaderSize = 58;
                        break;
                    case System.Drawing.Imaging.EmfPlusRecordType.EmfStretchBlt:
                        DIBHeaderSize = 86;
                        break;
                    default:
                        MessageBox.Show(StubList.SelectVector(1848));
                        break;
                }
                // Offset of this record's data in emfbytes; for a data address of emfBase + 1200,
                // num is 1200.
                int num = (int)(data.ToInt64() - this.emfBase);
                byte[] dibheader = new byte[dataSize - DIBHeaderSize];
                byte[] bmpheaderlocator = new byte[DIBHeaderSize + 0x12];
                byte[] emfheader = new byte[] { 0x42, 0x4d, 0xc2, 1, 0, 0, 0, 0, 0, 0, 0x36, 0, 0, 0, 40, 0, 0, 0 };
                // First entry field: file offset where the bitmap part begins; restore subtracts
                // DIBHeaderSize from it to get num back.
                byte[] countOfBytes = BitConverter.GetBytes(num + DIBHeaderSize);
                RecordBytes.AddRange(countOfBytes);
                Array.Copy(emfbytes, num + DIBHeaderSize, dibheader, 0, dataSize - DIBHeaderSize);
                // Keeps the first DIBHeaderSize + 18 bytes of the record data, which include the
                // 18 bytes overwritten in dibheader on the next step, so restore can put them
                // back.
                Array.Copy(emfbytes, num, bmpheaderlocator, 0, bmpheaderlocator.Length);
                // A fixed 18-byte header over the start of the bitmap part lets Image.FromStream
                // read it.
                Array.Copy(emfheader, dibheader, 0x12);
                System.Drawing.Image dibimage = LoadImage(dibheader);
                byte[] encodedBmp = EncodeJpeg(dibimage, jpegQuality);
                // Second field: payload length, the saved bytes plus the JPEG.
                byte[] buffer7 = BitConverter.GetBytes(encodedBmp.Length + bmpheaderlocator.Length);
                byte[] buffer8 = BitConverter.GetBytes(DIBHeaderSize);

                RecordBytes.AddRange(buffer7);
                // Byte 28 of the patched buffer, which restore reads as the bit depth that picks
                // the pixel format.
                RecordBytes.Add(dibheader[0x1c]);
                RecordBytes.AddRange(buffer8);
                RecordBytes.AddRange(bmpheaderlocator);
                RecordBytes.AddRange(encodedBmp);
                // Example: a first record with data at 1000 and dataSize 500 removes
                // Other[1000..1499] and sets DIBOffset to 500; a second at 3000 is then removed
                // from index 2500.
                Other.RemoveRange(num - DIBOffset, dataSize);
                DIBOffset = DIBOffset + dataSize;
            }

            // Returning true keeps the enumeration going to the next record.
            return true;

        }

        public byte[] SelectVector(byte[] currentContainer)
        {
            int num = 0;
            bool flag = true;
            List<byte> other = new List<byte>();
            other.AddRange(currentContainer);
            // Length of the entry block; the check below rejects values that are negative or
            // longer than the data after the prefix.
            int num2 = BitConverter.ToInt32(currentContainer, 0);
            if (num2 < 0 || num2 > currentContainer.Length - 4)
            {
                throw new InvalidDataException("Invalid container data.");
            }
            // What remains is the shortened metafile that entries are put back into.
            other.RemoveRange(0, num2 + 4);
            // num3 is 4 plus 13 per entry read, num is the sum of payloads read, so each entry
            // starts at num3 + num.
            int num3 = 4;
            while ((num + num3) - 4 < num2)
            {
                if (currentContainer.Length - (num3 + num) < 13)
                {
                    throw new InvalidDataException("Invalid container data.");
                }
                int num4 = BitConverter.ToInt32(currentContainer, num3 + num);
                int count = BitConverter.ToInt32(currentContainer, (num3 + 4) + num);
                byte num6 = currentContainer[(num3 + 8) + num];
                int num7 = BitConverter.ToInt32(currentContainer, (num3 + 9) + num);
                // The payload must fit in the buffer, and the saved header (num7 + 18 bytes) must
                // fit in the payload.
                if (count < 0 || count > currentContainer.Length - ((num3 + num) + 13) ||
                    num7 < 0 || num7 > count - 0x12)
                {
                    throw new InvalidDataException("Invalid container data.");
                }
                byte[] dst = new byte[count];
                if (flag)
                {
                    // 0x11 is 4 + 13, the same position the else branch computes for the first
                    // entry.
                    Array.Copy(currentContainer, 0x11, dst, 0, dst.Length);
                    flag = false;
                }
                else
                {
                    Array.Copy(currentContainer, ((num3 + num) + 8) + 5, dst, 0, dst.Length);
                }
                num += count;
                num3 += 13;
                List<byte> list2 = new List<byte>();
                // The first 18 + num7 payload bytes are the saved record bytes; the rest is the
                // JPEG.
                byte[] buffer2 = new byte[0x12 + num7];
                list2.AddRange(dst);
                Array.Copy(list2.ToArray(), buffer2, buffer2.Length);
                list2.RemoveRange(0, buffer2.Length);
                System.Drawing.Image imageToConvert = LoadImage(list2.ToArray());
                System.Drawing.Imaging.PixelFormat format = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                // Bit depths other than 1, 8, 16, 24 and 32 keep the 24bpp default.
                switch (num6)
                {
                    case 1:
                        format = System.Drawing.Imaging.PixelFormat.Format1bppIndexed;
                        break;
                    case 8:
                        format = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                        break;
                    case 0x10:
                        format = System.Drawing.Imaging.PixelFormat.Format16bppRgb555;
                        break;
                    case 0x18:
                        format = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                        break;
                    case 0x20:
                        format = System.Drawing.Imaging.PixelFormat.Format32bppPArgb;
                        break;
                }
                byte[] buffer3 = new byte[12];
                imageToConvert = SelectVector(imageToConvert, format);
                byte[] buffer4 = GetBmpBytes(imageToConvert);
                List<byte> list4 = new List<byte>();
                list4.AddRange(buffer4);
                // 32bpp output gets 12 zero bytes appended.
                if (num6 == 0x20)
                {
                    list4.AddRange(buffer3);
                }
                // The new BMP's first 18 bytes are dropped; the saved bytes put in front contain
                // the record's own 18 bytes there.
                list4.RemoveRange(0, 18);
                list4.InsertRange(0, buffer2);
                // num4 - num7 is the original data offset; because entries were written in file
                // order, each insert puts back earlier bytes first, so later offsets match the
                // full file again.
                other.InsertRange(num4 - num7, list4);
            }
            return other.ToArray();
        }

        /// <summary>
        /// Keeps the first occurrence of each string in input order, comparing with string
        /// equality; the search is linear, so cost grows with the square of the input.
        /// </summary>
        public string[] GetDistinctTypes(string[] typeString)
        {
            ArrayList list = new ArrayList();
            foreach (string str in typeString)
            {
                if (!list.Contains(str))
                {
                    list.Add(str);
                }
            }
            return (string[])list.ToArray(typeof(string));
        }

        /// <summary>
        /// 1bpp and 8bpp go to PaneInfo; other formats are drawn into a new bitmap of that format
        /// at the same size.
        /// </summary>
        public static Bitmap SelectVector(System.Drawing.Image currentContainer, System.Drawing.Imaging.PixelFormat caption)
        {
            if (caption == System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
            {
                return PaneInfo.ClearBitmap((Bitmap)currentContainer);
            }
            if (caption == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                return PaneInfo.SelectVector((Bitmap)currentContainer);
            }
            Bitmap bitmap = new Bitmap(currentContainer.Width, currentContainer.Height, caption);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(currentContainer, new Rectangle(0, 0, currentContainer.Width, currentContainer.Height));
            }
            return bitmap;
        }

        private byte[] ReadFile(string path)
        {
            FileStream br = new FileStream(path, FileMode.Open, FileAccess.Read);
            BinaryReader bw = new BinaryReader(br);
            long count = new FileInfo(path).Length;
            // Reads as many bytes as FileInfo reports for the file, in one call.
            byte[] position = bw.ReadBytes((int)count);
            br.Close();
            return position;
        }

        private System.Drawing.Image LoadImage(byte[] bytes)
        {
            // The stream is left open, as GDI+ needs the source stream for the image's lifetime.
            return System.Drawing.Image.FromStream(new System.IO.MemoryStream(bytes));
        }

        // 摘要:
        //     返回特定图像格式的编码解码程序信息。
        //
        // 参数:
        //   format:
        //     System.Drawing.Imaging.ImageFormat，用于标识图像格式，例如 Jpeg。
        //
        // 返回结果:
        //     包含编码解码程序的相关信息的 System.Drawing.Imaging.ImageCodecInfo 对象。
        private System.Drawing.Imaging.ImageCodecInfo GetCodecInfo(System.Drawing.Imaging.ImageFormat format)
        {
            // Matches on FormatID against the format's Guid, and returns null when no decoder
            // matches.
            foreach (System.Drawing.Imaging.ImageCodecInfo imageCodecInfo in System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders())
                if (imageCodecInfo.FormatID == format.Guid)
                    return imageCodecInfo;
            return null;
        }

        private byte[] EncodeJpeg(System.Drawing.Image image, int quality)
        {
            System.Drawing.Imaging.ImageCodecInfo teg = this.GetCodecInfo(System.Drawing.Imaging.ImageFormat.Jpeg);
            System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1);
            // GDI+ reads JPEG quality as a long, commonly 0 to 100.
            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            image.Save(memoryStream, teg, ep);
            return memoryStream.ToArray();
        }

        private byte[] GetBmpBytes(System.Drawing.Image image)
        {
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            // Produces a complete BMP file, header included, which restore trims before splicing.
            image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
            return memoryStream.ToArray();
        }


    }
}

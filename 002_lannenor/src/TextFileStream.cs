using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using System.Drawing;
using System.Security.Principal;
using System.Security.AccessControl;
using ConnectionLayout;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace lannenor
{
    /// <summary>
    /// Shrinks an EMF by re-encoding StretchDIBits and StretchBlt bitmaps as JPG; expandEMF
    /// rebuilds them. The fields are never reset, so each instance handles one metafile.
    /// </summary>
    class TextFileStream
    {
        Metafile metaFile;
        int srcPos = 0;

        //storage for the changed bitmap records
        List<byte> HVLRPix = new List<byte>();
        //storage for the other parts of the EMF such as lines, curves.
        List<byte> EMFBytes = new List<byte>();

        IntPtr hdc = IntPtr.Zero;
        Graphics.EnumerateMetafileProc drui;

        byte[] by;

        int imageQuality;

        long leng;
        public TextFileStream()
        {
        }

        //This is the entry point to the class, you pass the Metafile in as a byte stream along with the image quality 0-100 and what is says it does
        public byte[] compressEMF(byte[]  srcMetafile, int imageQuality)
		{
			this.imageQuality = imageQuality;
			
            //create a stream from the bytes of the metafile
			MemoryStream tempMS = new MemoryStream(srcMetafile);
			
            //create a Metafile object
            metaFile = new Metafile(tempMS);
			
            by = srcMetafile;
			
            //keep a copy of the original source
			EMFBytes.AddRange(by);
			
            //setup the enumerator
            drui = new Graphics.EnumerateMetafileProc(compressEMF);

            //get a drawing surface to use
            Graphics gDump = Graphics.FromImage(new Bitmap(10, 10));
            Point ori = new Point(0, 0);

            //go through the Metafile and look for bitmaps
            gDump.EnumerateMetafile(metaFile, ori, drui);

            //size of the changed records
            byte[] picTrav = BitConverter.GetBytes(HVLRPix.Count);
			
            byte[] EMFArray = EMFBytes.ToArray();
			
            // Output layout: a 4-byte length N, then N bytes of chunks, then the EMF with the
            // bitmap data cut out. Each chunk is a 13-byte description (offset, length, depth
            // byte, tempLen), then the tempLen + 18 original bytes, then the JPG.
            byte[] retEMFBytes = new byte[HVLRPix.Count + 4 + EMFArray.Length];
			
            byte[] pix = HVLRPix.ToArray();
			
            //copy in the value
            Array.Copy(picTrav, retEMFBytes, 4);
			
            //Jpg chunks
            Array.Copy(pix, 0, retEMFBytes, 4, HVLRPix.Count);

            //remaining bits of the EMF file
            Array.Copy(EMFArray, 0, retEMFBytes, HVLRPix.Count + 4, EMFArray.Length);

            metaFile.Dispose();
            return retEMFBytes;
        }
        //called for each record in the Metafile
        private bool compressEMF(EmfPlusRecordType recordType, int flags, int dataSize, IntPtr data, PlayRecordCallback callbackData)
        {
            //remember where the header starts so the record offsets can be worked out
            if (recordType == EmfPlusRecordType.EmfHeader)
            {
                // The header is the first record, so data - 8 marks byte 0 of the metafile. Later
                // offsets are computed as data - leng, which assumes the records lie in one buffer
                // laid out like srcMetafile.
                leng = (data.ToInt64() - 8);
                hdc = new IntPtr((data.ToInt64() - 8));
            }

            switch (recordType)
            {
                // These bitmap records only show a box and stay in the EMF unchanged.
                case EmfPlusRecordType.EmfTransparentBlt: MessageBox.Show("EmfPlusRecordType.EmfTransparentBlt");
                    break;
                case EmfPlusRecordType.EmfAlphaBlend: MessageBox.Show("EmfPlusRecordType.EmfAlphaBlend");
                    break;
                case EmfPlusRecordType.EmfMaskBlt: MessageBox.Show("EmfPlusRecordType.EmfMaskBlt");
                    break;
                case EmfPlusRecordType.EmfPlgBlt: MessageBox.Show("EmfPlusRecordType.EmfPlgBlt");
                    break;
                case EmfPlusRecordType.EmfSetDIBitsToDevice: MessageBox.Show("EmfPlusRecordType.EmfSetDIBitsToDevice");
                    break;
                default: break;
            }

            if (recordType == EmfPlusRecordType.EmfStretchDIBits || recordType == EmfPlusRecordType.EmfStretchBlt)
            {
                //size of the record header in front of the bitmap
                int tempLen = 86;

                //EmfStretchDIBits records have a shorter header
                if (recordType == EmfPlusRecordType.EmfStretchDIBits)
                {
                    tempLen = 58;
                }
                else if (recordType == EmfPlusRecordType.EmfStretchBlt)
                {
                    tempLen = 86;
                }
                else
                {
                    MessageBox.Show("Emf bmp notsupported");
                }

                //offset of the record in the source bytes
                int recordSize = (int)(data.ToInt64() - leng);

                        // ret holds the record data from tempLen onward. For example, dataSize
                        // 1000 with tempLen 58 gives 942 bytes.
                        byte[] ret = new byte[dataSize - tempLen];
                        byte[] dis = new byte[tempLen + 18];
                        byte[] bmHeader = new byte[] { 0x42, 0x4D, 0xC2, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x36, 0x00, 0x00, 0x00, 0x28, 0x00, 0x00, 0x00 };

                        //store the offset of the bitmap
                        byte[] size = BitConverter.GetBytes(recordSize + tempLen);

                        HVLRPix.AddRange(size);

                        Array.Copy(by, recordSize + tempLen, ret, 0, dataSize - tempLen);

                        // dis is copied from the source before the bitmap header overwrites the
                        // first 18 bytes of ret, so those original bytes are kept.
                        Array.Copy(by, recordSize, dis, 0, dis.Length);

                        //put a bitmap file header in front so the image can be decoded
                        Array.Copy(bmHeader, ret, 18);

                        Image jj = getImage(ret);

                        //compress the bitmap to a JPG
                        byte[] BMPBytes = compressEMF(jj, imageQuality);

                        // The length covers dis plus the JPG, which is everything after the
                        // 13-byte description.
                        byte[] recordSize2 = BitConverter.GetBytes(BMPBytes.Length + dis.Length);

                        byte[] METBitms = BitConverter.GetBytes(tempLen);

                        HVLRPix.AddRange(recordSize2);

                        // expandEMF reads this byte back as the bit depth.
                        HVLRPix.Add(ret[28]);
                        HVLRPix.AddRange(METBitms);
                        HVLRPix.AddRange(dis);
                        HVLRPix.AddRange(BMPBytes);

                        //remove the bitmap record from the remaining EMF bytes
                        EMFBytes.RemoveRange(recordSize - srcPos, dataSize);
                        // The cut starts at the record's data and leaves its 8-byte type and size
                        // in place. srcPos counts the bytes already cut, so source offsets map
                        // into the shrunk list. This needs the records to arrive in ascending
                        // offset order.
                        srcPos += dataSize;
                    }

                    return true;
        }

        public byte[] expandEMF(byte[] srcbm)
        {
            int dstPoint = 0;

            bool flag = true;

            //where all the changed EMF records are stored
            List<byte> changedRecords = new List<byte>();

            changedRecords.AddRange(srcbm);

            //how many bytes are chunks changed
            int size = BitConverter.ToInt32(srcbm, 0);

            // Rejects a length that would run past the input before any chunk is read.
            if (size < 0 || size > srcbm.Length - 4)
            {
                throw new InvalidDataException("Invalid size of changed records.");
            }

            //remove the size and the changed records
            changedRecords.RemoveRange(0, size + 4);

            //skip the size at the start
            int dstIn = 4;

            // (dstPoint + dstIn) - 4 is the number of chunk bytes consumed so far.
            while ((dstPoint + dstIn) - 4 < size)
            {
                // A description takes 13 bytes: offset 4, length 4, depth 1 and tempLen 4.
                if (dstIn + dstPoint > srcbm.Length - 13)
                {
                    throw new InvalidDataException("Changed record description exceeds the data.");
                }

                //get the position of the chunk
                int pos = BitConverter.ToInt32(srcbm, dstIn + dstPoint);

                //get the length of the chunk
                int len = BitConverter.ToInt32(srcbm, dstIn + 4 + dstPoint);

                //bit depth: 1, 8, 16, 24, 32
                byte depth = srcbm[dstIn + 8 + dstPoint];

                //size of the record header
                int jpegLen = BitConverter.ToInt32(srcbm, dstIn + 9 + dstPoint);

                // jpegLen must leave room for the 18 extra header bytes inside len, or the header
                // split below would overrun blob.
                if (len < 0 || len > srcbm.Length - (dstIn + dstPoint + 13) || jpegLen < 0 || jpegLen > len - 18)
                {
                    throw new InvalidDataException("Invalid length of changed record.");
                }

                //the stored record header and JPG
                byte[] blob = new byte[len];

                if (flag)
                {
                    //the first chunk starts straight after its description
                    Array.Copy(srcbm, 17, blob, 0, blob.Length);
    
                    flag = false;
                }
                else
                {
                    //bmp aqquisition
                    Array.Copy(srcbm, dstIn + dstPoint + 13, blob, 0, blob.Length);
                }

                dstPoint += len;
                dstIn += 13;

                List<byte> bmGenOut = new List<byte>();

                //the record header plus the 18 bytes stored with it
                byte[] header = new byte[18 + jpegLen];

                bmGenOut.AddRange(blob);

                //split the header off so only the JPG remains
                Array.Copy(bmGenOut.ToArray(), header, header.Length);

                bmGenOut.RemoveRange(0, header.Length);

                //decode the JPG
                Image image = getImage(bmGenOut.ToArray());

                //pick the pixel format from the stored bit depth
                PixelFormat pixelFormat = PixelFormat.Format24bppRgb;

                if (depth == 1)
                {
                    pixelFormat = PixelFormat.Format1bppIndexed;
                }
                else if (depth == 8)
                {
                    pixelFormat = PixelFormat.Format8bppIndexed;
                }
                else if (depth == 16)
                {
                    pixelFormat = PixelFormat.Format16bppRgb555;
                }
                else if (depth == 24)
                {
                    pixelFormat = PixelFormat.Format24bppRgb;
                }
                else if (depth == 32)
                {
                    pixelFormat = PixelFormat.Format32bppPArgb;
                }

                byte[] fix = new byte[12];

                //convert the Image to the PixelFormat

                image = compressEMF(image, pixelFormat);

                //convert the image back into an array of bytes
                byte[] bytesQuick = getBMPBytes(image);


                List<byte> slingsToDingles = new List<byte>();

                slingsToDingles.AddRange(bytesQuick);

                if (depth == 32)
                {
                    slingsToDingles.AddRange(fix);
                }

                // The first 18 bytes of the new BMP are replaced by the stored header, which holds
                // the record's original bytes.
                slingsToDingles.RemoveRange(0, 18);
                slingsToDingles.InsertRange(0, header);

                // jpegLen holds the tempLen stored by compressEMF, so pos - jpegLen is the
                // record's original offset. Chunks are inserted in ascending order, so earlier
                // chunks have already restored the bytes in front.
                changedRecords.InsertRange(pos - jpegLen, slingsToDingles);
            }

            return changedRecords.ToArray();
        }

        /// <summary>
        /// Keeps the first occurrence of each string in input order. An empty array gives an empty
        /// result.
        /// </summary>
        public string[] getDistinctTypes(string[] typeString)
        {
            //return the distinct elements in the array
            ArrayList MyAL = new ArrayList();

            foreach (string mystring in typeString)
            {
                if (!MyAL.Contains(mystring))
                {
                    MyAL.Add(mystring);
                }
            }

            return (string[])MyAL.ToArray(typeof(string));

        }

        static public Bitmap compressEMF(Image src, PixelFormat pixelFormat)
        {
            //indexed images are converted separately, everything else is redrawn in the requested format
            if (pixelFormat == PixelFormat.Format1bppIndexed)
            {
                return PathEditor.AllocateLine((Bitmap)src);
            }
            else if (pixelFormat == PixelFormat.Format8bppIndexed)
            {
                return PathEditor.OrderAspect((Bitmap)src);
            }
            else
            {
                Bitmap bmp = new Bitmap(src.Width, src.Height, pixelFormat);

                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                }

                return bmp;
            }
        }

        //read a file into bytes
        byte[] getFile(string srcbm)
        {
            FileStream fs = new FileStream(srcbm, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            Int64 bytes = new System.IO.FileInfo(srcbm).Length;
            byte[] ret = br.ReadBytes((int)bytes);
            fs.Close();
            return ret;
        }

        //make an image from a bunch of bytes
        Image getImage(byte[] srcbm)
        {
            // The stream is left open because Image.FromStream needs it for the lifetime of the
            // image.
            System.Drawing.Image bmp = Image.FromStream(new MemoryStream(srcbm));
            return bmp;
        }

        //set the correct Jpeg codec to write a JPG
        private ImageCodecInfo GetEncoderInfo(ImageFormat format)
        {
            foreach (ImageCodecInfo temp in ImageCodecInfo.GetImageDecoders())
            {
                if (temp.FormatID == format.Guid)
                {
                    return temp;
                }
            }

            // Returns null when no codec matches the format.
            return null;
        }

        //compress the bitmap into a JPG using the given quality
        private byte[] compressEMF(Image src, int imageQuality)
        {
            ImageCodecInfo iciJpegCodec = GetEncoderInfo(ImageFormat.Jpeg);
            EncoderParameters eParams = new EncoderParameters(1);

            // imageQuality is the JPG quality, from 0 to 100.
            eParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)imageQuality);
           
            var jpegBits = new System.IO.MemoryStream();
                    
            src.Save(jpegBits, iciJpegCodec, eParams);
                    
            return jpegBits.ToArray();
        }

        //compress the bitmap back into bytes for the EMF
        private byte[] getBMPBytes(Image src)
        {
            var bytes = new System.IO.MemoryStream();
            src.Save(bytes, ImageFormat.Bmp);
            return bytes.ToArray();
        }
	}
}

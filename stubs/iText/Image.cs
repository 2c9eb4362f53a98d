// Stand-in for iText's iText.IO.Image and iText.Kernel.Pdf.Xobject: JPEG and PNG images become
// image XObjects through PDFsharp; an image XObject gives back bytes that ImageDataFactory reads.
using System.IO.Compression;
using PdfSharp.Drawing;
using iText.Kernel.Pdf;
using Sharp = PdfSharp.Pdf;

namespace iText.IO.Image
{
    public class ImageData
    {
        private readonly byte[] _bytes;
        private readonly Dictionary<PdfDocument, Sharp.PdfItem> _refs = new();
        internal ImageData(byte[] bytes) { _bytes = bytes; }

        internal Sharp.PdfItem Reference(PdfDocument doc)
        {
            if (_refs.TryGetValue(doc, out var r)) return r;
            var image = new Sharp.Advanced.PdfImage(doc.Doc, XImage.FromStream(new MemoryStream(_bytes)));
            doc.Doc.Internals.AddObject(image);
            return _refs[doc] = image.Reference!;
        }
    }

    public static class ImageDataFactory
    {
        /// <summary>A JPEG or PNG image; other data throws.</summary>
        public static ImageData Create(byte[] bytes)
        {
            bool jpeg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;
            bool png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
            // Only JPEG and PNG are accepted, while iText's factory also reads GIF, BMP, TIFF and
            // other formats rather than throwing.
            if (!jpeg && !png) throw new ArgumentException("지원하지 않는 이미지 형식입니다.");
            XImage.FromStream(new MemoryStream(bytes)).Dispose();
            return new ImageData(bytes);
        }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfImageXObject
    {
        private readonly Sharp.PdfDictionary _dict;
        internal PdfImageXObject(Sharp.PdfDictionary dict) { _dict = dict; }

        /// <summary>
        /// decoded: the JPEG of a DCTDecode image, else a PNG of its 8-bit gray or RGB samples;
        /// not decoded: the stream's raw bytes.
        /// </summary>
        public byte[] GetImageBytes(bool decoded)
        {
            byte[] raw = _dict.Stream.Value;
            if (!decoded) return raw;
            Sharp.PdfItem? filter = PdfHelp.Deref(_dict.Elements["/Filter"]);
            string f = filter is Sharp.PdfArray a ? a.Elements.GetName(a.Elements.Count - 1) : filter?.ToString() ?? "";
            if (f == "/DCTDecode") return filter is Sharp.PdfArray ? PdfHelp.Decoded(_dict) : raw;
            int w = _dict.Elements.GetInteger("/Width"), h = _dict.Elements.GetInteger("/Height");
            string cs = PdfHelp.Deref(_dict.Elements["/ColorSpace"])?.ToString() ?? "";
            int channels = cs == "/DeviceGray" ? 1 : cs == "/DeviceRGB" ? 3 : 0;
            // Other color spaces and bit depths throw here, while iText also decodes them, such as
            // indexed or 1-bit images.
            if (channels == 0 || _dict.Elements.GetInteger("/BitsPerComponent") != 8)
                throw new NotSupportedException("only 8-bit gray or RGB images are decoded");
            return Png(PdfHelp.Decoded(_dict), w, h, channels);
        }

        private static byte[] Png(byte[] samples, int w, int h, int channels)
        {
            using MemoryStream raw = new();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0);
                raw.Write(samples, y * w * channels, Math.Min(w * channels, Math.Max(0, samples.Length - y * w * channels)));
            }
            using MemoryStream png = new();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
            byte[] ihdr = new byte[13];
            Be(ihdr, 0, w); Be(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = (byte)(channels == 1 ? 0 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", PdfHelp.Deflate(raw.ToArray()));
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Be(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            Be(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            byte[] c = new byte[4];
            Be(c, 0, (int)~crc);
            s.Write(c);
        }
    }
}

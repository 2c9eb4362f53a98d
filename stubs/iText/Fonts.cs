// Stand-in for iText's iText.IO.Font and iText.Kernel.Font: font programs read by SixLabors.Fonts,
// and Type0 / Identity-H font dictionaries (embedded font file, /W, /ToUnicode) written for PDFsharp.
using System.Text;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;
using iText.Kernel.Pdf;
using Sharp = PdfSharp.Pdf;

namespace iText.IO.Font
{
    public static class PdfEncodings
    {
        public const string IDENTITY_H = "Identity-H";
    }

    public class Glyph
    {
        public Glyph(int code, int width, int unicode) { Code = code; Width = width; Unicode = unicode; }
        internal int Code { get; }
        internal int Width { get; }
        internal int Unicode { get; }
    }

    public class FontNames
    {
        private readonly string _name;
        private readonly int _weight;
        private readonly bool _bold, _italic;
        internal FontNames(string name, int weight, bool bold, bool italic)
        { _name = name; _weight = weight; _bold = bold; _italic = italic; }
        /// <summary>The PostScript name.</summary>
        public string GetFontName() => _name;
        public int GetFontWeight() => _weight;
        public bool IsBold() => _bold;
        public bool IsItalic() => _italic;
    }

    public class FontProgram
    {
        internal readonly byte[]? Bytes;
        internal readonly FontMetrics? Metrics;
        private readonly FontNames _names;

        internal FontProgram(byte[] bytes)
        {
            Bytes = bytes;
            var collection = new FontCollection();
            FontFamily family = collection.Add(new MemoryStream(bytes), out FontDescription desc);
            Metrics = family.CreateFont(1000, desc.Style).FontMetrics;
            string ps = desc.GetNameById(System.Globalization.CultureInfo.InvariantCulture,
                SixLabors.Fonts.WellKnownIds.KnownNameIds.PostscriptName);
            if (string.IsNullOrWhiteSpace(ps)) ps = desc.FontNameInvariantCulture.Replace(" ", "");
            bool bold = desc.Style is FontStyle.Bold or FontStyle.BoldItalic;
            _names = new FontNames(ps, Os2Weight(bytes) ?? (bold ? 700 : 400), bold, desc.Style is FontStyle.Italic or FontStyle.BoldItalic);
        }

        /// <summary>A font known only by its names, as a PDF's font dictionary gives them.</summary>
        internal FontProgram(FontNames names) { _names = names; }

        public FontNames GetFontNames() => _names;

        internal bool IsCff => Bytes is { Length: > 4 } b && b[0] == 'O' && b[1] == 'T' && b[2] == 'T' && b[3] == 'O';

        /// <summary>The glyph for a code point, or null where the font has none.</summary>
        public Glyph? GetGlyph(int codePoint)
        {
            if (Metrics == null || !CodePoint.IsValid(codePoint)) return null;
            if (!Metrics.TryGetGlyphMetrics(new CodePoint(codePoint), TextAttributes.None, TextDecorations.None,
                    LayoutMode.HorizontalTopBottom, ColorFontSupport.None, out IReadOnlyList<GlyphMetrics>? list)
                || list.Count == 0 || list[0].GlyphType == GlyphType.Fallback || list[0].GlyphId == 0) return null;
            GlyphMetrics m = list[0];
            ushort id = m.GlyphId;
            return new Glyph(id, m.AdvanceWidth, codePoint);
        }

        internal int UnitsPerEm => Metrics?.UnitsPerEm ?? 1000;

        /// <summary>usWeightClass from the OS/2 table, read from the table directory.</summary>
        private static int? Os2Weight(byte[] b)
        {
            if (b.Length < 12) return null;
            int tables = b[4] << 8 | b[5];
            for (int i = 0, p = 12; i < tables && p + 16 <= b.Length; i++, p += 16)
                if (b[p] == 'O' && b[p + 1] == 'S' && b[p + 2] == '/' && b[p + 3] == '2')
                {
                    int off = b[p + 8] << 24 | b[p + 9] << 16 | b[p + 10] << 8 | b[p + 11];
                    return off + 6 <= b.Length ? b[off + 4] << 8 | b[off + 5] : null;
                }
            return null;
        }
    }

    public static class FontProgramFactory
    {
        /// <summary>A TrueType or OpenType font; data that is no font throws.</summary>
        public static FontProgram CreateFont(byte[] bytes, bool embedded) => new(bytes);
    }
}

namespace iText.Kernel.Font
{
    using iText.IO.Font;

    public static class PdfFontFactory
    {
        public enum EmbeddingStrategy { FORCE_EMBEDDED }

        public static PdfFont CreateFont(FontProgram program, string encoding, EmbeddingStrategy strategy)
        {
            if (program.Metrics == null) throw new ArgumentException("the font program holds no font file");
            return new PdfFont(program);
        }
    }

    public class PdfFont
    {
        private readonly FontProgram _program;
        /// <summary>Glyph id to the text it shows, for /W and /ToUnicode.</summary>
        private readonly SortedDictionary<int, (int Width, string Text)> _used = new();
        private readonly Dictionary<PdfDocument, Sharp.PdfDictionary> _dicts = new();

        internal PdfFont(FontProgram program) { _program = program; }

        public FontProgram GetFontProgram() => _program;

        /// <summary>Two-byte glyph ids (Identity-H); the glyphs are recorded for the font dictionary.</summary>
        public byte[] ConvertToBytes(string text)
        {
            var bytes = new List<byte>();
            foreach (Rune r in text.EnumerateRunes())
            {
                Glyph? g = _program.GetGlyph(r.Value);
                int id = g?.Code ?? 0;
                if (g != null) _used[id] = (g.Width, r.ToString());
                bytes.Add((byte)(id >> 8));
                bytes.Add((byte)id);
            }
            return bytes.ToArray();
        }

        /// <summary>The width of the text in points at the given size.</summary>
        public float GetWidth(string text, float fontSize)
        {
            double units = 0;
            foreach (Rune r in text.EnumerateRunes()) units += _program.GetGlyph(r.Value)?.Width ?? 0;
            return (float)(units * fontSize / _program.UnitsPerEm);
        }

        /// <summary>The font's Type0 dictionary in that document; filled when the document closes.</summary>
        internal Sharp.PdfItem Reference(PdfDocument doc)
        {
            if (_dicts.TryGetValue(doc, out var known)) return known.Reference!;
            var d = new Sharp.PdfDictionary(doc.Doc);
            doc.Doc.Internals.AddObject(d);
            _dicts[doc] = d;
            doc.BeforeClose.Add(() => Fill(doc.Doc, d));
            return d.Reference!;
        }

        private double Scale(double units) => Math.Round(units * 1000.0 / _program.UnitsPerEm);

        private void Fill(Sharp.PdfDocument doc, Sharp.PdfDictionary type0)
        {
            FontNames names = _program.GetFontNames();
            string baseFont = "/" + names.GetFontName().Replace(" ", "");
            var m = _program.Metrics!;

            var file = new Sharp.PdfDictionary(doc);
            // The whole font file is embedded and BaseFont has no subset prefix, while iText
            // subsets Type0 fonts by default and embeds only the glyphs used.
            file.CreateStream(PdfHelp.Deflate(_program.Bytes!));
            file.Elements["/Filter"] = new Sharp.PdfName("/FlateDecode");
            if (_program.IsCff) file.Elements["/Subtype"] = new Sharp.PdfName("/OpenType");
            else file.Elements.SetInteger("/Length1", _program.Bytes!.Length);
            doc.Internals.AddObject(file);

            var desc = new Sharp.PdfDictionary(doc);
            desc.Elements["/Type"] = new Sharp.PdfName("/FontDescriptor");
            desc.Elements["/FontName"] = new Sharp.PdfName(baseFont);
            desc.Elements.SetInteger("/Flags", 32 | (names.IsItalic() ? 64 : 0));
            // The horizontal span of /FontBBox is fixed here and /CapHeight below takes the
            // ascender, where iText reads the box and cap height from the font's own tables.
            desc.Elements["/FontBBox"] = new Sharp.PdfArray(doc, new Sharp.PdfInteger(-1000), new Sharp.PdfInteger((int)Scale(m.HorizontalMetrics.Descender)),
                new Sharp.PdfInteger(2000), new Sharp.PdfInteger((int)Scale(m.HorizontalMetrics.Ascender)));
            desc.Elements.SetReal("/ItalicAngle", m.ItalicAngle);
            desc.Elements.SetReal("/Ascent", Scale(m.HorizontalMetrics.Ascender));
            desc.Elements.SetReal("/Descent", Scale(m.HorizontalMetrics.Descender));
            desc.Elements.SetReal("/CapHeight", Scale(m.HorizontalMetrics.Ascender));
            desc.Elements.SetInteger("/StemV", 80);
            desc.Elements.SetInteger("/FontWeight", names.GetFontWeight());
            desc.Elements.SetReference(_program.IsCff ? "/FontFile3" : "/FontFile2", file);
            doc.Internals.AddObject(desc);

            var cid = new Sharp.PdfDictionary(doc);
            cid.Elements["/Type"] = new Sharp.PdfName("/Font");
            cid.Elements["/Subtype"] = new Sharp.PdfName(_program.IsCff ? "/CIDFontType0" : "/CIDFontType2");
            cid.Elements["/BaseFont"] = new Sharp.PdfName(baseFont);
            var info = new Sharp.PdfDictionary(doc);
            info.Elements.SetString("/Registry", "Adobe");
            info.Elements.SetString("/Ordering", "Identity");
            info.Elements.SetInteger("/Supplement", 0);
            cid.Elements["/CIDSystemInfo"] = info;
            cid.Elements.SetReference("/FontDescriptor", desc);
            if (!_program.IsCff) cid.Elements["/CIDToGIDMap"] = new Sharp.PdfName("/Identity");
            cid.Elements.SetInteger("/DW", 1000);
            var w = new Sharp.PdfArray(doc);
            foreach (var (gid, (width, _)) in _used)
            {
                w.Elements.Add(new Sharp.PdfInteger(gid));
                w.Elements.Add(new Sharp.PdfArray(doc, new Sharp.PdfInteger((int)Scale(width))));
            }
            cid.Elements["/W"] = w;
            doc.Internals.AddObject(cid);

            var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n" +
                "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n" +
                "/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            foreach (var chunk in _used.Chunk(100))
            {
                cmap.Append(chunk.Length).Append(" beginbfchar\n");
                foreach (var (gid, (_, text)) in chunk)
                    cmap.Append($"<{gid:X4}> <{Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text))}>\n");
                cmap.Append("endbfchar\n");
            }
            cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            var toUnicode = new Sharp.PdfDictionary(doc);
            toUnicode.CreateStream(Encoding.ASCII.GetBytes(cmap.ToString()));
            doc.Internals.AddObject(toUnicode);

            type0.Elements["/Type"] = new Sharp.PdfName("/Font");
            type0.Elements["/Subtype"] = new Sharp.PdfName("/Type0");
            type0.Elements["/BaseFont"] = new Sharp.PdfName(baseFont);
            type0.Elements["/Encoding"] = new Sharp.PdfName("/Identity-H");
            type0.Elements["/DescendantFonts"] = new Sharp.PdfArray(doc, cid.Reference!);
            type0.Elements.SetReference("/ToUnicode", toUnicode);
        }
    }
}

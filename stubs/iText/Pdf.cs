// Stand-in for iText's iText.Kernel.Pdf: documents, pages, resources and the few PDF objects
// src/ touches. The PDF file work (reading, changing, writing) is handed to PDFsharp.
using System.Globalization;
using System.IO.Compression;
using PdfSharp.Pdf.IO;
using iText.Kernel.Geom;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    /// <summary>
    /// Wraps PDFsharp documents in iText-shaped classes. PdfReader buffers the whole input, and
    /// PdfDocument opens it with PDFsharp in import or modify mode. PdfPage and PdfResources edit
    /// the PDFsharp page dictionaries directly, and Close runs the queued BeforeClose actions
    /// before saving to the writer's stream.
    /// </summary>
    public class PdfReader : IDisposable
    {
        internal readonly byte[] Bytes;
        public PdfReader(Stream stream)
        {
            using MemoryStream ms = new();
            stream.CopyTo(ms);
            Bytes = ms.ToArray();
        }
        public void Dispose() { }
    }

    public class WriterProperties
    {
        internal bool Compress;
        /// <summary>
        /// Full compression here only deflates streams that have no /Filter, whereas iText's full
        /// compression mode also packs objects and the cross-reference table into streams. Once
        /// either setter turns Compress on, no later call turns it off.
        /// </summary>
        public WriterProperties SetFullCompressionMode(bool full) { Compress |= full; return this; }
        public WriterProperties SetCompressionLevel(int level) { Compress |= level > 0; return this; }
    }

    public class StampingProperties
    {
        internal bool Append;
        public StampingProperties UseAppendMode() { Append = true; return this; }
    }

    public class PdfWriter
    {
        internal readonly Stream Stream;
        internal readonly WriterProperties Properties;
        internal bool CloseStream = true;
        public PdfWriter(Stream stream) : this(stream, new WriterProperties()) { }
        public PdfWriter(Stream stream, WriterProperties properties) { Stream = stream; Properties = properties; }
        public void SetCloseStream(bool close) => CloseStream = close;
    }

    public class PdfDocument : IDisposable
    {
        internal readonly Sharp.PdfDocument Doc;
        private readonly PdfWriter? _writer;
        private bool _closed;
        /// <summary>Work that waits for the document's end: canvas streams, font dictionaries.</summary>
        internal readonly List<System.Action> BeforeClose = new();
        private readonly Dictionary<Sharp.PdfPage, PdfPage> _pages = new();

        /// <summary>Reads a document; its pages can be copied into another one.</summary>
        public PdfDocument(PdfReader reader)
            => Doc = Sharp.IO.PdfReader.Open(new MemoryStream(reader.Bytes), PdfDocumentOpenMode.Import);

        /// <summary>Changes a copy of the read document and writes it to the writer's stream on Close.</summary>
        public PdfDocument(PdfReader reader, PdfWriter writer)
        {
            Doc = Sharp.IO.PdfReader.Open(new MemoryStream(reader.Bytes), PdfDocumentOpenMode.Modify);
            _writer = writer;
        }

        public PdfDocument(PdfWriter writer) { Doc = new Sharp.PdfDocument(); _writer = writer; }

        public int GetNumberOfPages() => Doc.PageCount;

        public PdfPage GetPage(int pageNum) => Wrap(Doc.Pages[pageNum - 1]);

        internal PdfPage Wrap(Sharp.PdfPage p)
            => _pages.TryGetValue(p, out var w) ? w : _pages[p] = new PdfPage(this, p);

        public PdfPage AddNewPage(PageSize size) => AddNewPage(Doc.PageCount + 1, size);

        /// <summary>index is the new page's 1-based position.</summary>
        public PdfPage AddNewPage(int index, PageSize size)
        {
            Sharp.PdfPage p = Doc.InsertPage(index - 1);
            p.Elements["/MediaBox"] = PdfHelp.Rect(size);
            return Wrap(p);
        }

        public void RemovePage(int pageNum) => Doc.Pages.RemoveAt(pageNum - 1);

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            foreach (System.Action a in BeforeClose) a();
            if (_writer == null) return;
            if (_writer.Properties.Compress)
            {
                Doc.Options.FlateEncodeMode = PdfSharp.Pdf.PdfFlateEncodeMode.BestCompression;
                Doc.Options.CompressContentStreams = true;
                foreach (Sharp.PdfObject o in Doc.Internals.GetAllObjects())
                    if (o is Sharp.PdfDictionary { Stream: not null } d && !d.Elements.ContainsKey("/Filter"))
                        d.Stream.Zip();
            }
            Doc.Save(_writer.Stream, _writer.CloseStream);
        }

        public void Dispose() => Close();
    }

    public class PdfPage
    {
        internal readonly PdfDocument Document;
        internal readonly Sharp.PdfPage Page;
        private PdfResources? _resources;
        /// <summary>Set once the page's earlier content is wrapped in q ... Q for new drawing.</summary>
        internal bool Wrapped;

        internal PdfPage(PdfDocument doc, Sharp.PdfPage page) { Document = doc; Page = page; }

        /// <summary>
        /// When neither the page nor any parent has a /MediaBox, this stub returns an A4 box,
        /// whereas iText throws.
        /// </summary>
        public Rectangle GetMediaBox() => Box("/MediaBox") ?? new PageSize(PageSize.A4);
        public Rectangle GetPageSize() => GetMediaBox();
        public Rectangle GetCropBox() => Box("/CropBox") ?? GetMediaBox();

        private Rectangle? Box(string key)
        {
            for (Sharp.PdfDictionary? d = Page; d != null; d = d.Elements.GetDictionary("/Parent"))
                if (PdfHelp.Deref(d.Elements[key]) is Sharp.PdfArray or Sharp.PdfRectangle)
                {
                    Sharp.PdfRectangle r = d.Elements.GetRectangle(key);
                    return new Rectangle((float)Math.Min(r.X1, r.X2), (float)Math.Min(r.Y1, r.Y2), (float)r.Width, (float)r.Height);
                }
            return null;
        }

        public int GetRotation()
        {
            for (Sharp.PdfDictionary? d = Page; d != null; d = d.Elements.GetDictionary("/Parent"))
                if (d.Elements.ContainsKey("/Rotate")) return ((d.Elements.GetInteger("/Rotate") % 360) + 360) % 360;
            return 0;
        }

        public PdfPage SetRotation(int degrees) { Page.Elements.SetInteger("/Rotate", degrees); return this; }

        public void SetCropBox(Rectangle r)
            => Page.Elements["/CropBox"] = PdfHelp.Rect(r);

        internal List<Sharp.PdfDictionary> ContentStreams()
        {
            var list = new List<Sharp.PdfDictionary>();
            Sharp.PdfItem? c = PdfHelp.Deref(Page.Elements["/Contents"]);
            if (c is Sharp.PdfDictionary { Stream: not null } one) list.Add(one);
            else if (c is Sharp.PdfArray arr)
                foreach (Sharp.PdfItem i in arr.Elements)
                    if (PdfHelp.Deref(i) is Sharp.PdfDictionary { Stream: not null } s) list.Add(s);
            return list;
        }

        /// <summary>All content streams decoded and joined in order, a newline between two.</summary>
        public byte[] GetContentBytes()
        {
            using MemoryStream ms = new();
            foreach (Sharp.PdfDictionary s in ContentStreams())
            {
                if (ms.Length > 0) ms.WriteByte((byte)'\n');
                ms.Write(PdfHelp.Decoded(s));
            }
            return ms.ToArray();
        }

        public PdfResources GetResources()
        {
            if (_resources != null) return _resources;
            if (PdfHelp.Deref(Page.Elements["/Resources"]) is not Sharp.PdfDictionary res)
                Page.Elements["/Resources"] = res = new Sharp.PdfDictionary(Document.Doc);
            return _resources = new PdfResources(Document, res);
        }

        public PdfDictionary GetPdfObject() => new(Page);

        public PdfDocument GetDocument() => Document;

        public PdfPage AddAnnotation(Annot.PdfAnnotation annotation)
        {
            Sharp.PdfDictionary a = annotation.Build(Document);
            a.Elements.SetReference("/P", Page);
            if (PdfHelp.Deref(Page.Elements["/Annots"]) is not Sharp.PdfArray annots)
                Page.Elements["/Annots"] = annots = new Sharp.PdfArray(Document.Doc);
            annots.Elements.Add(a.Reference!);
            return this;
        }

        /// <summary>A new, empty content stream placed first in /Contents.</summary>
        public PdfStream NewContentStreamBefore() => new(AddContentStream(first: true, Array.Empty<byte>()));

        internal Sharp.PdfDictionary AddContentStream(bool first, byte[] data)
        {
            var s = new Sharp.PdfDictionary(Document.Doc);
            s.CreateStream(data);
            Document.Doc.Internals.AddObject(s);
            var arr = new Sharp.PdfArray(Document.Doc);
            foreach (Sharp.PdfDictionary old in ContentStreams()) arr.Elements.Add(old.Reference!);
            if (first) arr.Elements.Insert(0, s.Reference!); else arr.Elements.Add(s.Reference!);
            Page.Elements["/Contents"] = arr;
            return s;
        }
    }

    public class PdfResources
    {
        private readonly PdfDocument _doc;
        internal readonly Sharp.PdfDictionary Dict;
        private readonly Dictionary<object, PdfName> _added = new();

        internal PdfResources(PdfDocument doc, Sharp.PdfDictionary dict) { _doc = doc; Dict = dict; }

        /// <summary>Adds the font under a name not used on this page and returns the name.</summary>
        public PdfName AddFont(PdfDocument doc, iText.Kernel.Font.PdfFont font) => Add("/Font", "F", font, () => font.Reference(doc));

        /// <summary>Puts an indirect object into the given category under a new name (one per object).</summary>
        internal PdfName Add(string category, string prefix, object key, Func<Sharp.PdfItem> value)
        {
            if (_added.TryGetValue(key, out PdfName? known)) return known;
            if (PdfHelp.Deref(Dict.Elements[category]) is not Sharp.PdfDictionary cat)
                Dict.Elements[category] = cat = new Sharp.PdfDictionary(_doc.Doc);
            int n = 1;
            while (cat.Elements.ContainsKey("/" + prefix + n)) n++;
            cat.Elements["/" + prefix + n] = value();
            return _added[key] = new PdfName(prefix + n);
        }

        /// <summary>The resource dictionary of that category (e.g. /XObject) itself, or null.</summary>
        public PdfObject? GetResource(PdfName category)
            => PdfHelp.Deref(Dict.Elements["/" + category.GetValue()]) is Sharp.PdfDictionary d ? new PdfDictionary(d) : null;
    }

    public class PdfObject { }

    public class PdfName : PdfObject
    {
        public static readonly PdfName Contents = new("Contents"), XObject = new("XObject"), Multiply = new("Multiply");
        private readonly string _value;
        public PdfName(string value) { _value = value; }
        public string GetValue() => _value;
        public override string ToString() => "/" + _value;
        public override bool Equals(object? obj) => obj is PdfName n && n._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
    }

    public class PdfDictionary : PdfObject
    {
        internal Sharp.PdfDictionary? Dict;
        internal PdfDictionary(Sharp.PdfDictionary? dict) { Dict = dict; }
        /// <summary>
        /// Put accepts only names, numbers, arrays and wrapped dictionaries or streams, and other
        /// values throw ArgumentException. All three methods throw on a PdfStream built from bytes
        /// that is not yet made indirect, whereas iText's dictionaries and direct streams accept
        /// any object.
        /// </summary>
        public void Put(PdfName key, PdfObject value) => Dict!.Elements["/" + key.GetValue()] = PdfHelp.ToSharp(value);
        public bool ContainsKey(PdfName key) => Dict!.Elements.ContainsKey("/" + key.GetValue());
        public void Remove(PdfName key) => Dict!.Elements.Remove("/" + key.GetValue());
        /// <summary>Two wrappers of one dictionary are the same object.</summary>
        public override bool Equals(object? obj) => obj is PdfDictionary d && Dict != null && ReferenceEquals(d.Dict, Dict);
        public override int GetHashCode() => Dict?.GetHashCode() ?? 0;
    }

    public class PdfStream : PdfDictionary
    {
        private readonly byte[] _bytes;
        public PdfStream(byte[] bytes) : base(null) { _bytes = bytes; }
        internal PdfStream(Sharp.PdfDictionary dict) : base(dict) { _bytes = Array.Empty<byte>(); }

        public PdfStream MakeIndirect(PdfDocument doc)
        {
            if (Dict != null) return this;
            Dict = new Sharp.PdfDictionary(doc.Doc);
            Dict.CreateStream(_bytes);
            doc.Doc.Internals.AddObject(Dict);
            return this;
        }
    }

    public class PdfArray : PdfObject
    {
        internal readonly List<PdfObject> Items;
        public PdfArray(float[] values) { Items = values.Select(v => (PdfObject)new PdfNumber(v)).ToList(); }
        internal PdfArray(List<PdfObject> items) { Items = items; }
    }

    /// <summary>An operator as the content processor hands it on.</summary>
    public class PdfLiteral : PdfObject
    {
        private readonly string _value;
        public PdfLiteral(string value) { _value = value; }
        public override string ToString() => _value;
    }

    /// <summary>Shared helpers over PDFsharp's objects (not part of the iText API).</summary>
    internal static class PdfHelp
    {
        public static Sharp.PdfItem? Deref(Sharp.PdfItem? i) => i is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : i;

        public static double Num(Sharp.PdfItem? i) => Deref(i) switch
        {
            Sharp.PdfInteger n => n.Value,
            Sharp.PdfReal r => r.Value,
            Sharp.PdfLongInteger l => l.Value,
            Sharp.PdfNumberObject o => double.Parse(o.ToString()!, CultureInfo.InvariantCulture),
            _ => 0
        };

        public static Sharp.PdfRectangle Rect(Rectangle r) => new(new PdfSharp.Drawing.XPoint(r.GetLeft(), r.GetBottom()),
            new PdfSharp.Drawing.XPoint(r.GetRight(), r.GetTop()));

        public static string F(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>A stream's bytes with its filters undone (Flate with predictors by PDFsharp).</summary>
        public static byte[] Decoded(Sharp.PdfDictionary s)
        {
            Sharp.PdfItem? filter = Deref(s.Elements["/Filter"]);
            if (filter == null) return s.Stream.Value;
            byte[]? v = Sharp.Filters.Filtering.Decode(s.Stream.Value, filter, Deref(s.Elements["/DecodeParms"]));
            return v ?? s.Stream.Value;
        }

        public static byte[] Deflate(byte[] data)
        {
            using MemoryStream ms = new();
            using (ZLibStream z = new(ms, CompressionLevel.Optimal)) z.Write(data);
            return ms.ToArray();
        }

        public static Sharp.PdfItem ToSharp(PdfObject o) => o switch
        {
            PdfName n => new Sharp.PdfName("/" + n.GetValue()),
            PdfStream { Dict: not null } s => s.Dict.Reference ?? (Sharp.PdfItem)s.Dict,
            PdfDictionary { Dict: not null } d => d.Dict.Reference ?? (Sharp.PdfItem)d.Dict,
            PdfNumber n => new Sharp.PdfReal(n.Value),
            PdfArray a => new Sharp.PdfArray(null!, a.Items.Select(ToSharp).ToArray()),
            _ => throw new ArgumentException("unsupported object")
        };
    }
}

// Stand-in for iText's iText.Kernel.Pdf.Canvas: writes PDF drawing operators into a page's
// content stream; fonts, graphics states and images go into the page's resources.
using System.Text;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Extgstate;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Canvas
{
    public static class PdfCanvasConstants
    {
        public static class LineCapStyle { public const int ROUND = 1; }
        public static class LineJoinStyle { public const int ROUND = 1; }
    }

    public class PdfCanvas
    {
        private readonly PdfDocument _doc;
        private readonly PdfResources _resources;
        private readonly StringBuilder _ops = new();
        private PdfFont? _font;

        /// <summary>Draws on top of the page: its earlier content is wrapped in q ... Q first.</summary>
        public PdfCanvas(PdfPage page)
        {
            _doc = page.Document;
            _resources = page.GetResources();
            if (!page.Wrapped && page.ContentStreams().Count > 0)
            {
                page.AddContentStream(first: true, "q\n"u8.ToArray());
                page.AddContentStream(first: false, "\nQ\n"u8.ToArray());
            }
            page.Wrapped = true;
            Sharp.PdfDictionary target = page.AddContentStream(first: false, Array.Empty<byte>());
            // The operators reach the content stream only when the document closes, while iText's
            // PdfCanvas writes each operator into the stream as it is called.
            _doc.BeforeClose.Add(() => target.Stream.Value = Encoding.Latin1.GetBytes(_ops.ToString()));
        }

        /// <summary>Draws into the given stream.</summary>
        public PdfCanvas(PdfStream stream, PdfResources resources, PdfDocument doc)
        {
            _doc = doc;
            _resources = resources;
            Sharp.PdfDictionary target = stream.MakeIndirect(doc).Dict!;
            _doc.BeforeClose.Add(() => target.Stream.Value = Encoding.Latin1.GetBytes(_ops.ToString()));
        }

        private PdfCanvas Op(string op, params double[] operands)
        {
            foreach (double v in operands) _ops.Append(PdfHelp.F(v)).Append(' ');
            _ops.Append(op).Append('\n');
            return this;
        }

        public PdfCanvas SaveState() => Op("q");
        public PdfCanvas RestoreState() => Op("Q");
        public PdfCanvas BeginText() => Op("BT");
        public PdfCanvas EndText() => Op("ET");
        public PdfCanvas SetLineWidth(float w) => Op("w", w);
        public PdfCanvas SetLineCapStyle(int style) => Op("J", style);
        public PdfCanvas SetLineJoinStyle(int style) => Op("j", style);
        public PdfCanvas MoveTo(double x, double y) => Op("m", x, y);
        public PdfCanvas LineTo(double x, double y) => Op("l", x, y);
        public PdfCanvas ClosePath() => Op("h");
        public PdfCanvas Fill() => Op("f");
        public PdfCanvas Stroke() => Op("S");
        public PdfCanvas FillStroke() => Op("B");
        public PdfCanvas Rectangle(double x, double y, double w, double h) => Op("re", x, y, w, h);
        public PdfCanvas Rectangle(Rectangle r) => Rectangle(r.GetLeft(), r.GetBottom(), r.GetWidth(), r.GetHeight());
        public PdfCanvas SetFillColor(Color c) => Op("rg", c.Components.Select(v => (double)v).ToArray());
        public PdfCanvas SetStrokeColor(Color c) => Op("RG", c.Components.Select(v => (double)v).ToArray());
        public PdfCanvas SetTextMatrix(float a, float b, float c, float d, float e, float f) => Op("Tm", a, b, c, d, e, f);

        /// <summary>An ellipse inside the box of the two corners, as four Bezier curves.</summary>
        public PdfCanvas Ellipse(double x1, double y1, double x2, double y2)
        {
            double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2, rx = Math.Abs(x2 - x1) / 2, ry = Math.Abs(y2 - y1) / 2;
            const double k = 0.5522847498;
            MoveTo(cx + rx, cy);
            Op("c", cx + rx, cy + ry * k, cx + rx * k, cy + ry, cx, cy + ry);
            Op("c", cx - rx * k, cy + ry, cx - rx, cy + ry * k, cx - rx, cy);
            Op("c", cx - rx, cy - ry * k, cx - rx * k, cy - ry, cx, cy - ry);
            return Op("c", cx + rx * k, cy - ry, cx + rx, cy - ry * k, cx + rx, cy);
        }

        public PdfCanvas SetExtGState(PdfExtGState gs)
        {
            PdfName name = _resources.Add("/ExtGState", "Gs", gs, () =>
            {
                var d = new Sharp.PdfDictionary(_doc.Doc);
                d.Elements["/Type"] = new Sharp.PdfName("/ExtGState");
                foreach (var (key, value) in gs.Entries)
                    d.Elements[key] = value is PdfName n ? PdfHelp.ToSharp(n) : new Sharp.PdfReal((float)value);
                _doc.Doc.Internals.AddObject(d);
                return d.Reference!;
            });
            _ops.Append(name).Append(" gs\n");
            return this;
        }

        public PdfCanvas SetFontAndSize(PdfFont font, float size)
        {
            _font = font;
            _ops.Append(_resources.AddFont(_doc, font)).Append(' ');
            return Op("Tf", size);
        }

        /// <summary>The text as a hex string of the current font's codes, shown with Tj.</summary>
        public PdfCanvas ShowText(string text)
        {
            // Without a font this throws InvalidOperationException, where iText throws its
            // PdfException asking for font and size to be set first.
            byte[] codes = (_font ?? throw new InvalidOperationException("no font set")).ConvertToBytes(text);
            _ops.Append('<').Append(Convert.ToHexString(codes)).Append('>');
            return Op(" Tj");
        }

        /// <summary>The image scaled to the rectangle.</summary>
        public PdfCanvas AddImageFittedIntoRectangle(ImageData image, Rectangle rect, bool asInline)
        {
            // asInline is ignored, so the image always goes into the resources as an XObject; in
            // iText, true writes the image inline in the content stream.
            PdfName name = _resources.Add("/XObject", "Im", image, () => image.Reference(_doc));
            SaveState().Op("cm", rect.GetWidth(), 0, 0, rect.GetHeight(), rect.GetLeft(), rect.GetBottom());
            _ops.Append(name).Append(" Do\n");
            return RestoreState();
        }
    }
}

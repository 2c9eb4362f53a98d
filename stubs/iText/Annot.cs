// Stand-in for iText's iText.Kernel.Pdf.Annot, .Action, .Navigation and iText.Kernel.Utils:
// text and link annotations, GoTo and URI actions, and page copying through PDFsharp.
using iText.Kernel.Geom;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Annot
{
    public abstract class PdfAnnotation
    {
        private readonly Rectangle _rect;
        protected readonly Dictionary<string, Func<PdfDocument, Sharp.PdfItem>> Entries = new();
        protected PdfAnnotation(Rectangle rect) { _rect = rect; }
        protected abstract string Subtype { get; }

        internal Sharp.PdfDictionary Build(PdfDocument doc)
        {
            var d = new Sharp.PdfDictionary(doc.Doc);
            d.Elements["/Type"] = new Sharp.PdfName("/Annot");
            d.Elements["/Subtype"] = new Sharp.PdfName("/" + Subtype);
            d.Elements["/Rect"] = PdfHelp.Rect(_rect);
            foreach (var (key, value) in Entries) d.Elements[key] = value(doc);
            doc.Doc.Internals.AddObject(d);
            return d;
        }

        public PdfAnnotation SetContents(string text)
        {
            Entries["/Contents"] = _ => new Sharp.PdfString(text, Sharp.PdfStringEncoding.Unicode);
            return this;
        }
    }

    public class PdfTextAnnotation : PdfAnnotation
    {
        public PdfTextAnnotation(Rectangle rect) : base(rect) { }
        protected override string Subtype => "Text";
    }

    public class PdfLinkAnnotation : PdfAnnotation
    {
        public PdfLinkAnnotation(Rectangle rect) : base(rect) { }
        protected override string Subtype => "Link";

        public PdfLinkAnnotation SetBorder(PdfArray border)
        {
            Entries["/Border"] = _ => PdfHelp.ToSharp(border);
            return this;
        }

        public PdfLinkAnnotation SetAction(Action.PdfAction action)
        {
            Entries["/A"] = action.Build;
            return this;
        }
    }
}

namespace iText.Kernel.Pdf.Navigation
{
    public abstract class PdfDestination
    {
        internal abstract Sharp.PdfItem Build(PdfDocument doc);
    }

    public class PdfExplicitDestination : PdfDestination
    {
        private readonly PdfPage _page;
        private PdfExplicitDestination(PdfPage page) { _page = page; }
        /// <summary>[page /Fit]</summary>
        public static PdfExplicitDestination CreateFit(PdfPage page) => new(page);
        internal override Sharp.PdfItem Build(PdfDocument doc)
            => new Sharp.PdfArray(doc.Doc, _page.Page.Reference!, new Sharp.PdfName("/Fit"));
    }
}

namespace iText.Kernel.Pdf.Action
{
    using iText.Kernel.Pdf.Navigation;

    public class PdfAction
    {
        private readonly Func<PdfDocument, Sharp.PdfDictionary> _build;
        private PdfAction(Func<PdfDocument, Sharp.PdfDictionary> build) { _build = build; }
        internal Sharp.PdfItem Build(PdfDocument doc) => _build(doc);

        private static Sharp.PdfDictionary Dict(PdfDocument doc, string type)
        {
            var d = new Sharp.PdfDictionary(doc.Doc);
            d.Elements["/S"] = new Sharp.PdfName("/" + type);
            return d;
        }

        public static PdfAction CreateGoTo(PdfDestination dest) => new(doc =>
        {
            var d = Dict(doc, "GoTo");
            d.Elements["/D"] = dest.Build(doc);
            return d;
        });

        public static PdfAction CreateURI(string uri) => new(doc =>
        {
            var d = Dict(doc, "URI");
            d.Elements.SetString("/URI", uri);
            return d;
        });
    }
}

namespace iText.Kernel.Utils
{
    using iText.Kernel.Pdf;

    public class PdfMerger
    {
        private readonly PdfDocument _dest;
        public PdfMerger(PdfDocument destination) { _dest = destination; }

        /// <summary>Copies the source's pages (1-based) in the list's order.</summary>
        public PdfMerger Merge(PdfDocument source, IList<int> pages)
        {
            // Each page is only added to the destination; no outlines or tags are carried over,
            // unlike iText's PdfMerger, which by default merges them along with the pages.
            foreach (int p in pages) _dest.Doc.AddPage(source.Doc.Pages[p - 1]);
            return this;
        }

        public PdfMerger Merge(PdfDocument source, int fromPage, int toPage)
            => Merge(source, Enumerable.Range(fromPage, Math.Max(0, toPage - fromPage + 1)).ToList());

        public void Close() => _dest.Close();
    }
}

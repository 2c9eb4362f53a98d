/*
 * Searches a PDF's text page by page and reports each hit with an estimated box in page
 * coordinates. For each page, iText's canvas processor passes every text render event to
 * ChunkListener. The listener records the chunk's text, its horizontal extent along the baseline,
 * and its ascent and descent heights. Find searches each chunk on its own and places a hit by
 * assuming every character in a chunk has the same width. ExtractPageTexts returns one string per
 * page, in page order, with line endings normalized to "\n".
 */
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace PdfTextEditor.Pdf;

/// <summary>
/// Page is 1-based. Left and Right come from the baseline's x values, and Bottom and Top from the
/// descent and ascent lines' y values.
/// </summary>
public sealed record SearchHit(int Page, string Text, double Left, double Right, double Bottom, double Top);

/// <summary>PDF 내 텍스트 검색 — 텍스트 조각 안의 위치를 글자 수 비율로 추정합니다.</summary>
public static class PdfSearch
{
    private sealed class Chunk
    {
        public double Left, Right, Bottom, Top;
        public string Text = "";
    }

    private sealed class ChunkListener : IEventListener
    {
        public readonly List<Chunk> Chunks = new();

        public void EventOccurred(IEventData data, EventType type)
        {
            if (type != EventType.RENDER_TEXT) return;
            var ri = (TextRenderInfo)data;
            var text = ri.GetText();
            if (string.IsNullOrEmpty(text)) return;
            var baseline = ri.GetBaseline().GetStartPoint();
            var baseEnd = ri.GetBaseline().GetEndPoint();
            // Vector.I1 is the x component and I2 the y component. Heights are read at the start
            // point of the ascent and descent lines.
            var asc = ri.GetAscentLine().GetStartPoint().Get(Vector.I2);
            var desc = ri.GetDescentLine().GetStartPoint().Get(Vector.I2);

            // Min and Max keep Left ≤ Right even when the baseline runs from right to left.
            var left = Math.Min(baseline.Get(Vector.I1), baseEnd.Get(Vector.I1));
            var right = Math.Max(baseline.Get(Vector.I1), baseEnd.Get(Vector.I1));
            Chunks.Add(new Chunk { Text = text, Left = left, Right = right, Bottom = desc, Top = asc });
        }

        public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };
    }

    public static List<SearchHit> Find(byte[] pdf, string query, bool matchCase = false)
    {
        var results = new List<SearchHit>();
        // A blank query or empty byte array returns an empty list before the document is opened.
        if (string.IsNullOrWhiteSpace(query) || pdf.Length == 0) return results;

        using var reader = new PdfReader(new MemoryStream(pdf));
        using var doc = new PdfDocument(reader);
        for (var p = 1; p <= doc.GetNumberOfPages(); p++)
        {
            var page = doc.GetPage(p);
            var listener = new ChunkListener();
            var proc = new PdfCanvasProcessor(listener);
            proc.ProcessPageContent(page);

            foreach (var chunk in listener.Chunks)
            {
                if (string.IsNullOrEmpty(chunk.Text)) continue;
                var idx = 0;
                while (true)
                {
                    var found = matchCase
                        ? chunk.Text.IndexOf(query, idx, StringComparison.Ordinal)
                        : chunk.Text.IndexOf(query, idx, StringComparison.OrdinalIgnoreCase);
                    if (found < 0) break;

                    // Example: a chunk "Hello World" spans x 100 to 210, so chunkW is 110. "World"
                    // is found at 6, giving left = 100 + 110·6/11 = 160 and right = 100 +
                    // 110·11/11 = 210. The Math.Max(1, …) guards avoid a zero width or division by
                    // zero.
                    var chunkW = Math.Max(1, chunk.Right - chunk.Left);
                    double Ratio(double i) => i / Math.Max(1, chunk.Text.Length);
                    var left = chunk.Left + chunkW * Ratio(found);
                    var right = chunk.Left + chunkW * Ratio(found + query.Length);

                    // The substring is taken from the chunk, so a case-insensitive hit reports the
                    // text as written in the PDF. Math.Min keeps the length within the chunk.
                    results.Add(new SearchHit(p, chunk.Text.Substring(found, Math.Min(query.Length, chunk.Text.Length - found)),
                        left, right, chunk.Bottom, chunk.Top));
                    // Searching resumes after the whole match, so hits never overlap: "aa" in
                    // "aaaa" is found at 0 and 2 only.
                    idx = found + Math.Max(1, query.Length);
                }
            }
        }
        return results;
    }

    public static List<string> ExtractPageTexts(byte[] pdf)
    {
        var list = new List<string>();
        using var reader = new PdfReader(new MemoryStream(pdf));
        using var doc = new PdfDocument(reader);
        for (var p = 1; p <= doc.GetNumberOfPages(); p++)
        {
            var strategy = new SimpleTextExtractionStrategy();
            // A null extraction result is treated as an empty page so that every page still gets
            // an entry.
            var text = PdfTextExtractor.GetTextFromPage(doc.GetPage(p), strategy) ?? "";
            // CRLF is replaced before lone CR, so "\r\n" becomes one "\n" rather than two.
            list.Add(text.Replace("\r\n", "\n").Replace('\r', '\n'));
        }
        return list;
    }
}

using System.Text;
using System.Text.RegularExpressions;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Xobject;

namespace PdfTextEditor.Pdf;

/// <summary>
/// Left/Right/Bottom/Top are the axis-aligned bounds in page space. StreamStart and StreamEnd are
/// byte offsets into the page content, with -1 meaning no range was found.
/// </summary>
public sealed record ImageInfo(int Index, double Left, double Right, double Bottom, double Top,
                               byte[]? Bytes, string? Name, int StreamStart = -1, int StreamEnd = -1);

public static class PdfImages
{
    /// <summary>
    /// The listener reports images in drawing order. Each one is paired with the next unused Do
    /// range of the same name, so repeated uses of one name map to successive ranges.
    /// </summary>
    public static List<ImageInfo> List(byte[] pdf, int pageNo)
    {
        using var doc       = new PdfDocument(new PdfReader(new MemoryStream(pdf)));
        var page            = doc.GetPage(pageNo);
        var originalContent = page.GetContentBytes();

        var listener  = new ImageListener();
        var processor = new PdfCanvasProcessor(listener);
        processor.ProcessPageContent(page);

        // 이미지 그리기(/Name Do)와 그 상태 복원(q … Q) 구간을 페이지의 원래 스트림에서 찾는다.
        var doRanges = FindImageDoRanges(originalContent);  // (이름, q 시작, Q 끝)

        // 같은 이름이 여러 번 쓰일 수 있으니 (이름 → 구간 큐)로 모아 둔다.
        var byName = new Dictionary<string, Queue<(int Start, int End)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, s, e) in doRanges)
        {
            if (!byName.TryGetValue(name, out var q)) byName[name] = q = new Queue<(int Start, int End)>();
            q.Enqueue((s, e));
        }

        var result = new List<ImageInfo>();
        for (int i = 0; i < listener.Items.Count; i++)
        {
            var info = listener.Items[i];
            int s = -1, e = -1;
            var nameKey = info.Name;
            if (nameKey != null)
            {
                // The listener may report names with or without the leading slash, so both keys
                // are tried.
                var bare = nameKey.StartsWith('/') ? nameKey[1..] : nameKey;
                if (byName.TryGetValue(bare, out var q) && q.Count > 0) { var t = q.Dequeue(); s = t.Start; e = t.End; }
                else if (byName.TryGetValue("/" + bare, out q) && q.Count > 0) { var t = q.Dequeue(); s = t.Start; e = t.End; }
            }
            // 폴백: 이름이 없고 이미지마다 Do가 하나씩일 때만 순서대로. 인라인 이미지나 폼 안의 이미지는
            // 페이지에 제 Do가 없으므로 구간 없이 남고, Delete가 거절한다.
            if (s < 0 && info.Name == null && listener.Items.Count == doRanges.Count && i < doRanges.Count) { s = doRanges[i].Start; e = doRanges[i].End; nameKey ??= doRanges[i].Name; }
            // Name falls back to the name from the range so that resource removal still has a key.
            result.Add(info with { StreamStart = s, StreamEnd = e, Name = nameKey ?? info.Name });
        }
        return result;
    }

    // ─────────────────────── 이미지 삭제 ───────────────────────

    public static byte[] Delete(byte[] pdf, int pageNo, ImageInfo img)
    {
        using var output = new MemoryStream();
        var writer = new PdfWriter(output);
        writer.SetCloseStream(false);
        using var doc = new PdfDocument(new PdfReader(new MemoryStream(pdf)), writer);

        var page = doc.GetPage(pageNo);
        var originalData = page.GetContentBytes();

        int start = img.StreamStart, end = img.StreamEnd;
        // Offsets are trusted only if they form a non-empty range inside the current content.
        // Otherwise the range is searched again, first by Index and then by a position within 1
        // unit.
        if (start < 0 || end <= start || end > originalData.Length)
        {
            // 구간 정보가 없거나 맞지 않는 경우: 이 페이지에서 다시 찾음
            var fresh = List(pdf, pageNo);
            var match = fresh.FirstOrDefault(x => x.Index == img.Index)
                        ?? fresh.FirstOrDefault(x => Math.Abs(x.Left - img.Left) < 1 && Math.Abs(x.Bottom - img.Bottom) < 1);
            if (match == null || match.StreamStart < 0)
                throw new InvalidOperationException("이 이미지의 스트림 위치를 찾지 못해 완전히 삭제할 수 없습니다. (폼/중첩 XObject 안 이미지일 수 있습니다)");
            start = match.StreamStart;
            end = match.StreamEnd;
        }

        // [start, end) 구간(이미지를 그리는 시퀀스)만 제거하고 나머지는 그대로 둔다.
        var buf = new MemoryStream();
        buf.Write(originalData, 0, start);
        // A space is put at the joint so the tokens on either side of the cut do not run together.
        buf.WriteByte((byte)' ');
        buf.Write(originalData, end, originalData.Length - end);

        // The merged content replaces /Contents as one new indirect stream, so pages with several
        // content streams end up with one.
        var newStream = new PdfStream(buf.ToArray());
        newStream.MakeIndirect(doc);
        page.GetPdfObject().Put(PdfName.Contents, newStream);

        // 사용하지 않게 된 이미지 리소스 제거
        TryRemoveImageResource(page, img.Name);

        // Close writes the document into output, which stays open because SetCloseStream(false)
        // was set.
        doc.Close();
        return output.ToArray();
    }

    // image-do 구간 스캔용: "/Name Do" 한 건.
    private static readonly Regex DoRe = new Regex(@"/(?<name>[A-Za-z][A-Za-z0-9._\-]*)\s+Do\b", RegexOptions.Compiled);

    // 페이지 콘텐츠에서 각 /Name Do 에 대해 (이름, 묶는 q 시작, Q 끝)을 찾는다.
    //  - 별도 텍스트 디코딩 없이 바이트 스트림을 ISO-8859-1로 문자 단위 매핑 → 바이트 오프셋과 같은 오프셋계.
    //  - q 시작: 바로 앞 토큰이 'q'면 그 직전, 아니면 Do 시작점.
    //  - Q 끝  : 바로 뒤 토큰이 'Q'면 그 다음, 아니면 Do 끝.
    //  - 'q … Do … Q' 패턴인 경우에만 q/Q를 포함(균형 검증). 그래야 텍스트만 있는 Text Block의 q·Q가
    //    이미지 구간으로 오인되지 않는다.
    private static List<(string Name, int Start, int End)> FindImageDoRanges(byte[] data)
    {
        // Latin-1 maps each byte to exactly one char, so string indices equal byte offsets into
        // the content.
        var s = Encoding.Latin1.GetString(data);
        var list = new List<(string, int, int)>();
        foreach (Match m in DoRe.Matches(s))
        {
            int doStart = m.Index;
            int doEnd   = m.Index + m.Length;
            int start   = doStart;

            int qPos = FindPrecedingToken(s, doStart, "q");
            int qEnd = FindFollowingToken(s, doEnd, "Q");
            // q/Q are absorbed only when they directly surround the Do and balance within that
            // span. For example, "q 100 0 0 50 10 20 cm /Im0 Do Q" does not qualify, because the
            // cm operands sit between q and Do. That range covers only "/Im0 Do", and the q/Q pair
            // is left in place, which still balances.
            if (qPos >= 0 && qEnd > doEnd && IsBalancedQ(s, qPos, qEnd + 1))
            {
                start = qPos;
                doEnd = qEnd + 1;
            }
            list.Add((m.Groups["name"].Value, start, doEnd));
        }
        return list;
    }

    private static bool IsWsOrDelim(char c) => char.IsWhiteSpace(c) || "()<>[]{}/%".IndexOf(c) >= 0;

    private static int FindPrecedingToken(string s, int from, string token)
    {
        int i = from - 1;
        while (i >= 0 && char.IsWhiteSpace(s[i])) i--;
        if (i < token.Length - 1) return -1;
        for (int j = token.Length - 1; j >= 0; j--)
            if (i - (token.Length - 1 - j) < 0 || s[i - (token.Length - 1 - j)] != token[j]) return -1;
        var start = i - token.Length + 1;
        // The token must start at the beginning of the string or after whitespace or a delimiter,
        // so the q at the end of a longer name is not matched.
        if (start > 0 && !IsWsOrDelim(s[start - 1])) return -1;
        return start;
    }

    private static int FindFollowingToken(string s, int from, string token)
    {
        int i = from;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        if (i + token.Length > s.Length) return -1;
        for (int j = 0; j < token.Length; j++) if (s[i + j] != token[j]) return -1;
        int end = i + token.Length - 1;
        // The token must also end at a boundary, so Q followed by more letters does not match.
        if (end + 1 < s.Length && !IsWsOrDelim(s[end + 1])) return -1;
        return end;
    }

    // [qPos, afterQ) 구간에서 q와 Q가 균형인지(q로 시작해서 같은 깊이로 돌아옴) 확인.
    private static bool IsBalancedQ(string s, int qPos, int afterQ)
    {
        int depth = 0; int i = qPos;
        while (i < afterQ && i < s.Length)
        {
            // Tokens are counted without parsing, so a q or Q inside a string literal in the span
            // is counted as well.
            if (IsTokenAt(s, i, "q")) { depth++; i++; continue; }
            // If depth goes below zero, a Q closed a state that was saved before qPos, so the span
            // is rejected.
            if (IsTokenAt(s, i, "Q")) { depth--; i++; if (depth < 0) return false; continue; }
            i++;
        }
        return depth == 0;
    }

    private static bool IsTokenAt(string s, int i, string token)
    {
        if (i + token.Length > s.Length) return false;
        for (int j = 0; j < token.Length; j++) if (s[i + j] != token[j]) return false;
        if (i > 0 && !IsWsOrDelim(s[i - 1])) return false;
        int end = i + token.Length;
        if (end < s.Length && !IsWsOrDelim(s[end])) return false;
        return true;
    }

    private static void TryRemoveImageResource(PdfPage page, string? name)
    {
        // Any failure here is swallowed, so the content edit is kept even when the resource stays
        // behind.
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            var res = page.GetResources();
            var key = name.StartsWith('/') ? new PdfName(name[1..]) : new PdfName(name);
            var xObjects = res.GetResource(PdfName.XObject);
            // The entry stays while another Do on this page still draws it, or while another page
            // draws from the same (shared or inherited) XObject dictionary.
            if (FindImageDoRanges(page.GetContentBytes()).Any(r => r.Name == key.GetValue())) return;
            var doc = page.GetDocument();
            for (int p = 1; p <= doc.GetNumberOfPages(); p++)
                if (doc.GetPage(p) != page && Equals(doc.GetPage(p).GetResources().GetResource(PdfName.XObject), xObjects)) return;
            if (xObjects is PdfDictionary dict && dict.ContainsKey(key)) dict.Remove(key);
        }
        catch { /* 리소스 정리는 실패해도 무방 */ }
    }

    // ─────────────────────── 이미지 리스너 ───────────────────────

    private sealed class ImageListener : IEventListener
    {
        public readonly List<ImageInfo> Items = new();
        private int _i;

        public void EventOccurred(IEventData data, EventType type)
        {
            if (type != EventType.RENDER_IMAGE) return;
            // Each image gets an index, even when its bytes or name can't be read. If the CTM
            // fails, no item is added and the index is not used.
            var ri = (ImageRenderInfo)data;   // EventType.RENDER_IMAGE → always ImageRenderInfo
            try
            {
                var ctm = ri.GetImageCtm();
                double e = ctm.Get(6), f = ctm.Get(7);
                // Matrix indices 0,1,3,4,6,7 are the a,b,c,d,e,f entries of the 3x3 CTM.
                double a = ctm.Get(0), b = ctm.Get(1), c = ctm.Get(3), d = ctm.Get(4);
                // 단위 정사각형 (0,0),(1,0),(0,1),(1,1)을 CTM으로 변환한 네 꼭짓점의 축 정렬 경계상자를 구한다.
                // (ctm.Get(6/7)만 left/bottom으로 쓰면 회전·전단된 이미지의 정확한 최소 x/y를 놓친다.)
                double c0x = e,           c0y = f;
                double c1x = e + a,       c1y = f + b;
                double c2x = e + a + c,   c2y = f + b + d;
                double c3x = e + c,       c3y = f + d;
                // Example: for a=0, b=100, c=-50, d=0, e=200, f=300 (a 90-degree rotation), the
                // corners give left 150, right 200, bottom 300, top 400. Reading e/f alone would
                // give left 200.
                double left   = Math.Min(Math.Min(c0x, c1x), Math.Min(c2x, c3x));
                double right  = Math.Max(Math.Max(c0x, c1x), Math.Max(c2x, c3x));
                double bottom = Math.Min(Math.Min(c0y, c1y), Math.Min(c2y, c3y));
                double top    = Math.Max(Math.Max(c0y, c1y), Math.Max(c2y, c3y));
                byte[]? bytes = null;
                try
                {
                    var image = ri.GetImage();
                    if (image != null)
                    {
                        // Decoded bytes are tried first and raw stream bytes second; if both fail,
                        // Bytes stays null.
                        try { bytes = image.GetImageBytes(true); } catch { try { bytes = image.GetImageBytes(false); } catch { bytes = null; } }
                    }
                }
                catch { }
                string? resName = null;
                try
                {
                    var rn = ri.GetImageResourceName();
                    resName = rn?.GetValue() ?? rn?.ToString();
                }
                catch { }
                Items.Add(new ImageInfo(_i++, left, right, bottom, top, bytes, resName));
            }
            catch { }
        }

        public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_IMAGE };
    }

    // ─────────────────────── 이미지 덮기 ───────────────────────

    public static byte[] Cover(byte[] pdf, int page,
                               double left, double bottom, double width, double height)
    {
        // The opaque white fill hides the image visually, but the image data stays in the file.
        return PdfOps.AddShape(pdf, page, ShapeKind.Rect, left, bottom, left + width, bottom + height,
            new Rgb(0xFF, 0xFF, 0xFF), 0.1, opacity: 1.0, fill: true);
    }

    // ─────────────────────── 이미지 교체 (삭제 + 새 이미지 추가) ───────────────────────

    public static byte[] Replace(byte[] pdf, int page, ImageInfo img,
                                 double newLeft, double newBottom, double newWidth, double newHeight)
    {
        // The replacement redraws the extracted bytes, so an image whose data could not be read
        // can't be resized.
        if (img.Bytes == null || img.Bytes.Length == 0)
            throw new InvalidOperationException("이 이미지 데이터를 추출할 수 없어 크기를 바꿀 수 없습니다.");

        byte[] deleted;
        try
        {
            // If deletion fails, the replacement falls back to covering the old image's bounding
            // box, so its data stays in the file underneath.
            deleted = Delete(pdf, page, img);        // 원래 이미지 호출 제거
        }
        catch
        {
            // 폼/중첩 XObject 안의 이미지처럼 콘텐츠에서 제거가 안 되는 경우 → 흰 사각형으로 덮기
            deleted = Cover(pdf, page, img.Left, img.Bottom, img.Right - img.Left, img.Top - img.Bottom);
        }

        return PdfOps.AddImage(deleted, page, img.Bytes, newLeft, newBottom, newWidth, newHeight);
    }
}

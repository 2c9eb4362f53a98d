/*
 * Reads one PDF page in two separate ways that must agree on a single numbering of text-showing
 * operators. Analyze runs iText's content processor with wrappers around Tj, TJ, ', " and Do. Each
 * top-level show outside a form XObject gets the next index, and the code collects its text,
 * bounds and font. BuildRuns groups the editable ones into lines and then sentence-sized runs.
 * Editing rescans the raw content bytes with Scan and stops unless Scan's count equals the
 * analysis count. It then cuts out the chosen byte ranges, writes a Tj in a newly embedded font at
 * the first one, and stores the page with one new Contents stream.
 */
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using PdfTextEditor.Fonts;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfTextEditor.Pdf;

/// <summary>
/// One text-showing operator found by Scan: the byte range from its operand to the operator's end
/// (Start -1 when unknown), and the Tf font name and size in force there, copied verbatim.
/// </summary>
public sealed record ShowOp(int Start, int End, string? FontName, string? FontSize, bool Replaceable);

/// <summary>
/// PDF 문서 분석 + 텍스트 편집.
///
/// 편집은 원본 바이트를 스캔·분석만 한다 (ShowOp 리스트). 쓰기는 원본을
/// 그대로 복사하되, 선택된 표시 연산의 바이트 범위만 잘라낸다. 첫 연산
/// 자리에는 새 폰트로 `/<font> <size> Tf <text> Tj` 를 넣고 원래 Tf 를
/// 되돌린다. 페이지 Contents 는 이 바이트열을 PdfStream 1개로 교체한다.
/// </summary>
public sealed class PdfEngine
{
    /// <summary>
    /// Accumulates one show index's text and box. The bounds start at opposite extremes so the
    /// first Min/Max takes the real coordinate, and EndX NaN marks that no chunk has been seen yet.
    /// </summary>
    private sealed class Acc
    {
        public StringBuilder Text = new();
        public double L = double.MaxValue, R = -double.MaxValue;
        public double B = double.MaxValue, T = -double.MaxValue;
        /// <summary>
        /// X where the previous chunk's baseline ended; the next chunk's start is compared against
        /// it to decide whether to insert a space.
        /// </summary>
        public double EndX = double.NaN;
        public double EndY;   // 기준선 높이 — 실제 줄바꿈을 판정
        public string Font = "";
        public bool Bold, Italic;
        public bool Invisible;   // 렌더 모드 3 등 보이지 않는 텍스트
    }

    /// <summary>
    /// Files each RENDER_TEXT chunk under the index in Current. Tag sets Current, and -1 means
    /// chunks are dropped, which happens between shows and inside forms.
    /// </summary>
    private sealed class Collector : IEventListener
    {
        public int Current = -1;
        /// <summary>
        /// Number of indices handed out so far, which is also the next index to hand out.
        /// </summary>
        public int Count;
        public int ShowNest;   // 이미 기록된 표시의 연산자가 또 전달될 때 구분
        public int FormDepth;  // Do(Form) 중첩 중에는 별도 표시를 만들지 않음 (인덱스 보호)
        /// <summary>
        /// Operator name per index, with list position equal to the index; Analyze uses it to allow
        /// editing only for Tj and TJ.
        /// </summary>
        public readonly List<string> Kinds = new();
        public readonly Dictionary<int, Acc> Items = new();

        public void EventOccurred(IEventData data, EventType type)
        {
            if (type != EventType.RENDER_TEXT || Current < 0) return;
            var ri = (TextRenderInfo)data;
            string str = ri.GetText();
            // Empty chunks return before an Acc is created, so an index that has only empty chunks
            // gets no entry.
            if (string.IsNullOrEmpty(str)) return;
            var baseline = ri.GetBaseline();
            Vector s = baseline.GetStartPoint(), e = baseline.GetEndPoint();
            double asc = ri.GetAscentLine().GetStartPoint().Get(Vector.I2);
            double desc = ri.GetDescentLine().GetStartPoint().Get(Vector.I2);
            // Height is taken from the ascent and descent line Y and clamped to at least 1, so the
            // thresholds below never become zero or negative.
            double sz = Math.Max(1, asc - desc);
            // Font, weight, slant and visibility come from the first chunk only; later chunks of
            // the same index do not change them.
            if (!Items.TryGetValue(Current, out var acc))
            {
                acc = Items[Current] = new Acc();
                var fn = ri.GetFont()?.GetFontProgram()?.GetFontNames();
                acc.Font = fn?.GetFontName() ?? "";
                // A weight of 600 or more counts as bold even when the font does not flag itself
                // as bold.
                acc.Bold = fn != null && (fn.IsBold() || fn.GetFontWeight() >= 600);
                acc.Italic = fn != null && fn.IsItalic();
                // Render mode 3 draws nothing; Analyze marks such text as not editable.
                acc.Invisible = ri.GetTextRenderMode() == 3;
            }
            // 같은 줄에서 시작점이 명확하게 떨어지면 공백을 하나 넣는다
            if (acc.Text.Length > 0 && !double.IsNaN(acc.EndX))
            {
                // 실제 줄바꿈인지 판정할 때는 직전 기준선 높이(EndY)를 쓴다.
                double dy = Math.Abs(s.Get(Vector.I2) - acc.EndY);
                // A baseline jump of more than half the height counts as a new line and forces a
                // space; otherwise the gap is the horizontal distance from the last chunk's end.
                // Example: with sz 10 and the last end at x 100, a start at 102.5 on the same
                // baseline gives a gap of 2.5 > 2, so a space goes in.
                double gap = (dy > sz * 0.5) ? double.MaxValue : s.Get(Vector.I1) - acc.EndX;
                if (gap > sz * 0.2)
                {
                    // No space is added if either side already has one.
                    if (acc.Text[acc.Text.Length - 1] != ' ' && str[0] != ' ') acc.Text.Append(' ');
                }
            }
            acc.Text.Append(str);
            acc.L = Math.Min(acc.L, Math.Min(s.Get(Vector.I1), e.Get(Vector.I1)));
            acc.R = Math.Max(acc.R, Math.Max(s.Get(Vector.I1), e.Get(Vector.I1)));
            // B and T take the Y of the descent and ascent lines, so the box spans the font's full
            // height.
            acc.B = Math.Min(acc.B, desc);
            acc.T = Math.Max(acc.T, asc);
            acc.EndX = e.Get(Vector.I1);
            acc.EndY = e.Get(Vector.I2);
        }

        public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };
    }

    /// <summary>
    /// 표시 연산자 핸들러 — 처리기의 내장 핸들러(원본 operands 그대로 실행)로
    /// 위임하고, 스캐너가 쓰는 인덱스 규칙(조각/form/중첩 마킹)만 옆에서 기록.
    /// Do 는 Form 중첩 깊이만 기록하고 그대로 위임한다.
    /// </summary>
    private sealed class Tag : IContentOperator
    {
        private readonly Collector _c;
        private readonly string _kind;
        /// <summary>
        /// The handler that this Tag displaced; every call is passed on to it so normal processing
        /// still happens.
        /// </summary>
        public IContentOperator? Inner;
        public Tag(Collector c, string kind) { _c = c; _kind = kind; }

        public void Invoke(PdfCanvasProcessor processor, PdfLiteral op, IList<PdfObject> operands)
        {
            // Do raises FormDepth around the inner call so shows drawn by a form XObject get no
            // index, in line with Scan, which reads only the page's own content bytes.
            if (_kind == "Do") { _c.FormDepth++; try { Inner?.Invoke(processor, op, operands); } finally { _c.FormDepth--; } return; }
            // Only the outermost show takes an index; a show operator reached while another is
            // still running adds its text to the outer index.
            if (_c.ShowNest == 0)
            {
                // Inside a form, Current is -1, so the form's text is dropped rather than credited
                // to a page-level index.
                if (_c.FormDepth == 0) { _c.Current = _c.Count++; _c.Kinds.Add(_kind); }
                else _c.Current = -1;
            }
            // The finally block restores the nesting depth and clears Current even if the inner
            // handler throws.
            _c.ShowNest++;
            try { Inner?.Invoke(processor, op, operands); }
            finally { _c.ShowNest--; if (_c.ShowNest == 0) _c.Current = -1; }
        }
    }

    /// <summary>
    /// Returns text, bounds and editability per show index, the runs built from them, and the index
    /// count that editing later passes back as expected. It also returns the crop box, rotation and
    /// page count.
    /// </summary>
    public PageAnalysis Analyze(byte[] bytes, int pageNo)
    {
        using var doc = new PdfDocument(new PdfReader(new MemoryStream(bytes)));
        var page = doc.GetPage(pageNo);
        // Falls back to the media box when no crop box is returned.
        var crop = page.GetCropBox() ?? page.GetMediaBox();
        var col = new Collector();
        var proc = new PdfCanvasProcessor(col);
        // 표시 연산자는 처리기 쪽 핸들러를 우리 Tag 로 감싸 Invoke 마다 표시→
        // ShowOp 인덱스 규칙을 연산 단위로 맞춘다 (스캐너와 동일 규칙).
        foreach (string kind in new[] { "Tj", "TJ", "'", "\"", "Do" })
        {
            var tag = new Tag(col, kind);
            // RegisterContentOperator returns the handler it displaces, which becomes the Tag's
            // Inner.
            tag.Inner = proc.RegisterContentOperator(kind, tag);
        }
        proc.ProcessPageContent(page);
        var ops = new List<OpInfo>();
        for (int i = 0; i < col.Count; i++)
        {
            // Indices that produced no text still get an entry so list position equals index; such
            // entries are never editable.
            if (!col.Items.TryGetValue(i, out var a)) { ops.Add(new OpInfo(i, "", 0, 0, 0, 0, false, "", false, false)); continue; }
            string sText = a.Text.ToString();
            // Mirrors Scan, which can replace only Tj and TJ; invisible or blank text is also
            // excluded.
            bool editable = (col.Kinds[i] is "Tj" or "TJ") && !a.Invisible && sText.Trim().Length > 0;
            ops.Add(new OpInfo(i, sText, a.L, a.R, a.B, a.T, editable,
                a.Font, a.Bold, a.Italic));
        }
        var runs = BuildRuns(ops);
        return new PageAnalysis(ops, runs, col.Count, crop.GetLeft(), crop.GetBottom(),
            crop.GetWidth(), crop.GetHeight(), page.GetRotation(), doc.GetNumberOfPages());
    }

    /// <summary>표시 텍스트들을 줄/조각 단위로 묶는다.</summary>
    public static List<TextRun> BuildRuns(IReadOnlyList<OpInfo> ops)
    {
        // First pass: joins index-adjacent editable ops into lines.
        var cand = ops.Where(o => o.Editable).OrderBy(o => o.Index).ToList();
        if (cand.Count == 0) return new List<TextRun>();
        var lines = new List<List<OpInfo>> { new() { cand[0] } };
        for (int i = 1; i < cand.Count; i++)
        {
            var last = lines[^1][^1];
            var cur = cand[i];
            // Index adjacency is required, so a line never spans an op that is not editable.
            bool contig = cur.Index == last.Index + 1;
            double h = Math.Max(1, Math.Max(last.Top - last.Bottom, cur.Top - cur.Bottom));
            // Ops are on the same line if their bottoms differ by under 0.35h and their tops by
            // under 0.5h. The gap may go from slight overlap (−0.15h) up to 2.2h. Example: with h
            // 10, last right 100 and next left 105, the gap of 5 lies in −1.5..22, so the op joins
            // the line.
            bool sameLine = Math.Abs(last.Bottom - cur.Bottom) < h * 0.35 && Math.Abs(last.Top - cur.Top) < h * 0.5;
            double gap = cur.Left - last.Right;
            bool gapOk = gap >= -h * 0.15 && gap < h * 2.2;
            bool sameFont = SimilarFont(last.FontName, cur.FontName);
            if (contig && sameLine && gapOk && sameFont)
                lines[^1].Add(cur);
            else
                lines.Add(new List<OpInfo> { cur });
        }
        // 이웃 줄을 하나의 문단 조각으로 합친다. 문장이 끝나면 조각을 끊는다.
        var merged = new List<List<OpInfo>>();
        // Second pass: stacks consecutive lines into blocks and closes a block as soon as its text
        // ends a sentence.
        var block = new List<OpInfo>();
        foreach (var line in lines)
        {
            // The first line of a block skips the end-of-sentence flush below, so the endsSentence
            // test in the join condition is what keeps a first line that already ends a sentence
            // from taking the next line.
            if (block.Count == 0) { block.AddRange(line); continue; }
            var last = block[^1]; var first = line[0];
            double lh = Math.Max(1, last.Top - last.Bottom), ch = Math.Max(1, first.Top - first.Bottom);
            double h = Math.Max(lh, ch);
            // Vertical distance between the block's last op and the next line's first. When the
            // new line sits below, it is last.Bottom − first.Top; when the new top rises above the
            // old bottom, it is first.Bottom − last.Top, usually negative. Example: last 700..710
            // and first 686..696 give 700 − 696 = 4, which is within −2..14 for h 10.
            double lineStep = first.Top > last.Bottom ? first.Bottom - last.Top : last.Bottom - first.Top;
            // The next line's first op must come 1 to 3 indices after the block's last op.
            bool near = first.Index > last.Index && first.Index <= last.Index + 3;
            bool nextLine = lineStep >= -h * 0.2 && lineStep <= h * 1.4;
            bool sameSize = Math.Abs(lh - ch) < h * 0.45;
            bool sameFont = SimilarFont(last.FontName, first.FontName);
            bool endsSentence = EndsSentence(string.Concat(block.Select(o => o.Text)));
            if (!endsSentence && near && nextLine && sameSize && sameFont)
                block.AddRange(line);
            else
            {
                merged.Add(block);
                block = new List<OpInfo>(line);
            }
            // Flushes right after adding, so a sentence-ending line closes its block and the next
            // line starts fresh.
            if (EndsSentence(string.Concat(block.Select(o => o.Text))))
            {
                merged.Add(block);
                block = new List<OpInfo>();
            }
        }
        // Keeps a trailing block that never ended a sentence.
        if (block.Count > 0) merged.Add(block);
        return merged.Select(MakeRun).ToList();
    }

    /// <summary>
    /// True when the last non-space character is a sentence terminator (ASCII or full-width) or an
    /// ellipsis; empty or all-space text gives false.
    /// </summary>
    private static bool EndsSentence(string text)
    {
        var t = text.TrimEnd();
        if (t.Length == 0) return false;
        char c = t[^1];
        return c is '.' or '!' or '?' or '…' or '。' or '？' or '！';
    }

    /// <summary>
    /// 이웃 조각을 한 문장으로 합쳐도 될 만큼 비슷한 폰트인지 판정한다.
    /// 완전 동일이 원칙이되, 정규화된 이름이 한쪽이 다른 쪽을 포함하는
    /// 부분 포함은 허용한다. 어느 한쪽 이름이 비어 있으면 같은 것으로 본다.
    /// </summary>
    private static bool SimilarFont(string a, string b)
    {
        // An unknown font name never blocks merging.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return true;
        string na = FontMapper.NormalizeKey(a), nb = FontMapper.NormalizeKey(b);
        // After both names go through the same normalization, containment in either direction also
        // counts as similar.
        return na == nb || na.Contains(nb) || nb.Contains(na);
    }

    /// <summary>
    /// Joins the texts with a single space unless a boundary already has one, collapses doubled
    /// spaces and trims the end. The box is the union of all ops, and font and style come from the
    /// first op.
    /// </summary>
    private static TextRun MakeRun(List<OpInfo> list)
    {
        string joined = string.Concat(list.Select((o, i) => i == 0 ? o.Text :
            (o.Text.StartsWith(' ') || list[i - 1].Text.EndsWith(' ') ? o.Text : " " + o.Text)));
        while (joined.Contains("  ")) joined = joined.Replace("  ", " ");
        return new TextRun(list, joined.TrimEnd(),
            list.Min(o => o.Left), list.Max(o => o.Right),
            list.Min(o => o.Bottom), list.Max(o => o.Top),
            list[0].FontName, list[0].Bold, list[0].Italic);
    }

    /// <summary>표시 텍스트 없는 기하만 — 썸네일처럼 빠른 미리보기용.</summary>
    public PageAnalysis Geometry(byte[] bytes, int pageNo)
    {
        // Opens the page only for its box and rotation; no content is processed, so the op lists
        // are empty and the count is 0.
        using var doc = new PdfDocument(new PdfReader(new MemoryStream(bytes)));
        var page = doc.GetPage(pageNo);
        var crop = page.GetCropBox() ?? page.GetMediaBox();
        return new PageAnalysis(Array.Empty<OpInfo>(), Array.Empty<TextRun>(), 0,
            crop.GetLeft(), crop.GetBottom(), crop.GetWidth(), crop.GetHeight(),
            page.GetRotation(), doc.GetNumberOfPages());
    }

    /// <summary>
    /// 조각의 텍스트를 바꾼다. 빈 문자열이면 삭제로 처리한다. 글꼴은 지정
    /// 패밀리가 있으면 그것으로, 없으면 원본 글꼴에 맞춰 고른다.
    /// </summary>
    public async Task<(byte[], string)> EditTextAsync(byte[] bytes, int page, int expected, TextRun run,
        string newText, string family, bool bold, bool italic, FontResolver resolver, Action<string>? log = null)
    {
        // Empty replacement text deletes every op of the run.
        if (newText.Length == 0)
            return (await DeleteTextAsync(bytes, page, expected, run.Indices), "텍스트를 삭제했습니다.");

        log?.Invoke("폰트 준비 중…");
        // With no family given, the font is matched to the run's font, and it is bold or italic if
        // either the run or the caller asks; a named family uses the caller's flags only.
        FontChoice choice = string.IsNullOrWhiteSpace(family)
            ? await resolver.ResolveAsync(run.FontName, run.Bold || bold, run.Italic || italic, newText)
            : await resolver.ResolveFamilyAsync(family, bold, italic, newText);

        log?.Invoke("PDF 내용을 수정하는 중…");
        // The rewrite runs on the thread pool; the returned message names the original font and
        // the chosen family and variant.
        byte[] result = await Task.Run(() => RewriteRange(bytes, page, expected, run.Indices, newText, choice));
        return (result, $"{FontMapper.Display(run.FontName)} → {choice.Family} ({choice.Variant})");
    }

    /// <summary>
    /// The same rewrite with no text or font, so the selected ranges are simply cut out.
    /// </summary>
    public Task<byte[]> DeleteTextAsync(byte[] bytes, int page, int expected, IReadOnlyList<int> indices)
        => Task.Run(() => RewriteRange(bytes, page, expected, indices, null, null));

    /// <summary>
    /// With no indices, the input array itself is returned unchanged.
    /// </summary>
    private static byte[] RewriteRange(byte[] src, int pageNo, int expected, IReadOnlyList<int> indices,
        string? newText, FontChoice? choice)
    {
        if (indices.Count == 0) return src;
        using var ms = new MemoryStream();
        var writer = new PdfWriter(ms);
        // The memory stream must stay open after the document closes, because the document is
        // written on close and read afterwards by ToArray.
        writer.SetCloseStream(false);
        using (var pdf = new PdfDocument(new PdfReader(new MemoryStream(src)), writer))
        {
            var page = pdf.GetPage(pageNo);
            byte[] content = page.GetContentBytes();
            var shows = Scan(content);
            // expected is the count from Analyze; if the byte scanner finds a different number,
            // indices could point at other operators, so editing stops.
            if (shows.Count != expected)
                throw new InvalidOperationException("이 페이지의 구조를 정확히 분석하지 못해 안전하게 편집할 수 없습니다.");
            // Removes duplicates and sorts ascending, which ApplyEdits needs for its left-to-right
            // copy.
            var ordered = indices.Distinct().OrderBy(i => i).ToList();
            foreach (int i in ordered)
                if (i < 0 || i >= shows.Count || !shows[i].Replaceable)
                    throw new InvalidOperationException("이 텍스트는 편집할 수 없는 형태입니다.");
            var stream = new PdfStream(ApplyEdits(content, shows, ordered, newText, choice, page, pdf));
            stream.MakeIndirect(pdf);
            // Replaces the whole Contents entry, whether it was one stream or an array, with the
            // single new stream.
            page.GetPdfObject().Put(PdfName.Contents, stream);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// 선택된 표시 연산의 바이트 범위를 잘라내고, 첫 연산 자리에는 새 글꼴의
    /// Tj 를 넣은 뒤 원래 Tf 를 되돌린다. 나머지 바이트는 그대로 복사한다.
    /// </summary>
    private static byte[] ApplyEdits(byte[] bytes, List<ShowOp> shows, List<int> orderedAsc, string? newText,
        FontChoice? choice, PdfPage page, PdfDocument pdf)
    {
        // Segments either copied from the input (Repl null) or replaced; the selected ranges
        // between them are left out.
        var parts = new List<(int Start, int End, byte[]? Repl)>();
        int pos = 0;
        for (int k = 0; k < orderedAsc.Count; k++)
        {
            var s = shows[orderedAsc[k]];
            // Validated indices always have a start, since Scan marks only shows that have an
            // operand as replaceable.
            if (s.Start < 0) continue;
            if (s.Start > pos) parts.Add((pos, s.Start, null));
            // Only the first selected op gets the new text; the others are simply removed.
            if (k == 0 && newText != null && choice != null)
            {
                // Identity-H with forced embedding lets the new text be written as glyph codes in
                // hex.
                var font = PdfFontFactory.CreateFont(choice.Program, "Identity-H",
                    PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
                var name = page.GetResources().AddFont(pdf, font);
                string hex = "<" + Convert.ToHexString(font.ConvertToBytes(newText)) + ">";
                // Keeps the original size, shows the text, then re-selects the old font and size
                // so later operators draw as before. Example: with "/F1 12 Tf" in force, the
                // insert is "/<new> 12 Tf <hex> Tj /F1 12 Tf", since FontName already holds its
                // slash.
                byte[] repl = Encoding.ASCII.GetBytes(
                    $"\n/{name.GetValue()} {s.FontSize} Tf {hex} Tj {s.FontName} {s.FontSize} Tf\n");
                parts.Add((s.Start, s.End, repl));
            }
            // Moving pos past the range drops it, whether or not a replacement was added.
            pos = s.End;
        }
        // Copies the tail after the last range.
        if (pos < bytes.Length) parts.Add((pos, bytes.Length, null));

        using var outMs = new MemoryStream();
        foreach (var (start, end, repl) in parts)
        {
            if (repl != null) outMs.Write(repl);
            else if (end > start) outMs.Write(bytes, start, end - start);
        }
        return outMs.ToArray();
    }

    /// <summary>
    /// Inline image data begins after ID with whitespace on both sides and ends at an EI followed
    /// by whitespace or the end of the data.
    /// </summary>
    private static readonly Regex IdRe = new(@"\sID\s", RegexOptions.Compiled);
    private static readonly Regex EiRe = new(@"\sEI(?=\s|$)", RegexOptions.Compiled);

    /// <summary>
    /// 내용 바이트에서 표시 연산자(Tj/TJ/'/")를 순서대로 찾는다. 각 연산은
    /// 피연산자 시작~연산자 끝 범위와 그 시점의 Tf(q/Q 로 저장·복원)를 갖는다.
    /// 인라인 이미지 데이터와 주석은 건너뛴다.
    /// </summary>
    public static List<ShowOp> Scan(byte[] data)
    {
        // Latin-1 maps each byte to one char, so string positions are byte offsets and can be used
        // directly as ShowOp ranges.
        var s = Encoding.Latin1.GetString(data); int n = s.Length, i = 0;
        var res = new List<ShowOp>();
        // q and Q save and restore the font name and size in step with graphics-state nesting.
        var saved = new Stack<(string? Font, string? Size)>();
        // Operands seen since the last operator, each with its kind and range; every operator
        // clears the list.
        var operands = new List<(char Kind, int Start, int End)>();
        string? font = null, size = null;
        bool WS(char c) => c is '\0' or '\t' or '\n' or '\f' or '\r' or ' ';
        bool Delim(char c) => "()<>[]{}/%".IndexOf(c) >= 0;
        while (i < n)
        {
            char c = s[i];
            int start = i;
            if (WS(c)) { i++; continue; }
            if (c == '%') { while (i < n && s[i] != '\n' && s[i] != '\r') i++; continue; }
            // A literal string tracks parenthesis depth, and a backslash skips the next char, so
            // "(a\)b)" ends only at the last ')'.
            if (c == '(') { int d = 0;
                do { if (i >= n) break; if (s[i] == '\\') { i += 2; continue; }
                    if (s[i] == '(') d++; else if (s[i] == ')') d--; i++; } while (d > 0 && i < n);
                operands.Add(('s', start, i));
                continue; }
            if (c == '<') {
                // "<<" is recorded as a dictionary marker; a single '<' starts a hex string that
                // runs to the next '>', or to the end if there is none.
                if (i + 1 < n && s[i + 1] == '<') { i += 2; operands.Add(('d', start, i)); continue; }
                int e = s.IndexOf('>', i + 1); i = e < 0 ? n : e + 1;
                operands.Add(('h', start, i));
                continue; }
            // A '>' or '>>' outside a hex string is skipped.
            if (c == '>') { i += i + 1 < n && s[i + 1] == '>' ? 2 : 1; continue; }
            if (c == '[') { i++; operands.Add(('[', start, i)); continue; }
            // On ']', the operands back to the matching '[' collapse into one array operand
            // starting at '[', so a TJ range covers its whole array; without a '[' the operand
            // starts at the ']'.
            if (c == ']')
            {
                i++;
                int r = operands.Count - 1;
                while (r >= 0 && operands[r].Kind != '[') r--;
                int aStart = r >= 0 ? operands[r].Start : start;
                if (r >= 0) operands.RemoveRange(r, operands.Count - r);
                operands.Add(('a', aStart, i));
                continue;
            }
            // The name keeps its leading '/', which ApplyEdits relies on when restoring the Tf.
            if (c == '/') { i++; while (i < n && !WS(s[i]) && !Delim(s[i])) i++; operands.Add(('n', start, i)); continue; }
            while (i < n && !WS(s[i]) && !Delim(s[i])) i++;
            // A delimiter not handled above, such as ')' or '{', is skipped one char at a time.
            if (i == start) { i++; continue; }
            string op = s.Substring(start, i - start);
            // Tokens starting with a digit, sign or dot are treated as numbers.
            if (char.IsDigit(op[0]) || op[0] is '+' or '-' or '.')
            {
                operands.Add(('#', start, i));
                continue;
            }
            if (op == "BI")
            {
                // Jumps from BI to past EI so image bytes are not read as operators; without an ID
                // or an EI, the rest of the data is skipped.
                var m = IdRe.Match(s, i);
                if (m.Success) { var me = EiRe.Match(s, m.Index + m.Length); i = me.Success ? me.Index + me.Length : n; }
                else i = n;
                operands.Clear();
                continue;
            }
            if (op == "q")
                saved.Push((font, size));
            else if (op == "Q")
            {
                if (saved.Count > 0) (font, size) = saved.Pop();
            }
            else if (op == "Tf" && operands.Count >= 2)
            {
                var fo = operands[^2]; var so = operands[^1];
                font = s.Substring(fo.Start, fo.End - fo.Start);
                size = s.Substring(so.Start, so.End - so.Start);
            }
            else if (op == "Tj" || op == "TJ")
            {
                // A Tj or TJ range runs from its last operand's start to the operator's end; it is
                // replaceable only once a Tf is in force, since the rewrite must restore that Tf.
                if (operands.Count > 0)
                    res.Add(new ShowOp(operands[^1].Start, i, font, size, font != null && size != null));
                else
                    res.Add(new ShowOp(-1, i, font, size, false));
            }
            else if (op == "'" || op == "\"")
                res.Add(new ShowOp(-1, i, font, size, false));
            // ' and " fall through to here after being counted, so indices stay aligned with
            // Analyze even though they never get a range.
            operands.Clear();
        }
        return res;
    }
}

// Stand-in for iText's content-stream processor (iText.Kernel.Pdf.Canvas.Parser and its .Data and
// .Listener namespaces). Its own interpreter: it reads a page's content bytes, hands every operator
// with its operands through the registry, keeps the graphics and text state, and raises one
// RENDER_TEXT event per shown string and one RENDER_IMAGE event per drawn image XObject.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Xobject;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    /// <summary>
    /// Runs its own interpreter over a page's content bytes: Run splits the bytes into operands and
    /// operators, and the registered operators update the graphics and text state. Show and Draw
    /// turn that state into TextRenderInfo and ImageRenderInfo events for the listener, with
    /// ReadFont supplying codes, Unicode text and widths. PdfTextExtractor drives one processor per
    /// page, and SimpleTextExtractionStrategy joins the text events into lines.
    /// </summary>
    public class PdfNumber : PdfObject
    {
        internal readonly double Value;
        public PdfNumber(double value) { Value = value; }
    }

    public class PdfString : PdfObject
    {
        internal readonly byte[] Bytes;
        public PdfString(byte[] bytes) { Bytes = bytes; }
    }

}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    /// <summary>
    /// Only these two kinds of event exist here, whereas iText also has BEGIN_TEXT, END_TEXT,
    /// RENDER_PATH and CLIP_PATH_CHANGED, so a listener that asks for those receives nothing.
    /// </summary>
    public enum EventType { RENDER_TEXT, RENDER_IMAGE }

    public interface IContentOperator
    {
        void Invoke(PdfCanvasProcessor processor, PdfLiteral @operator, IList<PdfObject> operands);
    }

    public class PdfCanvasProcessor
    {
        private readonly IEventListener _listener;
        private readonly Dictionary<string, IContentOperator> _operators = new();
        private readonly Stack<State> _states = new();
        private readonly Stack<Sharp.PdfDictionary?> _resources = new();
        private readonly Dictionary<Sharp.PdfDictionary, ReadFont> _fonts = new();
        private State _gs = new();
        private Matrix _tm = new(), _tlm = new();

        private sealed class State
        {
            public Matrix Ctm = new();
            public ReadFont? Font;
            public float Size = 1, CharSpacing, WordSpacing, Scale = 100, Leading, Rise;
            public int Render;
            public State Clone() => (State)MemberwiseClone();
        }

        private sealed class Builtin : IContentOperator
        {
            private readonly Action<PdfCanvasProcessor, IList<PdfObject>> _act;
            public Builtin(Action<PdfCanvasProcessor, IList<PdfObject>> act) { _act = act; }
            public void Invoke(PdfCanvasProcessor processor, PdfLiteral op, IList<PdfObject> operands) => _act(processor, operands);
        }

        public PdfCanvasProcessor(IEventListener listener)
        {
            _listener = listener;
            void On(string name, Action<PdfCanvasProcessor, IList<PdfObject>> act) => _operators[name] = new Builtin(act);
            static float N(IList<PdfObject> o, int i) => i < o.Count && o[i] is PdfNumber n ? (float)n.Value : 0;
            static Matrix M(IList<PdfObject> o) => new(N(o, 0), N(o, 1), N(o, 2), N(o, 3), N(o, 4), N(o, 5));
            On("q", (p, _) => p._states.Push(p._gs.Clone()));
            On("Q", (p, _) => { if (p._states.Count > 0) p._gs = p._states.Pop(); });
            On("cm", (p, o) => p._gs.Ctm = M(o).Multiply(p._gs.Ctm));
            On("BT", (p, _) => { p._tm = new Matrix(); p._tlm = new Matrix(); });
            On("ET", (_, _) => { });
            On("Tc", (p, o) => p._gs.CharSpacing = N(o, 0));
            On("Tw", (p, o) => p._gs.WordSpacing = N(o, 0));
            On("Tz", (p, o) => p._gs.Scale = N(o, 0));
            On("TL", (p, o) => p._gs.Leading = N(o, 0));
            On("Ts", (p, o) => p._gs.Rise = N(o, 0));
            On("Tr", (p, o) => p._gs.Render = (int)N(o, 0));
            On("Tf", (p, o) => { p._gs.Font = o.Count > 0 && o[0] is PdfName n ? p.Font(n) : null; p._gs.Size = N(o, 1); });
            On("Td", (p, o) => p.MoveLine(N(o, 0), N(o, 1)));
            On("TD", (p, o) => { p._gs.Leading = -N(o, 1); p.MoveLine(N(o, 0), N(o, 1)); });
            On("Tm", (p, o) => { p._tm = M(o); p._tlm = p._tm; });
            On("T*", (p, _) => p.MoveLine(0, -p._gs.Leading));
            On("Tj", (p, o) => { if (o.Count > 0 && o[0] is PdfString s) p.Show(s.Bytes); });
            On("'", (p, o) => { p.MoveLine(0, -p._gs.Leading); if (o.Count > 0 && o[0] is PdfString s) p.Show(s.Bytes); });
            On("\"", (p, o) =>
            {
                p._gs.WordSpacing = N(o, 0);
                p._gs.CharSpacing = N(o, 1);
                p.MoveLine(0, -p._gs.Leading);
                if (o.Count > 2 && o[2] is PdfString s) p.Show(s.Bytes);
            });
            On("TJ", (p, o) =>
            {
                if (o.Count == 0 || o[0] is not PdfArray a) return;
                foreach (PdfObject item in a.Items)
                    if (item is PdfString s) p.Show(s.Bytes);
                    else if (item is PdfNumber n) p.Advance((float)(-n.Value / 1000 * p._gs.Size * p._gs.Scale / 100));
            });
            On("Do", (p, o) => { if (o.Count > 0 && o[0] is PdfName n) p.Draw(n); });
        }

        /// <summary>Registers an operator and returns the one registered before under that name.</summary>
        public IContentOperator? RegisterContentOperator(string name, IContentOperator op)
        {
            _operators.TryGetValue(name, out IContentOperator? old);
            _operators[name] = op;
            return old;
        }

        public void ProcessPageContent(PdfPage page)
        {
            _gs = new State();
            _states.Clear();
            _resources.Clear();
            _resources.Push(page.GetResources().Dict);
            Run(page.GetContentBytes());
        }

        private void MoveLine(float tx, float ty)
        {
            _tlm = new Matrix(1, 0, 0, 1, tx, ty).Multiply(_tlm);
            _tm = _tlm;
        }

        private void Advance(float tx) => _tm = new Matrix(1, 0, 0, 1, tx, 0).Multiply(_tm);

        private ReadFont? Font(PdfName name)
        {
            var fonts = PdfHelp.Deref(_resources.Peek()?.Elements["/Font"]) as Sharp.PdfDictionary;
            if (PdfHelp.Deref(fonts?.Elements["/" + name.GetValue()]) is not Sharp.PdfDictionary d) return null;
            return _fonts.TryGetValue(d, out ReadFont? f) ? f : _fonts[d] = new ReadFont(d);
        }

        private void Emit(IEventData data, EventType type)
        {
            ICollection<EventType>? supported = _listener.GetSupportedEvents();
            if (supported == null || supported.Contains(type)) _listener.EventOccurred(data, type);
        }

        private void Show(byte[] bytes)
        {
            State g = _gs;
            ReadFont? font = g.Font;
            if (font == null) return;
            float th = g.Scale / 100, width = 0;
            var text = new StringBuilder();
            foreach (var (code, single) in font.Codes(bytes))
            {
                text.Append(font.Unicode(code));
                width += (float)((font.Width(code) / 1000 * g.Size + g.CharSpacing + (single && code == 32 ? g.WordSpacing : 0)) * th);
            }
            Matrix m = _tm.Multiply(g.Ctm);
            float asc = g.Rise + font.Ascent / 1000 * g.Size, desc = g.Rise + font.Descent / 1000 * g.Size;
            LineSegment Line(float y) => new(m.Transform(0, y), m.Transform(width, y));
            Vector s0 = m.Transform(0, 0), s1 = m.Transform((float)(font.Width(32) / 1000 * g.Size * th), 0);
            float space = (float)Math.Sqrt(Math.Pow(s1.Get(0) - s0.Get(0), 2) + Math.Pow(s1.Get(1) - s0.Get(1), 2));
            Emit(new TextRenderInfo(text.ToString(), Line(g.Rise), Line(asc), Line(desc), font.PdfFont, g.Render, space), EventType.RENDER_TEXT);
            Advance(width);
        }

        private void Draw(PdfName name)
        {
            var xobjects = PdfHelp.Deref(_resources.Peek()?.Elements["/XObject"]) as Sharp.PdfDictionary;
            if (PdfHelp.Deref(xobjects?.Elements["/" + name.GetValue()]) is not Sharp.PdfDictionary x) return;
            string subtype = x.Elements.GetName("/Subtype");
            if (subtype == "/Image")
                Emit(new ImageRenderInfo(_gs.Ctm, new PdfImageXObject(x), name), EventType.RENDER_IMAGE);
            else if (subtype == "/Form" && _resources.Count < 20 && x.Stream != null)
            {
                State saved = _gs.Clone();
                Matrix tm = _tm, tlm = _tlm;
                if (PdfHelp.Deref(x.Elements["/Matrix"]) is Sharp.PdfArray { Elements.Count: 6 } a)
                    _gs.Ctm = new Matrix((float)PdfHelp.Num(a.Elements[0]), (float)PdfHelp.Num(a.Elements[1]), (float)PdfHelp.Num(a.Elements[2]),
                        (float)PdfHelp.Num(a.Elements[3]), (float)PdfHelp.Num(a.Elements[4]), (float)PdfHelp.Num(a.Elements[5])).Multiply(_gs.Ctm);
                _resources.Push(PdfHelp.Deref(x.Elements["/Resources"]) as Sharp.PdfDictionary ?? _resources.Peek());
                int depth = _states.Count;
                try { Run(PdfHelp.Decoded(x)); }
                finally
                {
                    _resources.Pop();
                    while (_states.Count > depth) _states.Pop();
                    _gs = saved;
                    _tm = tm;
                    _tlm = tlm;
                }
            }
        }

        private static bool Ws(char c) => c is '\0' or '\t' or '\n' or '\f' or '\r' or ' ';
        private static bool Delim(char c) => "()<>[]{}/%".IndexOf(c) >= 0;
        private static bool OperandStart(char c) => c is '(' or '<' or '[' or '/' or '+' or '-' or '.' || char.IsDigit(c);
        private static readonly Regex IdRe = new(@"\sID\s"), EiRe = new(@"\sEI(?=\s|$)");

        /// <summary>Reads the content as PdfEngine.Scan does, and hands each operator on.</summary>
        private void Run(byte[] data)
        {
            string s = Encoding.Latin1.GetString(data);
            int i = 0;
            var operands = new List<PdfObject>();
            while (i < s.Length)
            {
                char c = s[i];
                if (Ws(c)) { i++; continue; }
                if (c == '%') { while (i < s.Length && s[i] != '\n' && s[i] != '\r') i++; continue; }
                if (OperandStart(c))
                {
                    operands.Add(Operand(s, ref i));
                    continue;
                }
                int start = i;
                while (i < s.Length && !Ws(s[i]) && !Delim(s[i])) i++;
                if (i == start) { i++; continue; }
                string op = s[start..i];
                if (op is "true" or "false" or "null") { operands.Add(new PdfLiteral(op)); continue; }
                // An inline image is skipped from BI through EI and raises no event, whereas iText
                // reports each inline image as a RENDER_IMAGE event.
                if (op == "BI")
                {
                    Match m = IdRe.Match(s, i);
                    Match e = m.Success ? EiRe.Match(s, m.Index + m.Length) : Match.Empty;
                    i = e.Success ? e.Index + e.Length : s.Length;
                    operands.Clear();
                    continue;
                }
                if (_operators.TryGetValue(op, out IContentOperator? handler))
                {
                    var literal = new PdfLiteral(op);
                    handler.Invoke(this, literal, new List<PdfObject>(operands) { literal });
                }
                operands.Clear();
            }
        }

        private static PdfObject Operand(string s, ref int i)
        {
            char c = s[i];
            if (c == '(')
            {
                var bytes = new List<byte>();
                int depth = 0;
                for (; i < s.Length; i++)
                {
                    char ch = s[i];
                    if (ch == '\\' && i + 1 < s.Length)
                    {
                        char e = s[++i];
                        if (e >= '0' && e <= '7')
                        {
                            int octal = 0, k = 0;
                            for (; k < 3 && i < s.Length && s[i] >= '0' && s[i] <= '7'; k++, i++) octal = octal * 8 + (s[i] - '0');
                            i--;
                            bytes.Add((byte)octal);
                        }
                        else if (e is '\r' or '\n') { if (e == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++; }
                        else bytes.Add((byte)(e switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => e }));
                        continue;
                    }
                    if (ch == '(' && depth++ == 0) continue;
                    if (ch == ')' && --depth == 0) { i++; break; }
                    bytes.Add((byte)ch);
                }
                return new PdfString(bytes.ToArray());
            }
            // A dictionary operand, such as the properties given to BDC, comes back as a bare
            // PdfObject with its contents dropped, whereas iText parses it into a PdfDictionary.
            if (c == '<' && i + 1 < s.Length && s[i + 1] == '<')
            {
                int depth = 0;
                for (; i < s.Length; i++)
                {
                    if (s[i] == '<' && i + 1 < s.Length && s[i + 1] == '<') { depth++; i++; }
                    else if (s[i] == '>' && i + 1 < s.Length && s[i + 1] == '>') { i++; if (--depth == 0) { i++; break; } }
                }
                return new PdfObject();
            }
            if (c == '<')
            {
                int end = s.IndexOf('>', i + 1);
                if (end < 0) end = s.Length;
                string hex = new(s[(i + 1)..end].Where(Uri.IsHexDigit).ToArray());
                if (hex.Length % 2 == 1) hex += "0";
                i = Math.Min(s.Length, end + 1);
                return new PdfString(Convert.FromHexString(hex));
            }
            if (c == '[')
            {
                i++;
                var items = new List<PdfObject>();
                while (i < s.Length && s[i] != ']')
                {
                    if (Ws(s[i])) { i++; continue; }
                    if (s[i] is ')' or '>' or '{' or '}') { i++; continue; }
                    if (OperandStart(s[i])) { items.Add(Operand(s, ref i)); continue; }
                    int st = i;
                    while (i < s.Length && !Ws(s[i]) && !Delim(s[i])) i++;
                    items.Add(new PdfLiteral(s[st..i]));
                }
                i++;
                return new PdfArray(items);
            }
            int from = i++;
            while (i < s.Length && !Ws(s[i]) && !Delim(s[i])) i++;
            string token = s[from..i];
            if (c == '/')
                return new PdfName(Regex.Replace(token[1..], "#([0-9A-Fa-f]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()));
            return new PdfNumber(double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0);
        }
    }

    /// <summary>A font of a PDF as the processor reads it: codes, their text and their widths.</summary>
    internal sealed class ReadFont
    {
        private readonly bool _twoByte;
        private readonly Dictionary<int, string> _unicode = new();
        private readonly Dictionary<int, double> _widths = new();
        private readonly double _defaultWidth;
        internal readonly float Ascent = 750, Descent = -250;
        internal readonly PdfFont PdfFont;

        internal ReadFont(Sharp.PdfDictionary d)
        {
            string subtype = d.Elements.GetName("/Subtype");
            string baseFont = d.Elements.GetName("/BaseFont").TrimStart('/');
            Sharp.PdfDictionary? descriptor = PdfHelp.Deref(d.Elements["/FontDescriptor"]) as Sharp.PdfDictionary;
            if (subtype == "/Type0")
            {
                // A Type0 font is always split into two-byte codes here, whatever CMap its
                // /Encoding names, whereas iText decodes the codes through that CMap.
                _twoByte = true;
                var cid = PdfHelp.Deref((PdfHelp.Deref(d.Elements["/DescendantFonts"]) as Sharp.PdfArray)?.Elements[0]) as Sharp.PdfDictionary;
                descriptor = PdfHelp.Deref(cid?.Elements["/FontDescriptor"]) as Sharp.PdfDictionary;
                _defaultWidth = cid?.Elements.ContainsKey("/DW") == true ? PdfHelp.Num(cid.Elements["/DW"]) : 1000;
                var w = PdfHelp.Deref(cid?.Elements["/W"]) as Sharp.PdfArray;
                for (int i = 0; w != null && i + 1 < w.Elements.Count;)
                {
                    int first = (int)PdfHelp.Num(w.Elements[i]);
                    if (PdfHelp.Deref(w.Elements[i + 1]) is Sharp.PdfArray list)
                    {
                        for (int k = 0; k < list.Elements.Count; k++) _widths[first + k] = PdfHelp.Num(list.Elements[k]);
                        i += 2;
                    }
                    else
                    {
                        int last = (int)PdfHelp.Num(w.Elements[i + 1]);
                        double width = i + 2 < w.Elements.Count ? PdfHelp.Num(w.Elements[i + 2]) : _defaultWidth;
                        for (int c = first; c <= last && c - first < 65536; c++) _widths[c] = width;
                        i += 3;
                    }
                }
            }
            else
            {
                _defaultWidth = descriptor?.Elements.ContainsKey("/MissingWidth") == true ? PdfHelp.Num(descriptor.Elements["/MissingWidth"]) : 500;
                int firstChar = d.Elements.GetInteger("/FirstChar");
                if (PdfHelp.Deref(d.Elements["/Widths"]) is Sharp.PdfArray widths)
                    for (int k = 0; k < widths.Elements.Count; k++) _widths[firstChar + k] = PdfHelp.Num(widths.Elements[k]);
                SimpleEncoding(PdfHelp.Deref(d.Elements["/Encoding"]));
            }
            if (PdfHelp.Deref(d.Elements["/ToUnicode"]) is Sharp.PdfDictionary { Stream: not null } cmap)
                ReadCMap(Encoding.Latin1.GetString(PdfHelp.Decoded(cmap)));
            int weight = 400, flags = 0;
            double italicAngle = 0;
            if (descriptor != null)
            {
                if (descriptor.Elements.ContainsKey("/Ascent")) Ascent = (float)PdfHelp.Num(descriptor.Elements["/Ascent"]);
                if (descriptor.Elements.ContainsKey("/Descent")) Descent = (float)PdfHelp.Num(descriptor.Elements["/Descent"]);
                if (descriptor.Elements.ContainsKey("/FontWeight")) weight = (int)PdfHelp.Num(descriptor.Elements["/FontWeight"]);
                flags = descriptor.Elements.GetInteger("/Flags");
                italicAngle = PdfHelp.Num(descriptor.Elements["/ItalicAngle"]);
            }
            bool bold = (flags & 0x40000) != 0 || weight >= 700 || Regex.IsMatch(baseFont, "Bold|Black|Heavy", RegexOptions.IgnoreCase);
            bool italic = (flags & 0x40) != 0 || italicAngle != 0 || Regex.IsMatch(baseFont, "Italic|Oblique", RegexOptions.IgnoreCase);
            if (bold && weight < 700 && descriptor?.Elements.ContainsKey("/FontWeight") != true) weight = 700;
            PdfFont = new PdfFont(new IO.Font.FontProgram(new IO.Font.FontNames(baseFont, weight, bold, italic)));
        }

        internal IEnumerable<(int Code, bool Single)> Codes(byte[] b)
        {
            if (!_twoByte) { foreach (byte x in b) yield return (x, true); yield break; }
            for (int i = 0; i + 1 < b.Length; i += 2) yield return (b[i] << 8 | b[i + 1], false);
        }

        internal string Unicode(int code) => _unicode.TryGetValue(code, out string? u) ? u : _twoByte ? "" : ((char)code).ToString();

        internal double Width(int code) => _widths.TryGetValue(code, out double w) ? w : _twoByte ? _defaultWidth : code == 32 && _widths.Count == 0 ? 250 : _defaultWidth;

        private static readonly string Cp1252 = "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ";

        private static readonly Dictionary<string, string> GlyphNames = new()
        {
            ["space"] = " ", ["exclam"] = "!", ["quotedbl"] = "\"", ["numbersign"] = "#", ["dollar"] = "$", ["percent"] = "%",
            ["ampersand"] = "&", ["quotesingle"] = "'", ["quoteright"] = "’", ["quoteleft"] = "‘", ["parenleft"] = "(", ["parenright"] = ")",
            ["asterisk"] = "*", ["plus"] = "+", ["comma"] = ",", ["hyphen"] = "-", ["period"] = ".", ["slash"] = "/",
            ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4", ["five"] = "5", ["six"] = "6",
            ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["colon"] = ":", ["semicolon"] = ";", ["less"] = "<", ["equal"] = "=",
            ["greater"] = ">", ["question"] = "?", ["at"] = "@", ["bracketleft"] = "[", ["backslash"] = "\\", ["bracketright"] = "]",
            ["underscore"] = "_", ["grave"] = "`", ["braceleft"] = "{", ["bar"] = "|", ["braceright"] = "}", ["asciitilde"] = "~",
            ["bullet"] = "•", ["endash"] = "–", ["emdash"] = "—", ["quotedblleft"] = "“", ["quotedblright"] = "”",
            ["ellipsis"] = "…", ["fi"] = "fi", ["fl"] = "fl", ["Euro"] = "€", ["copyright"] = "©", ["registered"] = "®",
        };

        private void SimpleEncoding(Sharp.PdfItem? enc)
        {
            string baseName = enc is Sharp.PdfName n ? n.Value : (enc as Sharp.PdfDictionary)?.Elements.GetName("/BaseEncoding") ?? "";
            for (int c = 0x80; c < 0xA0; c++) if (baseName != "/StandardEncoding") _unicode[c] = Cp1252[c - 0x80].ToString();
            if (baseName == "/StandardEncoding") { _unicode[0x27] = "’"; _unicode[0x60] = "‘"; }
            if ((enc as Sharp.PdfDictionary)?.Elements["/Differences"] is not Sharp.PdfArray diff) return;
            int code = 0;
            foreach (Sharp.PdfItem item in diff.Elements)
            {
                if (item is Sharp.PdfName name)
                {
                    string g = name.Value.TrimStart('/');
                    if (GlyphNames.TryGetValue(g, out string? u)) _unicode[code] = u;
                    else if (g.Length == 1) _unicode[code] = g;
                    else if (Regex.Match(g, "^uni([0-9A-Fa-f]{4})$") is { Success: true } m) _unicode[code] = ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString();
                    code++;
                }
                else code = (int)PdfHelp.Num(item);
            }
        }

        private void ReadCMap(string cmap)
        {
            static int Hex(string h) => Convert.ToInt32(h, 16);
            static string Text(string h) => h.Length < 4 ? ((char)Hex(h)).ToString()
                : Encoding.BigEndianUnicode.GetString(Convert.FromHexString(h.Length % 4 == 0 ? h : h.PadLeft(h.Length + 4 - h.Length % 4, '0')));
            foreach (Match block in Regex.Matches(cmap, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
                foreach (Match m in Regex.Matches(block.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]*)>"))
                    _unicode[Hex(m.Groups[1].Value)] = Text(m.Groups[2].Value);
            foreach (Match block in Regex.Matches(cmap, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
                foreach (Match m in Regex.Matches(block.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*(<[0-9A-Fa-f]*>|\[[^\]]*\])"))
                {
                    int lo = Hex(m.Groups[1].Value), hi = Hex(m.Groups[2].Value);
                    string dst = m.Groups[3].Value;
                    if (dst.StartsWith('['))
                    {
                        var list = Regex.Matches(dst, "<([0-9A-Fa-f]*)>").Select(x => x.Groups[1].Value).ToList();
                        for (int c = lo; c <= hi && c - lo < list.Count; c++) _unicode[c] = Text(list[c - lo]);
                        continue;
                    }
                    string first = Text(dst.Trim('<', '>'));
                    for (int c = lo; c <= hi && c - lo < 65536; c++)
                        _unicode[c] = first[..^1] + (char)(first[^1] + (c - lo));
                }
        }
    }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfPage page, ITextExtractionStrategy strategy)
        {
            new PdfCanvasProcessor(strategy).ProcessPageContent(page);
            return strategy.GetResultantText();
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Data
{
    public interface IEventData { }

    public class TextRenderInfo : IEventData
    {
        private readonly string _text;
        private readonly LineSegment _baseline, _ascent, _descent;
        private readonly PdfFont _font;
        private readonly int _render;
        internal readonly float SpaceWidth;

        internal TextRenderInfo(string text, LineSegment baseline, LineSegment ascent, LineSegment descent, PdfFont font, int render, float spaceWidth)
        {
            _text = text; _baseline = baseline; _ascent = ascent; _descent = descent; _font = font; _render = render; SpaceWidth = spaceWidth;
        }

        public string GetText() => _text;
        public LineSegment GetBaseline() => _baseline;
        public LineSegment GetAscentLine() => _ascent;
        public LineSegment GetDescentLine() => _descent;
        public PdfFont GetFont() => _font;
        public int GetTextRenderMode() => _render;
    }

    public class ImageRenderInfo : IEventData
    {
        private readonly Matrix _ctm;
        private readonly PdfImageXObject _image;
        private readonly PdfName _name;
        internal ImageRenderInfo(Matrix ctm, PdfImageXObject image, PdfName name) { _ctm = ctm; _image = image; _name = name; }
        public Matrix GetImageCtm() => _ctm;
        public PdfImageXObject GetImage() => _image;
        public PdfName GetImageResourceName() => _name;
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface IEventListener
    {
        void EventOccurred(IEventData data, EventType type);
        ICollection<EventType> GetSupportedEvents();
    }

    public interface ITextExtractionStrategy : IEventListener
    {
        string GetResultantText();
    }

    /// <summary>Joins the shown strings in order: a newline where the baseline moves to another line,
    /// a space where a gap opens on the same line.</summary>
    public class SimpleTextExtractionStrategy : ITextExtractionStrategy
    {
        private readonly StringBuilder _text = new();
        private LineSegment? _last;

        public void EventOccurred(IEventData data, EventType type)
        {
            if (type != EventType.RENDER_TEXT) return;
            var ri = (TextRenderInfo)data;
            string t = ri.GetText();
            LineSegment b = ri.GetBaseline();
            if (_last != null && t.Length > 0)
            {
                Vector a0 = _last.GetStartPoint(), a1 = _last.GetEndPoint(), s = b.GetStartPoint();
                double dx = a1.Get(0) - a0.Get(0), dy = a1.Get(1) - a0.Get(1), len = Math.Sqrt(dx * dx + dy * dy);
                double off = len > 0 ? Math.Abs((s.Get(0) - a0.Get(0)) * dy - (s.Get(1) - a0.Get(1)) * dx) / len : Math.Abs(s.Get(1) - a0.Get(1));
                double gap = len > 0 ? ((s.Get(0) - a1.Get(0)) * dx + (s.Get(1) - a1.Get(1)) * dy) / len : s.Get(0) - a1.Get(0);
                if (off > 1) _text.Append('\n');
                else if (gap > ri.SpaceWidth / 2 && t[0] != ' ' && _text.Length > 0 && _text[^1] != ' ') _text.Append(' ');
            }
            _text.Append(t);
            if (t.Length > 0) _last = b;
        }

        public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };
        public string GetResultantText() => _text.ToString();
    }
}

// Stand-in for iText's signing API (iText.Signatures, iText.Forms.Form.Element, iText.Bouncycastle.*,
// iText.Commons.Bouncycastle.*). The CMS signature is BouncyCastle's; the incremental (append-mode)
// update that carries it is this stand-in's own writer.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using iText.Commons.Bouncycastle.Cert;
using iText.Commons.Bouncycastle.Crypto;
using iText.Forms.Form.Element;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Collections;
using Sharp = PdfSharp.Pdf;

namespace iText.Commons.Bouncycastle.Cert
{
    public interface IX509Certificate { }
}

namespace iText.Commons.Bouncycastle.Crypto
{
    public interface IPrivateKey { }
}

namespace iText.Bouncycastle.X509
{
    public class X509CertificateBC : IX509Certificate
    {
        internal readonly Org.BouncyCastle.X509.X509Certificate Certificate;
        public X509CertificateBC(Org.BouncyCastle.X509.X509Certificate certificate) { Certificate = certificate; }
        /// <summary>The subject DN, e.g. "CN=..., O=...".</summary>
        public override string ToString() => Certificate.SubjectDN.ToString();
    }
}

namespace iText.Bouncycastle.Crypto
{
    public class PrivateKeyBC : IPrivateKey
    {
        internal readonly AsymmetricKeyParameter Key;
        public PrivateKeyBC(AsymmetricKeyParameter key) { Key = key; }
    }
}

namespace iText.Forms.Form.Element
{
    public class SignatureFieldAppearance
    {
        internal string Content = "";
        /// <summary>
        /// The id argument is ignored in this stub, whereas iText keeps it as the identifier of the
        /// appearance element.
        /// </summary>
        public SignatureFieldAppearance(string id) { }
        public SignatureFieldAppearance SetContent(string content) { Content = content; return this; }
    }
}

namespace iText.Signatures
{
    public interface IExternalDigest { }
    public class BouncyCastleDigest : IExternalDigest { }
    public interface IExternalSignature { }
    public interface ICrlClient { }
    public interface IOcspClient { }
    public interface ITSAClient { }

    public static class DigestAlgorithms
    {
        public const string SHA256 = "SHA-256";
    }

    public class PrivateKeySignature : IExternalSignature
    {
        internal readonly AsymmetricKeyParameter Key;
        internal readonly string Digest;
        /// <summary>
        /// The digest name is only stored: SignDetached always signs with SHA-256, whereas iText's
        /// PrivateKeySignature signs with the digest algorithm it is given.
        /// </summary>
        public PrivateKeySignature(IPrivateKey key, string digestAlgorithm)
        {
            Key = ((Bouncycastle.Crypto.PrivateKeyBC)key).Key;
            Digest = digestAlgorithm;
        }
    }

    public class SignerProperties
    {
        internal string FieldName = "Signature1", Reason = "", Location = "", Contact = "";
        internal int Page = 1;
        internal Rectangle Rect = new(0, 0, 0, 0);
        internal SignatureFieldAppearance? Appearance;
        public SignerProperties SetFieldName(string name) { FieldName = name; return this; }
        public SignerProperties SetReason(string reason) { Reason = reason; return this; }
        public SignerProperties SetLocation(string location) { Location = location; return this; }
        public SignerProperties SetContact(string contact) { Contact = contact; return this; }
        public SignerProperties SetPageNumber(int page) { Page = page; return this; }
        public SignerProperties SetPageRect(Rectangle rect) { Rect = rect; return this; }
        public SignerProperties SetSignatureAppearance(SignatureFieldAppearance appearance) { Appearance = appearance; return this; }
    }

    public class PdfSigner
    {
        public enum CryptoStandard { CMS }

        private readonly byte[] _input;
        private readonly Stream _output;
        private readonly PdfDocument _doc;
        private SignerProperties _props = new();

        /// <summary>
        /// StampingProperties is ignored, so this stub always appends an incremental update,
        /// whereas iText rewrites the whole file unless append mode is set in those properties.
        /// </summary>
        public PdfSigner(PdfReader reader, Stream output, StampingProperties properties)
        {
            _input = reader.Bytes;
            _output = output;
            _doc = new PdfDocument(reader);
        }

        public PdfDocument GetDocument() => _doc;

        public void SetSignerProperties(SignerProperties properties) => _props = properties;

        /// <summary>
        /// iText sizes /Contents from the estimatedSize argument and computes its own estimate when
        /// that is 0; this stub ignores the argument and always reserves this fixed amount.
        /// </summary>
        private const int ContentsSize = 16384; // bytes reserved for the CMS

        /// <summary>
        /// Writes the input unchanged, then an incremental update holding the signature field and
        /// widget, its appearance, the signature dictionary, a new xref section and trailer; the
        /// detached CMS over the two byte ranges goes into /Contents.
        /// </summary>
        public void SignDetached(IExternalDigest digest, IExternalSignature signature, IX509Certificate[] chain,
            ICollection<ICrlClient>? crlList, IOcspClient? ocspClient, ITSAClient? tsaClient, int estimatedSize, CryptoStandard standard)
        {
            // The digest, CRL, OCSP and TSA arguments and the standard are unused, so unlike iText
            // no revocation data or timestamp is embedded even when clients are given.
            string raw = Encoding.Latin1.GetString(_input);
            int prev = int.Parse(Regex.Matches(raw, @"startxref\s+(\d+)").Last().Groups[1].Value);
            int size = Regex.Matches(raw, @"(\d+)\s+\d+\s+obj\b").Select(m => int.Parse(m.Groups[1].Value))
                .Concat(Regex.Matches(raw, @"/Size\s+(\d+)").Select(m => int.Parse(m.Groups[1].Value) - 1)).Max() + 1;
            int Next() => size++;

            Sharp.PdfDocument doc = _doc.Doc;
            Sharp.PdfPage page = doc.Pages[Math.Clamp(_props.Page, 1, doc.PageCount) - 1];
            Sharp.PdfDictionary catalog = doc.Internals.Catalog;
            var certs = chain.Select(c => ((Bouncycastle.X509.X509CertificateBC)c).Certificate).ToList();
            Rectangle r = _props.Rect;
            int sigNum = Next(), widgetNum = Next(), apNum = Next(), formNum = Next();

            var objects = new SortedDictionary<int, string>();
            string cn = certs[0].SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN).FirstOrDefault() ?? certs[0].SubjectDN.ToString();
            string byteRangeHole = "/ByteRange [0 0000000000 0000000000 0000000000]";
            objects[sigNum] = "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /Name " + Text(cn) +
                " /Reason " + Text(_props.Reason) + " /Location " + Text(_props.Location) + " /ContactInfo " + Text(_props.Contact) +
                " /M " + Text(DateTimeOffset.Now.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Offset()) +
                " " + byteRangeHole + " /Contents <" + new string('0', ContentsSize * 2) + "> >>";
            objects[widgetNum] = $"<< /Type /Annot /Subtype /Widget /FT /Sig /T {Text(_props.FieldName)} /V {sigNum} 0 R /F 132" +
                $" /Rect [{F(r.GetLeft())} {F(r.GetBottom())} {F(r.GetRight())} {F(r.GetTop())}] /P {Ref(page)} /AP << /N {apNum} 0 R >> >>";
            objects[apNum] = Appearance(r.GetWidth(), r.GetHeight(), _props.Appearance?.Content ?? "");

            var annots = new List<string>();
            if (PdfHelp.Deref(page.Elements["/Annots"]) is Sharp.PdfArray oldAnnots)
                annots.AddRange(oldAnnots.Elements.Select(Write));
            annots.Add($"{widgetNum} 0 R");
            objects[page.Reference!.ObjectNumber] = Dict(page, ("/Annots", "[" + string.Join(" ", annots) + "]"));

            var fields = new List<string>();
            var oldForm = PdfHelp.Deref(catalog.Elements["/AcroForm"]) as Sharp.PdfDictionary;
            if (PdfHelp.Deref(oldForm?.Elements["/Fields"]) is Sharp.PdfArray oldFields) fields.AddRange(oldFields.Elements.Select(Write));
            fields.Add($"{widgetNum} 0 R");
            objects[formNum] = Dict(oldForm ?? new Sharp.PdfDictionary(), ("/Fields", "[" + string.Join(" ", fields) + "]"), ("/SigFlags", "3"));
            objects[catalog.Reference!.ObjectNumber] = Dict(catalog, ("/AcroForm", $"{formNum} 0 R"));

            using MemoryStream ms = new();
            ms.Write(_input);
            if (_input.Length > 0 && _input[^1] != '\n') ms.WriteByte((byte)'\n');
            var offsets = new SortedDictionary<int, long>();
            foreach (var (num, body) in objects)
            {
                offsets[num] = ms.Position;
                ms.Write(Encoding.Latin1.GetBytes($"{num} 0 obj\n{body}\nendobj\n"));
            }
            long xref = ms.Position;
            var sb = new StringBuilder("xref\n0 1\n0000000000 65535 f\r\n");
            foreach (var (num, off) in offsets) sb.Append($"{num} 1\n{off:D10} 00000 n\r\n");
            sb.Append($"trailer\n<< /Size {size} /Root {catalog.Reference.ObjectNumber} {catalog.Reference.GenerationNumber} R /Prev {prev}");
            Match info = Regex.Matches(raw, @"/Info\s+(\d+\s+\d+\s+R)").LastOrDefault() ?? Match.Empty;
            if (info.Success) sb.Append(" /Info ").Append(info.Groups[1].Value);
            Match id = Regex.Matches(raw, @"/ID\s*\[\s*(<[0-9A-Fa-f]*>)\s*(<[0-9A-Fa-f]*>)\s*\]").LastOrDefault() ?? Match.Empty;
            if (id.Success) sb.Append($" /ID [{id.Groups[1].Value} {id.Groups[2].Value}]");
            sb.Append($" >>\nstartxref\n{xref}\n%%EOF\n");
            ms.Write(Encoding.Latin1.GetBytes(sb.ToString()));
            byte[] pdf = ms.ToArray();

            // The byte ranges: everything but the hex string of /Contents.
            string text = Encoding.Latin1.GetString(pdf);
            int holeStart = text.IndexOf("/Contents <" + new string('0', 64), (int)offsets[sigNum], StringComparison.Ordinal) + "/Contents ".Length;
            int holeEnd = holeStart + ContentsSize * 2 + 2;
            string range = $"/ByteRange [0 {holeStart:D10} {holeEnd:D10} {pdf.Length - holeEnd:D10}]";
            int rangeAt = text.IndexOf(byteRangeHole, (int)offsets[sigNum], StringComparison.Ordinal);
            Encoding.Latin1.GetBytes(range.PadRight(byteRangeHole.Length)).CopyTo(pdf, rangeAt);

            var signer = (PrivateKeySignature)signature;
            var gen = new CmsSignedDataGenerator();
            gen.AddSigner(signer.Key, certs[0], CmsSignedGenerator.DigestSha256);
            gen.AddCertificates(CollectionUtilities.CreateStore(certs));
            byte[] signedBytes = pdf[..holeStart].Concat(pdf[holeEnd..]).ToArray();
            byte[] cms = gen.Generate(new CmsProcessableByteArray(signedBytes), false).GetEncoded();
            if (cms.Length > ContentsSize) throw new InvalidOperationException("signature too large");
            Encoding.Latin1.GetBytes(Convert.ToHexString(cms)).CopyTo(pdf, holeStart + 1);
            _output.Write(pdf);
        }

        private static string Offset()
        {
            TimeSpan o = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            return (o < TimeSpan.Zero ? "-" : "+") + o.ToString("hh") + "'" + o.ToString("mm") + "'";
        }

        /// <summary>A Form XObject showing the content lines in Helvetica.</summary>
        private static string Appearance(float w, float h, string content)
        {
            var lines = content.Replace("\r", "").Split('\n');
            float size = Math.Max(4, Math.Min(9, (h - 4) / Math.Max(1, lines.Length) / 1.2f));
            var ops = new StringBuilder($"BT /F1 {F(size)} Tf {F(size * 1.2f)} TL 2 {F(h - 2 - size)} Td\n");
            foreach (string line in lines)
                ops.Append(Text(new string(line.Select(c => c < 256 ? c : '?').ToArray()), latin: true)).Append(" Tj T*\n");
            ops.Append("ET");
            string data = ops.ToString();
            return $"<< /Type /XObject /Subtype /Form /BBox [0 0 {F(w)} {F(h)}] /Resources << /Font << /F1 << /Type /Font " +
                $"/Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >> >> >> /Length {Encoding.Latin1.GetByteCount(data)} >>\nstream\n{data}\nendstream";
        }

        private static string F(double v) => PdfHelp.F(v);

        /// <summary>A PDF string: literal for Latin-1 text, else UTF-16BE with a byte order mark.</summary>
        private static string Text(string s, bool latin = false)
        {
            if (latin || s.All(c => c < 128))
                return "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "\\r").Replace("\n", "\\n") + ")";
            return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
        }

        private static string Ref(Sharp.PdfObject o) => $"{o.Reference!.ObjectNumber} {o.Reference.GenerationNumber} R";

        /// <summary>The dictionary written with the given entries set.</summary>
        private static string Dict(Sharp.PdfDictionary d, params (string Key, string Value)[] set)
            => "<<" + string.Concat(d.Elements.Where(e => set.All(x => x.Key != e.Key)).Select(e => " " + e.Key + " " + Write(e.Value)))
               + string.Concat(set.Select(x => $" {x.Key} {x.Value}")) + " >>";

        /// <summary>A PDFsharp item serialised as PDF syntax, indirect objects as references.</summary>
        private static string Write(Sharp.PdfItem? item) => item switch
        {
            null or Sharp.PdfNull => "null",
            Sharp.Advanced.PdfReference r => $"{r.ObjectNumber} {r.GenerationNumber} R",
            Sharp.PdfObject { Reference: not null } o => Ref(o),
            Sharp.PdfRectangle rect => $"[{F(rect.X1)} {F(rect.Y1)} {F(rect.X2)} {F(rect.Y2)}]",
            Sharp.PdfDictionary d => Dict(d),
            Sharp.PdfArray a => "[" + string.Join(" ", a.Elements.Select(Write)) + "]",
            Sharp.PdfString s => s.Value.All(c => c < 256) ? "<" + Convert.ToHexString(Encoding.Latin1.GetBytes(s.Value)) + ">" : Text(s.Value),
            Sharp.PdfInteger or Sharp.PdfLongInteger or Sharp.PdfName or Sharp.PdfBoolean => item.ToString()!,
            Sharp.PdfReal x => F(x.Value),
            _ => item.ToString() ?? "null"
        };
    }
}

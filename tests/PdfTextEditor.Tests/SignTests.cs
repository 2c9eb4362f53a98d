/*
 * Signs PDFs with PdfSign and checks the results with BouncyCastle. The static constructor makes
 * one self-signed RSA certificate and saves two PKCS#12 files under the same password: one with
 * the private key and one with the certificate alone. Signatures rebuilds the signed bytes of each
 * signature from its /ByteRange and verifies the CMS blob in /Contents against that certificate.
 * The tests cover incremental appending, widget placement, a second signature over the first, and
 * refused inputs.
 */
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PdfTextEditor.Pdf;
using static PdfTextEditor.Tests.Support;

namespace PdfTextEditor.Tests;

public class PdfSignTests
{
    private static readonly string Dir = TempDir();
    /// <summary>
    /// Every verification in Signatures checks against this one certificate, so it must be the one
    /// whose key is saved in Pfx.
    /// </summary>
    private static readonly X509Certificate Cert;
    private static readonly string Pfx = Path.Combine(Dir, "signer.pfx"), CertOnly = Path.Combine(Dir, "cert-only.pfx");

    static PdfSignTests()
    {
        var keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
        var gen = new X509V3CertificateGenerator();
        var name = new X509Name("CN=Test Signer, O=Example");
        gen.SetSerialNumber(BigInteger.One);
        gen.SetIssuerDN(name);
        gen.SetSubjectDN(name);
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
        gen.SetPublicKey(pair.Public);
        // Issuer and subject are the same name and the certificate is signed with its own private
        // key, which makes it self-signed.
        Cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
        var entry = new X509CertificateEntry(Cert);
        Save(Pfx, s => s.SetKeyEntry("signer", new AsymmetricKeyEntry(pair.Private), new[] { entry }));
        Save(CertOnly, s => s.SetCertificateEntry("signer", entry));
    }

    /// <summary>
    /// Builds an empty store, lets the caller add entries, then writes it to the file protected by
    /// the password.
    /// </summary>
    private static void Save(string path, Action<Pkcs12Store> fill)
    {
        Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        fill(store);
        using var f = File.Create(path);
        store.Save(f, "pw".ToCharArray(), new SecureRandom());
    }

    /// <summary>Each signature dictionary's /Reason and whether its CMS verifies over its byte range.</summary>
    private static List<(string Reason, bool Valid, int[] Range)> Signatures(byte[] pdf)
    {
        string text = Encoding.Latin1.GetString(pdf);
        var result = new List<(string, bool, int[])>();
        // The lazy .*? spans the keys between /Reason and /ByteRange. Because . does not match a
        // newline, both keys must be on one line of the file.
        foreach (Match m in Regex.Matches(text, @"/Reason (\S+) .*?/ByteRange \[(\d+) (\d+) (\d+) (\d+)\s*\] /Contents <([0-9A-F]+)>"))
        {
            int[] r = Enumerable.Range(2, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
            // For /ByteRange [a b c d], the signed bytes are b bytes from offset a followed by d
            // bytes from offset c. For example, [0 100 300 50] joins bytes 0 to 99 with bytes 300
            // to 349, leaving out the hex signature between them.
            byte[] signedBytes = pdf[r[0]..(r[0] + r[1])].Concat(pdf[r[2]..(r[2] + r[3])]).ToArray();
            var info = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Asn1InputStream(Convert.FromHexString(m.Groups[6].Value)).ReadObject());
            var cms = new CmsSignedData(new CmsProcessableByteArray(signedBytes), info);
            bool valid = cms.GetSignerInfos().GetSigners().All(s => s.Verify(Cert));
            string reason = m.Groups[1].Value;
            // A reason written as a UTF-16BE hex string starts with "<FEFF"; [5..^1] drops that
            // prefix and the closing '>' before decoding. Literal strings lose their parentheses
            // in the Trim below.
            if (reason.StartsWith("<FEFF")) reason = Encoding.BigEndianUnicode.GetString(Convert.FromHexString(reason[5..^1]));
            result.Add((reason.Trim('(', ')'), valid, r));
        }
        return result;
    }

    [Fact]
    public void Sign_appends_a_verifiable_signature_on_the_last_page()
    {
        byte[] pdf = PdfOps.CreateBlank(2);
        byte[] signed = PdfSign.Sign(pdf, Pfx, "pw", "approved", "Seoul", "me@example.com");
        // The input bytes are an unchanged prefix of the output, so signing appends an incremental
        // update.
        Assert.Equal(pdf, signed[..pdf.Length]);
        var sig = Assert.Single(Signatures(signed));
        Assert.True(sig.Valid);
        Assert.Equal("approved", sig.Reason);
        // The second range ends at the file's end, so every byte after the signature value is
        // covered too.
        Assert.Equal(signed.Length, sig.Range[2] + sig.Range[3]);

        var doc = Open(signed);
        var widget = Deref(((PdfSharp.Pdf.PdfArray)doc.Pages[1].Elements["/Annots"]!).Elements[0])!;
        var rect = widget.Elements.GetRectangle("/Rect");
        // The widget is 160 by 50 points on the last page, its right edge 575 being 20 points in
        // from the 595-point width.
        Assert.Equal((415.0, 24.0, 575.0, 74.0), (rect.X1, rect.Y1, rect.X2, rect.Y2));
        // SigFlags 3 sets both PDF bits, SignaturesExist and AppendOnly.
        Assert.Equal(3, Deref(doc.Internals.Catalog.Elements["/AcroForm"])!.Elements.GetInteger("/SigFlags"));
        Assert.False(doc.Pages[0].Elements.ContainsKey("/Annots"));
    }

    [Fact]
    public void Signing_again_keeps_the_first_signature_valid()
    {
        // Empty reason, location and contact are accepted; the reason then falls back to a default
        // text, which the next test reads back.
        byte[] once = PdfSign.Sign(PdfOps.CreateBlank(2), Pfx, "pw", "", "", "");
        byte[] twice = PdfSign.Sign(once, Pfx, "pw", "second", "", "", page: 1);
        var sigs = Signatures(twice);
        Assert.Equal(new[] { ("문서 승인", true), ("second", true) }, sigs.Select(s => (s.Reason, s.Valid)));
        Assert.True(Open(twice).Pages[0].Elements.ContainsKey("/Annots"));
        // Both signature fields end up in the one AcroForm /Fields array, and the first signature
        // still verifies over its original range.
        Assert.Equal(2, ((PdfSharp.Pdf.PdfArray)Deref(Open(twice).Internals.Catalog.Elements["/AcroForm"])!.Elements["/Fields"]!).Elements.Count);
    }

    [Fact]
    public void Missing_file_key_or_password_is_refused()
    {
        byte[] pdf = PdfOps.CreateBlank();
        // A missing file, a file without a private key, and a wrong password each fail; only the
        // wrong password is left to whatever exception BouncyCastle raises.
        Assert.Throws<FileNotFoundException>(() => PdfSign.Sign(pdf, Path.Combine(Dir, "none.pfx"), "pw", "", "", ""));
        var ex = Assert.Throws<InvalidOperationException>(() => PdfSign.Sign(pdf, CertOnly, "pw", "", "", ""));
        Assert.StartsWith("인증서 파일에 개인키가 없습니다.", ex.Message);
        Assert.ThrowsAny<Exception>(() => PdfSign.Sign(pdf, Pfx, "wrong", "", "", ""));
    }
}

/*
 * Signs a PDF with the first private key found in a PKCS#12 file and returns the signed bytes.
 * BouncyCastle reads the key and certificate chain, which are wrapped in iText's BouncyCastle
 * adapters. They are passed to PdfSigner in append mode, so the signature is added after the
 * existing content as an incremental update. A visible field goes on the requested page, or the
 * last page by default. Its text names the certificate's CN, the local signing time and the
 * reason. The signature itself is a detached CMS signature over a SHA-256 digest.
 */
using iText.Bouncycastle.Crypto;
using iText.Bouncycastle.X509;
using iText.Commons.Bouncycastle.Cert;
using iText.Forms.Form.Element;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;

namespace PdfTextEditor.Pdf;

/// <summary>PKCS#12 인증서를 이용한 PDF 디지털 서명.</summary>
public static class PdfSign
{
    public static byte[] Sign(byte[] pdf, string pfxPath, string password, string reason,
        string location, string contact, int? page = null, Rectangle? rect = null)
    {
        if (!File.Exists(pfxPath)) throw new FileNotFoundException("인증서 파일을 찾을 수 없습니다.", pfxPath);

        var store = new Pkcs12StoreBuilder().Build();
        // A null password is loaded as an empty one.
        using (var fs = File.OpenRead(pfxPath)) store.Load(fs, (password ?? "").ToCharArray());

        string? alias = null;
        // Aliases holding only certificates are skipped. The first alias with a private key is
        // used and later ones are ignored.
        foreach (var a in store.Aliases)
            if (store.IsKeyEntry(a)) { alias = a; break; }
        if (alias == null) throw new InvalidOperationException("인증서 파일에 개인키가 없습니다. .pfx/.p12 파일을 확인하세요.");

        var keyEntry = store.GetKey(alias);
        var chain = store.GetCertificateChain(alias);
        if (keyEntry == null || chain == null || chain.Length == 0)
            throw new InvalidOperationException("인증서 체인을 읽을 수 없습니다.");

        var pk = new PrivateKeyBC(keyEntry.Key);
        var certs = new IX509Certificate[chain.Length];
        // The chain order from the store is kept, and certs[0] supplies the name shown in the
        // appearance.
        for (var i = 0; i < chain.Length; i++) certs[i] = new X509CertificateBC(chain[i].Certificate);

        using var src = new MemoryStream(pdf);
        using var dst = new MemoryStream();
        var reader = new PdfReader(src);
        // Append mode writes the signature as an incremental update and leaves the original bytes
        // unchanged.
        var signer = new PdfSigner(reader, dst, new StampingProperties().UseAppendMode());

        // With no page given, the last page is used. Clamp then pulls an out-of-range page into
        // range, e.g. page 0 becomes 1, and page 9 of a 5-page file becomes 5.
        var pg = page ?? Math.Max(1, signer.GetDocument().GetNumberOfPages());
        pg = Math.Clamp(pg, 1, signer.GetDocument().GetNumberOfPages());
        var pageSize = signer.GetDocument().GetPage(pg).GetPageSize();
        // The default box is 160 × 50 points. Its left edge is 180 points in from the right edge,
        // so it ends 20 points inside that edge, and its bottom is 24 points above the page
        // bottom.
        var box = rect ?? new Rectangle(pageSize.GetRight() - 180, pageSize.GetBottom() + 24, 160, 50);

        // The field name is "Sig" plus 14 digits of local time down to the second.
        var fieldName = "Sig" + DateTime.Now.ToString("yyyyMMddHHmmss");
        var layerText = BuildLayerText(certs[0], reason);
        var appearance = new SignatureFieldAppearance("").SetContent(layerText);

        // A blank reason is stored as the default approval text in the signature properties, while
        // BuildLayerText leaves the reason out of the visible text.
        var signerProps = new SignerProperties()
            .SetFieldName(fieldName)
            .SetReason(string.IsNullOrWhiteSpace(reason) ? "문서 승인" : reason)
            .SetLocation(location ?? "")
            .SetContact(contact ?? "")
            .SetPageNumber(pg)
            .SetPageRect(box)
            .SetSignatureAppearance(appearance);
        signer.SetSignerProperties(signerProps);

        IExternalSignature signature = new PrivateKeySignature(pk, DigestAlgorithms.SHA256);
        // The three nulls mean no CRL client, OCSP client or timestamp authority is used. The
        // estimated size of 0 leaves the signature space to iText.
        signer.SignDetached(new BouncyCastleDigest(), signature, certs, null, null, null, 0, PdfSigner.CryptoStandard.CMS);

        return dst.ToArray();
    }

    private static string BuildLayerText(IX509Certificate cert, string reason)
    {
        var subject = "Signer";
        try
        {
            subject = cert.ToString() ?? subject;
            // Takes the first "CN=" part, e.g. "CN=Test Signer, O=Example" gives "Test Signer".
            // Without a CN part, the whole string is kept, cut to 60 characters.
            foreach (var part in subject.Split(',', StringSplitOptions.TrimEntries))
                if (part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) { subject = part[3..].Trim(); break; }
            if (subject.Length > 60) subject = subject[..60];
        }
        catch { }
        // The time is local and shown to the minute. The reason line is added only when the reason
        // is not blank.
        return $"Digitally signed by {subject}\n{DateTime.Now:yyyy-MM-dd HH:mm}" +
               (string.IsNullOrWhiteSpace(reason) ? "" : "\n" + reason);
    }

    public static string HelpText =>
        "PKCS#12 형식의 인증서 파일(.pfx / .p12)과 비밀번호가 필요합니다.\n" +
        "Windows 인증서 관리자에서 개인 인증서를 내보내기 한 뒤 사용할 수 있습니다.\n" +
        "서명은 문서 끝에 추가(append)되며, 기존 내용을 덮어쓰지 않습니다.";
}

// Stand-in for the Google Fonts web API: serves, over HTTPS on 127.0.0.1 only, a catalog built from
// one or more folders of font files (GET /webfonts/v1/webfonts?key=…&sort=alpha) and the files it lists.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;

namespace GoogleFonts;

public sealed class FontServer : IAsyncDisposable
{
    private static readonly Dictionary<string, X509Certificate2> Certificates = new();
    private readonly WebApplication _app;
    public string BaseUrl { get; }
    /// <summary>The catalog address, as AppSettings.ApiUrl takes it.</summary>
    public string ApiUrl => BaseUrl + "/webfonts/v1/webfonts";

    private FontServer(WebApplication app, string baseUrl) { _app = app; BaseUrl = baseUrl; }

    /// <summary>
    /// Starts the server on 127.0.0.1:port (0 takes a free port) with a new self-signed
    /// certificate for 127.0.0.1 and localhost, written as PEM to certPath. folders is one folder, or
    /// several joined by Path.PathSeparator (':' on Linux); of two files with one name, the first folder's is served.
    /// </summary>
    public static async Task<FontServer> StartAsync(string folders, int port, string certPath)
    {
        // One certificate a path for the whole process: a client trusts the file as it first reads it.
        X509Certificate2 cert;
        lock (Certificates)
            if (!Certificates.TryGetValue(certPath, out cert!))
            {
                Certificates[certPath] = cert = MakeCertificate();
                File.WriteAllText(certPath, cert.ExportCertificatePem() + "\n");
            }
        Dictionary<string, string> Files() => folders.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(Directory.GetFiles)
            .Where(f => f.EndsWith(".ttf", true, null) || f.EndsWith(".otf", true, null))
            .DistinctBy(Path.GetFileName)
            .ToDictionary(f => Path.GetFileName(f), f => f, StringComparer.Ordinal);

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        WebApplication app = builder.Build();
        string baseUrl = "";
        app.MapGet("/webfonts/v1/webfonts", (string? key) => string.IsNullOrEmpty(key)
            ? Results.Json(new { error = new { code = 400, message = "API key not valid. Please pass a valid API key.", status = "INVALID_ARGUMENT" } }, statusCode: 400)
            : Results.Json(new { kind = "webfonts#webfontList", items = Catalog(Files(), baseUrl) }));
        app.MapGet("/files/{name}", (string name) => Files().TryGetValue(name, out string? path)
            ? Results.File(path, "font/ttf") : Results.NotFound());
        await app.StartAsync();
        int bound = new Uri(app.Urls.First()).Port;
        baseUrl = $"https://127.0.0.1:{bound}";
        return new FontServer(app, baseUrl);
    }

    /// <summary>Waits until the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static X509Certificate2 MakeCertificate()
    {
        using RSA rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>One item a family, sorted by family; variants and files from each file's own names.</summary>
    private static List<object> Catalog(Dictionary<string, string> files, string baseUrl)
    {
        var fonts = new List<(string Family, int Weight, bool Italic, string Variant, string File, HashSet<string> Subsets)>();
        foreach (var (name, path) in files)
        {
            try
            {
                var collection = new FontCollection();
                byte[] bytes = File.ReadAllBytes(path);
                FontFamily family = collection.Add(new MemoryStream(bytes), out FontDescription desc);
                FontMetrics m = family.CreateFont(12, desc.Style).FontMetrics;
                bool italic = desc.Style is FontStyle.Italic or FontStyle.BoldItalic;
                int weight = Weight(bytes) ?? (desc.Style is FontStyle.Bold or FontStyle.BoldItalic ? 700 : 400);
                string variant = weight == 400 ? (italic ? "italic" : "regular") : weight.ToString(CultureInfo.InvariantCulture) + (italic ? "italic" : "");
                fonts.Add((desc.FontFamilyInvariantCulture, weight, italic, variant, name, Subsets(m)));
            }
            catch (Exception) { /* not a readable font: left out */ }
        }
        return fonts.GroupBy(f => f.Family).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => (object)new
        {
            family = g.Key,
            variants = g.OrderBy(f => f.Weight).ThenBy(f => f.Italic).Select(f => f.Variant).Distinct().ToList(),
            subsets = g.SelectMany(f => f.Subsets).Distinct().Order().ToList(),
            files = g.GroupBy(f => f.Variant).ToDictionary(v => v.Key, v => $"{baseUrl}/files/{Uri.EscapeDataString(v.First().File)}"),
            category = Category(g.Key),
        }).ToList();
    }

    private static string Category(string family)
        => family.Contains("Mono", StringComparison.OrdinalIgnoreCase) || family.Contains("Code", StringComparison.OrdinalIgnoreCase) ? "monospace"
         : family.Contains("Serif", StringComparison.OrdinalIgnoreCase) && !family.Contains("Sans", StringComparison.OrdinalIgnoreCase) ? "serif"
         : "sans-serif";

    private static readonly (string Subset, int From, int To)[] Ranges =
    {
        ("latin", 0x41, 0x7A), ("latin-ext", 0x100, 0x17F), ("greek", 0x391, 0x3C9), ("cyrillic", 0x410, 0x44F),
        ("hebrew", 0x5D0, 0x5EA), ("arabic", 0x627, 0x64A), ("devanagari", 0x905, 0x939), ("thai", 0xE01, 0xE2E),
        ("korean", 0xAC00, 0xD7A3), ("japanese", 0x3041, 0x30FF), ("chinese-simplified", 0x4E00, 0x9FFF),
    };

    /// <summary>A subset is listed when the font covers most of a sample of its core letters.</summary>
    private static HashSet<string> Subsets(FontMetrics m)
    {
        bool Has(int cp) => m.TryGetGlyphMetrics(new CodePoint(cp), TextAttributes.None, TextDecorations.None, LayoutMode.HorizontalTopBottom,
            ColorFontSupport.None, out IReadOnlyList<GlyphMetrics>? g) && g.Count > 0 && g[0].GlyphType != GlyphType.Fallback;
        return Ranges.Where(r =>
        {
            int step = Math.Max(1, (r.To - r.From) / 40), total = 0, found = 0;
            for (int cp = r.From; cp <= r.To; cp += step, total++) if (Has(cp)) found++;
            return found * 2 > total;
        }).Select(r => r.Subset).ToHashSet();
    }

    /// <summary>usWeightClass from the font's OS/2 table.</summary>
    private static int? Weight(byte[] b)
    {
        int tables = b[4] << 8 | b[5];
        for (int i = 0, p = 12; i < tables && p + 16 <= b.Length; i++, p += 16)
            if (b[p] == 'O' && b[p + 1] == 'S' && b[p + 2] == '/' && b[p + 3] == '2')
            {
                int off = b[p + 8] << 24 | b[p + 9] << 16 | b[p + 10] << 8 | b[p + 11];
                return b[off + 4] << 8 | b[off + 5];
            }
        return null;
    }
}

/*
 * Tests the Google Fonts client and FontResolver against a local HTTPS font server built from a
 * folder of DejaVu files. FontServerFixture gives each test class one shared server through
 * xUnit's IClassFixture and IAsyncLifetime. Tests that add files to the served folder or stop the
 * server start a server of their own. Each test hands the client a fresh TempDir cache, so catalog
 * and font files written by one test are not seen by another.
 */
using GoogleFonts;
using PdfTextEditor.Fonts;
using static PdfTextEditor.Tests.Support;

namespace PdfTextEditor.Tests;

/// <summary>The font-server stand-in, started once on a free loopback port.</summary>
public sealed class FontServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The run's SSL_CERT_FILE: the stand-in writes its certificate there. A file holding other
    /// certificates (the system's bundle) is never overwritten.
    /// </summary>
    public static string CertPath
    {
        get
        {
            string? path = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
            // Splitting on the marker yields one more part than there are certificates, so Length
            // > 2 means two or more certificates and refuses the file. A missing file or a file
            // holding one certificate passes.
            if (path == null || (File.Exists(path) && File.ReadAllText(path).Split("BEGIN CERTIFICATE").Length > 2))
                throw new InvalidOperationException("run the tests with SSL_CERT_FILE set to a file of their own (see README)");
            return path;
        }
    }

    /// <summary>
    /// The null! initializer only covers the time before InitializeAsync, which xUnit runs before
    /// the first test of the class.
    /// </summary>
    public FontServer Server { get; private set; } = null!;

    /// <summary>
    /// The four base files always come first, then the extras. File.Copy does not overwrite, so an
    /// extra that repeats one of the four names throws.
    /// </summary>
    public static string FontFolder(params string[] extra)
    {
        string dir = TempDir();
        foreach (string f in new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSerif.ttf" }.Concat(extra))
            File.Copy(Path.Combine(FontDir, f), Path.Combine(dir, f));
        return dir;
    }

    /// <summary>
    /// The key defaults to a non-empty value; passing an empty key is how the refusal test reaches
    /// the client's empty-key path.
    /// </summary>
    public static GoogleFontsClient Client(string apiUrl, string cache, string key = "k")
        => new(new AppSettings { ApiKey = key, FontCacheDir = cache, ApiUrl = apiUrl });

    public async Task InitializeAsync() => Server = await FontServer.StartAsync(FontFolder(), 0, CertPath);
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public class GoogleFontsClientTests : IClassFixture<FontServerFixture>
{
    private readonly FontServerFixture _fx;
    public GoogleFontsClientTests(FontServerFixture fx) { _fx = fx; }

    [Fact]
    public async Task Catalog_is_loaded_cached_read_back_offline_and_asked_again_with_force()
    {
        // This test starts its own server because it changes the served folder and then disposes
        // the server, which would break tests sharing the fixture.
        string folder = FontServerFixture.FontFolder(), cache = TempDir();
        FontServer own = await FontServer.StartAsync(folder, 0, FontServerFixture.CertPath);
        var gf = FontServerFixture.Client(own.ApiUrl, cache);
        Assert.True(await gf.EnsureCatalogAsync());
        Assert.True(File.Exists(Path.Combine(cache, "_catalog.json")));
        Assert.Equal(new[] { "DejaVu Sans", "DejaVu Serif" }, gf.Families());

        // After a new file is copied into the served folder, force: true makes the client ask the
        // server again, so the third family appears.
        File.Copy(Path.Combine(FontDir, "DejaVuSansMono.ttf"), Path.Combine(folder, "DejaVuSansMono.ttf"));
        Assert.True(await gf.EnsureCatalogAsync(force: true));
        Assert.Equal(new[] { "DejaVu Sans", "DejaVu Sans Mono", "DejaVu Serif" }, gf.Families());
        Assert.Equal("monospace", gf.Find("DejaVu Sans Mono")!.Category);

        // A fresh client on the same cache still gets three families once the server is gone, so
        // the saved _catalog.json is read back when the server cannot be reached.
        await own.DisposeAsync();
        var again = FontServerFixture.Client(own.ApiUrl, cache);
        Assert.True(await again.EnsureCatalogAsync());
        Assert.Equal(3, again.Families().Count);
    }

    [Fact]
    public async Task FilterByLanguage_uses_subsets_and_the_search_word()
    {
        var gf = FontServerFixture.Client(_fx.Server.ApiUrl, TempDir());
        await gf.EnsureCatalogAsync();
        Assert.Equal(new[] { "DejaVu Sans", "DejaVu Serif" }, gf.FilterByLanguage("latin").Select(f => f.Family));
        // The lower-case search word "sans" still matches "DejaVu Sans", so the word is compared
        // without regard to case.
        Assert.Equal(new[] { "DejaVu Sans" }, gf.FilterByLanguage("cyrillic", "sans").Select(f => f.Family));
        Assert.Empty(gf.FilterByLanguage("korean"));

        string cache = TempDir();
        // These catalog items carry no subsets, so the Korean and Chinese filters below can only
        // match through the family names, such as the KR and SC suffixes.
        File.WriteAllText(Path.Combine(cache, "_catalog.json"), """{"items":[{"family":"Krona One"},{"family":"Dancing Script"},{"family":"Noto Sans KR"},{"family":"Noto Sans SC"}]}""");
        var named = FontServerFixture.Client(_fx.Server.ApiUrl, cache);
        Assert.True(await named.EnsureCatalogAsync());
        Assert.Equal(new[] { "Noto Sans KR" }, named.FilterByLanguage("korean").Select(f => f.Family));
        Assert.Equal(new[] { "Noto Sans SC" }, named.FilterByLanguage("chinese").Select(f => f.Family));
    }

    [Fact]
    public async Task DownloadFamily_caches_each_variant_for_offline_use()
    {
        string cache = TempDir();
        FontServer own = await FontServer.StartAsync(FontServerFixture.FontFolder(), 0, FontServerFixture.CertPath);
        var gf = FontServerFixture.Client(own.ApiUrl, cache);
        await gf.EnsureCatalogAsync();
        var reports = new List<string>();
        // The served folder holds regular, bold and oblique files for DejaVu Sans, which gives
        // three downloads and one report per variant in that order.
        Assert.Equal((3, 0), await gf.DownloadFamilyAsync("DejaVu Sans", new SyncProgress(reports)));
        Assert.Equal(new[] { "DejaVu Sans (regular)…", "DejaVu Sans (700)…", "DejaVu Sans (italic)…" }, reports);
        foreach (string v in new[] { "regular", "700", "italic" })
            Assert.True(File.Exists(Path.Combine(cache, $"DejaVu_Sans--{v}.ttf")));
        Assert.True(gf.IsDownloaded("DejaVu Sans") && gf.IsDownloaded("DejaVu Sans", "700") && !gf.IsDownloaded("DejaVu Serif"));
        // Order() sorts the result, so the assert does not depend on the order LocalVariants
        // returns.
        Assert.Equal(new[] { "700", "italic", "regular" }, gf.LocalVariants("DejaVu Sans").Order());

        await own.DisposeAsync();
        // With the server gone, the bold bytes come from the cache unchanged, while a family that
        // was never downloaded gives null instead of an exception.
        Assert.Equal(File.ReadAllBytes(Path.Combine(FontDir, "DejaVuSans-Bold.ttf")), await gf.GetFontAsync("DejaVu Sans", "700"));
        Assert.Null(await gf.GetFontAsync("DejaVu Serif", "regular"));
    }

    [Fact]
    public async Task Prefetch_reports_only_listed_variants()
    {
        var gf = FontServerFixture.Client(_fx.Server.ApiUrl, TempDir());
        await gf.EnsureCatalogAsync();
        var reports = new List<string>();
        // The served folder has no DejaVu Serif bold file, so only the regular variant is fetched
        // and reported; the listed 700 is skipped silently.
        await gf.PrefetchAsync(new[] { ("DejaVu Serif", new[] { "regular", "700" }) }, new SyncProgress(reports));
        Assert.Equal(new[] { "DejaVu Serif regular 다운로드 중…" }, reports);
        Assert.True(gf.IsDownloaded("DejaVu Serif", "regular"));
    }

    [Fact]
    public async Task FontResolver_downloads_the_asked_weight_and_maps_pdf_names()
    {
        string cache = TempDir();
        // The client and the empty custom store share one cache folder, so the resolver can only
        // reach the font through a download.
        var resolver = new FontResolver(FontServerFixture.Client(_fx.Server.ApiUrl, cache), new CustomFontStore(cache));
        FontChoice bold = await resolver.ResolveFamilyAsync("DejaVu Sans", bold: true, italic: false, "Hello");
        Assert.Equal(("DejaVu Sans", "700"), (bold.Family, bold.Variant));
        Assert.True(bold.Program.GetFontNames().IsBold());
        // "ABCDEF+" is a PDF subset tag; after it is removed, the run-together name still has to
        // map to the spaced family "DejaVu Serif".
        FontChoice serif = await resolver.ResolveAsync("ABCDEF+DejaVuSerif", false, false, "Hello");
        Assert.Equal(("DejaVu Serif", "regular"), (serif.Family, serif.Variant));
    }

    [Fact]
    public async Task An_empty_key_is_refused()
    {
        string cache = TempDir();
        // With an empty key the catalog call returns false rather than throwing, and a resolver
        // built on such a client finds no font, so it throws with a localized message.
        var gf = FontServerFixture.Client(_fx.Server.ApiUrl, cache, key: "");
        Assert.False(await gf.EnsureCatalogAsync());
        var resolver = new FontResolver(FontServerFixture.Client(_fx.Server.ApiUrl, cache, key: ""), new CustomFontStore(cache));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveFamilyAsync("DejaVu Sans", false, false, "Hi"));
        Assert.StartsWith("사용할 수 있는 폰트를 찾지 못했습니다", ex.Message);
    }

    /// <summary>Reports on the calling thread, so the list is complete when the call returns.</summary>
    private sealed class SyncProgress : IProgress<string>
    {
        private readonly List<string> _list;
        public SyncProgress(List<string> list) { _list = list; }
        /// <summary>
        /// Progress&lt;T&gt; would post each report through the synchronization context, so the
        /// list could still be filling when the awaited call returns.
        /// </summary>
        public void Report(string value) => _list.Add(value);
    }
}

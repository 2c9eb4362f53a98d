/*
 * Checks the font side of the editor and its saved preferences. Font tests cover the custom font
 * store on disk, resolving a PDF font name to a usable family, ranking candidate families by
 * alias, category and script, and picking a catalog variant. Settings tests cover the recent-font
 * list, the tutorial flag, the language code with its fallback, and loading appsettings.json from
 * the output folder. Every font test builds its Google Fonts client through Offline, so candidates
 * come from local rules, not a live catalog.
 */
using PdfTextEditor.Fonts;
using static PdfTextEditor.Tests.Support;

namespace PdfTextEditor.Tests;

public class FontsTests
{
    /// <summary>A client whose catalog server is a closed port on this machine.</summary>
    internal static GoogleFontsClient Offline(string cache)
        => new(new AppSettings { FontCacheDir = cache, ApiKey = "k", ApiUrl = "https://127.0.0.1:9/webfonts/v1/webfonts" });

    [Fact]
    public void CustomFontStore_adds_lists_again_refuses_and_removes()
    {
        // Each check reopens the store on the same folder, which proves families are persisted
        // rather than held in memory.
        string cache = TempDir();
        var store = new CustomFontStore(cache);
        Assert.Equal("DejaVuSans", store.AddFromFile(DejaVuSans).Family);
        Assert.Equal(new[] { "DejaVuSans" }, new CustomFontStore(cache).Families);
        Assert.NotNull(new CustomFontStore(cache).GetProgram("DejaVuSans")!.GetGlyph('A'));

        string txt = Path.Combine(cache, "font.txt");
        File.WriteAllText(txt, "no font");
        // A file that is not a font is refused with an exception and does not become a family.
        Assert.Throws<InvalidOperationException>(() => store.AddFromFile(txt));

        Assert.True(store.Remove("DejaVuSans"));
        Assert.Empty(new CustomFontStore(cache).Families);
    }

    [Fact]
    public async Task FontResolver_uses_a_custom_font_under_the_pdf_name_and_throws_when_nothing_draws_the_text()
    {
        string cache = TempDir();
        var custom = new CustomFontStore(cache);
        custom.AddFromFile(DejaVuSans);
        var resolver = new FontResolver(Offline(cache), custom);
        // The subset tag before '+' does not stop the match, so the custom DejaVuSans is chosen.
        FontChoice c = await resolver.ResolveAsync("ABCDEF+DejaVuSans", false, false, "Hello");
        Assert.Equal(("DejaVuSans", "custom"), (c.Family, c.Variant));
        // Hangul text under Arial finds no usable font because the catalog is unreachable, and the
        // message is checked only by its prefix.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.ResolveAsync("Arial", false, false, "한글"));
        Assert.StartsWith("사용할 수 있는 폰트를 찾지 못했습니다", ex.Message);
    }

    [Fact]
    public void FontMapper_candidates_follow_alias_category_and_hangul()
    {
        var gf = Offline(TempDir());
        // A bold Times subset name maps first to Tinos, then to the Korean serif and sans
        // families, then to Noto Sans.
        Assert.Equal(new[] { "Tinos", "Noto Serif KR", "Noto Sans KR", "Noto Sans" }, FontMapper.Candidates("ABCDEF+TimesNewRomanPS-BoldMT", "x", gf));
        Assert.Equal("Cousine", FontMapper.Candidates("MyMonoFont", "x", gf)[0]);
        // Hangul in the sample text puts Noto Sans KR first even for Arial.
        Assert.Equal("Noto Sans KR", FontMapper.Candidates("Arial", "한글", gf)[0]);
        // The key is lowercased and the style suffix after the hyphen is dropped.
        Assert.Equal("agaramondpro", FontMapper.NormalizeKey("AGaramondPro-Bold"));
    }

    [Fact]
    public void PickVariant_prefers_the_asked_weight_and_style()
    {
        string[] all = { "regular", "italic", "700", "700italic" };
        Assert.Equal("700italic", GoogleFontsClient.PickVariant(all, true, true));
        Assert.Equal("700", GoogleFontsClient.PickVariant(all, true, false));
        Assert.Equal("italic", GoogleFontsClient.PickVariant(all, false, true));
        Assert.Equal("regular", GoogleFontsClient.PickVariant(all, false, false));
        // With no 700 variant, bold falls back to the only one there, "300"; an empty list gives
        // null.
        Assert.Equal("300", GoogleFontsClient.PickVariant(new[] { "300" }, true, false));
        Assert.Null(GoogleFontsClient.PickVariant(Array.Empty<string>(), false, false));
    }
}

/// <summary>
/// xUnit runs the tests of one collection one at a time, which matters because these tests share
/// stored preferences.
/// </summary>
[Collection("prefs")]
public class SettingsTests
{
    [Fact]
    public void Recent_fonts_language_and_tutorial_flag_are_saved()
    {
        // Preferences persist between runs, so the flag is reset before checking its default.
        AppSettings.ResetTutorialSeen();
        Assert.False(AppSettings.IsTutorialSeen());
        Assert.False(AppSettings.HasLanguagePreference());
        // Nine fonts go in newest-first with a cap of 8, so Font1 drops out. The bracketed Font5
        // lands at the front without a duplicate, and the last entry does not go to the front.
        for (int i = 1; i <= 9; i++) AppSettings.AddRecentFont("Font" + i);
        AppSettings.AddRecentFont("[내 글꼴] Font5");
        AppSettings.AddRecentFont("자동");
        var recent = AppSettings.GetRecentFonts();
        Assert.Equal(8, recent.Count);
        Assert.Equal(new[] { "Font5", "Font9", "Font8" }, recent.Take(3));
        Assert.DoesNotContain("Font1", recent);

        AppSettings.SetTutorialSeen();
        AppSettings.SetLanguage("fr");
        Assert.True(AppSettings.IsTutorialSeen());
        Assert.Equal("fr", AppSettings.GetLanguage());
        Assert.Equal("Font5", AppSettings.GetRecentFonts()[0]);
    }

    [Fact]
    public void Loc_falls_back_and_SetLanguage_checks_the_code()
    {
        // The code is lowercased, and an unknown key comes back unchanged.
        Loc.SetLanguage("EN");
        Assert.Equal("en", Loc.Lang);
        Assert.Equal("PDF Editor", Loc.T("app.name"));
        Assert.Equal("menu.zoom", Loc.T("menu.zoom"));
        int changed = 0;
        Loc.LanguageChanged += () => changed++;
        // An unsupported code falls back to "ko" and raises LanguageChanged once. Setting "ko"
        // again raises nothing, and lookups ignore key case.
        Loc.SetLanguage("de");
        Assert.Equal("ko", Loc.Lang);
        Assert.Equal("PDF 편집기", Loc.T("APP.NAME"));
        Loc.SetLanguage("ko");
        Assert.Equal(1, changed);
        Assert.Equal("ko", AppSettings.GetLanguage());
    }

    [Fact]
    public void Load_reads_the_shipped_appsettings_and_an_ApiUrl_written_into_one()
    {
        AppSettings s = AppSettings.Load();
        Assert.Equal(("", 30, "", "https://www.googleapis.com/webfonts/v1/webfonts"), (s.ApiKey, s.CatalogMaxAgeDays, s.FontCacheDir, s.ApiUrl));
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json"), shipped = File.ReadAllText(path);
        try
        {
            File.WriteAllText(path, """{ "GoogleFonts": { "ApiKey": "k", "ApiUrl": "https://127.0.0.1:8443/webfonts/v1/webfonts" } }""");
            AppSettings written = AppSettings.Load();
            Assert.Equal(("k", 30, "https://127.0.0.1:8443/webfonts/v1/webfonts"), (written.ApiKey, written.CatalogMaxAgeDays, written.ApiUrl));
        }
        finally { File.WriteAllText(path, shipped); }
    }
}

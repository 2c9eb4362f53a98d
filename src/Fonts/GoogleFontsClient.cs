/*
 * Keeps a copy of the Google Fonts catalog and of downloaded TTF files in one cache directory, so
 * fonts stay usable offline. EnsureCatalogAsync fills a dictionary of families keyed by a
 * normalized name. Lookups, language filters, variant lists and downloads read that dictionary and
 * return empty results or null while it is unloaded. Font files are named from the family and the
 * variant, so GetFontAsync, IsDownloaded, LocalVariants and PrefetchAsync agree on where a variant
 * lives.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace PdfTextEditor.Fonts;

/// <summary>
/// One catalog entry as deserialized from the API JSON; Files maps each variant name to its
/// download URL, and the initializers keep absent fields from being null.
/// </summary>
public sealed class GFont
{
    [JsonPropertyName("family")] public string Family { get; set; } = "";
    [JsonPropertyName("variants")] public List<string> Variants { get; set; } = new();
    [JsonPropertyName("subsets")] public List<string> Subsets { get; set; } = new();
    [JsonPropertyName("files")] public Dictionary<string, string> Files { get; set; } = new();
    [JsonPropertyName("category")] public string Category { get; set; } = "";
}

/// <summary>
/// Top-level shape of the catalog response, where only the items array is read.
/// </summary>
internal sealed class GFontList
{
    [JsonPropertyName("items")] public List<GFont> Items { get; set; } = new();
}

/// <summary>Google Fonts 카탈로그와 TTF를 기기에 저장해 두어 오프라인에서도 쓸 수 있게 한다.</summary>
public sealed class GoogleFontsClient
{
    /// <summary>
    /// A single client with a 60-second timeout serves both catalog and font downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly AppSettings _settings;
    private readonly string _dir;
    private readonly string _catalogPath;
    /// <summary>
    /// Stays null until some catalog parses with at least one item; CatalogLoaded reports exactly
    /// this.
    /// </summary>
    private Dictionary<string, GFont>? _byKey;
    /// <summary>
    /// Set by the first unforced EnsureCatalogAsync, so a failed load is not repeated on every
    /// call.
    /// </summary>
    private bool _attempted;

    public GoogleFontsClient(AppSettings settings)
    {
        _settings = settings;
        _dir = settings.ResolveCacheDir();
        Directory.CreateDirectory(_dir);
        _catalogPath = Path.Combine(_dir, "_catalog.json");
    }

    public bool CatalogLoaded => _byKey != null;

    /// <summary>
    /// Keeps ASCII letters, char.IsDigit digits and precomposed Hangul syllables, lowercased, so
    /// "Noto Sans KR" and "noto-sans kr" both become "notosanskr".
    /// </summary>
    public static string Key(string s)
        => new(s.Where(c => (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || char.IsDigit(c) || (c >= 0xAC00 && c <= 0xD7A3))
                .Select(char.ToLowerInvariant).ToArray());

    /// <summary>카탈로그를 불러온다. 저장본이 설정한 기간 이내면 네트워크를 쓰지 않는다.</summary>
    public async Task<bool> EnsureCatalogAsync(bool force = false)
    {
        if (_byKey != null && !force) return true;
        // After a failed attempt, later unforced calls return false even if a catalog file has
        // appeared since.
        if (_attempted && !force) return false;                    // 이번 실행에서는 한 번만 시도
        _attempted = true;

        // A stored catalog younger than CatalogMaxAgeDays is used without the network; if it fails
        // to parse, the code falls through to a download.
        if (!force && File.Exists(_catalogPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(_catalogPath) < TimeSpan.FromDays(_settings.CatalogMaxAgeDays))
            if (Load(File.ReadAllText(_catalogPath))) return true;

        try
        {
            // The API key is escaped into the query string, and sort=alpha asks for alphabetical
            // order.
            var url = $"{_settings.ApiUrl}?key={Uri.EscapeDataString(_settings.ApiKey)}&sort=alpha";
            var json = await _http.GetStringAsync(url);
            if (Load(json))
            {
                // Only JSON that parsed with items is written, so an empty or malformed response
                // never replaces the stored copy.
                await File.WriteAllTextAsync(_catalogPath, json);
                return true;
            }
        }
        catch
        {
        }
        // Network or write failures end here and reuse the stored catalog regardless of age,
        // including a copy that force skipped above.
        return File.Exists(_catalogPath) && Load(File.ReadAllText(_catalogPath)); // 오프라인이면 저장본
    }

    private bool Load(string json)
    {
        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<GFontList>(json);
            if (list == null || list.Items.Count == 0) return false;
            var map = new Dictionary<string, GFont>();
            // Two families that normalize to the same key, for example ones differing only in
            // spacing, expose just the first.
            foreach (var f in list.Items) map.TryAdd(Key(f.Family), f);   // 이미 있으면 덮어쓰지 않음
            // The map is replaced only after a full successful parse, so a failed parse keeps the
            // previous catalog.
            _byKey = map;
            return true;
        }
        catch { return false; }
    }

    public GFont? Find(string familyOrKey) => _byKey != null && _byKey.TryGetValue(Key(familyOrKey), out var f) ? f : null;

    public List<string> Families() => _byKey == null
        ? new List<string>()
        : _byKey.Values.Select(f => f.Family).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>글꼴 목록(원본 메타데이터). 카탈로그가 없으면 비어 있다. 읽기 전용으로 드러낸다.</summary>
    public IReadOnlyList<GFont> AllFonts() => _byKey == null
        ? Array.Empty<GFont>()
        : _byKey.Values.OrderBy(f => f.Family, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>언어별 무료 글꼴(Google Fonts)을 찾는다. 원본 메타데이터의 subsets(korean/japanese/chinese-*/latin/cyrillic 등)와
    /// 글꼴 이름으로 판정한다. 검색어가 있으면 이름이나 분류로 거른다. 정렬: 알파벳순.</summary>
    public List<GFont> FilterByLanguage(string languageKey, string? search = null)
    {
        IReadOnlyList<GFont> all = AllFonts();
        // Unknown language keys return every font. The name tests catch families whose subsets
        // lack the script: KR, SC, TC and CN match case-sensitively, while JP ignores case.
        IEnumerable<GFont> q = languageKey.ToLowerInvariant() switch
        {
            "korean" or "ko"
                => all.Where(f => f.Subsets.Contains("korean", StringComparer.OrdinalIgnoreCase)
                    || f.Family.Contains("KR", StringComparison.Ordinal) || f.Family.StartsWith("Nanum", StringComparison.OrdinalIgnoreCase) || f.Family.StartsWith("Gowun", StringComparison.OrdinalIgnoreCase)),
            "ja" or "japanese"
                => all.Where(f => f.Subsets.Contains("japanese", StringComparer.OrdinalIgnoreCase)
                    || f.Family.Contains("JP", StringComparison.OrdinalIgnoreCase)),
            "zh" or "chinese" or "chinese-simplified"
                => all.Where(f => f.Subsets.Any(s => s.Contains("chinese", StringComparison.OrdinalIgnoreCase))
                    || f.Family.Contains("SC", StringComparison.Ordinal) || f.Family.Contains("TC", StringComparison.Ordinal) || f.Family.Contains("CN", StringComparison.Ordinal)),
            "latin"
                => all.Where(f => f.Subsets.Contains("latin", StringComparer.OrdinalIgnoreCase) || f.Subsets.Count == 0),
            "cyrillic"
                => all.Where(f => f.Subsets.Contains("cyrillic", StringComparer.OrdinalIgnoreCase)),
            "arabic"
                => all.Where(f => f.Subsets.Contains("arabic", StringComparer.OrdinalIgnoreCase)),
            "thai"
                => all.Where(f => f.Subsets.Contains("thai", StringComparer.OrdinalIgnoreCase)),
            "hindi" or "devanagari"
                => all.Where(f => f.Subsets.Contains("devanagari", StringComparer.OrdinalIgnoreCase)),
            "hebrew"
                => all.Where(f => f.Subsets.Contains("hebrew", StringComparer.OrdinalIgnoreCase)),
            _ => all
        };
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // The trimmed search text matches either the family name or the category, ignoring
            // case.
            q = q.Where(f => f.Family.Contains(s, StringComparison.OrdinalIgnoreCase)
                || f.Category.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        return q.OrderBy(f => f.Family, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>글꼴이 이미 저장돼 있는가. variant를 주면 그 두께파일, 아니면 어떤 variant든 갖고 있는가.</summary>
    public bool IsDownloaded(string family, string? variant = null)
    {
        if (variant is not null) return File.Exists(PathFor(family, variant));
        // This uses the same sanitizing as PathFor, so "Noto Sans" matches any "Noto_Sans--*.ttf"
        // file.
        var key = new string(family.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return Directory.GetFiles(_dir, key + "--*.ttf").Length > 0;
    }

    /// <summary>글꼴의 주요 variant를 내려받고 성공/실패 수를 돌려준다. 진행 보고: "이름 (variant)".</summary>
    public async Task<(int ok, int fail)> DownloadFamilyAsync(string family, IProgress<string>? progress = null)
    {
        var gf = Find(family);
        // An unknown family counts as one failure with nothing downloaded.
        if (gf == null) return (0, 1);
        int ok = 0, fail = 0;
        var priority = new[] { "regular", "700", "italic", "700italic", "400", "500", "600", "800" };
        // Only variants the catalog offers are kept, in priority order; "regular" and "400" are
        // both fetched when both exist.
        var order = priority.Where(v => gf.Files.ContainsKey(v)).Distinct().ToList();
        // Falls back to the first four variants in the dictionary's enumeration order.
        if (order.Count == 0) order = gf.Files.Keys.Take(4).ToList();   // 우선 목록에 없으면 처음 네 개
        foreach (var v in order)
        {
            progress?.Report($"{family} ({v})…");
            // 오프라인이면 null이 나온다(예외 대신) — 실패 수에 포함시킨다.
            if (await GetFontAsync(family, v) is not null) ok++; else fail++;
        }
        return (ok, fail);
    }

    /// <summary>Google Fonts에서 한국어를 지원하는 글꼴인지. 카탈로그가 없으면 이름으로 추정한다.</summary>
    public bool SupportsKorean(string family)
    {
        var f = Find(family);
        // Unlike FilterByLanguage, this comparison and the Nanum/Gowun checks below are case-sensitive.
        if (f != null) return f.Subsets.Contains("korean");
        // Without a catalog entry the name decides; "Noto Sans KR" gives true and "Noto Sans"
        // gives false.
        return family.Contains("KR") || family.StartsWith("Nanum") || family.StartsWith("Gowun");
    }

    public string CacheDirectory => _dir;

    private string PathFor(string family, string variant)
    {
        var key = new string(family.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        // For example, family "Noto Sans KR" with variant "700" maps to "Noto_Sans_KR--700.ttf" in
        // the cache directory.
        return Path.Combine(_dir, key + "--" + variant + ".ttf");
    }

    /// <summary>기기에 저장돼 있는 이 글꼴의 variant 목록.</summary>
    public IReadOnlyCollection<string> LocalVariants(string family)
    {
        var key = new string(family.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        // Takes the text after the first "--", so "Noto_Sans_KR--700italic" yields "700italic".
        return Directory.GetFiles(_dir, key + "--*.ttf").Select(p => Path.GetFileNameWithoutExtension(p)).Select(n => n[(n.IndexOf("--", StringComparison.Ordinal) + 2)..]).ToList();
    }

    /// <summary>글꼴이 제공하는 두께 목록. 알 수 없으면 이미 저장된 파일로 추정한다.</summary>
    public IReadOnlyCollection<string> Variants(string family)
    {
        var gf = Find(family);
        // Catalog variants win when present; otherwise stored file names are used, which lets
        // PickVariant choose offline.
        if (gf is { Variants.Count: > 0 }) return gf.Variants;
        return LocalVariants(family);
    }

    /// <summary>굵게/기울임가 맞는 글꼴 variant를 고른다. 이름 규칙은 Google Fonts API가 정한다(예: "700italic", "italic").</summary>
    public static string? PickVariant(IReadOnlyCollection<string> v, bool bold, bool italic)
    {
        if (v.Count == 0) return null;
        // With bold and italic and variants {regular, italic, 700}, "italic" is returned because
        // 700italic and 600italic are absent; if nothing matches, the first listed variant is
        // used.
        string[] preference = (bold, italic) switch
        {
            (true, true)   => new[] { "700italic", "600italic", "italic", "700", "regular" },
            (true, false)  => new[] { "700", "600", "800", "regular" },
            (false, true)  => new[] { "italic", "regular" },
            _              => new[] { "regular", "400", "500" }
        };
        foreach (var want in preference)
            if (v.Contains(want)) return want;
        return v.First();
    }

    /// <summary>TTF 바이트를 가져온다. 저장돼 있으면 바로 쓰고, 없으면 받아서 저장한다. 오프라인이면 null.</summary>
    public async Task<byte[]?> GetFontAsync(string family, string variant)
    {
        var path = PathFor(family, variant);
        // A stored file is returned without needing the catalog.
        if (File.Exists(path)) return await File.ReadAllBytesAsync(path);

        var gf = Find(family);
        // A family or variant missing from the catalog yields null, which callers treat like being
        // offline.
        if (gf == null || !gf.Files.TryGetValue(variant, out var url)) return null;
        try
        {
            var bytes = await _http.GetByteArrayAsync(url.Replace("http://", "https://"));   // 카탈로그의 URL은 http일 수 있다.
            // Writing to a ".part" file and then moving it ensures a failed write never leaves a
            // truncated file at the final path, where File.Exists would accept it.
            var tmp = path + ".part";
            await File.WriteAllBytesAsync(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
            return bytes;
        }
        catch { return null; }
    }

    /// <summary>필요한 글꼴을 미리 받아 둔다.</summary>
    public async Task PrefetchAsync(IEnumerable<(string family, string[] variants)> set, IProgress<string> progress)
    {
        foreach (var (family, variants) in set)
        foreach (var v in variants)
        {
            // Variants the catalog does not list are skipped silently, and GetFontAsync reads
            // stored files without downloading them.
            if (Find(family)?.Files.ContainsKey(v) != true) continue;
            progress.Report(File.Exists(PathFor(family, v)) ? $"{family} {v}: 이미 저장됨" : $"{family} {v} 다운로드 중…");
            await GetFontAsync(family, v);
        }
    }
}

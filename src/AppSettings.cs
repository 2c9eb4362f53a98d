/*
 * Holds Google Fonts settings that it reads from appsettings.json next to the executable. It also
 * reads and writes a per-user prefs.json under local application data, which holds the tutorial
 * flag, UI language and recent fonts. Every preference setter goes through WritePrefs. WritePrefs
 * reads the existing file, overlays the new keys and rewrites the whole file, so setters never
 * erase each other's keys. The preference readers swallow I/O and parse errors and fall back to
 * defaults, while Load lets such errors propagate.
 */
using System.IO;
using System.Text.Json;

namespace PdfTextEditor;

public sealed class AppSettings
{
    public string ApiKey { get; init; } = "";
    public int CatalogMaxAgeDays { get; init; } = 30;
    public string FontCacheDir { get; init; } = "";
    public string ApiUrl { get; init; } = "https://www.googleapis.com/webfonts/v1/webfonts";

    /// <summary>
    /// A missing file or a missing GoogleFonts section gives all defaults. Inside the section, an
    /// absent key keeps its default, but a present key of the wrong JSON type makes GetString or
    /// GetInt32 throw out of Load.
    /// </summary>
    public static AppSettings Load()
    {
        var dir = AppContext.BaseDirectory;
        var jsonPath = Path.Combine(dir, "appsettings.json");
        if (!File.Exists(jsonPath))
            return new AppSettings();
        using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        if (!doc.RootElement.TryGetProperty("GoogleFonts", out var gf))
            return new AppSettings();
        return new AppSettings
        {
            ApiKey = gf.TryGetProperty("ApiKey", out var k) ? k.GetString() ?? "" : "",
            CatalogMaxAgeDays = gf.TryGetProperty("CatalogMaxAgeDays", out var d) ? d.GetInt32() : 30,
            FontCacheDir = gf.TryGetProperty("CacheDir", out var cd) ? cd.GetString() ?? "" : "",
            ApiUrl = gf.TryGetProperty("ApiUrl", out var u) ? u.GetString() ?? "" : "https://www.googleapis.com/webfonts/v1/webfonts"
        };
    }

    /// <summary>
    /// A non-blank configured CacheDir wins. Otherwise the cache goes under the user's local
    /// application data, as in %LOCALAPPDATA%\PdfTextEditor\fonts. The directory is not created
    /// here.
    /// </summary>
    public string ResolveCacheDir()
    {
        if (!string.IsNullOrWhiteSpace(FontCacheDir))
            return FontCacheDir;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "PdfTextEditor", "fonts");
    }

    // ---- 사용자 기본설정 파일 (최근 사용 글꼴, 처음 실행 튜토리얼) ----
    private static string PrefPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PdfTextEditor", "prefs.json");

    /// <summary>
    /// Upper bound on stored recent fonts; AddRecentFont cuts the list to this many.
    /// </summary>
    private const int RecentMax = 8;

    /// <summary>
    /// Returns a document the caller must dispose. A missing file, an unreadable file or invalid
    /// JSON all give null.
    /// </summary>
    private static JsonDocument? ReadPrefs()
    {
        try { return File.Exists(PrefPath) ? JsonDocument.Parse(File.ReadAllText(PrefPath)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Read-merge-write: existing top-level keys are copied into a dictionary, the keys in data
    /// overwrite them, and the whole object is serialized back indented. Any failure, such as an
    /// unwritable folder, is silently dropped.
    /// </summary>
    private static void WritePrefs(Dictionary<string, object?> data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!);
            var all = new Dictionary<string, object?>();
            using (var doc = ReadPrefs())
            {
                if (doc != null)
                {
                    // Values are rebuilt by kind. Booleans stay booleans and arrays become string
                    // lists. Anything else is kept as its raw JSON text with the quotes trimmed,
                    // so a stored "ko" is written back as ko.
                    foreach (var p in doc.RootElement.EnumerateObject())
                        all[p.Name] = p.Value.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Array => p.Value.EnumerateArray().Select(x => x.GetString() ?? "").ToList(),
                            _ => p.Value.GetRawText().Trim('"')
                        };
                }
            }
            // Applied after the copy so the caller's values win over the stored ones.
            foreach (var kv in data) all[kv.Key] = kv.Value;
            File.WriteAllText(PrefPath,
                JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static bool IsTutorialSeen()
    {
        try
        {
            using var doc = ReadPrefs();
            // A TutorialSeen value that is not a JSON boolean makes GetBoolean throw, and that is
            // reported as not seen.
            return doc != null && doc.RootElement.TryGetProperty("TutorialSeen", out var e) && e.GetBoolean();
        }
        catch { return false; }
    }

    public static void SetTutorialSeen() =>
        WritePrefs(new Dictionary<string, object?> { ["TutorialSeen"] = true });

    /// <summary>다음에 실행할 때 튜토리얼을 다시 띄웁니다.</summary>
    public static void ResetTutorialSeen()
    {
        // Only the tutorial flag is cleared; the language and recent fonts stay.
        WritePrefs(new Dictionary<string, object?> { ["TutorialSeen"] = false });
    }

    /// <summary>최근 사용한 글꼴 (최신순)</summary>
    public static List<string> GetRecentFonts()
    {
        try
        {
            using var doc = ReadPrefs();
            // The stored order is newest first. Empty entries are dropped, and a missing or
            // non-array key gives an empty list.
            if (doc != null && doc.RootElement.TryGetProperty("RecentFonts", out var arr) &&
                arr.ValueKind == JsonValueKind.Array)
                return arr.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToList();
        }
        catch { }
        return new();
    }

    public static bool HasLanguagePreference()
    {
        try
        {
            using var doc = ReadPrefs();
            // True only for a non-blank string value; unlike GetLanguage, it does not check that
            // the code is supported.
            return doc != null && doc.RootElement.TryGetProperty("Language", out var e) && e.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(e.GetString());
        }
        catch { return false; }
    }

    public static string GetLanguage()
    {
        try
        {
            using var doc = ReadPrefs();
            if (doc != null && doc.RootElement.TryGetProperty("Language", out var e))
            {
                var v = e.GetString() ?? "ko";
                // Only these four codes are accepted. Anything else, such as "de", a missing key
                // or a non-string value, falls back to ko.
                if (v is "ko" or "en" or "es" or "fr") return v;
            }
        }
        catch { }
        return "ko";
    }

    /// <summary>
    /// Stores the code as given without checking it, and null becomes ko; GetLanguage later filters
    /// out unsupported codes.
    /// </summary>
    public static void SetLanguage(string lang) =>
        WritePrefs(new Dictionary<string, object?> { ["Language"] = lang ?? "ko" });

    /// <summary>글꼴을 고른 적이 있으면 맨 앞에 올립니다 (가져온 글꼴 표시 '[내 글꼴] ' 제거)</summary>
    public static void AddRecentFont(string family)
    {
        // Blank names and the placeholder name checked here are never recorded.
        if (string.IsNullOrWhiteSpace(family) || family == "자동") return;
        if (family.StartsWith("[내 글꼴] "))
            family = family["[내 글꼴] ".Length..];
        family = family.Trim();
        if (family.Length == 0) return;
        var list = GetRecentFonts();
        // Duplicates are removed case-insensitively before the name is put at the front, so
        // [Arial, Roboto, Inter] plus "roboto" becomes [roboto, Arial, Inter]. Once the list
        // passes eight entries, the oldest are cut off.
        list.RemoveAll(s => string.Equals(s, family, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, family);
        if (list.Count > RecentMax) list = list.Take(RecentMax).ToList();
        WritePrefs(new Dictionary<string, object?> { ["RecentFonts"] = list });
    }
}

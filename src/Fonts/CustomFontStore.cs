/*
 * Keeps a lasting store of font files that the user imports. Each import is copied into a "custom"
 * folder under the given cache root. It is recorded in a dictionary keyed by family name, ignoring
 * case, and the dictionary is written to _index.json after every add or remove. The constructor
 * creates the folder and reloads the index, so entries survive a restart. Find, GetBytes and
 * GetProgram all resolve a family through that same dictionary. GetProgram re-parses the stored
 * bytes with iText on every call, so callers can measure glyph widths.
 */
using System.IO;
using iText.IO.Font;

namespace PdfTextEditor.Fonts;

/// <summary>
/// 사용자가 직접 가져온 폰트 저장소.
/// 캐시 폴더 아래 custom 폴더에 파일과 목록(_index.json)이 저장되며,
/// 다시 시작해도 사라지지 않습니다.
/// </summary>
public sealed class CustomFontStore
{
    private readonly string _dir;
    private readonly string _indexPath;
    /// <summary>
    /// Keys ignore case, so importing "MyFont" after "myfont" replaces the earlier entry instead of
    /// adding a second one.
    /// </summary>
    private readonly Dictionary<string, CustomFontEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The folder must exist before Load runs and before any later copy or index write.
    /// </summary>
    public CustomFontStore(string cacheRoot)
    {
        _dir = Path.Combine(cacheRoot, "custom");
        Directory.CreateDirectory(_dir);
        _indexPath = Path.Combine(_dir, "_index.json");
        Load();
    }

    /// <summary>
    /// Builds a new sorted list on every access, so callers never hold a live view of the
    /// dictionary.
    /// </summary>
    public IReadOnlyList<CustomFontEntry> All => _entries.Values.OrderBy(e => e.Family, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>글꼴 목록 선택기에 표시할 이름들.</summary>
    public IEnumerable<string> Families => All.Select(e => e.Family).Distinct(StringComparer.OrdinalIgnoreCase);

    public CustomFontEntry? Find(string family) => _entries.TryGetValue(family, out var e) ? e : null;

    public bool Contains(string family) => _entries.ContainsKey(family);

    /// <summary>파일에서 폰트를 복사해 저장소에 추가하고 항목을 반환합니다.</summary>
    public CustomFontEntry AddFromFile(string sourcePath)
    {
        // A missing source fails before anything is parsed or copied.
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("폰트 파일이 없습니다.", sourcePath);
        // The extension is lower-cased before the check, so "Font.TTF" is accepted and its stored
        // copy ends in ".ttf".
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (ext is not (".ttf" or ".otf" or ".ttc"))
            throw new InvalidOperationException("TTF, OTF, TTC 파일만 추가할 수 있습니다.");

        string family;
        try
        {
            // The family name is read from the font itself. Any exception while reading or parsing
            // drops to the catch, which falls back to the file name without its extension.
            var program = FontProgramFactory.CreateFont(File.ReadAllBytes(sourcePath), embedded: true);
            family = program.GetFontNames()?.GetFontName() ?? Path.GetFileNameWithoutExtension(sourcePath);
            // Strips a six-character subset prefix, e.g. "ABCDEF+MyFont" becomes "MyFont". This is
            // the same rule as FontMapper.Display.
            if (family.Length > 7 && family[6] == '+') family = family[7..];
        }
        catch
        {
            family = Path.GetFileNameWithoutExtension(sourcePath);
        }
        family = family.Trim();
        // A name that trims to nothing falls back to the file name, so the dictionary key is never
        // blank.
        if (string.IsNullOrWhiteSpace(family)) family = Path.GetFileNameWithoutExtension(sourcePath);

        // The stored file is named after the sanitized family. When another family's name
        // sanitizes alike, a numbered name keeps the two files apart.
        var fileName = Sanitize(family) + ext;
        var dest = Path.Combine(_dir, fileName);
        // The loop only skips paths owned by a different family. Example: "My Font" is stored as
        // My_Font.ttf, and family "My_Font" is imported. The path is taken, so it tries
        // My_Font-2.ttf, then -3, and so on. Re-importing the same family reuses its own path.
        for (int n = 2; _entries.Values.Any(e => e.Path.Equals(dest, StringComparison.OrdinalIgnoreCase) && !e.Family.Equals(family, StringComparison.OrdinalIgnoreCase)); n++)
            dest = Path.Combine(_dir, Sanitize(family) + "-" + n + ext);
        // With overwrite set, a re-import of a family replaces its earlier copy in place.
        File.Copy(sourcePath, dest, overwrite: true);

        var entry = new CustomFontEntry(family, dest, ext);
        _entries[family] = entry;
        // Saving after every change keeps the index file in step with the dictionary.
        Save();
        return entry;
    }

    public bool Remove(string family)
    {
        if (!_entries.TryGetValue(family, out var entry)) return false;
        try
        {
            // A failed delete is ignored. The entry is still dropped and the index rewritten, so
            // the family disappears from the store either way.
            if (File.Exists(entry.Path)) File.Delete(entry.Path);
        }
        catch { }
        _entries.Remove(family);
        Save();
        return true;
    }

    /// <summary>저장된 폰트 파일의 원본 바이트.</summary>
    public byte[]? GetBytes(string family)
    {
        // Returns null both for an unknown family and for an entry whose file has gone missing
        // since loading.
        if (!_entries.TryGetValue(family, out var e) || !File.Exists(e.Path)) return null;
        return File.ReadAllBytes(e.Path);
    }

    /// <summary>저장된 폰트로 글리프 폭 계산이 가능한 프로그램을 만듭니다.</summary>
    public FontProgram? GetProgram(string family)
    {
        var bytes = GetBytes(family);
        if (bytes == null) return null;
        // Unparseable bytes give null instead of an exception, the same as an unknown family.
        try { return FontProgramFactory.CreateFont(bytes, embedded: true); } catch { return null; }
    }

    private void Load()
    {
        // Clearing first means a missing, empty or malformed index leaves an empty store, since
        // parse errors are swallowed below.
        _entries.Clear();
        if (!File.Exists(_indexPath)) return;
        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<CustomFontEntry>>(File.ReadAllText(_indexPath));
            if (list == null) return;
            // Entries whose font file no longer exists are skipped, and they vanish from disk at
            // the next Save.
            foreach (var e in list)
                if (File.Exists(e.Path)) _entries[e.Family] = e;
        }
        catch { }
    }

    private void Save()
    {
        var json = System.Text.Json.JsonSerializer.Serialize(_entries.Values.ToList(),
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // The whole index is rewritten each time rather than appended to.
        File.WriteAllText(_indexPath, json);
    }

    /// <summary>
    /// Letters (including Hangul), digits, '-' and '_' are kept and every other character becomes
    /// '_', e.g. "Noto Sans KR" becomes "Noto_Sans_KR".
    /// </summary>
    private static string Sanitize(string s)
        => new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
}

/// <summary>
/// The public parameterless constructor and setters let System.Text.Json rebuild entries from
/// _index.json.
/// </summary>
public sealed class CustomFontEntry
{
    public string Family { get; set; } = "";
    public string Path { get; set; } = "";
    public string Extension { get; set; } = "";

    public CustomFontEntry() { }
    public CustomFontEntry(string family, string path, string ext)
    {
        Family = family; Path = path; Extension = ext;
    }
}

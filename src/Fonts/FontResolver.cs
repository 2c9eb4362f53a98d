/*
 * Chooses a font program for a piece of text. A user-added font that matches the PDF's font name
 * is tried first; otherwise the first candidate family whose loaded program has a glyph for every
 * checked character wins. Both public entry points ask the Google Fonts client for its catalog and
 * then pass an ordered family list to PickAsync. PickAsync reads stored TTF bytes or downloads
 * them, parses them with iText, and caches each parsed program in a dictionary shared across
 * calls. If no candidate can draw the text, it throws instead of returning a partial fallback.
 */
using iText.IO.Font;

namespace PdfTextEditor.Fonts;

/// <summary>텍스트를 그릴 글꼴 이름, 고른 variant, 불러온 글꼴 프로그램.</summary>
public sealed record FontChoice(string Family, string Variant, FontProgram Program);

public sealed class FontResolver
{
    private readonly GoogleFontsClient _gf;
    private readonly CustomFontStore _custom;
    /// <summary>
    /// Parsed programs keyed "family|variant", or "family|custom" for user fonts, so each font is
    /// parsed at most once per resolver.
    /// </summary>
    private readonly Dictionary<string, FontProgram> _programs = new();

    public FontResolver(GoogleFontsClient gf, CustomFontStore custom)
    {
        _gf = gf;
        _custom = custom;
    }

    public CustomFontStore Custom => _custom;

    /// <summary>PDF의 본래 글꼴에 가장 가까운 글꼴을 고르되 텍스트를 모두 그릴 수 있는 곳으로 폴백한다.</summary>
    public async Task<FontChoice> ResolveAsync(string baseFont, bool bold, bool italic, string text)
    {
        // The catalog result is not checked, because PickAsync can still work from stored files
        // through the client's local-variant fallback.
        await _gf.EnsureCatalogAsync();

        // 1) 사용자가 추가한 글꼴이 원본 이름이나 표시 이름과 맞으면 그것을 쓴다.
        if (_custom.Contains(baseFont) || _custom.Contains(FontMapper.Display(baseFont)))
        {
            // When both forms are registered, the exact PDF name takes precedence over its display
            // form.
            var name = _custom.Contains(baseFont) ? baseFont : FontMapper.Display(baseFont);
            var p = _custom.GetProgram(name);
            // A user font that lacks a glyph does not end resolution; the mapped candidates are
            // tried next.
            if (p != null && Covers(p, text)) return new FontChoice(name, "custom", p);
        }

        return await PickAsync(FontMapper.Candidates(baseFont, text, _gf), bold, italic, text);
    }

    /// <summary>사용자가 UI에서 고른 글꼴로 강제 그린다(편집기의 글꼴/굵게/기울임).</summary>
    public async Task<FontChoice> ResolveFamilyAsync(string family, bool bold, bool italic, string text)
    {
        await _gf.EnsureCatalogAsync();
        var ordered = new List<string>();
        if (!string.IsNullOrWhiteSpace(family)) ordered.Add(family);
        ordered.AddRange(_custom.Families);
        ordered.AddRange(FontMapper.Candidates("Arial", text, _gf));
        // Order is the requested family, then every user font, then the Arial candidates; Distinct
        // keeps the first occurrence ignoring case, so the requested family stays first.
        return await PickAsync(ordered.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), bold, italic, text);
    }

    private async Task<FontChoice> PickAsync(IEnumerable<string> families, bool bold, bool italic, string text)
    {
        foreach (var family in families)
        {
            if (_custom.Contains(family))
            {
                var p = GetOrLoadCustom(family);
                if (p is not null && Covers(p, text)) return new FontChoice(family, "custom", p);
                // A user font that fails to load or lacks glyphs is never retried as a Google
                // family of the same name.
                continue;
            }

            var variant = GoogleFontsClient.PickVariant(_gf.Variants(family), bold, italic);
            if (variant is null) continue;

            var key = family + "|" + variant;
            if (!_programs.TryGetValue(key, out var prog))
            {
                var bytes = await _gf.GetFontAsync(family, variant);
                if (bytes == null) continue;                       // 오프라인이면 다음 후보로
                try { prog = FontProgramFactory.CreateFont(bytes, true); }
                catch { continue; }                                // 읽을 수 없는 글꼴이면 건너뛴다
                _programs[key] = prog;
            }
            // A program that cannot draw this text stays cached for later texts, and the loop
            // moves on to the next family.
            if (Covers(prog, text)) return new FontChoice(family, variant, prog);
        }
        // 모든 후보가 실패하면 명확한 메시지로 알린다.
        throw new InvalidOperationException(
            "사용할 수 있는 폰트를 찾지 못했습니다. 오프라인이거나 필요한 폰트가 저장돼 있지 않을 수 있습니다. " +
            "‘글꼴 관리’에서 다운로드하거나 사용자 글꼴을 추가해 주세요.");
    }

    private FontProgram? GetOrLoadCustom(string family)
    {
        var key = family + "|custom";
        // Null results are not cached, so a missing user font is looked up again on each call.
        if (_programs.TryGetValue(key, out var p)) return p;
        p = _custom.GetProgram(family);
        if (p is not null) _programs[key] = p;
        return p;
    }

    /// <summary>제어문자(U+0020 미만)와 줄바꿈 없는 공백(U+00A0)은 검사하지 않는다.</summary>
    private static bool Covers(FontProgram p, string text)
    {
        foreach (var r in text.EnumerateRunes())
        {
            // For "A\tB" the tab is skipped and only A and B need glyphs. Runes check a surrogate
            // pair as one code point, and empty text is covered by any font.
            if (r.Value < 0x20 || r.Value == 0xA0) continue;
            if (p.GetGlyph(r.Value) is null) return false;
        }
        return true;
    }
}

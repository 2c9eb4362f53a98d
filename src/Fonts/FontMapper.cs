/*
 * Turns a font name recorded in a PDF into an ordered list of substitute families. NormalizeKey
 * strips a subset prefix and then style and weight suffixes, repeating until none are left, to get
 * a family key. Candidates tries that key against the GoogleFontsClient catalogue and then against
 * the alias Table, using an exact match or else the longest key the name starts with. It then
 * appends defaults chosen by keyword category, plus fixed fallbacks. Duplicates are removed,
 * keeping first positions. For text with Hangul, kana or CJK ideographs, Korean-capable families
 * move to the front. PrefetchSet covers every default and fallback family except Nanum Gothic
 * Coding, plus Carlito, Caladea and Gelasio.
 */
using System.Text.RegularExpressions;

namespace PdfTextEditor.Fonts;

/// <summary>
/// PDF에 기록된 폰트 이름(예: ABCDEF+Times-Roman, AGaramondPro-Bold, Cambria)을
/// Google Fonts의 대응 폰트로 번역합니다.
/// </summary>
public static class FontMapper
{
    /// <summary>정확히(PostScript 이름 정규화 후) 일치하는 상업/시스템 폰트 매핑.</summary>
    private static readonly Dictionary<string, string> Table = new()
    {
        ["arial"] = "Arimo", ["helvetica"] = "Arimo", ["helveticaneue"] = "Arimo",
        ["nimbussans"] = "Arimo", ["liberationsans"] = "Arimo", ["microsoftsansserif"] = "Arimo",
        ["times"] = "Tinos", ["timesroman"] = "Tinos", ["timesnewroman"] = "Tinos",
        ["liberationserif"] = "Tinos",
        ["courier"] = "Cousine", ["couriernew"] = "Cousine", ["lucidaconsole"] = "Cousine",
        ["liberationmono"] = "Cousine",
        ["calibri"] = "Carlito", ["cambria"] = "Caladea", ["georgia"] = "Gelasio",
        ["verdana"] = "Noto Sans", ["tahoma"] = "Noto Sans", ["segoeui"] = "Noto Sans",
        ["trebuchetms"] = "Fira Sans", ["consolas"] = "Inconsolata",
        ["centurygothic"] = "Questrial", ["gillsans"] = "Lato", ["futura"] = "Jost",
        ["garamond"] = "EB Garamond", ["palatino"] = "Crimson Text", ["palatinolinotype"] = "Crimson Text",
        ["bookantiqua"] = "Crimson Text", ["baskerville"] = "Libre Baskerville",
        ["bodoni"] = "Libre Bodoni", ["didot"] = "Playfair Display", ["optima"] = "Marcellus",
        ["avenir"] = "Nunito Sans", ["avenirnext"] = "Nunito Sans", ["frutiger"] = "Source Sans 3",
        ["myriad"] = "Source Sans 3", ["myriadpro"] = "Source Sans 3", ["univers"] = "Inter",
        ["franklingothic"] = "Libre Franklin", ["impact"] = "Anton", ["comicsansms"] = "Comic Neue",
        ["sfpro"] = "Inter", ["sanfrancisco"] = "Inter",
        // 한글 시스템 폰트
        ["malgungothic"] = "Noto Sans KR", ["applesdgothicneo"] = "Noto Sans KR",
        ["dotum"] = "Noto Sans KR", ["dotumche"] = "Noto Sans KR",
        ["gulim"] = "Noto Sans KR", ["gulimche"] = "Noto Sans KR",
        ["batang"] = "Noto Serif KR", ["batangche"] = "Noto Serif KR",
        ["gungsuh"] = "Noto Serif KR", ["gungsuhche"] = "Noto Serif KR",
        ["hcrbatang"] = "Noto Serif KR", ["hcrdotum"] = "Noto Sans KR",
        ["맑은고딕"] = "Noto Sans KR", ["바탕"] = "Noto Serif KR", ["바탕체"] = "Noto Serif KR",
        ["돋움"] = "Noto Sans KR", ["돋움체"] = "Noto Sans KR", ["굴림"] = "Noto Sans KR",
        ["굴림체"] = "Noto Sans KR", ["궁서"] = "Noto Serif KR", ["궁서체"] = "Noto Serif KR",
        ["함초롬바탕"] = "Noto Serif KR", ["함초롬돋움"] = "Noto Sans KR",
    };

    /// <summary>족 키에서 떼어낼 스타일·가중치 접미.</summary>
    private static readonly string[] StyleSuffix =
    [
        "bolditalic", "boldoblique", "semibold", "extrabold", "bold", "italic", "oblique",
        "regular", "medium", "light", "black", "heavy", "condensed", "narrow", "psmt", "mt", "ps"
    ];

    /// <summary>서브셋 접두를 뗍니다. "ABCDEF+Times-Roman" → "Times-Roman"</summary>
    public static string Display(string baseFont)
    {
        // Only the '+' at index 6 is checked, so any six characters before it are cut. The Length
        // > 7 guard keeps a bare "ABCDEF+" unchanged.
        return baseFont.Length > 7 && baseFont[6] == '+' ? baseFont[7..] : baseFont;
    }

    /// <summary>스타일·가중치 접미를 떼어낸 소문자 족(family) 키.
    /// "AGaramondPro-Bold" → "agaramondpro", "TimesNewRomanPSMT" → "timesnewroman"</summary>
    public static string NormalizeKey(string baseFont)
    {
        var key = GoogleFontsClient.Key(Display(baseFont));
        // 한 번 제거되면 다시 제거될 수 있으므로(예 "…-BoldMT")
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var suf in StyleSuffix)
            {
                // A suffix is removed only if at least three characters remain, e.g. a key of just
                // "bold" survives. Within one pass the shortened key is tested against the later
                // suffixes. The outer loop repeats until a pass removes nothing: "arialboldmt"
                // loses "mt" in the first pass (its "bold" check came earlier and failed) and
                // "bold" in the second, giving "arial".
                if (key.Length > suf.Length + 2 && key.EndsWith(suf))
                {
                    key = key[..^suf.Length];
                    changed = true;
                }
            }
        }
        return key;
    }

    /// <summary>족 이름에서 세리프/산세리프/모노 분위기를 추정(대체 폰트 선호용).</summary>
    private static string Category(string key)
    {
        // Mono patterns are tested first, so they win over serif words. A key containing "sans" is
        // never serif, so one holding both "sans" and "serif" counts as sans.
        if (Regex.IsMatch(key, "mono|courier|consol|code|typewriter|cousine|굴림체|돋움체")) return "mono";
        if (!key.Contains("sans") && Regex.IsMatch(key, "serif|times|roman|garamond|palatino|georgia|batang|myeongjo|bookman|cambria|minion|baskerville|didot|bodoni|명조|바탕|궁서"))
            return "serif";
        return "sans";
    }

    /// <summary>
    /// The ranges are Hangul Jamo, Hangul Compatibility Jamo, Hangul Syllables, CJK Unified
    /// Ideographs, and Hiragana plus Katakana.
    /// </summary>
    private static bool HasCjk(string text)
        => text.Any(c => (c >= 0x1100 && c <= 0x11FF) || (c >= 0x3130 && c <= 0x318F)
                      || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0x4E00 && c <= 0x9FFF)
                      || (c >= 0x3040 && c <= 0x30FF));

    /// <summary>원본 폰트에 대한 대체 후보(우선순위 순).</summary>
    public static List<string> Candidates(string baseFont, string text, GoogleFontsClient gf)
    {
        var key = NormalizeKey(baseFont);
        var list = new List<string>();

        // 1) Google Fonts에 같은 족이 있으면 그대로
        var direct = gf.Find(key);
        // A family that exists under the same key in the Google catalogue is ranked ahead of every
        // alias and default.
        if (direct != null) list.Add(direct.Family);

        // 2) 별칭 표 (정확 일치 → 표 키가 더 긴 조각 순으로 검색)
        if (Table.TryGetValue(key, out var t)) list.Add(t);
        else
        {
            // With no exact hit, any table key of four or more characters that starts the key
            // qualifies, and the longest wins. "helveticaneuelt" matches both "helvetica" and
            // "helveticaneue"; the longer one is taken, and both map to Arimo.
            var match = Table
                .Where(kv => kv.Key.Length >= 4 && key.StartsWith(kv.Key))
                .OrderByDescending(kv => kv.Key.Length)
                .FirstOrDefault();
            // When nothing matches, FirstOrDefault yields a default pair whose Key is null, so
            // nothing is added.
            if (match.Key != null) list.Add(match.Value);
        }

        // 3) 범주별 기본 폰트
        list.AddRange(Category(key) switch
        {
            "mono" => ["Cousine", "Nanum Gothic Coding"],
            "serif" => ["Noto Serif KR", "Tinos"],
            _ => ["Noto Sans KR", "Arimo"]
        });
        // These two are appended for every category, so the list is never empty.
        list.Add("Noto Sans KR");
        list.Add("Noto Sans");

        // Distinct keeps each family's first position. For a sans key, "Noto Sans KR" stays at its
        // category-default slot rather than the later fallback slot.
        var ordered = list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // 4) 한글·CJK 문자열이면 한글 지원 폰트를 앞으로
        if (HasCjk(text))
            ordered = ordered.OrderByDescending(gf.SupportsKorean).ToList();

        return ordered;
    }

    /// <summary>미리 받아 둘 핵심 폰트.</summary>
    public static readonly (string Family, string[] Variants)[] PrefetchSet =
    [
        ("Noto Sans KR", ["regular", "700"]), ("Noto Serif KR", ["regular", "700"]),
        ("Noto Sans", ["regular", "700", "italic", "700italic"]),
        ("Arimo", ["regular", "700", "italic", "700italic"]),
        ("Tinos", ["regular", "700", "italic", "700italic"]),
        ("Cousine", ["regular", "700", "italic", "700italic"]),
        ("Carlito", ["regular", "700", "italic", "700italic"]),
        ("Caladea", ["regular", "700", "italic", "700italic"]),
        ("Gelasio", ["regular", "700", "italic", "700italic"]),
    ];
}

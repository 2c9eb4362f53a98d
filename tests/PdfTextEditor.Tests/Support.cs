/*
 * Holds the shared helpers that the test files bring in with using static. The module initializer
 * runs before any test and points the app's local data folder at a per-process temp folder. The
 * readers open PDF bytes with PDFsharp in import mode and return plain values: decoded content
 * text, box coordinates, and dictionaries with indirect references resolved.
 */
using System.Runtime.CompilerServices;
using iText.IO.Font;
using PdfTextEditor.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace PdfTextEditor.Tests;

/// <summary>Inputs the tests make, and readers over the PDFs the code writes.</summary>
internal static class Support
{
    public const string FontDir = "/usr/share/fonts/truetype/dejavu";
    public static readonly string DejaVuSans = Path.Combine(FontDir, "DejaVuSans.ttf");

    /// <summary>Keeps the prefs file (LocalApplicationData) out of the real user's folder.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME. The process id in the
        // name keeps separate test runs apart.
        string home = Path.Combine(Path.GetTempPath(), "pte-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    public static string TempDir()
    {
        // The "N" format gives 32 hex digits without dashes, so every call gets a new folder; the
        // folders are not removed afterwards.
        string d = Path.Combine(Path.GetTempPath(), "pte-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static FontChoice Sans() => new("DejaVu Sans", "regular", FontProgramFactory.CreateFont(File.ReadAllBytes(DejaVuSans), true));

    /// <summary>A 4 x 3 red PNG (8-bit RGB).</summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR4nGP4z8AARww4OQD1MQv1NXv7ggAAAABJRU5ErkJggg==");

    public static PdfDocument Open(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

    /// <summary>
    /// Resolves one level of indirect reference, and returns null for anything that is not a
    /// dictionary, such as arrays or names.
    /// </summary>
    public static PdfDictionary? Deref(PdfItem? i) => (i is PdfReference r ? r.Value : i) as PdfDictionary;

    /// <summary>The page's content streams decoded and joined.</summary>
    public static string Content(byte[] pdf, int page = 1)
    {
        var p = Open(pdf).Pages[page - 1];
        var item = p.Elements["/Contents"] is PdfReference r ? r.Value : p.Elements["/Contents"];
        // /Contents may hold one stream or an array of streams; both cases become a list of stream
        // dictionaries, and an absent entry becomes an empty list.
        var streams = item is PdfArray a ? a.Elements.Select(Deref).ToList() : item is PdfDictionary d ? new() { d } : new List<PdfDictionary?>();
        // Latin1 maps each byte to one character, so operators and binary bytes keep their
        // positions in the joined text.
        return string.Join("\n", streams.Select(s => System.Text.Encoding.Latin1.GetString(
            s!.Elements.ContainsKey("/Filter") ? PdfSharp.Pdf.Filters.Filtering.Decode(s.Stream.Value, s.Elements["/Filter"]!, null!) : s.Stream.Value)));
    }

    public static double[] Box(byte[] pdf, int page, string key)
    {
        var r = Open(pdf).Pages[page - 1].Elements.GetRectangle(key);
        return new[] { r.X1, r.Y1, r.X2, r.Y2 };
    }
}

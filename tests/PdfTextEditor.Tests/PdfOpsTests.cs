/*
 * Checks PdfOps page and drawing operations by reading back the PDF bytes they return through
 * Support's helpers. MediaBox widths tell pages apart, and decoded content streams show the
 * operators each drawing call writes. The operations take bytes and return new bytes, so tests
 * chain calls and compare the results with the input. Page numbers passed to PdfOps start at 1,
 * while the PDFsharp Pages list reached through Open starts at 0.
 */
using System.Text.RegularExpressions;
using PdfTextEditor.Pdf;
using static PdfTextEditor.Tests.Support;

namespace PdfTextEditor.Tests;

public class PdfOpsPageTests
{
    /// <summary>
    /// Each insert position places the new pages after that many pages, so the order becomes A4,
    /// LETTER, A5, with widths 595, 612 and 420.
    /// </summary>
    private static byte[] ThreeSizes() // pages of A4, LETTER and A5, to tell them apart
        => PdfOps.InsertPdf(PdfOps.InsertPdf(PdfOps.CreateBlank(1, "A4"), PdfOps.CreateBlank(1, "LETTER"), 1),
            PdfOps.CreateBlank(1, "A5"), 2);

    /// <summary>
    /// Index 2 of the box array is the right edge x2, which equals the width because these boxes
    /// start at 0.
    /// </summary>
    private static double Width(byte[] pdf, int page) => Box(pdf, page, "/MediaBox")[2];

    [Fact]
    public void CreateBlank_sizes_and_counts()
    {
        // In landscape the Letter sides are swapped to 792 by 612. A count of 0 still yields one
        // page, and the unknown size name "B7" gives the A4 box.
        byte[] pdf = PdfOps.CreateBlank(3, "letter", landscape: true);
        Assert.Equal(3, PdfOps.PageCount(pdf));
        Assert.Equal(new double[] { 0, 0, 792, 612 }, Box(pdf, 3, "/MediaBox"));
        Assert.Equal(1, PdfOps.PageCount(PdfOps.CreateBlank(0)));
        Assert.Equal(new double[] { 0, 0, 595, 842 }, Box(PdfOps.CreateBlank(1, "B7"), 1, "/MediaBox"));
    }

    [Fact]
    public void Rotate_delete_insert_pick_and_merge_keep_page_order()
    {
        byte[] pdf = ThreeSizes();
        Assert.Equal(new double[] { 595, 612, 420 }, new[] { Width(pdf, 1), Width(pdf, 2), Width(pdf, 3) });
        // A turn of -90 on page 2 is stored as 270, the same turn as a non-negative angle.
        Assert.Equal(270, Open(PdfOps.Rotate(pdf, 2, -90)).Pages[1].Elements.GetInteger("/Rotate"));

        byte[] deleted = PdfOps.DeletePage(pdf, 2);
        Assert.Equal(new double[] { 595, 420 }, new[] { Width(deleted, 1), Width(deleted, 2) });

        // After page 1 is deleted, the pages are Letter and A5. In both inserts the expected width
        // is that of the neighbouring page: 612 beside the Letter page, 420 after the final A5
        // page. Position 9 on a three-page file still appends a fourth page.
        byte[] inserted = PdfOps.InsertBlank(PdfOps.DeletePage(pdf, 1), 0);
        Assert.Equal(3, PdfOps.PageCount(inserted));
        Assert.Equal(612, Width(inserted, 1));
        byte[] past = PdfOps.InsertBlank(pdf, 9);
        Assert.Equal((4, 420.0), (PdfOps.PageCount(past), Width(past, 4)));

        // Pick follows the order of the list, so {3, 1} gives the A5 page first and the A4 page
        // second.
        byte[] picked = PdfOps.Pick(pdf, new List<int> { 3, 1 });
        Assert.Equal(new double[] { 420, 595 }, new[] { Width(picked, 1), Width(picked, 2) });

        byte[] merged = PdfOps.InsertPdf(PdfOps.CreateBlank(2, "A4"), PdfOps.CreateBlank(1, "A5"), 1);
        Assert.Equal(new double[] { 595, 420, 595 }, new[] { Width(merged, 1), Width(merged, 2), Width(merged, 3) });
    }

    [Fact]
    public void SplitPages_writes_one_file_a_page()
    {
        string dir = TempDir();
        // Files are named base_ with a three-digit page number starting at 001, and the return
        // value is the number of files written.
        Assert.Equal(3, PdfOps.SplitPages(ThreeSizes(), dir, "base"));
        Assert.Equal(new[] { "base_001.pdf", "base_002.pdf", "base_003.pdf" },
            Directory.GetFiles(dir).Select(Path.GetFileName).Order().ToArray());
        Assert.Equal(420, Width(File.ReadAllBytes(Path.Combine(dir, "base_003.pdf")), 1));
    }

    [Fact]
    public void Crop_sets_the_crop_box_of_one_or_all_pages_and_refuses_too_large_margins()
    {
        byte[] pdf = PdfOps.CreateBlank(2, "A4");
        // On the 595 x 842 page, the arguments 10, 20, 30, 40 give the box [10, 40, 565, 822].
        // That is a left margin of 10, a top of 842 - 20, a right of 595 - 30 and a bottom of 40,
        // so the order is left, top, right, bottom.
        byte[] one = PdfOps.Crop(pdf, 2, 10, 20, 30, 40);
        Assert.Equal(new double[] { 10, 40, 565, 822 }, Box(one, 2, "/CropBox"));
        Assert.False(Open(one).Pages[0].Elements.ContainsKey("/CropBox"));
        // Page 0 crops every page, as the box read from page 1 shows.
        byte[] all = PdfOps.Crop(pdf, 0, 10, 20, 30, 40);
        Assert.Equal(new double[] { 10, 40, 565, 822 }, Box(all, 1, "/CropBox"));
        // Left and right margins of 300 + 290 leave only 5 of the 595 points, and that is refused
        // with a localized message.
        var ex = Assert.Throws<InvalidOperationException>(() => PdfOps.Crop(pdf, 1, 300, 0, 290, 0));
        Assert.Equal("자를 여백이 너무 큽니다.", ex.Message);
    }

    [Fact]
    public void Optimize_keeps_the_pages_and_compresses_streams()
    {
        // The arguments are page 1, x 50, y 800, font size 12, black and opacity 1; the text gives
        // Optimize a content stream to compress.
        byte[] pdf = PdfOps.AddText(ThreeSizes(), 1, 50, 800, "Hello", Sans(), 12, new Rgb(0, 0, 0), 1);
        byte[] small = PdfOps.Optimize(pdf);
        Assert.Equal(3, PdfOps.PageCount(small));
        Assert.Equal(420, Width(small, 3));
        Assert.True(small.Length < pdf.Length);
        Assert.Contains("Tj", Content(small));
    }
}

public class PdfOpsDrawingTests
{
    private static readonly Rgb Red = new(255, 0, 0);

    /// <summary>
    /// Walks each font resource to its first descendant CID font and its font descriptor, and
    /// asserts an embedded FontFile2 and a ToUnicode map. It returns subtype plus encoding, for
    /// example "/Type0/Identity-H".
    /// </summary>
    private static string[] FontNames(byte[] pdf, int page = 1)
    {
        var fonts = Deref(Deref(Open(pdf).Pages[page - 1].Elements["/Resources"])!.Elements["/Font"])!;
        return fonts.Elements.Values.Select(v => Deref(v)!).Select(f =>
        {
            var cid = Deref(((PdfSharp.Pdf.PdfArray)f.Elements["/DescendantFonts"]!).Elements[0])!;
            var desc = Deref(cid.Elements["/FontDescriptor"])!;
            Assert.NotNull(Deref(desc.Elements["/FontFile2"]));
            Assert.NotNull(Deref(f.Elements["/ToUnicode"]));
            return f.Elements.GetName("/Subtype") + f.Elements.GetName("/Encoding");
        }).ToArray();
    }

    [Fact]
    public void AddText_places_each_line_a_leading_lower_with_an_embedded_type0_font()
    {
        // At y 700 and size 20, the first baseline sits at 700 - 20 = 680 and the next at 680 - 25
        // = 655, a leading of 1.25 times the size. "\r\n" counts as one break, and opacity 0.5
        // adds a graphics-state (gs) operator.
        byte[] pdf = PdfOps.AddText(PdfOps.CreateBlank(), 1, 50, 700, "first\r\nsecond", Sans(), 20, Red, 0.5);
        string c = Content(pdf);
        Assert.Contains("1 0 0 1 50 680 Tm", c);
        Assert.Contains("1 0 0 1 50 655 Tm", c);
        // Identity-H text is written as hex glyph codes, one Tj per line.
        Assert.Equal(2, Regex.Matches(c, @"<[0-9A-F]+> Tj").Count);
        Assert.Contains(" gs", c);
        Assert.Equal(new[] { "/Type0/Identity-H" }, FontNames(pdf));
        Assert.Equal("first\nsecond", PdfSearch.ExtractPageTexts(pdf)[0]);
    }

    [Fact]
    public void Watermark_HeaderFooter_table_and_chart_write_their_text()
    {
        byte[] pdf = PdfOps.CreateBlank(2);
        // An angle of 45 degrees puts cos and sin, 0.7071, into the text matrix. Every page
        // receives its own copy of the text.
        byte[] wm = PdfOps.Watermark(pdf, "DRAFT", Sans(), 40, 45, 0.3, Red);
        Assert.Matches(@"0\.7071 0\.7071 -0\.7071 0\.7071 [\d.]+ [\d.]+ Tm", Content(wm, 2));
        Assert.Equal(new[] { "DRAFT", "DRAFT" }, PdfSearch.ExtractPageTexts(wm));

        // Empty slots draw nothing, so only two Tj appear. "{n} / {N}" becomes the page number
        // over the page count. With margin 20 and size 10, the first slot sits at x 20 and y 842 -
        // 20 - 10 = 812.
        byte[] hf = PdfOps.HeaderFooter(pdf, new[] { "L", "", "", "", "{n} / {N}", "" }, Sans(), 10, Red, 20);
        Assert.Contains("1 0 0 1 20 812 Tm", Content(hf, 2));
        Assert.Equal(2, Regex.Matches(Content(hf, 2), "Tj").Count);
        Assert.Equal(new[] { "L\n1 / 2", "L\n2 / 2" }, PdfSearch.ExtractPageTexts(hf));

        // Three cells in two columns flow row by row: a and b fill the first row and c starts the
        // second, which the extracted "a b\nc" shows.
        byte[] table = PdfOps.AddTable(pdf, 1, 100, 700, 2, new[] { "a", "b", "c" }, Sans(), 10, Red, 50, 20, 1);
        string t = Content(table);
        Assert.Equal(3, Regex.Matches(t, "Tj").Count);
        Assert.Contains("1 0 0 1 154 685 Tm", t); // row 1, column 2: x + cw + 4, top - rh + (rh - fs) / 2
        Assert.Contains("100 660 l", t);           // the left border runs down two rows
        Assert.Equal("a b\nc", PdfSearch.ExtractPageTexts(table)[0]);

        // Two values give two bars (re). One label is accepted for two values, and four text items
        // are written.
        byte[] chart = PdfOps.AddBarChart(pdf, 1, 100, 100, 200, 100, new[] { 1.0, 2.0 }, new[] { "x" }, Sans(), Red, new Rgb(0, 0, 0));
        string ch = Content(chart);
        Assert.Equal(2, Regex.Matches(ch, " re").Count);
        Assert.Equal(4, Regex.Matches(ch, "Tj").Count);
        Assert.Equal("x\n1\n2\n2", PdfSearch.ExtractPageTexts(chart)[0]);
        // With no values, the content stream comes back unchanged.
        Assert.Equal(Content(pdf), Content(PdfOps.AddBarChart(pdf, 1, 0, 0, 10, 10, Array.Empty<double>(), Array.Empty<string>(), Sans(), Red, Red)));
    }

    [Fact]
    public void Shapes_ink_and_markup_write_their_operators()
    {
        byte[] pdf = PdfOps.CreateBlank();
        // Corners (100, 80) and (10, 20) are normalized to origin 10, 20 and size 90 by 60. The
        // fill flag gives B, which fills and strokes.
        Assert.Contains("10 20 90 60 re\nB", Content(PdfOps.AddShape(pdf, 1, ShapeKind.Rect, 100, 80, 10, 20, Red, 2, 1, true)));
        // The ellipse is drawn as four Bézier curves, one c operator per quarter.
        Assert.Equal(4, Regex.Matches(Content(PdfOps.AddShape(pdf, 1, ShapeKind.Ellipse, 0, 0, 50, 30, Red, 1, 1, false)), " c\n").Count);
        Assert.Contains("0 0 m\n50 0 l\nS", Content(PdfOps.AddShape(pdf, 1, ShapeKind.Line, 0, 0, 50, 0, Red, 1, 1, false)));
        string arrow = Content(PdfOps.AddShape(pdf, 1, ShapeKind.Arrow, 0, 0, 100, 0, Red, 3, 1, false));
        // The arrow head is a closed, filled triangle whose tip is the end point (100, 0).
        Assert.Contains("100 0 m\n88 6 l\n88 -6 l\nh\nf", arrow);

        // A single ink point draws nothing, so the content equals the input.
        Assert.Equal(Content(pdf), Content(PdfOps.AddInk(pdf, 1, new List<(double, double)> { (1, 1) }, Red, 1, 1)));
        // 1 J and 1 j select round line caps and joins, then the points are joined with m, l and
        // S.
        Assert.Contains("1 J\n1 j\n1 1 m\n5 5 l\n9 1 l\nS", Content(PdfOps.AddInk(pdf, 1, new List<(double, double)> { (1, 1), (5, 5), (9, 1) }, Red, 1, 1)));

        byte[] hl = PdfOps.AddMarkup(pdf, 1, MarkKind.Highlight, 10, 10, 60, 20, Red, 0.4);
        var gs = Deref(Deref(Open(hl).Pages[0].Elements["/Resources"])!.Elements["/ExtGState"])!;
        // A highlight uses an ExtGState with the Multiply blend mode.
        Assert.Equal("/Multiply", Deref(gs.Elements.Values.First())!.Elements.GetName("/BM"));
        // For the box from y 10 to 20, the underline runs at 10 + 1 = 11 and the strike line at
        // the middle, 15.
        Assert.Contains("10 11 m\n60 11 l", Content(PdfOps.AddMarkup(pdf, 1, MarkKind.Underline, 10, 10, 60, 20, Red, 1)));
        Assert.Contains("10 15 m\n60 15 l", Content(PdfOps.AddMarkup(pdf, 1, MarkKind.Strike, 10, 10, 60, 20, Red, 1)));
    }

    [Fact]
    public void Background_is_drawn_before_the_existing_content()
    {
        byte[] pdf = PdfOps.AddShape(PdfOps.CreateBlank(), 1, ShapeKind.Line, 0, 0, 50, 0, Red, 1, 1, false);
        // The blue fill colour, 0 0 1 rg, must come before the earlier line's operators, so the
        // background is drawn beneath the existing content.
        string c = Content(PdfOps.Background(pdf, new Rgb(0, 0, 255)));
        Assert.True(c.IndexOf("0 0 1 rg") < c.IndexOf("50 0 l"));
        Assert.Contains("0 0 595 842 re\nf", c);
    }

    [Fact]
    public void AddImage_draws_png_and_jpeg_into_the_rectangle()
    {
        byte[] jpeg = Convert.FromBase64String(Jpeg);
        byte[] pdf = PdfOps.AddImage(PdfOps.AddImage(PdfOps.CreateBlank(), 1, Png, 10, 20, 40, 30), 1, jpeg, 100, 200, 64, 48);
        string c = Content(pdf);
        // Each image is drawn with a cm matrix of width 0 0 height x y, inside q/Q so the matrix
        // does not carry over to later content.
        Assert.Matches(@"q\n40 0 0 30 10 20 cm\n/Im\d+ Do\nQ", c);
        Assert.Matches(@"q\n64 0 0 48 100 200 cm\n/Im\d+ Do\nQ", c);
        var xobjects = Deref(Deref(Open(pdf).Pages[0].Elements["/Resources"])!.Elements["/XObject"])!;
        Assert.Equal(2, xobjects.Elements.Count);
        // Nine bytes that form no known image header are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => PdfOps.AddImage(PdfOps.CreateBlank(), 1, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, 0, 0, 1, 1));
    }

    /// <summary>A small (543-byte) JPEG.</summary>
    internal const string Jpeg =
        "/9j/4AAQSkZJRgABAQEAAQABAAD/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/2wBDAQMDAwQDBAgEBAgQCwkLEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBD/wAARCAAQABADASIAAhEBAxEB/8QAFgABAQEAAAAAAAAAAAAAAAAABwQF/8QAJBAAAQQBBAICAwAAAAAAAAAAAQIDBAYFBwgSExEiABQJMTL/xAAVAQEBAAAAAAAAAAAAAAAAAAAABv/EACMRAAECBQMFAAAAAAAAAAAAAAECEQMEBQYhABIxFRZhgeH/2gAMAwEAAhEDEQA/ABSm0mobc8HmExLUlRzzEWPkJWW+ulrsaUVAseUgslSlH9LKuPryIKuWPZdskzXmm3fX5m2nF4GlVxx/HOpx4ks51+MiU/Iaad7UcUo4tILoS4kqcWkezS0hO/HvuRp0rO6hWnWO1UisZVuFi4GFeyEpmGepa5S5SWVPuciFKRFLgSrwetnyPIB+Vb4N9mKhQMzo5po9XLdDs9d6ZVix2VEhiL9kuNPxw2gEKcDQ/rs8AuA8VAe0vdl7VOYn+27flGAUgmITjbhSmCg3BYlyeWDkMolvw4KOp1KM6iCNvngZHwetf//Z";

    [Fact]
    public void AddNote_and_AddLink_add_annotations()
    {
        byte[] pdf = PdfOps.CreateBlank(2);
        var note = Deref(((PdfSharp.Pdf.PdfArray)Open(PdfOps.AddNote(pdf, 1, 10, 100, "메모 내용")).Pages[0].Elements["/Annots"]!).Elements[0])!;
        Assert.Equal("/Text", note.Elements.GetName("/Subtype"));
        Assert.Equal("메모 내용", note.Elements.GetString("/Contents"));

        var doc = Open(PdfOps.AddLink(PdfOps.AddLink(pdf, 1, 0, 0, 50, 20, "2"), 1, 0, 50, 50, 70, "example.com"));
        var links = ((PdfSharp.Pdf.PdfArray)doc.Pages[0].Elements["/Annots"]!).Elements.Select(Deref).ToList();
        var goTo = Deref(links[0]!.Elements["/A"])!;
        Assert.Equal("/GoTo", goTo.Elements.GetName("/S"));
        Assert.Same(doc.Pages[1], Deref(((PdfSharp.Pdf.PdfArray)goTo.Elements["/D"]!).Elements[0]));
        Assert.Equal("https://example.com", Deref(links[1]!.Elements["/A"])!.Elements.GetString("/URI"));
    }
}

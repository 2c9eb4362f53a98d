/*
 * Tests text analysis, text editing, search, Word export and image handling on two kinds of input.
 * Paragraphs is written by PdfOps.AddText with an embedded DejaVu font; Handwritten is a page
 * assembled object by object with PDFsharp. Analyze returns show operators, merged runs and a
 * ShowCount, and EditTextAsync and DeleteTextAsync take these back and refuse a count that does
 * not match the page. PdfImages.List reports each image with the content-stream range of its Do
 * operator, which Delete and Replace then use.
 */
using System.IO.Compression;
using System.Text;
using PdfSharp.Pdf;
using PdfTextEditor.Fonts;
using PdfTextEditor.Pdf;
using static PdfTextEditor.Tests.Support;

namespace PdfTextEditor.Tests;

public class PdfEngineTests
{
    private static readonly Rgb Black = new(0, 0, 0);

    /// <summary>Two lines of one sentence (ending in '.'), then a second paragraph, in DejaVu Sans.</summary>
    internal static byte[] Paragraphs()
    {
        // At y 750 and size 12, the first baseline is 750 - 12 = 738 and the second is 738 - 15 =
        // 723. The asserts below check the run box against these numbers.
        byte[] pdf = PdfOps.AddText(PdfOps.CreateBlank(2), 1, 50, 750, "The quick brown fox\njumps over the dog.", Sans(), 12, Black, 1);
        return PdfOps.AddText(pdf, 1, 50, 650, "Second paragraph", Sans(), 12, Black, 1);
    }

    /// <summary>
    /// A hand-written page with a simple font (/Widths 500, WinAnsiEncoding): a Tj, a TJ with
    /// kerning, a Tr 3 text and a form XObject holding text.
    /// </summary>
    internal static byte[] Handwritten()
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        var font = new PdfDictionary(doc);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/TrueType");
        font.Elements["/BaseFont"] = new PdfName("/Arial-BoldMT");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        font.Elements.SetInteger("/FirstChar", 32);
        // 224 widths starting at FirstChar 32 cover character codes 32 to 255, each 500/1000 of
        // the font size.
        font.Elements["/Widths"] = new PdfArray(doc, Enumerable.Repeat<PdfItem>(new PdfInteger(500), 224).ToArray());
        doc.Internals.AddObject(font);
        var fonts = new PdfDictionary(doc);
        fonts.Elements.SetReference("/F1", font);
        var formRes = new PdfDictionary(doc);
        formRes.Elements["/Font"] = fonts;
        var form = new PdfDictionary(doc);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/Resources"] = formRes;
        // The form draws its text at 100, 100; the page's cm below shifts it 10 points right, to x
        // 110.
        form.CreateStream(Encoding.ASCII.GetBytes("BT /F1 10 Tf 100 100 Td (Inside form) Tj ET"));
        doc.Internals.AddObject(form);
        var xobjects = new PdfDictionary(doc);
        xobjects.Elements.SetReference("/Fm1", form);
        var res = new PdfDictionary(doc);
        res.Elements["/Font"] = fonts;
        res.Elements["/XObject"] = xobjects;
        page.Elements["/Resources"] = res;
        var content = new PdfDictionary(doc);
        // The literal string escapes its parentheses. The TJ array holds kerning of -100 and
        // -1000, and 3 Tr makes the third text invisible.
        content.CreateStream(Encoding.ASCII.GetBytes(
            "BT /F1 12 Tf 72 700 Td (Hello \\(World\\)) Tj ET\n" +
            "BT /F1 12 Tf 1 0 0 1 72 600 Tm [(Ke) -100 (rn) -1000 (ed)] TJ ET\n" +
            "BT 3 Tr /F1 12 Tf 72 500 Td (Hidden) Tj ET\n" +
            "q 1 0 0 1 10 0 cm /Fm1 Do Q"));
        doc.Internals.AddObject(content);
        page.Elements.SetReference("/Contents", content);
        using var ms = new MemoryStream();
        // The false argument leaves the stream open, so ToArray can still read it before the using
        // disposes it.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private static FontResolver CustomResolver()
    {
        string cache = TempDir();
        var custom = new CustomFontStore(cache);
        // The custom store holds DejaVu Sans from the system file, which the edit test expects the
        // resolver to choose and label "(custom)".
        custom.AddFromFile(DejaVuSans);
        return new FontResolver(FontsTests.Offline(cache), custom);
    }

    [Fact]
    public void Analyze_merges_the_lines_of_a_sentence_and_boxes_hold_the_baselines()
    {
        byte[] pdf = Paragraphs();
        PageAnalysis a = new PdfEngine().Analyze(pdf, 1);
        Assert.Equal(new[] { "The quick brown fox jumps over the dog.", "Second paragraph" }, a.Runs.Select(r => r.Text));
        // ShowCount must equal the number of show operators Scan finds in the raw content bytes,
        // because the edit calls compare against it.
        Assert.Equal(PdfEngine.Scan(ContentBytes(pdf)).Count, a.ShowCount);
        TextRun first = a.Runs[0];
        // The merged run keeps the indices of both show operators, 0 and 1, so an edit can replace
        // the two lines together.
        Assert.Equal(new[] { 0, 1 }, first.Indices);
        Assert.InRange(50, first.Left - 1, first.Left + 1);
        // The box encloses the first baseline at 738 and reaches below the second at 723.
        Assert.True(first.Bottom < 738 - 15 && first.Top > 738 && first.Right > 150);
        Assert.Equal("DejaVuSans", first.FontName);
        // The box is the page's MediaBox, 595 by 842, and PageCount counts both pages of the file.
        Assert.Equal((0, 0, 595, 842, 2), ((int)a.BoxLeft, (int)a.BoxBottom, (int)a.BoxWidth, (int)a.BoxHeight, a.PageCount));
    }

    [Fact]
    public void Analyze_reads_simple_fonts_keeps_hidden_text_uneditable_and_gives_form_text_no_index()
    {
        byte[] pdf = Handwritten();
        PageAnalysis a = new PdfEngine().Analyze(pdf, 1);
        // Only the three show operators in the page's own content are counted; the text inside the
        // form XObject is not.
        Assert.Equal(3, a.ShowCount);
        Assert.Equal(PdfEngine.Scan(ContentBytes(pdf)).Count, a.ShowCount);
        // Kerning of -1000 at 12 points moves the text a full 12 points and reads as a space,
        // while -100 does not.
        Assert.Equal(new[] { "Hello (World)", "Kern ed", "Hidden" }, a.Ops.Select(o => o.Text));
        // The text drawn with 3 Tr is listed but marked as not editable.
        Assert.Equal(new[] { true, true, false }, a.Ops.Select(o => o.Editable));
        OpInfo hello = a.Ops[0];
        Assert.Equal((72.0, 150.0), (hello.Left, hello.Right)); // 13 characters of width 500 at 12 points
        Assert.True(hello.Bottom < 700 && hello.Top > 700 && hello.Bold);
        Assert.Equal(2, a.Runs.Count);
        Assert.Contains("Inside form", PdfSearch.ExtractPageTexts(pdf)[0]);
        // The hit's left edge of 110 is the form's 100 plus the page's cm shift of 10.
        Assert.Equal(110, PdfSearch.Find(pdf, "Inside")[0].Left, 1);
    }

    internal static byte[] ContentBytes(byte[] pdf)
    {
        using var doc = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfReader(new MemoryStream(pdf)));
        return doc.GetPage(1).GetContentBytes();
    }

    [Fact]
    public async Task EditTextAsync_replaces_the_run_with_the_chosen_font_and_keeps_the_rest()
    {
        byte[] pdf = Paragraphs();
        var engine = new PdfEngine();
        PageAnalysis a = engine.Analyze(pdf, 1);
        var log = new List<string>();
        var (edited, message) = await engine.EditTextAsync(pdf, 1, a.ShowCount, a.Runs[0], "New text", "DejaVuSans",
            false, false, CustomResolver(), log.Add);
        // The message names the old font, an arrow, and the chosen font with its source; the log
        // callback receives at least one line.
        Assert.Equal("DejaVuSans → DejaVuSans (custom)", message);
        Assert.NotEmpty(log);
        string page = PdfSearch.ExtractPageTexts(edited)[0];
        Assert.DoesNotContain("quick", page);
        Assert.Contains("Second paragraph", page);
        Assert.Equal(new[] { "New text", "Second paragraph" }, engine.Analyze(edited, 1).Runs.Select(r => r.Text));
    }

    [Fact]
    public async Task EditTextAsync_with_empty_text_deletes_and_a_wrong_count_is_refused()
    {
        byte[] pdf = Paragraphs();
        var engine = new PdfEngine();
        PageAnalysis a = engine.Analyze(pdf, 1);
        // Empty replacement text deletes the run and reports deletion instead of a font change.
        var (deleted, message) = await engine.EditTextAsync(pdf, 1, a.ShowCount, a.Runs[0], "", "", false, false, CustomResolver());
        Assert.Equal("텍스트를 삭제했습니다.", message);
        Assert.Equal(new[] { "Second paragraph" }, engine.Analyze(deleted, 1).Runs.Select(r => r.Text));

        // A count one more than the analysed ShowCount is refused, so edits never proceed against
        // a different reading of the page.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.DeleteTextAsync(pdf, 1, a.ShowCount + 1, a.Runs[1].Indices));
        Assert.StartsWith("이 페이지의 구조를 정확히 분석하지 못해", ex.Message);

        byte[] hand = Handwritten();
        // Indices 0 and 1 remove the Tj and the TJ operators; index 5 does not exist among three
        // operators and is refused.
        byte[] noHidden = await engine.DeleteTextAsync(hand, 1, 3, new[] { 0, 1 });
        Assert.DoesNotContain("Kern", PdfSearch.ExtractPageTexts(noHidden)[0]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.DeleteTextAsync(hand, 1, 3, new[] { 5 }));
    }
}

public class PdfSearchTests
{
    [Fact]
    public void Find_gives_hits_inside_the_line_box_and_honours_case()
    {
        byte[] pdf = PdfEngineTests.Paragraphs();
        // Matching ignores case by default, and the hit holds the text as it appears in the
        // document, "quick".
        var hits = PdfSearch.Find(pdf, "QUICK");
        SearchHit hit = Assert.Single(hits);
        Assert.Equal((1, "quick"), (hit.Page, hit.Text));
        Assert.True(hit.Left > 50 && hit.Right < 200 && hit.Bottom < 738 && hit.Top > 738);
        Assert.Empty(PdfSearch.Find(pdf, "QUICK", matchCase: true));
        // A query of only spaces gives no hits.
        Assert.Empty(PdfSearch.Find(pdf, "  "));
        // Lines are joined with "\n" within a page, and the blank second page gives an empty
        // string.
        Assert.Equal(new[] { "The quick brown fox\njumps over the dog.\nSecond paragraph", "" }, PdfSearch.ExtractPageTexts(pdf));
    }

    [Fact]
    public void ToWord_writes_a_docx_with_a_heading_and_the_lines_of_each_page()
    {
        string path = Path.Combine(TempDir(), "out.docx");
        PdfExport.ToWord(PdfEngineTests.Paragraphs(), path);
        using ZipArchive zip = ZipFile.OpenRead(path);
        // The docx holds three entries only: content types, package relationships and the document
        // part.
        Assert.Equal(new[] { "[Content_Types].xml", "_rels/.rels", "word/document.xml" }, zip.Entries.Select(e => e.FullName));
        string xml = new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd();
        var texts = System.Text.RegularExpressions.Regex.Matches(xml, "<w:t[^>]*>([^<]*)</w:t>").Select(m => m.Groups[1].Value);
        // Each page starts with a heading paragraph; page 1's lines follow one paragraph each,
        // then an empty paragraph before the next heading.
        Assert.Equal(new[] { "—— 페이지 1 ——", "The quick brown fox", "jumps over the dog.", "Second paragraph", "", "—— 페이지 2 ——" }, texts);
    }
}

public class PdfImagesTests
{
    /// <summary>
    /// A PNG at 10, 20 sized 40 by 30, then a JPEG at 100, 200 sized 64 by 48, both on page 1.
    /// </summary>
    private static byte[] TwoImages() => PdfOps.AddImage(PdfOps.AddImage(PdfOps.CreateBlank(), 1, Png, 10, 20, 40, 30), 1,
        Convert.FromBase64String(PdfOpsDrawingTests.Jpeg), 100, 200, 64, 48);

    [Fact]
    public void List_gives_boxes_names_ranges_and_bytes()
    {
        byte[] pdf = TwoImages();
        var images = PdfImages.List(pdf, 1);
        Assert.Equal(2, images.Count);
        // The image boxes are x to x + width and y to y + height: 10 to 50 and 20 to 50 for the
        // PNG.
        Assert.Equal((10.0, 50.0, 20.0, 50.0), (images[0].Left, images[0].Right, images[0].Bottom, images[0].Top));
        Assert.Equal((100.0, 164.0, 200.0, 248.0), (images[1].Left, images[1].Right, images[1].Bottom, images[1].Top));
        string content = Encoding.Latin1.GetString(PdfEngineTests.ContentBytes(pdf));
        // StreamStart and StreamEnd slice the raw content bytes to exactly the image's "/Name Do"
        // operator.
        Assert.Equal("/" + images[1].Name + " Do", content[images[1].StreamStart..images[1].StreamEnd]);
        Assert.Equal(Convert.FromBase64String(PdfOpsDrawingTests.Jpeg), images[1].Bytes);
        // 0x89 is the first byte of the PNG signature, and iText must be able to read the bytes
        // back.
        Assert.Equal(0x89, images[0].Bytes![0]);
        iText.IO.Image.ImageDataFactory.Create(images[0].Bytes!);
    }

    [Fact]
    public void Delete_removes_the_draw_and_its_resource_and_keeps_the_other_image()
    {
        byte[] pdf = TwoImages();
        var images = PdfImages.List(pdf, 1);
        byte[] after = PdfImages.Delete(pdf, 1, images[0]);
        var left = PdfImages.List(after, 1);
        Assert.Equal(images[1].Name, Assert.Single(left).Name);
        var xobjects = Deref(Deref(Open(after).Pages[0].Elements["/Resources"])!.Elements["/XObject"])!;
        // Deleting the draw also removes its XObject entry, so only the JPEG's name remains.
        Assert.Equal(new[] { "/" + images[1].Name }, xobjects.Elements.Keys);
    }

    /// <summary>The PDF after edit has changed it through PDFsharp.</summary>
    private static byte[] Edited(byte[] pdf, Action<PdfDocument> edit)
    {
        var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        edit(doc);
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    private static PdfDictionary XObjects(PdfPage page) => Deref(Deref(page.Elements["/Resources"])!.Elements["/XObject"])!;

    [Fact]
    public void An_image_inside_a_form_gets_no_range_and_is_not_deleted()
    {
        // Wraps the first image in a form XObject under the name /Inner and draws the form from a
        // prepended stream. The wrapped image is therefore listed first, with no range in the
        // page's own content.
        byte[] pdf = Edited(TwoImages(), doc =>
        {
            var xobjects = XObjects(doc.Pages[0]);
            var inner = new PdfDictionary(doc);
            inner.Elements["/Inner"] = xobjects.Elements.Values.First();
            var res = new PdfDictionary(doc);
            res.Elements["/XObject"] = inner;
            var form = new PdfDictionary(doc);
            form.Elements["/Subtype"] = new PdfName("/Form");
            form.Elements["/Resources"] = res;
            form.CreateStream(Encoding.Latin1.GetBytes("q 20 0 0 20 300 300 cm /Inner Do Q"));
            doc.Internals.AddObject(form);
            xobjects.Elements["/Fm0"] = form.Reference;
            doc.Pages[0].Contents.PrependContent().CreateStream(Encoding.Latin1.GetBytes("/Fm0 Do"));
        });
        var images = PdfImages.List(pdf, 1);
        Assert.Equal(("Inner", -1), (images[0].Name, images[0].StreamStart));
        // Without a range in the page's own content, Delete cannot remove the draw and throws.
        Assert.Throws<InvalidOperationException>(() => PdfImages.Delete(pdf, 1, images[0]));
    }

    [Fact]
    public void Delete_keeps_a_resource_that_another_draw_or_page_still_uses()
    {
        byte[] pdf = Edited(PdfOps.AddImage(PdfOps.AddImage(PdfOps.CreateBlank(2), 1, Png, 10, 20, 40, 30), 1,
            Convert.FromBase64String(PdfOpsDrawingTests.Jpeg), 100, 200, 64, 48), doc =>
        {
            var res = Deref(doc.Pages[0].Elements["/Resources"])!;
            // The resources are made an indirect object so that both pages can point at the same
            // dictionary.
            if (res.Reference == null) doc.Internals.AddObject(res);
            doc.Pages[0].Elements["/Resources"] = doc.Pages[1].Elements["/Resources"] = res.Reference;
            // The first key is taken to be the PNG and the last the JPEG, following the order in
            // which the images were added.
            string png = XObjects(doc.Pages[0]).Elements.Keys.First(), jpeg = XObjects(doc.Pages[0]).Elements.Keys.Last();
            doc.Pages[0].Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes($"q 40 0 0 30 300 20 cm {png} Do Q"));
            doc.Pages[1].Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes($"q 64 0 0 48 100 200 cm {jpeg} Do Q"));
        });
        var images = PdfImages.List(pdf, 1);
        // Deleting the JPEG draw and then the first PNG draw still leaves the PNG drawn at x 300
        // on page 1. Page 2 still gets the JPEG's bytes, so resources used elsewhere survive.
        byte[] after = PdfImages.Delete(PdfImages.Delete(pdf, 1, images[1]), 1, images[0]);
        Assert.Equal(300.0, Assert.Single(PdfImages.List(after, 1)).Left);
        Assert.NotNull(Assert.Single(PdfImages.List(after, 2)).Bytes);
    }

    [Fact]
    public void Replace_draws_the_image_again_and_falls_back_to_a_white_cover()
    {
        byte[] pdf = TwoImages();
        var images = PdfImages.List(pdf, 1);
        var moved = PdfImages.List(PdfImages.Replace(pdf, 1, images[0], 300, 300, 80, 60), 1);
        // Replace removes the old draw and draws the image at 300, 300, while the JPEG stays at
        // 100.
        Assert.Equal(new[] { 100.0, 300.0 }, moved.Select(i => i.Left).Order());

        // A copy with no stream range and a 20 by 20 box at 500, 500 makes Replace fall back to
        // covering that box.
        var stranger = images[0] with { Index = 9, Left = 500, Bottom = 500, Right = 520, Top = 520, StreamStart = -1, StreamEnd = -1 };
        byte[] covered = PdfImages.Replace(pdf, 1, stranger, 300, 300, 80, 60);
        Assert.Equal(3, PdfImages.List(covered, 1).Count);
        // The cover is a white rectangle that is filled and stroked with a 0.25 line width; with
        // the new draw, the page lists three images.
        Assert.Contains("1 1 1 rg\n0.25 w\n500 500 20 20 re\nB", Content(covered));
    }
}

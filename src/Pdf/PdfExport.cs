/*
 * Builds a minimal Word .docx from a PDF's extracted page text. ToWord flattens the pages into one
 * list of paragraph strings, with a heading line before each page. WriteDocx then builds the three
 * XML parts a WordprocessingML package needs: content types, the root relationship and the
 * document body. It zips them into the target path.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace PdfTextEditor.Pdf;

public static class PdfExport
{
    public static void ToWord(byte[] pdf, string docxPath)
    {
        var pages = PdfSearch.ExtractPageTexts(pdf);
        var paragraphs = new List<string>();
        for (int i = 0; i < pages.Count; i++)
        {
            // A blank paragraph separates consecutive pages; it is skipped before page 1, so the
            // output never starts with an empty line.
            if (i > 0) paragraphs.Add("");
            paragraphs.Add($"—— 페이지 {i + 1} ——");
            // Each line of the page becomes its own paragraph; TrimEnd also drops a trailing '\r',
            // so "a\r\nb" yields "a" and "b".
            foreach (var raw in pages[i].Split('\n'))
            {
                var line = raw.TrimEnd();
                if (line.Length == 0) continue;   // 빈 줄은 문단을 늘리지 않음
                paragraphs.Add(line);
            }
        }
        // Every page adds at least its heading, so this placeholder only appears when extraction
        // returned zero pages.
        if (paragraphs.Count == 0) paragraphs.Add("(추출된 텍스트가 없습니다)");
        WriteDocx(docxPath, paragraphs);
    }

    private static void WriteDocx(string path, List<string> paragraphs)
    {
        XNamespace w    = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        XNamespace rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        XNamespace ct   = "http://schemas.openxmlformats.org/package/2006/content-types";

        var body = new XElement(w + "body");
        foreach (var p in paragraphs)
        {
            // Each paragraph is a single run with a fixed font; sz is in half-points, and
            // xml:space="preserve" keeps leading spaces that Word would otherwise collapse.
            body.Add(new XElement(w + "p",
                new XElement(w + "r",
                    new XElement(w + "rPr",
                        new XElement(w + "rFonts",
                            new XAttribute(w + "ascii", "Malgun Gothic"),
                            new XAttribute(w + "hAnsi", "Malgun Gothic"),
                            new XAttribute(w + "eastAsia", "Malgun Gothic")),
                        new XElement(w + "sz", new XAttribute(w + "val", "22"))),   // 11pt
                    new XElement(w + "t",
                        new XAttribute(XNamespace.Xml + "space", "preserve"), p))));
        }
        // 섹션(용지 크기·여백).
        body.Add(new XElement(w + "sectPr",
            new XElement(w + "pgSz", new XAttribute(w + "w", "11906"), new XAttribute(w + "h", "16838")),
            new XElement(w + "pgMar",
                new XAttribute(w + "top", "1440"), new XAttribute(w + "right", "1440"),
                new XAttribute(w + "bottom", "1440"), new XAttribute(w + "left", "1440"))));

        var document = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(w + "document", new XAttribute(XNamespace.Xmlns + "w", w), body));

        // Declares the content types for .rels and .xml parts and overrides document.xml as the
        // main document, without which Word cannot identify the package.
        var contentTypes = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"),
                    new XAttribute("ContentType", "application/xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/word/document.xml"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"))));

        // The root relationship marks word/document.xml as the officeDocument entry point.
        var rootRels = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(rels + "Relationships",
                new XElement(rels + "Relationship",
                    new XAttribute("Id", "rId1"),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    new XAttribute("Target", "word/document.xml"))));

        // ZipArchiveMode.Create cannot open an existing file, so any previous output is removed
        // first.
        if (File.Exists(path)) File.Delete(path);
        // Disposing the archive at method end writes the zip's central directory; the file is
        // incomplete until then.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        WriteEntry(zip, "[Content_Types].xml", contentTypes);
        WriteEntry(zip, "_rels/.rels", rootRels);
        WriteEntry(zip, "word/document.xml", document);
    }

    private static void WriteEntry(ZipArchive zip, string name, XDocument doc)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // UTF8Encoding(false) writes no byte-order mark ahead of the XML declaration.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        doc.Save(writer);
    }
}

/*
 * Every edit here reads PDF bytes with iText and returns new PDF bytes. Most edits go through
 * Stamp, which opens the input for in-place modification, runs a callback against the document,
 * and returns the rewritten file. Page assembly (Pick, InsertPdf) uses PdfMerger into a fresh
 * document instead. Drawing methods paint directly into page content streams, so the result
 * becomes part of the page; only AddNote and AddLink also add annotation objects. Coordinates are
 * PDF user space, with the origin at the bottom-left and y growing upward.
 */
using iText.IO.Font;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Extgstate;
using iText.Kernel.Pdf.Navigation;
using iText.Kernel.Utils;
using PdfTextEditor.Fonts;

namespace PdfTextEditor.Pdf;

public static class PdfOps
{
    /// <summary>
    /// Runs act against a modifiable copy of src and returns the result. The inner using must end
    /// before ToArray, because disposing the document is what writes the modified objects and
    /// trailer into ms. SetCloseStream(false) stops that disposal from closing ms, which is owned
    /// by the outer using. An exception thrown by act propagates, and no bytes are returned.
    /// </summary>
    private static byte[] Stamp(byte[] src, Action<PdfDocument> act)
    {
        using MemoryStream ms = new();
        PdfWriter w = new(ms);
        w.SetCloseStream(false);
        using (PdfDocument doc = new(new PdfReader(new MemoryStream(src)), w))
            act(doc);
        return ms.ToArray();
    }

    /// <summary>
    /// Uses Identity-H encoding with forced embedding, so any glyph the chosen font program
    /// contains can be shown, including non-Latin text, whether or not the viewer has the font
    /// installed.
    /// </summary>
    private static PdfFont MakeFont(FontChoice c)
        => PdfFontFactory.CreateFont(c.Program, PdfEncodings.IDENTITY_H, PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);

    private static DeviceRgb C(Rgb c) => new(c.R, c.G, c.B);

    /// <summary>
    /// Uses one opacity for both fill and stroke, so text, outlines and fills drawn under this
    /// state fade equally.
    /// </summary>
    private static PdfExtGState Alpha(double a) =>
        new PdfExtGState().SetFillOpacity((float)a).SetStrokeOpacity((float)a);

    // ---------- 페이지 ----------
    public static int PageCount(byte[] b)
    {
        using PdfDocument d = new(new PdfReader(new MemoryStream(b)));
        return d.GetNumberOfPages();
    }

    /// <summary>용지 규격 이름(A4/LETTER/...)으로 빈 페이지를 만든다.</summary>
    public static byte[] CreateBlank(int pageCount = 1, string sizeName = "A4", bool landscape = false)
    {
        // Accepts 1 to 200 pages; for example, 0 becomes 1 and 500 becomes 200.
        pageCount = Math.Clamp(pageCount, 1, 200);
        // Unrecognized names, including an empty string, fall back to A4.
        PageSize size = sizeName.Trim().ToUpperInvariant() switch
        {
            "LETTER" => PageSize.LETTER,
            "LEGAL" => PageSize.LEGAL,
            "A3" => PageSize.A3,
            "A5" => PageSize.A5,
            _ => PageSize.A4,
        };
        // Rotate swaps width and height, so A4 becomes 842 x 595 points.
        if (landscape) size = size.Rotate();
        using MemoryStream ms = new();
        PdfWriter w = new(ms);
        w.SetCloseStream(false);
        // Each page gets its own PageSize copy. Disposal of the document writes the file before ms
        // is read.
        using (PdfDocument doc = new(w))
            for (int i = 0; i < pageCount; i++)
                doc.AddNewPage(new PageSize(size));
        return ms.ToArray();
    }

    public static byte[] Rotate(byte[] b, int page, int delta) => Stamp(b, doc =>
    {
        PdfPage p = doc.GetPage(page);
        // Keeps the result in 0 to 359 even when delta is negative. For example, rotation 90 with
        // delta -180 gives -90 % 360 = -90, then (-90 + 360) % 360 = 270.
        p.SetRotation(((p.GetRotation() + delta) % 360 + 360) % 360);
    });

    public static byte[] DeletePage(byte[] b, int page) => Stamp(b, doc => doc.RemovePage(page));

    public static byte[] InsertBlank(byte[] b, int after) => Stamp(b, doc =>
    {
        int n = doc.GetNumberOfPages();
        // The new page copies the size of the page it follows. With after = 0 it copies page 1,
        // and past the end it copies the last page.
        Rectangle r = doc.GetPage(Math.Max(1, Math.Min(after, n))).GetPageSize();
        // AddNewPage inserts at index after + 1, so after = 0 puts the blank page first; an after
        // past the end puts it last.
        doc.AddNewPage(Math.Min(after, n) + 1, new PageSize(r));
    });

    /// <summary>선택한 페이지만으로 새 PDF를 만든다.</summary>
    public static byte[] Pick(byte[] b, IList<int> pages)
    {
        using MemoryStream ms = new();
        PdfWriter w = new(ms);
        w.SetCloseStream(false);
        using PdfDocument outDoc = new(w);
        using PdfDocument src = new(new PdfReader(new MemoryStream(b)));
        // Pages are copied in the order of the list, so a list can reorder or repeat pages.
        PdfMerger m = new(outDoc);
        m.Merge(src, pages);
        m.Close();
        return ms.ToArray();
    }

    /// <summary>other의 페이지를 현재 문서의 after 페이지 뒤에 끼운다(0이면 맨 앞).</summary>
    public static byte[] InsertPdf(byte[] cur, byte[] other, int after)
    {
        using MemoryStream ms = new();
        PdfWriter w = new(ms);
        w.SetCloseStream(false);
        using PdfDocument outDoc = new(w);
        using PdfDocument a = new(new PdfReader(new MemoryStream(cur)));
        using PdfDocument c = new(new PdfReader(new MemoryStream(other)));
        PdfMerger m = new(outDoc);
        // For a 5-page document with after = 2, the output is pages 1 to 2, then all of other,
        // then pages 3 to 5. With after = 0 the first merge is skipped. With after >= 5 the last
        // merge is skipped, so other is appended at the end.
        int n = a.GetNumberOfPages();
        if (after > 0) m.Merge(a, 1, Math.Min(after, n));
        m.Merge(c, 1, c.GetNumberOfPages());
        if (after < n) m.Merge(a, after + 1, n);
        m.Close();
        return ms.ToArray();
    }

    /// <summary>문서를 페이지마다 PDF 한 장씩 폴더에 내보낸다.</summary>
    public static int SplitPages(byte[] b, string folder, string baseName)
    {
        // Files are named with a zero-padded three-digit index, for example baseName_001.pdf. Each
        // call to Pick re-parses the whole source. The return value is the number of files
        // written.
        int n = PageCount(b);
        for (int i = 1; i <= n; i++)
            File.WriteAllBytes(System.IO.Path.Combine(folder, $"{baseName}_{i:000}.pdf"), Pick(b, new List<int> { i }));
        return n;
    }

    public static byte[] Crop(byte[] b, int page, double left, double top, double right, double bottom) => Stamp(b, doc =>
    {
        for (int i = 1; i <= doc.GetNumberOfPages(); i++)
        {
            // A page of 0 means every page; otherwise only that one page is cropped.
            if (page != 0 && i != page) continue;
            PdfPage p = doc.GetPage(i);
            // Margins are taken off the current crop box, so repeated calls crop cumulatively.
            Rectangle r = p.GetCropBox();
            float w = r.GetWidth() - (float)(left + right);
            float h = r.GetHeight() - (float)(top + bottom);
            // Rejects crops that would leave less than 20 points in either direction. For example,
            // a 595-wide box with left = right = 300 gives -5. Because the throw happens inside
            // Stamp, no output is produced.
            if (w < 20 || h < 20) throw new InvalidOperationException("자를 여백이 너무 큽니다.");
            p.SetCropBox(new Rectangle(r.GetLeft() + (float)left, r.GetBottom() + (float)bottom, w, h));
        }
    });

    public static byte[] Optimize(byte[] b)
    {
        using MemoryStream ms = new();
        // Full compression packs objects into compressed object streams, and level 9 is the
        // strongest deflate setting.
        PdfWriter w = new(ms, new WriterProperties().SetFullCompressionMode(true).SetCompressionLevel(9));
        w.SetCloseStream(false);
        // The empty body is intentional: disposing the document rewrites every object through the
        // compressing writer.
        using (PdfDocument doc = new(new PdfReader(new MemoryStream(b)), w)) { }
        return ms.ToArray();
    }

    // ---------- 주석 ----------
    public static byte[] AddText(byte[] b, int page, double x, double yTop, string text, FontChoice fc,
                                 double size, Rgb color, double opacity) => Stamp(b, doc =>
    {
        PdfFont f = MakeFont(fc);
        PdfCanvas cv = new(doc.GetPage(page));
        // The first baseline sits one font size below yTop, and each following line is 1.25 times
        // the size lower. For example, size 12 and yTop 700 give baselines 688, 673 and 658.
        float s = (float)size, lead = s * 1.25f, y = (float)yTop - s;
        cv.SaveState();
        // The graphics state is changed only for partial opacity; at 1 or above, the page's
        // current opacity is left alone.
        if (opacity < 1) cv.SetExtGState(Alpha(opacity));
        cv.BeginText().SetFontAndSize(f, s).SetFillColor(C(color));
        // Carriage returns are removed first, so CRLF input splits into one line per break, not
        // into lines that keep a trailing '\r'.
        foreach (string line in text.Replace("\r", "").Split('\n'))
        {
            cv.SetTextMatrix(1, 0, 0, 1, (float)x, y).ShowText(line);
            y -= lead;
        }
        cv.EndText().RestoreState();
    });

    public static byte[] AddImage(byte[] b, int page, byte[] image, double x, double y, double w, double h) => Stamp(b, doc =>
    {
        ImageData img = ImageDataFactory.Create(image);
        // The rectangle's x and y give its bottom-left corner, in the same units as the page.
        new PdfCanvas(doc.GetPage(page)).AddImageFittedIntoRectangle(img, new Rectangle((float)x, (float)y, (float)w, (float)h), false);
    });

    /// <summary>도형 하나를 PDF 기본 그리기 연산으로 새겨 넣는다(주석이 아니라 콘텐츠).</summary>
    public static byte[] AddShape(byte[] b, int page, ShapeKind kind, double x1, double y1, double x2, double y2,
                                  Rgb color, double width, double opacity, bool fill) => Stamp(b, doc =>
    {
        PdfCanvas cv = new(doc.GetPage(page));
        // Line width has a floor of 0.25 points, so zero or negative widths still draw a visible
        // stroke.
        float ax = (float)x1, ay = (float)y1, bx = (float)x2, by = (float)y2, lw = (float)Math.Max(0.25, width);
        cv.SaveState().SetExtGState(Alpha(opacity)).SetStrokeColor(C(color)).SetFillColor(C(color)).SetLineWidth(lw);
        switch (kind)
        {
            case ShapeKind.Rect:
                // The corners are normalized, so the two points may be given in any order.
                cv.Rectangle(Math.Min(ax, bx), Math.Min(ay, by), Math.Abs(bx - ax), Math.Abs(by - ay));
                if (fill) cv.FillStroke(); else cv.Stroke();
                break;
            case ShapeKind.Ellipse:
                // Ellipse takes two corner points, not a width and height, so both points are
                // sorted.
                cv.Ellipse(Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by));
                if (fill) cv.FillStroke(); else cv.Stroke();
                break;
            case ShapeKind.Line:
                cv.MoveTo(ax, ay).LineTo(bx, by).Stroke();
                break;
            case ShapeKind.Arrow:
                cv.MoveTo(ax, ay).LineTo(bx, by).Stroke();
                float dx = bx - ax, dy = by - ay, len = (float)Math.Sqrt(dx * dx + dy * dy);
                // The head is skipped for segments of 1 point or less, where the unit vector below
                // would be unstable or would divide by zero.
                if (len > 1f)
                {
                    // The head length is 4 times the line width but never less than 8, and its
                    // half-width is half its length. For a 1-point line from (0,0) to (100,0):
                    // head = 8, the base point is (92,0), and the wing points are (92,4) and
                    // (92,-4). The perpendicular is (-uy, ux).
                    float ux = dx / len, uy = dy / len, head = Math.Max(8f, lw * 4f), ww = head * 0.5f;
                    float bpx = bx - ux * head, bpy = by - uy * head;
                    cv.MoveTo(bx, by).LineTo(bpx - uy * ww, bpy + ux * ww).LineTo(bpx + uy * ww, bpy - ux * ww)
                      .ClosePath().Fill();
                }
                break;
        }
        cv.RestoreState();
    });

    public static byte[] AddInk(byte[] b, int page, IList<(double x, double y)> pts, Rgb color, double width, double opacity) => Stamp(b, doc =>
    {
        // Fewer than two points draws nothing, but Stamp still rewrites and returns the document.
        if (pts.Count < 2) return;
        PdfCanvas cv = new(doc.GetPage(page));
        // Round caps and joins keep a freehand stroke smooth at each vertex and at both ends.
        cv.SaveState().SetExtGState(Alpha(opacity)).SetStrokeColor(C(color))
          .SetLineWidth((float)Math.Max(0.25, width)).SetLineCapStyle(PdfCanvasConstants.LineCapStyle.ROUND)
          .SetLineJoinStyle(PdfCanvasConstants.LineJoinStyle.ROUND);
        cv.MoveTo((float)pts[0].x, (float)pts[0].y);
        for (int i = 1; i < pts.Count; i++) cv.LineTo((float)pts[i].x, (float)pts[i].y);
        cv.Stroke().RestoreState();
    });

    public static byte[] AddMarkup(byte[] b, int page, MarkKind kind, double x1, double y1, double x2, double y2,
                                   Rgb color, double opacity) => Stamp(b, doc =>
    {
        PdfCanvas cv = new(doc.GetPage(page));
        float l = (float)Math.Min(x1, x2), r = (float)Math.Max(x1, x2);
        float bo = (float)Math.Min(y1, y2), t = (float)Math.Max(y1, y2);
        cv.SaveState();
        if (kind == MarkKind.Highlight)
        {
            // The Multiply blend darkens the page under the rectangle instead of covering it, so
            // the content beneath stays visible through the highlight.
            cv.SetExtGState(new PdfExtGState().SetFillOpacity((float)opacity).SetBlendMode(PdfName.Multiply))
              .SetFillColor(C(color))
              .Rectangle(l, bo, r - l, t - bo).Fill();
        }
        else
        {
            // An underline sits 1 point above the box bottom. Any other non-highlight kind gets a
            // line through the vertical middle.
            float lineY = kind == MarkKind.Underline ? bo + 1f : (bo + t) / 2f;
            cv.SetExtGState(Alpha(opacity)).SetStrokeColor(C(color)).SetLineWidth(1.2f)
              .MoveTo(l, lineY).LineTo(r, lineY).Stroke();
        }
        cv.RestoreState();
    });

    /// <summary>노란 포스트잇 스타일 메모 주석(접을 수 있는 팝업).</summary>
    public static byte[] AddNote(byte[] b, int page, double x, double yTop, string text) => Stamp(b, doc =>
    {
        PdfPage p = doc.GetPage(page);
        // An 18-point square whose top-left corner is (x, yTop). The same rectangle is used for
        // the painted icon and for the annotation's clickable area.
        Rectangle r = new((float)x, (float)yTop - 18f, 18f, 18f);
        // The square is drawn into the page content in addition to the text annotation that holds
        // the note.
        new PdfCanvas(p).SaveState().SetFillColor(new DeviceRgb(255, 214, 0)).SetStrokeColor(new DeviceRgb(180, 140, 0))
          .SetLineWidth(0.8f).Rectangle(r).FillStroke().RestoreState();
        PdfTextAnnotation ann = new(r);
        ann.SetContents(text);
        p.AddAnnotation(ann);
    });

    public static byte[] AddLink(byte[] b, int page, double x1, double y1, double x2, double y2, string target) => Stamp(b, doc =>
    {
        PdfLinkAnnotation link = new(new Rectangle((float)Math.Min(x1, x2), (float)Math.Min(y1, y2),
                                                   (float)Math.Abs(x2 - x1), (float)Math.Abs(y2 - y1)));
        // A zero-width border keeps the link area invisible.
        link.SetBorder(new PdfArray(new float[] { 0, 0, 0 }));
        if (int.TryParse(target.Trim(), out int tp) && tp >= 1 && tp <= doc.GetNumberOfPages())
            link.SetAction(PdfAction.CreateGoTo(PdfExplicitDestination.CreateFit(doc.GetPage(tp))));
        else
            link.SetAction(PdfAction.CreateURI(target.Contains("://") ? target.Trim() : "https://" + target.Trim()));
        doc.GetPage(page).AddAnnotation(link);
    });

    /// <summary>전 페이지에 대각선 워터마크.</summary>
    public static byte[] Watermark(byte[] b, string text, FontChoice fc, double size, double angle,
                                   double opacity, Rgb color) => Stamp(b, doc =>
    {
        PdfFont f = MakeFont(fc);
        // The text width is measured once and reused for every page.
        float s = (float)size, tw = f.GetWidth(text, s);
        double rad = angle * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        for (int i = 1; i <= doc.GetNumberOfPages(); i++)
        {
            PdfPage p = doc.GetPage(i);
            Rectangle box = p.GetCropBox();
            double cx = box.GetLeft() + box.GetWidth() / 2, cy = box.GetBottom() + box.GetHeight() / 2;
            // Centers the rotated text on the crop box. The start point moves back half the text
            // width along the text direction (cos, sin), then 0.35 times the size along (sin,
            // -cos) so the glyphs sit vertically around the center. At angle 0 this is tx = cx -
            // tw/2 and ty = cy - 0.35*s.
            float tx = (float)(cx - tw / 2 * cos + s * 0.35 * sin);
            float ty = (float)(cy - tw / 2 * sin - s * 0.35 * cos);
            new PdfCanvas(p).SaveState().SetExtGState(Alpha(opacity))
              .BeginText().SetFontAndSize(f, s).SetFillColor(C(color))
              .SetTextMatrix((float)cos, (float)sin, (float)-sin, (float)cos, tx, ty)
              .ShowText(text).EndText().RestoreState();
        }
    });

    /// <summary>머리글/꼬리글. texts = [좌상,중상,우상,좌하,중하,우하], {n}→현재, {N}→총.</summary>
    public static byte[] HeaderFooter(byte[] b, string[] texts, FontChoice fc, double size, Rgb color,
                                      double margin) => Stamp(b, doc =>
    {
        PdfFont f = MakeFont(fc);
        float s = (float)size, m = (float)margin;
        int total = doc.GetNumberOfPages();
        for (int i = 1; i <= total; i++)
        {
            PdfPage p = doc.GetPage(i);
            Rectangle box = p.GetCropBox();
            PdfCanvas cv = new(p);
            // Slot k is read with k % 3 as its column (0 left, 1 centered, 2 right-aligned) and k
            // < 3 as the top row, so texts needs at least six entries.
            for (int k = 0; k < 6; k++)
            {
                // Placeholders are replaced on each page; for example, "{n} / {N}" on page 2 of 7
                // becomes "2 / 7".
                string t = texts[k].Replace("{n}", i.ToString()).Replace("{N}", total.ToString());
                if (t.Length == 0) continue;
                float w = f.GetWidth(t, s);
                float col = k % 3;
                float x = col == 0 ? box.GetLeft() + m : col == 1 ? box.GetLeft() + (box.GetWidth() - w) / 2 : box.GetRight() - m - w;
                // A top-row baseline sits margin plus font size below the top edge, so the glyphs
                // stay inside the margin. A bottom-row baseline sits margin points above the
                // bottom edge.
                float y = k < 3 ? box.GetTop() - m - s : box.GetBottom() + m;
                cv.SaveState().BeginText().SetFontAndSize(f, s).SetFillColor(C(color))
                  .SetTextMatrix(1, 0, 0, 1, x, y).ShowText(t).EndText().RestoreState();
            }
        }
    });

    /// <summary>모든 페이지 뒤에(기존 내용 아래) 단색 배경을 깐다.</summary>
    public static byte[] Background(byte[] b, Rgb color) => Stamp(b, doc =>
    {
        for (int i = 1; i <= doc.GetNumberOfPages(); i++)
        {
            PdfPage p = doc.GetPage(i);
            // NewContentStreamBefore puts the fill ahead of the existing content, so it is painted
            // first and lies underneath. The page's own resources are passed so the new stream
            // shares them.
            new PdfCanvas(p.NewContentStreamBefore(), p.GetResources(), doc)
                .SaveState().SetFillColor(C(color)).Rectangle(p.GetCropBox()).Fill().RestoreState();
        }
    });

    /// <summary>셀 텍스트를 row-major 순서로, choice 폰트로 격자 표를 만든다.</summary>
    public static byte[] AddTable(byte[] b, int page, double x, double yTop, int cols, string[] cells,
                                  FontChoice fc, double fontSize, Rgb color,
                                  double colWidth, double rowHeight, double borderWidth) => Stamp(b, doc =>
    {
        cols = Math.Max(1, cols);
        // Rows are rounded up. For example, 7 cells in 3 columns give 3 rows, drawn with 4
        // horizontal and 4 vertical rules. No cells still gives one empty row.
        int rows = Math.Max(1, (cells.Length + cols - 1) / cols);
        PdfFont f = MakeFont(fc);
        float fs = (float)fontSize, cw = (float)colWidth, rh = (float)rowHeight, bw = (float)Math.Max(0.25, borderWidth);
        float left = (float)x, top = (float)yTop;
        PdfCanvas cv = new(doc.GetPage(page));
        // The fill colour set here is the text colour, so cell text and borders match.
        cv.SaveState().SetStrokeColor(C(color)).SetFillColor(C(color)).SetLineWidth(bw);
        float tw = cw * cols, th = rh * rows;
        for (int r = 0; r <= rows; r++) { float ly = top - r * rh; cv.MoveTo(left, ly).LineTo(left + tw, ly).Stroke(); }
        for (int c = 0; c <= cols; c++) { float lx = left + c * cw; cv.MoveTo(lx, top).LineTo(lx, top - th).Stroke(); }
        cv.BeginText().SetFontAndSize(f, fs);
        for (int i = 0; i < cells.Length && i < rows * cols; i++)
        {
            int r = i / cols, c = i % cols;
            string s = cells[i] ?? "";
            if (s.Length == 0) continue;
            float tx = left + c * cw + 4f;
            // Text starts 4 points from the cell's left edge. The baseline sits (rowHeight -
            // fontSize)/2 above the row bottom; for example, a 20-point row with 10-point text
            // gives a baseline 5 points up.
            float ty = top - (r + 1) * rh + (rh - fs) / 2f;
            // Text longer than 80 characters is cut to its first 80. Nothing else constrains its
            // width to the cell.
            cv.SetTextMatrix(1, 0, 0, 1, tx, ty).ShowText(s.Length > 80 ? s[..80] : s);
        }
        cv.EndText().RestoreState();
    });

    /// <summary>막대그래프: values/labels 그대로 그린다. x,yBottom,width,height는 PDF 좌표 bottom-left.</summary>
    public static byte[] AddBarChart(byte[] b, int page, double x, double yBottom, double width, double height,
                                     double[] values, string[] labels, FontChoice fc, Rgb barColor, Rgb axisColor) => Stamp(b, doc =>
    {
        if (values.Length == 0) return;
        PdfFont f = MakeFont(fc);
        float left = (float)x, bottom = (float)yBottom;
        float w = (float)width, h = (float)height;
        double max = values.Max();
        // When every value is zero or negative, max is set to 1 so the division below stays
        // defined.
        if (max <= 0) max = 1;
        int bars = values.Length;
        float barGap = w * 0.05f;
        // There is one gap before each bar plus a final gap, each 5% of the width. For example, a
        // width of 200 with 3 bars gives gaps of 10 and bars (200 - 40) / 3, about 53.3 points
        // wide.
        float barW = (w - barGap * (bars + 1)) / bars;
        PdfCanvas cv = new(doc.GetPage(page));
        cv.SaveState();
        // axis
        cv.SetStrokeColor(C(axisColor)).SetLineWidth(1f)
          .MoveTo(left, bottom).LineTo(left + w, bottom).Stroke()
          .MoveTo(left, bottom).LineTo(left, bottom + h).Stroke();
        cv.SetFillColor(C(barColor));
        for (int i = 0; i < bars; i++)
        {
            // The tallest bar reaches 90% of the height, leaving room for its value label above.
            float bh = (float)(values[i] / max * h * 0.9);
            float bx = left + barGap + i * (barW + barGap);
            // Heights are floored at 1 point, so zero or negative values still show a sliver.
            cv.Rectangle(bx, bottom, barW, Math.Max(1f, bh)).Fill();
        }
        cv.BeginText().SetFontAndSize(f, 8f).SetFillColor(C(axisColor));
        for (int i = 0; i < bars; i++)
        {
            // A missing label falls back to the 1-based bar number, and labels are cut to 8
            // characters.
            string label = i < labels.Length ? labels[i] : (i + 1).ToString();
            if (label.Length > 8) label = label[..8];
            float lw = f.GetWidth(label, 8f);
            float tx = left + barGap + i * (barW + barGap) + barW / 2 - lw / 2;
            // Labels are centered under each bar, 12 points below the axis.
            cv.SetTextMatrix(1, 0, 0, 1, tx, bottom - 12f).ShowText(label);
            string vstr = values[i].ToString("0.##");
            float vw = f.GetWidth(vstr, 8f);
            float vx = left + barGap + i * (barW + barGap) + barW / 2 - vw / 2;
            float vy = (float)(values[i] / max * h * 0.9);
            // Values are printed with at most two decimals, 2 points above the bar top, using the
            // same 1-point floor as the bars.
            cv.SetTextMatrix(1, 0, 0, 1, vx, bottom + Math.Max(1f, vy) + 2f).ShowText(vstr);
        }
        cv.EndText().RestoreState();
    });
}

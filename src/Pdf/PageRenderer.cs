/*
 * Rasterizes one page of an in-memory PDF into a frozen WPF bitmap, using the Windows Runtime PDF
 * renderer scaled by a zoom factor.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using InMemoryRandomAccessStream = Windows.Storage.Streams.InMemoryRandomAccessStream;

namespace PdfTextEditor.Pdf;

public static class PageRenderer
{
    public static async Task<BitmapSource?> RenderAsync(byte[] pdf, int pageNo, double zoom)
    {
        using var ms = new InMemoryRandomAccessStream();
        await ms.WriteAsync(pdf.AsBuffer());
        // Writing leaves the stream at its end, so it is rewound before loading; the rendered
        // output below is rewound the same way.
        ms.Seek(0);
        var doc = await PdfDocument.LoadFromStreamAsync(ms);
        // pageNo is 1-based; 0 or a number past the page count fails in GetPage.
        using var page = doc.GetPage((uint)(pageNo - 1));
        // A 612×792 page at zoom 1.5 renders at 918×1188; Math.Max keeps each side at least 1.
        var opts = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, page.Size.Width * zoom),
            DestinationHeight = (uint)Math.Max(1, page.Size.Height * zoom)
        };
        using var outStream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(outStream, opts);
        outStream.Seek(0);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes during EndInit, so the bitmap does not need outStream once it is
        // disposed, and Freeze lets the bitmap cross threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = outStream.AsStreamForRead();
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}

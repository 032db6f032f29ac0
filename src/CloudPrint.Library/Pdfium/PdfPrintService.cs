/*
 * Prints a PDF on a System.Drawing printer by rasterising it with PDFium. Print maps the options
 * onto PrinterSettings and PageSettings and copies the stream into a pinned byte array that PDFium
 * opens. It then runs a PrintDocument whose PrintPage handler renders the current page with
 * RenderPage, fits it into PrintArea with Fit and advances the index. The document handle and the
 * pinned buffer are shared with that handler and are released only after Print returns.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using CloudPrint.Pdfium.Native;
using Microsoft.Extensions.Logging;

namespace CloudPrint.Pdfium
{
    /// <summary>
    /// Opens the document with PDFium and prints every page through a PrintDocument: each page is
    /// rendered into a bitmap and drawn to fit the printable area, aspect ratio kept.
    /// </summary>
    internal class PdfPrintService : IPdfPrintService
    {
        /// <summary>
        /// Pixels per inch of the rendered page. PDF sizes are in points of 1/72 inch, so a
        /// 612-point-wide page renders 612 × 200 / 72 = 1700 pixels wide.
        /// </summary>
        private const int RenderDpi = 200;
        private readonly ILogger? _logger;

        public PdfPrintService(ILogger? logger)
        {
            _logger = logger;
        }

        public void Print(Stream pdf, string printerName, int copies, bool color, bool landscape, bool duplex, bool duplexHorizontal, bool collated,
                          string? paperSource, int? paperSizeKind, int? customPaperSizeWidth, int? customPaperSizeHeight, int? printerResolutionKind)
        {
            var settings = new PrinterSettings { PrinterName = printerName };
            // An unknown printer name leaves the settings invalid; throwing here stops before the
            // document is read.
            if (!settings.IsValid)
            {
                throw new InvalidPrinterException(settings);
            }

            // Copies and collation are left to the printer driver; the handler below draws each
            // page once.
            settings.Copies = (short)copies;
            settings.Collate = collated;
            // Without duplex the result is Simplex whatever duplexHorizontal is; with duplex, true
            // picks Horizontal and false picks Vertical.
            settings.Duplex = !duplex ? Duplex.Simplex : duplexHorizontal ? Duplex.Horizontal : Duplex.Vertical;

            // PageSettings built from the printer's settings start at its defaults; each option
            // below that finds no match leaves its default in place.
            var pageSettings = new PageSettings(settings) { Color = color, Landscape = landscape };
            foreach (PaperSource source in settings.PaperSources)
            {
                // Sources match by exact SourceName, and a null name matches none of them.
                if (paperSource != null && source.SourceName == paperSource)
                {
                    pageSettings.PaperSource = source;
                    break;
                }
            }
            // Kind 0 (PaperKind.Custom) builds a size from the given width and height and needs
            // both, otherwise the default size stays; any other kind must be one the printer
            // lists.
            if (paperSizeKind == (int)PaperKind.Custom)
            {
                if (customPaperSizeWidth != null && customPaperSizeHeight != null)
                {
                    pageSettings.PaperSize = new PaperSize("Custom", customPaperSizeWidth.Value, customPaperSizeHeight.Value);
                }
            }
            else if (paperSizeKind != null)
            {
                foreach (PaperSize size in settings.PaperSizes)
                {
                    if ((int)size.Kind == paperSizeKind)
                    {
                        pageSettings.PaperSize = size;
                        break;
                    }
                }
            }
            // Matched on the numeric kind, so a kind the printer doesn't list keeps the default
            // resolution.
            if (printerResolutionKind != null)
            {
                foreach (PrinterResolution resolution in settings.PrinterResolutions)
                {
                    if ((int)resolution.Kind == printerResolutionKind)
                    {
                        pageSettings.PrinterResolution = resolution;
                        break;
                    }
                }
            }

            // PDFium needs the whole file in one contiguous buffer, so the stream is read from its
            // current position to its end.
            using var memory = new MemoryStream();
            pdf.CopyTo(memory);
            byte[] bytes = memory.ToArray();

            // The buffer stays pinned until the document is closed, since PDFium reads it lazily.
            var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // Zero marks a document that never opened, so the finally block closes only a real
            // handle.
            IntPtr document = IntPtr.Zero;
            try
            {
                document = PdfiumNative.FPDF_LoadMemDocument(pinned.AddrOfPinnedObject(), bytes.Length, null);
                if (document == IntPtr.Zero)
                {
                    throw new InvalidDataException("PDFium cannot open the document (error " + PdfiumNative.FPDF_GetLastError() + ").");
                }
                int pageCount = PdfiumNative.FPDF_GetPageCount(document);
                int pageIndex = 0;

                using var printDocument = new PrintDocument { PrinterSettings = settings, DefaultPageSettings = pageSettings };
                // Restarts the page counter at the start of each print run.
                printDocument.BeginPrint += (s, e) => pageIndex = 0;
                // Each call prints one page: it renders page pageIndex, draws it scaled into the
                // printable area, disposes the bitmap and asks for another page while any remain.
                // With two pages, the first call sets HasMorePages to true and the second to
                // false. A zero-page document still gets one call, and its page load throws.
                printDocument.PrintPage += (s, e) =>
                {
                    using (var bitmap = RenderPage(document, pageIndex))
                    {
                        e.Graphics!.DrawImage(bitmap, Fit(bitmap.Size, PrintArea(e, landscape)));
                    }
                    pageIndex++;
                    e.HasMorePages = pageIndex < pageCount;
                };
                _logger?.LogInformation("Printing " + pageCount + " page(s) on printer \"" + printerName + "\".");
                // Print runs the handlers synchronously, so the document and the buffer outlive
                // every PrintPage call; an exception from a handler leaves Print and reaches the
                // finally block.
                printDocument.Print();
            }
            finally
            {
                if (document != IntPtr.Zero)
                {
                    PdfiumNative.FPDF_CloseDocument(document);
                }
                pinned.Free();
            }
        }

        /// <summary>
        /// The printable area in hundredths of an inch, from the graphics' origin at its corner. Where
        /// the printer reports none (libgdiplus), the page bounds are used; where they stay portrait
        /// in landscape, they are swapped.
        /// </summary>
        private static Rectangle PrintArea(PrintPageEventArgs e, bool landscape)
        {
            var printable = e.PageSettings.PrintableArea;
            // The float sizes are truncated to whole hundredths of an inch.
            var area = printable.IsEmpty ? e.PageBounds : new Rectangle(0, 0, (int)printable.Width, (int)printable.Height);
            if (landscape && area.Width < area.Height)
            {
                // The swap trades X with Y and width with height; for example, bounds 0,0,850,1100
                // become 0,0,1100,850.
                area = new Rectangle(area.Y, area.X, area.Height, area.Width);
            }
            return area;
        }

        /// <summary>
        /// Scales the image by the smaller of the two axis ratios so it fits both ways, then
        /// centres it. For example, an image of 2000×1000 in an area of 0,0,1000,1000 gives scale
        /// min(0.5, 1.0) = 0.5, size 1000×500, placed at 0,250.
        /// </summary>
        private static Rectangle Fit(Size image, Rectangle area)
        {
            double scale = Math.Min((double)area.Width / image.Width, (double)area.Height / image.Height);
            int width = (int)(image.Width * scale);
            int height = (int)(image.Height * scale);
            return new Rectangle(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Loads one page and renders it at RenderDpi straight into the pixel buffer of a GDI+
        /// bitmap, which the caller must dispose. The page is closed on every path, including a
        /// throw.
        /// </summary>
        private static Bitmap RenderPage(IntPtr document, int pageIndex)
        {
            IntPtr page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
            if (page == IntPtr.Zero)
            {
                throw new InvalidDataException("PDFium cannot load page " + (pageIndex + 1) + " (error " + PdfiumNative.FPDF_GetLastError() + ").");
            }
            try
            {
                int width = (int)Math.Round(PdfiumNative.FPDF_GetPageWidth(page) * RenderDpi / 72);
                int height = (int)Math.Round(PdfiumNative.FPDF_GetPageHeight(page) * RenderDpi / 72);
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                try
                {
                    // PDFium wraps the locked GDI+ pixels in place, using their stride. It is
                    // destroyed before UnlockBits, while that pointer is still valid.
                    IntPtr pdfBitmap = PdfiumNative.FPDFBitmap_CreateEx(width, height, PdfiumNative.FPDFBitmap_BGRA, data.Scan0, data.Stride);
                    try
                    {
                        // PDFium draws only the page content, so the buffer is first filled with
                        // opaque white (0xFFFFFFFF in ARGB).
                        PdfiumNative.FPDFBitmap_FillRect(pdfBitmap, 0, 0, width, height, 0xFFFFFFFF);
                        // Rotation 0 keeps the page as stored.
                        PdfiumNative.FPDF_RenderPageBitmap(pdfBitmap, page, 0, 0, width, height, 0, PdfiumNative.FPDF_ANNOT | PdfiumNative.FPDF_PRINTING);
                    }
                    finally
                    {
                        PdfiumNative.FPDFBitmap_Destroy(pdfBitmap);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                // Records the render DPI in the bitmap; the drawn size comes from the rectangle
                // given to DrawImage, not from this.
                bitmap.SetResolution(RenderDpi, RenderDpi);
                return bitmap;
            }
            finally
            {
                PdfiumNative.FPDF_ClosePage(page);
            }
        }
    }
}

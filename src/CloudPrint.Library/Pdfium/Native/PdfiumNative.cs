/*
 * P/Invoke bindings to the native PDFium library for loading a PDF from memory, rendering its
 * pages into caller-owned pixel buffers and closing pages and documents. The print service calls
 * them in order: load document, then per page load, create bitmap, fill, render, destroy bitmap,
 * close page, and finally close the document.
 */
using System.Runtime.InteropServices;

namespace CloudPrint.Pdfium.Native
{
    /// <summary>
    /// P/Invoke declarations of the PDFium calls that the print service uses; the native library
    /// comes from the bblanchon.PDFium packages.
    /// </summary>
    internal static class PdfiumNative
    {
        /// <summary>
        /// The runtime resolves this bare name to the platform's file name, such as pdfium.dll or
        /// libpdfium.so.
        /// </summary>
        private const string LibraryName = "pdfium";

        /// <summary>
        /// Byte order B, G, R, A, which matches the memory layout of a GDI+ Format32bppArgb bitmap.
        /// </summary>
        public const int FPDFBitmap_BGRA = 4;
        /// <summary>
        /// Render flags, combined with OR: annotations are drawn, and the print rendering mode is
        /// used.
        /// </summary>
        public const int FPDF_ANNOT = 0x01;
        public const int FPDF_PRINTING = 0x800;

        [DllImport(LibraryName)]
        public static extern void FPDF_InitLibrary();

        [DllImport(LibraryName)]
        public static extern IntPtr FPDF_LoadMemDocument(IntPtr dataBuffer, int size, string? password);

        /// <summary>
        /// Meaningful only right after a failed load, to explain why the handle is zero.
        /// </summary>
        [DllImport(LibraryName)]
        public static extern uint FPDF_GetLastError();

        [DllImport(LibraryName)]
        public static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport(LibraryName)]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

        [DllImport(LibraryName)]
        public static extern double FPDF_GetPageWidth(IntPtr page);

        [DllImport(LibraryName)]
        public static extern double FPDF_GetPageHeight(IntPtr page);

        [DllImport(LibraryName)]
        public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

        [DllImport(LibraryName)]
        public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

        [DllImport(LibraryName)]
        public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        [DllImport(LibraryName)]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport(LibraryName)]
        public static extern void FPDF_ClosePage(IntPtr page);

        [DllImport(LibraryName)]
        public static extern void FPDF_CloseDocument(IntPtr document);
    }
}

/*
 * Initialises PDFium at most once per process; the lock makes concurrent first callers wait.
 */
using CloudPrint.Pdfium.Native;

namespace CloudPrint.Pdfium
{
    /// <summary>
    /// Initialises PDFium once per process.
    /// </summary>
    internal static class PdfLibrary
    {
        private static readonly object _lock = new object();
        private static bool _initialized;

        public static void EnsureInitialized()
        {
            lock (_lock)
            {
                if (_initialized) return;
                PdfiumNative.FPDF_InitLibrary();
                // Set only after the call returns, so an init that throws is tried again next
                // time.
                _initialized = true;
            }
        }
    }
}

namespace CloudPrint.Pdfium
{
    /// <summary>
    /// Prints a PDF document on a named printer with the given print options.
    /// </summary>
    internal interface IPdfPrintService
    {
        void Print(Stream pdf, string printerName, int copies, bool color, bool landscape, bool duplex, bool duplexHorizontal, bool collated,
                   string? paperSource, int? paperSizeKind, int? customPaperSizeWidth, int? customPaperSizeHeight, int? printerResolutionKind);
    }
}

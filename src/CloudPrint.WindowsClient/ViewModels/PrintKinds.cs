namespace CloudPrint.WindowsClient.ViewModels;

/// <summary>
/// The System.Drawing.Printing.PaperKind value that the library stores for a custom paper size.
/// </summary>
internal static class PaperSizeKind
{
    public const int Custom = 0;
}

/// <summary>
/// The System.Drawing.Printing.PrinterResolutionKind value that the library stores for high quality.
/// </summary>
internal static class PrinterResolutionKind
{
    public const int High = -4;
}

/*
 * Print settings for one job, copied value by value from a printer-to-queue assignment, so later
 * edits to the assignment do not change them.
 */
namespace CloudPrint.Library.Models
{
    public class PrintJobConfiguration
    {
        public string PrinterName { get; set; }
        public string? PaperSource { get; set; }
        public int PrintCopies { get; set; }
        public bool PrintDuplex { get; set; }
        public bool PrintDuplexHorizontal { get; set; }
        public bool PrintLandscape { get; set; }
        public bool Collated { get; set; }

        public bool PrintColor { get; set; }
        public int? PaperSizeKind { get; set; }
        public int? CustomPaperSizeWidth { get; set; }
        public int? CustomPaperSizeHeight { get; set; }
        public int? PrinterResolutionKind { get; set; }

        public PrintJobConfiguration(PrinterCloudQueueAssignment assignment)
        {
            // The null-forgiving operator only silences the compiler; an assignment without a
            // PrinterName leaves this null despite the non-nullable type.
            PrinterName = assignment.PrinterName!;
            PaperSource = assignment.PaperSourceName;
            // Read through the assignment's getter, so the value is already within 1 to 99.
            PrintCopies = assignment.PrintCopies;
            PrintDuplex = assignment.PrintDuplex;
            PrintDuplexHorizontal = assignment.PrintDuplexHorizontal;
            PrintLandscape = assignment.PrintLandscape;
            Collated = assignment.Collated;
            PrintColor = assignment.PrintColor;
            PaperSizeKind = assignment.PaperSizeKind;
            // Custom sizes are copied in hundredths of an inch, not through the millimetre views.
            CustomPaperSizeWidth = assignment.CustomPaperSizeWidth;
            CustomPaperSizeHeight = assignment.CustomPaperSizeHeight;
            PrinterResolutionKind = assignment.PrinterResolutionKind;
            
        }
    }
}

/*
 * One printer resolution entry; Name joins PrinterName and PrinterResolutionName with a hyphen.
 */
namespace CloudPrint.Library.Models
{
    public class PrinterResolution
    {
        public string? Name { get { return PrinterName + "-" + PrinterResolutionName; } }
        public string? PrinterName { get; set; }
        public string? PrinterResolutionName { get; set; }
        public int? PrinterResolutionKind { get; set; }
        public bool Default { get; set; }
    }
}

/*
 * One paper source of a printer; Name is PrinterName and SourceName joined by a hyphen.
 */
namespace CloudPrint.Library.Models
{
    public class PaperSource
    {
        public string? Name { get { return PrinterName + "-" + SourceName; } }
        public string? PrinterName { get; set; }
        public string? SourceName { get; set; }
        public bool Default { get; set; }
    }
}

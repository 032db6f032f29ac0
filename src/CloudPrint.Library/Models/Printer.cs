/*
 * Stored record for a printer, listed by GetAll through the Printer marker folder.
 */
using CloudPrint.Library.Database;

namespace CloudPrint.Library.Models
{
    public class Printer : IData
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public bool Enabled { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}

/*
 * Stored record for a cloud queue, listed by GetAll through the CloudQueue marker folder.
 */
using CloudPrint.Library.Database;

namespace CloudPrint.Library.Models
{
    public class CloudQueue : IData
    {
        public Guid Id { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public bool Enabled { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}

/*
 * Job model that does not implement IData, so DatabaseService does not store it; it carries
 * document bytes or a source URL plus cloud queue message fields.
 */
namespace CloudPrint.Library.Models
{
    public class Job
    {
        public Guid Id { get; set; }
        public string? MessageQueueName { get; set; }
        public string? SourceUrl { get; set; }
        public byte[]? Document { get; set; }
        public string? DocumentName { get; set; }
        public string? DocumentOriginalName { get; set; }
        public DateTime Created { get; set; }
        public DateTime Printed { get; set; }

        public Guid CloudQueueId { get; set; }
        public string? CloudQueueMessageId { get; set; }
        public string? CloudQueuePopReceipt { get; set; }
    }
}

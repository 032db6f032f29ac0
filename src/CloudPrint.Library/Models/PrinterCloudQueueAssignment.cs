/*
 * Stored record binding a printer to a cloud queue, together with the print settings to use.
 * Custom paper sizes are stored in hundredths of an inch, with [Ignore] millimetre views that
 * convert both ways. Copies are clamped to 1–99, and Enabled reads true only when the stored flag
 * is set and both the printer and the queue are filled in.
 */
using CloudPrint.Library.Database;

namespace CloudPrint.Library.Models
{
    public class PrinterCloudQueueAssignment : IData
    {
        private int _printCopies;
        private bool _enabled;

        public Guid Id { get; set; }
        public string? PrinterName { get; set; }
        public Guid CloudQueueId { get; set; }
        public string? CloudQueueName { get; set; }
        public string? PaperSourceName { get; set; }
        public int? PaperSizeKind { get; set; }

        [Ignore]
        public int? CustomPaperSizeWidthMillimeters { 
            get 
            {
                if (CustomPaperSizeWidth == null) return null;
                // Example: 2100 hundredths × 0.254 = 533.4, which rounds to 533 mm.
                return (int)Math.Round((decimal)(CustomPaperSizeWidth * 0.254).Value, 0);
            }
            set 
            {
                if (value == null)
                {
                    CustomPaperSizeWidth = null;
                    return;
                }
                // Rounds rather than truncates: 210 mm / 0.254 = 826.77 stores 827, which reads
                // back as 210.06, rounded to 210 mm.
                CustomPaperSizeWidth = (int)Math.Round((decimal)(value / 0.254).Value, 0);
            } 
        }
        public int? CustomPaperSizeWidth { get; set; }
        [Ignore]
        public int? CustomPaperSizeHeightMillimeters
        {
            get
            {
                if (CustomPaperSizeHeight == null) return null;
                return (int)Math.Round((decimal)(CustomPaperSizeHeight * 0.254).Value, 0);
            }
            set
            {
                if (value == null)
                {
                    CustomPaperSizeHeight = null;
                    return;
                }
                CustomPaperSizeHeight = (int)Math.Round((decimal)(value / 0.254).Value, 0);
            }
        }
        public int? CustomPaperSizeHeight { get; set; }
        public int? PrinterResolutionKind { get; set; }
        public int PrintCopies
        {
            get
            {
                if (_printCopies < 1) return  1;
                return _printCopies;
            } 
            set 
            {
                // Example: 0 or a negative value becomes 1, and 150 becomes 99.
                _printCopies = value;
                if (_printCopies < 1)
                {
                    _printCopies = 1;
                }
                else if (_printCopies > 99)
                {
                    _printCopies = 99;
                }
            } 
        }
        /// <summary>
        /// Stays true when the loaded JSON has no value for it.
        /// </summary>
        public bool PrintColor { get; set; } = true;
        public bool PrintDuplex { get; set; }
        public bool PrintDuplexHorizontal { get; set; }
        public bool PrintLandscape { get; set; }
        public bool Collated { get; set; }
        public bool Enabled 
        {
            get 
            {
                // Serialize reads this getter, so a record saved without its printer or queue is
                // stored as false and still loads disabled after they are filled in.
                if (_enabled == true && !string.IsNullOrEmpty(PrinterName) && CloudQueueId != Guid.Empty)
                {
                    return true;
                }
                return false;
            }
            set 
            {
                _enabled = value;
            }
        }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}

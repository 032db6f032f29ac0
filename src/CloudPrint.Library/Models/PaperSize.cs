/*
 * Describes one paper size of a printer. Dimensions are kept in hundredths of an inch, and Width
 * and Height expose them as millimetres converted on every access. Name joins the printer and size
 * names with a hyphen.
 */
namespace CloudPrint.Library.Models
{
    public class PaperSize
    {
        public string? Name { get { return PrinterName + "-" + PaperSizeName; } }
        public string? PrinterName { get; set; }
        public string? PaperSizeName { get; set; }
        public int? PaperSizeKind { get; set; }
        public int Width
        {
            get 
            {
                // Example: 850 hundredths × 0.254 = 215.9, which rounds to 216 mm.
                return (int)Math.Round((decimal)(_widthHundrethInch * 0.254), 0);
            }
            set
            {
                // Setting truncates instead of rounding: 100 mm / 0.254 = 393.70 stores 393, which
                // reads back as 99.82, rounded to 100.
                _widthHundrethInch = (int)(value / 0.254);
            }
        }

        private int _widthHundrethInch { get; set; }
        public int WidthHundrethInch
        {
            get 
            {
                return _widthHundrethInch;
            }
            set
            {
                _widthHundrethInch = value;
            }
        }

        public int Height
        {
            get
            {
                return (int)Math.Round((decimal)(_heightHundrethInch * 0.254), 0);
            }
            set
            {
                _heightHundrethInch = (int)(value / 0.254);
            }
        }

        public int HeightHundrethInch
        {
            get
            {
                return _heightHundrethInch;
            }
            set
            {
                _heightHundrethInch = value;
            }
        }
        
        private int _heightHundrethInch { get; set; }
        public bool Default { get; set; }
    }
}

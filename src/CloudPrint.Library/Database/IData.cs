/*
 * Contract for stored records: Id names the file, and Type, by default the runtime class name,
 * names the marker folder.
 */
namespace CloudPrint.Library.Database
{
    internal interface IData
    {
        public Guid Id { get; set; }
        public string Type { get { return this.GetType().Name; } }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}

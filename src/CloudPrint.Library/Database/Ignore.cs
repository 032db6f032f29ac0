/*
 * Marker attribute; Serialize skips any property that carries it.
 */
namespace CloudPrint.Library.Database
{
    internal class Ignore : Attribute
    {
        public Ignore()
        {

        }
    }
}

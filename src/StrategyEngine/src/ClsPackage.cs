/*
 * Envelope that ClsMonitor serializes and Program deserializes from Pub/Sub; position is read-only
 * and comes from qe, which starts as a new QuoteEntry.
 */
namespace calbeTia
{
    public class ClsPackage
    {
        public string id { get; set; }
        public string server { get; set; }
        public string timestamp { get; set; }
        public string action { get; set; }
        public string status { get; set; }
        public int position { get { return qe.position; } }
        public decimal capital { get; set; }
        public string messsage { get; set; }
        public double value { get; set; }
        public QuoteEntry qe { get; set; } = new();

    }
}

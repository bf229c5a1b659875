/*
 * Describes one event record. The constructor pre-fills its source and version fields, and the
 * settable properties carry the event, device and biometric details. Because object initializers
 * run after the constructor, any value a caller sets in an initializer replaces these defaults.
 */
namespace DrareDor.Models
{
    public class TRANSACTION
    {
        public TRANSACTION()
        {
            SRC_VERSION = "Certify.Script(" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")";
            SRC_INPROCESS = "EPIC";
            SOURCEAPPLICATION = "EPCS";            
            // Calls Util.IpAddress each time an instance is created.
            SOURCEIP = Util.IpAddress();
        }

        public string EVENTTYPE { get; set; }
        public string DESCRIPTION { get; set; }
        public string SOURCEIP { get; set; }
        public string EVENTSTATUS { get; set; }
        public string EVENTRESULT { get; set; }
        public string DEVICEID { get; set; }
        public string INDIVIDUALID { get; set; }
        public string BIOINDEX { get; set; }
        public string BIOTYPEID { get; set; }
        public string BIOSCORE1 { get; set; }
        public string BIOSCORE2 { get; set; }
        public string TIMESPAN { get; set; }
        public string SOURCEAPPLICATION { get; set; }
        public byte[] BIO_TEMPLATE { get; set; }
        public string SRC_INPROCESS { get; set; }
        public string BIO_TEMPLATE_INFO { get; set; }
        public string BIO_TEMPLATE_SIZE { get; set; }
        public byte[] ADDITIONALDATA { get; set; }
        public string SRC_VERSION { get; set; }
        public string BIODEVICETYPE { get; set; }
        public string DEVICEOS { get; set; }
        public string BIODATAID { get; set; }
        /// <summary>
        /// The only nullable int, so it can be absent, while the score and ID values are strings.
        /// </summary>
        public int? RETRYCOUNT { get; set; }

        public string TraceId { get; set; }

    }
}

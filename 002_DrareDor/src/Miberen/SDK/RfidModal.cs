/*
 * RFID reader state: codes, a connection flag, an RFIDData flag, status message, the card data, a
 * timestamp and a domain name.
 */
using System;

namespace Miberen.SDK
{
    public class RfidModal
    {
        public int Code { get; set; }

        public string StatusCode { get; set; }

        public bool Connected { get; set; }

        public bool RFIDData { get; set; }

        public string StatusMessage { get; set; }

        public string CardData { get; set; }

        public DateTime Timestamp { get; set; }
        public string DomainName { get; set; }
    }
}

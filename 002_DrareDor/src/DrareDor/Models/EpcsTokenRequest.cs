/*
 * Bundles token credentials, identifiers and one TRANSACTION as a value-type request.
 */
namespace DrareDor.Models
{
    public struct EpcsTokenRequest
    {
        public string Token;
        public string OTP;
        public string APIKEY;
        public string USERNAME;
        public string SESSIONID;
        public string TokenType;
        public string CERTIFYID { get; set; }
        public string IND_ID { get; set; }
        /// <summary>
        /// TRANSACTION is a reference type, so copies of this struct share one instance. In a
        /// default struct it is null, and the TRANSACTION constructor has not run.
        /// </summary>
        public TRANSACTION TRANSACTION;
    }
}

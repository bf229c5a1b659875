/*
 * Collects search criteria as mostly string properties.
 */
namespace DrareDor.Models
{
    public class SEARCH_PARAMS
    {
        public string FIRSTNAME { get; set; }
        public string LASTNAME { get; set; }
        public string NATIONALID { get; set; }
        public string BIOTYPE { get; set; }
        public string SSN { get; set; }
        /// <summary>
        /// DOB is a string, not a DateTime, so any date format is passed on unchecked.
        /// </summary>
        public string DOB { get; set; }
        public string DATA1 { get; set; }
        public string DATA2 { get; set; }
        public string DATA3 { get; set; }
        public string DATA4 { get; set; }
        public string IDENTIFYRESULT { get; set; }
        public string APPLICATIONNAME { get; set; }
        public string ACTIONFLAG { get; set; }
        public int? FacilityId { get; set; }
        /// <summary>
        /// A nullable long here, while the response types carry CERTIFYID as a string.
        /// </summary>
        public long? CERTIFYID { get; set; }

    }

}

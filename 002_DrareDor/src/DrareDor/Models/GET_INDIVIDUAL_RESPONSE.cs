/*
 * Shapes the result of fetching an individual: a status envelope, a nested INDIVIDUALDATA graph
 * and retry and lock state.
 */
using System.Collections.Generic;

namespace DrareDor.Models
{
    public class GET_INDIVIDUAL_RESPONSE
    {
        public int CODE { get; set; }
        public string MESSAGE { get; set; }
        public string ADDITIONALINFO { get; set; }
        public string REFID { get; set; }
        public string CERTIFYID { get; set; }
        /// <summary>
        /// A list of pairs and not a dictionary, so the same string key can appear more than once.
        /// </summary>
        public List<KeyValuePair<string, int>> Multipleresult { get; set; }
        /// <summary>
        /// Null unless it is assigned.
        /// </summary>
        public INDIVIDUALDATA INDIVIDUALDATA { get; set; }

        public int SubCode { get; set; }
        public int RetryCount { get; set; }
        public bool IsLocked { get; set; }
    }
    /// <summary>
    /// Groups the individual's sections. Every list here stays null until it is assigned, so
    /// readers must check for null before they enumerate.
    /// </summary>
    public class INDIVIDUALDATA
    {
        public BASICDATA BASICDATA { get; set; }
        public UNIQUEINFOS UNIQUEINFOS { get; set; }
        public List<ADDRESS> IND_ADDRESS { get; set; }
        public List<EMAILS> IND_EMAILS { get; set; }
        public List<COMMUNICATION> IND_COMMUNICATION { get; set; }
        public List<IND_BIO> IND_BIO { get; set; }
        public List<INSURANCE> INSURANCE { get; set; }
        public MISCELLANEOUS MISCELLANEOUS { get; set; }
    }
    /// <summary>
    /// Holds one stored biometric record with typed fields, where BIO_INFO uses strings.
    /// </summary>
    public class IND_BIO
    {
        public int BIO_DATAID { get; set; }

        public byte[] BIOTEMPLATE1 { get; set; }
        public byte[] BIOTEMPLATE2 { get; set; }
        public byte[] BIOIMAGE { get; set; }

        public string BIO_IMAGE_INFO { get; set; }
        public string BIO_IMAGE_FSURL { get; set; }
        public string BIO_IMAGE_SIZE { get; set; }

        public string BIO_TEMPLATE1_INFO { get; set; }
        public string BIO_TEMPLATE1_SIZE { get; set; }

        public string BIO_TEMPLATE2_INFO { get; set; }
        public string BIO_TEMPLATE2_SIZE { get; set; }
        public string BIO_INDEX { get; set; }
        /// <summary>
        /// BIO_REFUSED and BIO_ISVALID are non-nullable ints, while BIO_TYPEID and BIO_DONOTASK are
        /// nullable. Converting to or from BIO_INFO's string fields therefore needs parsing.
        /// </summary>
        public int BIO_REFUSED { get; set; }
        public string BIO_REFUSEREASON { get; set; }
        public int? BIO_TYPEID { get; set; }
        public int BIO_ISVALID { get; set; }
        public int? BIO_DONOTASK { get; set; }
        /// <summary>
        /// Non-nullable, so an unset date reads as DateTime.MinValue and not as null.
        /// </summary>
        public System.DateTime BIO_RECORDDATE { get; set; }

        public System.DateTime BIO_MODIFIEDDATE { get; set; }
    }

}

/*
 * Carries one biometric capture as plain settable properties: a primary image, a second image slot
 * and two template slots. Each slot pairs a byte array with string INFO and SIZE values, so sizes
 * are kept as text and not as numbers. Only DONOTASK and BIODATAID are typed, as nullable ints, so
 * they can be absent.
 */
namespace DrareDor.Models
{
    public class BIO_INFO
    {
        public byte[] BIO_IMAGE { get; set; }
        public string BIO_IMAGE_INFO { get; set; }
        public string BIO_IMAGE_FSURL { get; set; }
        public string BIO_IMAGE_SIZE { get; set; }
        public byte[] BIO_IMAGE1 { get; set; }
        public string BIO_IMAGE_INFO1 { get; set; }
        public string BIO_IMAGE_SIZE1 { get; set; }
        public byte[] BIO_TEMPLATE1 { get; set; }
        public string BIO_TEMPLATE1_INFO { get; set; }
        public string BIO_TEMPLATE1_SIZE { get; set; }
        public byte[] BIO_TEMPLATE2 { get; set; }
        public string BIO_TEMPLATE2_INFO { get; set; }
        public string BIO_TEMPLATE2_SIZE { get; set; }
        /// <summary>
        /// From here on every field is a string, including ISVALID and BIO_TYPEID, so any caller
        /// that works with them must parse them. IND_BIO holds the same kind of values typed as
        /// int.
        /// </summary>
        public string BIO_REGISTRATIONINFO { get; set; }
        public string BIO_REGISTRATIONSCORE { get; set; }
        public string BIO_SOURCEDEVICE { get; set; }
        public string BIO_INDEX { get; set; }
        public string BIO_REFUSED { get; set; }
        public string BIO_REFUSEREASON { get; set; }
        public string BIO_TYPEID { get; set; }
        public int? DONOTASK { get; set; }
        public int? BIODATAID { get; set; }
        public string STATUS { get; set; }
        public string ISVALID { get; set; }
        public string CompositData { get; set; }

    }
}

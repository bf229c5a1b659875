/*
 * Holds up to four ID document images, each with byte data plus string info and size, along with
 * typing and source fields. IND_ID is the only nullable int. Every other int reads as 0 when
 * unset, so 0 cannot be told apart from "not provided".
 */
namespace DrareDor.Models
{
    public class ID_INFO
    {
        public int ID { get; set; }
        public int? IND_ID { get; set; }
        public byte[] ID_IMAGE1 { get; set; }
        public string ID_IMAGE1_INFO { get; set; }
        public string ID_IMAGE1_SIZE { get; set; }
        public byte[] ID_IMAGE2 { get; set; }
        public string ID_IMAGE2_INFO { get; set; }
        public string ID_IMAGE2_SIZE { get; set; }
        public byte[] ID_IMAGE3 { get; set; }
        public string ID_IMAGE3_INFO { get; set; }
        public string ID_IMAGE3_SIZE { get; set; }
        public byte[] ID_IMAGE4 { get; set; }
        public string ID_IMAGE4_INFO { get; set; }
        public string ID_IMAGE4_SIZE { get; set; }
        public string ID_NOTES { get; set; }
        public int ID_TYPEID { get; set; }
        public int SRC_TERM_ID { get; set; }
        public string STATUS { get; set; }
        public string SRC_INPROCESS { get; set; }
        /// <summary>
        /// ISVALID is an int here, whereas BIO_INFO stores ISVALID as a string.
        /// </summary>
        public int ISVALID { get; set; }
        public int VALIDATIONID { get; set; }
        public int SRC_INS_ID { get; set; }
        public int SRC_LOC_ID { get; set; }
        public int SRC_USERID { get; set; }

    }
}

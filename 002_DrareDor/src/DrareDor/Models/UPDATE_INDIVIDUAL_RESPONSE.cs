/*
 * Holds the status envelope returned after an individual update, plus CERTIFYID.
 */
namespace DrareDor.Models
{
    public class UPDATE_INDIVIDUAL_RESPONSE
    {
        public int CODE { get; set; }
        public string MESSAGE { get; set; }
        public string ADDITIONALINFO { get; set; }
        public string REFID { get; set; }
        public string CERTIFYID { get; set; }
    }

}

/*
 * Holds the status envelope returned after a biometric update.
 */
namespace DrareDor.Models
{
    public class UPDATE_BIOMETRIC_RESPONSE
    {
        public int CODE { get; set; }
        public string MESSAGE { get; set; }
        public string ADDITIONALINFO { get; set; }
        public string REFID { get; set; }
    }

}

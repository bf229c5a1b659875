/*
 * Holds the identifiers returned after adding an individual, with no CODE or MESSAGE fields.
 */
namespace DrareDor.Models
{
    public class ADD_INDIVIDUAL_RESPONSE
    {        
        public string REFID { get; set; }
        public string CERTIFYID { get; set; }
        public int INDIVIDUALID { get; set; }
    }

}

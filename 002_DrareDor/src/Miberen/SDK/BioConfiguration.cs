/*
 * Holds finger, face and palm settings as plain strings.
 */
namespace Miberen.SDK
{
    public class BioConfiguration
    {
        public string finger { get; set; }
        public string face { get; set; }
        public string palm { get; set; }
    }
}

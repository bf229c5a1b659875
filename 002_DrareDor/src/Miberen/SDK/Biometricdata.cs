/*
 * Wraps one byte array of biometric data.
 */
namespace Miberen.SDK
{
    public class Biometricdata
    {
        public byte[] BioData { get; set; }
    }
}

/*
 * Carries a single duplicate_bio string with a biometric request.
 */
namespace Miberen.SDK
{
    public class BiometricParameters
    {
        public string duplicate_bio { get; set; }
    }
}

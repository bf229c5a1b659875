/*
 * Biometric request combining user identity, process type, authentication id, device and
 * application details with the raw biometric bytes and an integer index array; members are null
 * until set.
 */
namespace Miberen.SDK
{
    public class BiometricRequest
    {
        public string user_name { get; set; }
        public ProcessType process_type { get; set; }
        public AuthenticationId authentication_id { get; set; }
        public string correlation_id { get; set; }
        public string unique_id { get; set; }
        public string applicationType { get; set; }
        public AuthRequestDeviceData device_data { get; set; }
        public ApplicationParameters application_parameters { get; set; }
        public BiometricParameters biometric_parameters { get; set; }
        public byte[] biometricdata { get; set; }
        public int[] bioIndex { get; set; }
        public string SamlAudience { get; set; }

    }
}

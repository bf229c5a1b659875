/*
 * Data shapes for API responses: configuration results, verification outcomes, biometric device
 * counts, Azure login settings and machine details. Status and Action go through Newtonsoft's
 * StringEnumConverter, so they are written and read as enum names rather than numbers.
 */
using Certify.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miberen.SDK
{
    public struct MachineDetails
    {

        public string MachineName { get; set; }
        public string Username { get; set; }
        public string OSVersion { get; set; }
        public string IPAddress { get; set; }
        public string DeviceId { get; set; }
        public string SourceVersion { get; set; }
        public string SourceApplication { get; set; }
        public string CurrentGUID { get; set; }
    }
    /// <summary>
    /// ConfigResponse is a class, so unlike the structs here it can be null and is shared by
    /// reference when passed around.
    /// </summary>
    public class ConfigResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public Status Status { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public EpcsAction Action { get; set; }
        public string Message { get; set; }
        public AzureConfig AzureConfig { get; set; }
        public Feature Feature { get; set; }
        public string OtpToken { get; set; }
        public string TokenType { get; set; }
        public string IndividualId { get; set; }
        public DeviceSettings DeviceSettings { get; set; }
        public int RetryAttempt { get; set; }
    }
    /// <summary>
    /// Code and DeviceCount stay zero if the JSON leaves them out.
    /// </summary>
    public struct BioDeviceResponse
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public int DeviceCount { get; set; }
    }
    public struct AzureConfig
    {
        public string Login { get; set; }
        public string Tenant { get; set; }
        public string Client { get; set; }
    }

    /// <summary>
    /// VerifyResponse holds RetryAttempt as a string while ConfigResponse holds it as an int, so
    /// moving the value between them needs a conversion.
    /// </summary>
    public struct VerifyResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public Status Status { get; set; }
        public bool BioFailed { get; set; }
        public bool OtpFailed { get; set; }
        public string BioResponseCode { get; set; }
        public string BioResponseSubCode { get; set; }
        public string ProcessType { get; set; }
        public bool IsLocked { get; set; }
        public string RetryAttempt { get; set; }
        public bool IsServerErrors { get; set; }
        public string Message { get; set; }
    }
}

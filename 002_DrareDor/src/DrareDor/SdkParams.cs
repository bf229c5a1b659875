using Certify.Shared;
using Newtonsoft.Json;

namespace DrareDor {
    /// <summary>
    /// Shares JSON names with DeviceParams. Fields missing from the JSON keep struct defaults: null
    /// strings, and 0 for Delay and RetryCount.
    /// </summary>
    public struct SdkParams {
        /// <summary>
        /// Fpex, Leica, Zwing, WaveSwap etc.
        /// </summary>
        [JsonProperty("templateType")]
        public string TemplateType { get; set; }

        /// <summary>
        /// Secugen, Futronic
        /// </summary>
        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }

        /// <summary>
        /// Key value parameters for the drivers, specific to device and template types.
        /// </summary>
        [JsonProperty("settings")]
        public DeviceSettings Settings { get; set; }

        /// <summary>
        /// After Receiving Request, How Many Millisecond Script Should Wait Before Doing Some Work
        /// </summary>
        [JsonProperty("delay")]
        public int Delay { get; set; }

        /// <summary>
        /// In Case of 0 Match Score In Verification Attempt, How Many Times Script Should Retry
        /// </summary>
        [JsonProperty("retryCount")]
        public int RetryCount { get; set; }

        public override string ToString() {
            return $"SdkParams[TemplateType:{TemplateType}, DeviceType: {DeviceType}, Settings: {Settings}, Delay: {Delay}, RetryCount: {RetryCount}]";
        }
    }

    /// <summary>
    /// Holds the SdkParams fields without Delay and RetryCount, so the same JSON can be read as
    /// either type.
    /// </summary>
    public struct DeviceParams {
        /// <summary>
        /// Fpex, Leica, Zwing, WaveSwap etc.
        /// </summary>
        [JsonProperty("templateType")]
        public string TemplateType { get; set; }

        /// <summary>
        /// Secugen, Futronic
        /// </summary>
        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }

        /// <summary>
        /// Key value parameters for the drivers, specific to device and template types.
        /// </summary>
        [JsonProperty("settings")]
        public DeviceSettings Settings { get; set; }

        public override string ToString() {
            return $"DeviceParams[TemplateType: {TemplateType}, DeviceType: {DeviceType}, Settings: {Settings}]";
        }
    }

    /// <summary>
    /// With no JsonProperty attributes, this struct serializes under its PascalCase property names.
    /// </summary>
    public struct BioConfig {
        /// <summary>
        /// FPEX, Leica, Zwing, WaveSwap
        /// </summary>
        public string TemplateType { get; set; }

        /// <summary>
        /// Secugen, Futronic
        /// </summary>
        public string DeviceType { get; set; }

        public int MatchScore { get; set; }

        public int SpoofScore { get; set; }

        public int QualityScore { get; set; }

        /// <summary>
        /// After Receiving Request, How Many Millisecond Script Should Wait Before Doing Some Work
        /// </summary>
        public int Delay { get; set; }

        /// <summary>
        /// In Case of 0 Match Score In Verification Attempt, How Many Times Script Should Retry
        /// </summary>
        public int RetryCount { get; set; }

        public int TimeOut { get; set; }

        public string ServerKey { get; set; }

        public string SessionKey { get; set; }

        public DeviceSettings ToDeviceSettings() {
            // The JSON round trip carries over only the properties DeviceSettings declares with
            // matching names. Newtonsoft ignores the rest by default, including ServerKey and
            // SessionKey unless DeviceSettings has them.
            string jsonString = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<DeviceSettings>(jsonString);
        }
    }
}

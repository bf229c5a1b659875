/*
 * Biometric capture settings: typed finger and face settings plus a palm string. ToDeviceSettings
 * copies the finger thresholds into a DeviceSettings object, so face and palm values play no part
 * in it; FaceSetting holds a min-max range per image quality check.
 */
using Certify.Shared;
namespace Miberen.SDK
{
    public class BiometricConfiguration
    {
        public FingerSetting finger { get; set; }
        public FaceSetting face { get; set; }
        public string palm { get; set; }

        /// <summary>
        /// Needs finger to be set; with finger null, the first access to finger.TimeOut throws
        /// NullReferenceException.
        /// </summary>
        internal DeviceSettings ToDeviceSettings()
        {
            int to;
            // TimeOut arrives as a string: "30" gives 30, while null, empty or non-numeric text
            // makes TryParse return false and leaves to at 0.
            int.TryParse(finger.TimeOut, out to);
            return new DeviceSettings
            {
                Delay = finger.delay,
                MatchScore = finger.MatchScore,
                QualityScore = finger.QualityScore,
                SpoofScore = finger.SpoofScore,
                RetryCount=finger.RetryCount,
                TimeOut=to
            };
        }
    }
    public class FingerSetting
    {
        public int delay { get; set; }
        public string DeviceType { get; set; }
        public int MatchScore { get; set; }
        public int SpoofScore { get; set; }
        public int QualityScore { get; set; }
        public int RetryCount { get; set; }
        public string TemplateType { get; set; }

        /// <summary>
        /// Kept as text; within this code only ToDeviceSettings turns it into a number.
        /// </summary>
        public string TimeOut { get; set; }

        /// <summary>
        /// Logging text with the numeric thresholds and TimeOut; DeviceType and TemplateType are
        /// left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[delay: {0}, MatchScore: {1}, SpoofScore: {2}, QualityScore: {3}, RetryCount: {4}, TimeOUt: {5}]", delay, MatchScore, SpoofScore, QualityScore, RetryCount, TimeOut);
        }
    }

    public class FaceSetting
    {
        public MinMaxVal Sharpness { get; set; }
        public MinMaxVal Brightness { get; set; }
        public MinMaxVal Contrast { get; set; }
        public MinMaxVal UniqueIntensityLevels { get; set; }
        public MinMaxVal Shadow { get; set; }
        public MinMaxVal NoseShadow { get; set; }
        public MinMaxVal Specularity { get; set; }
        public MinMaxVal EyeGaze { get; set; }
        public MinMaxVal EyeStatusR { get; set; }
        public MinMaxVal EyeStatusL { get; set; }
        public MinMaxVal GlassStatus { get; set; }
        public MinMaxVal HeavyFrame { get; set; }
        public MinMaxVal MouthStatus { get; set; }
        public MinMaxVal BackgroundUniformity { get; set; }
        public MinMaxVal RedEyeR { get; set; }
        public MinMaxVal RedEyeL { get; set; }
        public MinMaxVal Roll { get; set; }
        public MinMaxVal Yaw { get; set; }
        public MinMaxVal Pitch { get; set; }
        public MinMaxVal EyeDistance { get; set; }
        public MinMaxVal FaceConfidence { get; set; }
        public MinMaxVal FaceVerificationConfidence { get; set; }
        public FaceErrors faceErrors { get; set; }
        public int MatchScore { get; set; }
        public string CompanyId { get; set; }
    }

    /// <summary>
    /// A default value has min and max 0 and IsConfigured false, so a check absent from the data
    /// reads as not configured.
    /// </summary>
    public struct MinMaxVal
    {
        public int min { get; set; }
        public int max { get; set; }
        public bool IsConfigured { get; set; }
    }
}

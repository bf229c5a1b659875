/*
 * Company settings: region, timezone, logo and icon strings, plus authentication factor flags
 * split into mobile options and native options.
 */
using Newtonsoft.Json;

namespace Miberen.SDK
{
    public class CompanyConfiguration
    {
        public string region { get; set; }
        public string timezone { get; set; }
        public string companyLogo { get; set; }
        public string companyIcon { get; set; }
        public CompanyAuthFactors companyAuthfactors { get; set; }
    }

    public class CompanyAuthFactors
    {
        /// <summary>
        /// Both groups are null until set, so readers must check them before reading their flags.
        /// </summary>
        public MobileOptions mobileOptions { get; set; }
        public NativeOptions nativeOptions { get; set; }
    }

    /// <summary>
    /// Together with NativeOptions, these flags cover every Auth_Factor factor except ble; each
    /// defaults to false.
    /// </summary>
    public class MobileOptions
    {
        public bool isPalmPush { get; set; }
        public bool isFacePush { get; set; }
        public bool isPush { get; set; }
        public bool isTotp { get; set; }
        public bool isSMS { get; set; }
        public bool isCall { get; set; }
    }

    public class NativeOptions
    {
        public bool isFace { get; set; }
        public bool isFinger { get; set; }
        public bool isRfid { get; set; }
        public bool isPalm { get; set; }
        public bool isPassword { get; set; }
        public bool isHardwareToken { get; set; }
        public bool isSoftwareToken { get; set; }
    }
}

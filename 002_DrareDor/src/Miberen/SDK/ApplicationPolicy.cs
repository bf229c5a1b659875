/*
 * Policy description: a name, AD and email domains, an IP list and a set of per-factor boolean
 * flags.
 */
using System.Collections.Generic;

namespace Miberen.SDK
{
    public class ApplicationPolicy
    {
        public string policyName { get; set; }
        public string adDomain { get; set; }
        public string emailDomain { get; set; }
        public List<string> ip { get; set; }
        public PolicyAuthFactor policyAuthfactors { get; set; }
    }

    /// <summary>
    /// Fourteen independent flags, one per factor, all false by default, so any mix can be switched
    /// on and an unset factor reads as off.
    /// </summary>
    public class PolicyAuthFactor
    {
        public bool isface { get; set; }
        public bool isPalmPush { get; set; }
        public bool isPalm { get; set; }
        public bool isFacePush { get; set; }
        public bool isPush { get; set; }
        public bool istotp { get; set; }
        public bool issms { get; set; }
        public bool isCall { get; set; }
        public bool isFinger { get; set; }
        public bool isRfid { get; set; }
        public bool isPassword { get; set; }
        public bool isHardwareToken { get; set; }
        public bool isSoftwareToken { get; set; }
        public bool isBle { get; set; }
    }
}

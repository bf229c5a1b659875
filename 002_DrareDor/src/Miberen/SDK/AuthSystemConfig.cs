/*
 * Machine-level settings: a status code, machine name, auto-logon flag and PC identifier.
 */
namespace Miberen.SDK
{
    public class AuthSystemConfig
    {
        public int Status { get; set; }
        public string MachineName { get; set; }
        public bool IsAutoLogon { get; set; }
        public string PcIdentifier { get; set; }

    }
}

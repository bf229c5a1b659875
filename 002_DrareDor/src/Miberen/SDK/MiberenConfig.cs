/*
 * Per-machine record: ids, machine and computer details, PC identifier, who installed and last
 * used it, a status code and auto-logon and update flags.
 */
namespace Miberen.SDK
{ 
    public class MiberenConfig
    {
        public int Id { get; set; }
        public long CompanyId { get; set; }
        public string MachineName { get; set; }
        public string ComputerInfo { get; set; }
        public string PcIdentifier { get; set; }
        public string InstalledBy { get; set; }
        public int Status { get; set; }
        public string LastUsedby { get; set; }
        public bool IsAutoLogon { get; set; }
        public bool IsUpdate { get; set; }
    }
}

/*
 * Result listing a user's authentication factors as integer codes, with a Code and Message
 * describing the result.
 */
using System.Collections.Generic;

namespace Miberen.SDK
{
    public class UserAuthFactor
    {
        public int AuthFactor { get; set; }
    }

    public class UserAuthFactorList
    {
        public List<UserAuthFactor> UserAuthFactor { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }
}

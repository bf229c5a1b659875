/*
 * Enrollment details held as three lists, typed AuthFactorList, EnrolledBioList and CardIdDetails;
 * each list is null until set.
 */
using Miberen.SDK;
using System;
using System.Collections.Generic;

namespace Miberen.SDK
{
    public class EnrollDetails
    {
        public List<AuthFactorList> cUserAuthFactor { get; set; }
        public List<EnrolledBioList> userDetails { get; set; }
        public List<CardIdDetails> CardDetailsList { get; set; }
    }
    /// <summary>
    /// One card record; nullable members stay null when the data omits them, so callers check
    /// HasValue before using them.
    /// </summary>
    public class CardIdDetails
    {
        public int Id { get; set; }
        public string CardId { get; set; }
        public string FacilityAccessCode { get; set; }
        public int? UserId { get; set; }
        public long? CompanyId { get; set; }
        public int? SrcUserId { get; set; }
        public int? Status { get; set; }
        public DateTime? UTCRecordDate { get; set; }
        public DateTime? UTCUpdatedDate { get; set; }
    }
}

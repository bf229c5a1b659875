/*
 * Defines a visitor record and the two responses that carry visitors back: one for an add and one
 * for a fetch. Both responses share the CODE, MESSAGE, ADDITIONALINFO and REFID envelope used by
 * the other response types.
 */
using System;
using System.Collections.Generic;

namespace DrareDor.Models
{
    public class VISITOR
    {
        /// <summary>
        /// ID and the source fields other than SRC_INS_ID are non-nullable, so they read as 0 when
        /// unset.
        /// </summary>
        public int ID { get; set; }
        public int? IND_ID { get; set; }
        public string PREFIX { get; set; }
        public string FIRSTNAME { get; set; }
        public string MIDDLENAME { get; set; }
        public string LASTNAME { get; set; }
        public string SUFFIX { get; set; }
        public DateTime? DOB { get; set; }
        public string ADDRESS { get; set; }
        public string CITY { get; set; }
        public string STATE { get; set; }
        public string ZIP { get; set; }
        public string GENDER { get; set; }
        public string PHONE { get; set; }
        public string NATIONALID { get; set; }
        public string COMPANYNAME { get; set; }
        public string VISITINGPERSON { get; set; }
        public string NOTES { get; set; }
        /// <summary>
        /// The visit timestamps are nullable, so a step that has not happened yet can stay null
        /// rather than DateTime.MinValue.
        /// </summary>
        public DateTime? STARTTIME { get; set; }
        public DateTime? ENDTIME { get; set; }
        public int? VISITSTATUSFLAG { get; set; }
        public DateTime? ARRIVEDTIME { get; set; }
        public DateTime? CHEKINTIME { get; set; }
        public DateTime? CHECKOUT { get; set; }
        public int ISVALID { get; set; }
        /// <summary>
        /// Nullable here, whereas ID_INFO declares SRC_INS_ID as a non-nullable int.
        /// </summary>
        public int? SRC_INS_ID { get; set; }
        public int SRC_LOC_ID { get; set; }
        public int SRC_TER_ID { get; set; }
        public int SRC_USERID { get; set; }
        public string SRC_INPROCESS { get; set; }
        public int WHOBROUGHTIN { get; set; }
        public string VISITREASON { get; set; }
        public string SSN { get; set; }
        public string MRN { get; set; }
    }
    public class ADD_VISITOR_RESPONSE
    {
        public int CODE { get; set; }
        public string MESSAGE { get; set; }
        public string ADDITIONALINFO { get; set; }
        public string REFID { get; set; }
        /// <summary>
        /// Nullable, so a missing total stays distinct from zero.
        /// </summary>
        public int? TotalVisitorscount { get; set; }
    }
    public class GET_VISITOR_RESPONSE
    {
        public int CODE { get; set; }
        public string MESSAGE { get; set; }
        public string ADDITIONALINFO { get; set; }
        public string REFID { get; set; }
        /// <summary>
        /// Null unless it is assigned, so readers must check for null before they enumerate.
        /// </summary>
        public List<VISITOR> VISITOR { get; set; }
        public int? TotalVisitorscount { get; set; }
    }
}

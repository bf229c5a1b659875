/*
 * Records one screening question and its answer, with optional location context.
 */
using System;

namespace DrareDor.Models
{
    public class SCREENINGDATA
    {
        public string QUESTION { get; set; }
        /// <summary>
        /// Nullable, so a null answer stays distinct from false.
        /// </summary>
        public bool? ANSWER { get; set; }
        public DateTime? RECORDDATE { get; set; }
        public int? INS_ID { get; set; }
        public int? FACILITY_ID { get; set; }
        public int? LOC_ID { get; set; }
    }

}

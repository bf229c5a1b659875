/*
 * One authentication event record: factor, time, event type and status, error text, application
 * version, source process and source IP; ApiRequest carries a list of these.
 */
using System;

namespace Miberen.SDK
{
    public class TransactionData
    {
        public Miberen.API.AuthenticationType AuthFactor { get; set; }
        public DateTime Time { get; set; }
        public AuthEventType EventType { get; set; }
        public AuthEventStatus EventStatus { get; set; }
        public string Error { get; set; }
        public string ApplicationVersion { get; set; }
        public string SrcInProcess { get; set; }
        public string SourceIP { get; set; }
    }
}

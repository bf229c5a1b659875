/*
 * Carries the event type, message, user id and SAML token for SDK events.
 */
using DrareDor;
using System;

namespace Miberen.SDK
{
    public class SdkEventArgs : EventArgs
    {
        public SdkEventType EventType { get; set; }
        public string Message { get; set; }
        public string UserId { get; set; }
        public string SAMLToken { get; set; }

        /// <summary>
        /// The text leaves out SAMLToken and shows only the type, message and user id.
        /// </summary>
        public override string ToString()
        {
            return string.Format("SdkEventMessage[EventType: {0}, Message: {1} userid:{2}]", EventType, Message, UserId);
        }
    }
}

/*
 * Plain data types for an authentication API: a call result, a login token response, and request
 * and device descriptions, with no logic of their own. The classes give defaults so unset members
 * read as false or empty, while the structs leave their string and list members null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Miberen.SDK
{
    public class ApiResult
    {
        /// <summary>
        /// A new ApiResult reads as failed with an empty message until a call fills it in.
        /// </summary>
        public bool IsSuccess { get; set; } = false;
        public string ResultMessage { get; set; } = string.Empty;
        public bool networkDown { get; set; } = false;
    }

    /// <summary>
    /// MibeRen Login Response class which holds properties for 
    /// mapping server response for login authentication
    /// </summary>
    [Serializable]
    public class LoginResponse
    {
        /// <summary>
        /// Public fields rather than properties, each preset to an empty string, so a field left
        /// unassigned reads as "" rather than null.
        /// </summary>
        public string access_token = string.Empty;
        public string token_type = string.Empty;
        public string expires_in = string.Empty;
        public string userName = string.Empty;
        public string emailConfirmed = string.Empty;
        public string CompanyId = string.Empty;
        public string UserId = string.Empty;
        public string issued = string.Empty;
        public string expires = string.Empty;
        public string error = string.Empty;
        public string error_description = string.Empty;

        // Respponse variable
        public string UniqueUserId = string.Empty;
    }

    /// <summary>
    /// Value type: copies are independent, and a default instance has every string null.
    /// </summary>
    public struct _UserGeographics
    {
        public string Ip { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string State { get; set; }
    }

    public struct _BioRequest
    {
        /// <summary>
        /// Null in a default instance, so a list must be assigned before items can be added.
        /// </summary>
        public List<int> bioIndex { get; set; }
    }

    public struct EnrolledBioList
    {
        public string UserId { get; set; }
        public string CompanyId { get; set; }
        public string BioTypeId { get; set; }
        public string BioIndex { get; set; }
        public string BioDeviceId { get; set; } //A device id is only applicable to 'Touch' bio authentication
        public string BioSourceDevice { get; set; }
        public string UtcRecordDate { get; set; }
        public string MobilePlatform { get; set; }
    }

    public struct AuthFactorList
    {
        public int AuthFactor { get; set; }
    }

    /// <summary>
    /// A class with no initializers, so every property starts null.
    /// </summary>
    public class DeviceInfoes
    {
        public string BrowserName { get; set; }
        public string BrowserVersion { get; set; }
        public string OS { get; set; }
        public string OsVersion { get; set; }
        public string Device { get; set; }

        // Additional Variables Only for MibeRen PC Application.
        public string Certify_App_Version { get; set; }
        public string MachineName { get; set; }
        public string Local_IP { get; set; }
        public string AD_Domain { get; set; }
    }

    /// <summary>
    /// Value type holding plain strings; assigning it copies all four values.
    /// </summary>
    public struct LoginAsyncRequest
    {
        public string Username { get; set; }
        public string ApplicationKey { get; set; }
        public string SecretKey { get; set; }
        public string HostName { get; set; }
    }
}

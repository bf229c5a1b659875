// Stand-in for the clinical host program's authentication contract: only the interfaces and
// enums that the plug-in calls, written from its callers. The host itself is not rebuilt.
using System.Collections.Generic;

namespace Epic.Core.Authentication.AuthenticationCommon
{
    public enum AuthenticationObject
    {
        NursingRover
    }

    /// <summary>
    /// DirectAction and Request name one action, and so do PassiveLogin and PassiveResponse:
    /// the plug-in routes by one name and its handlers check the other.
    /// </summary>
    public enum AuthenticationAction
    {
        Search,
        DirectAction,
        Request = DirectAction,
        PassiveLogin,
        PassiveResponse = PassiveLogin
    }

    public enum AuthDataRequirement
    {
        RequiredMayBeEditable,
        Optional
    }

    public enum AuthErrorCodes
    {
        SystemError,
        Unknown,
        Auth,
        Cancel,
        UtilityFailed,
        ConfigInvalid
    }

    public enum AuthenticationResult
    {
        Success,
        Cancel
    }
}

namespace Epic.Core.Authentication.AuthenticationInterfaces
{
    using Epic.Core.Authentication.AuthenticationCommon;

    /// <summary>
    /// The host's side: a plug-in answers an asynchronous action through it.
    /// </summary>
    public interface IAuthenticationHostNET
    {
        bool ActionComplete(AuthenticationResult result, Dictionary<string, string> response, string progId);
    }

    public interface IAuthenticationNET
    {
        bool Initialize(IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent);

        bool PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthDataRequirement> neededInfo, out string errorMessage);

        Dictionary<string, string> PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage);

        void StopAction();

        void Destroy();
    }

    public interface IAuthenticationNETLoginResult
    {
        void LoginResult(bool Result, int ResultCode, out bool TryAgain);
    }
}

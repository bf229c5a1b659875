/*
 * Routes badge (RFID), password and second-factor logon requests to the local agent, a Citrix
 * virtual channel, the workstation controller or an HTTP authentication endpoint. The route
 * depends on whether ThinClientHelper reports a local, Citrix or VMware session. A Citrix badge
 * request is packed into a buffer of a header plus UTF-16 strings, written in chunks to a channel
 * opened for that one exchange, and answered by a reply buffer that the caller frees. Direct HTTP
 * authentication builds an EpicAuthenticationRequest from LocalStateManager data with Environment
 * fallbacks, and runs the async call synchronously through JoinableTaskFactory.
 * LocalStateManager's lock state gates second-factor attempts, and every member is static.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static MibeRen.Epic.Shared.DataModels;
using static MibeRen.Epic.Shared.HttpHandler;
using NLog;
using MibeRen.Epic.Shared;
using static MibeRen.Epic.Shared.WinFrameApi;
using Microsoft.VisualStudio.Threading;
using DrareDor.Properties;

namespace DrareDor.LogonContext
{
    public class LogonContextHelper
    {
        private static readonly Logger _logger = LogManager.GetLogger("axscrpt-lgnctxthlpr");
        /// <summary>
        /// Name of a system-wide event that WaitIfAppSecured opens and waits on while the state is
        /// LoggedIn; EventWaitHandle.OpenExisting does not create it, so another process must have
        /// created it first.
        /// </summary>
        private const string unlockEventName = @"SSLauncher_C19B98AF-F920-40DA-9E2A-5CF1B15D9922_Unlock";

        /// <summary>
        /// Blocks direct construction; all members are static, so an instance would carry nothing.
        /// </summary>
        protected LogonContextHelper()
        {
        }

        /// <summary>
        /// Local sessions always report that password authentication is allowed;
        /// AuthenticatePassword returns this value for them.
        /// </summary>
        private static bool LocalPasswordAuthenticate => true;

        private static IMibeRenAgentComm GetCommObject()
        {
            return Ole32.CreateInstance();
        }

        /// <summary>
        /// Asks the local agent's COM object to read a badge; with no agent object, userName is set
        /// empty and false is returned, so the out parameter is always assigned.
        /// </summary>
        private static bool LocalRFIDAuthenticate(out string userName)
        {
            IMibeRenAgentComm agentComm = GetCommObject();
            if (agentComm != null)
            {
                return agentComm.AuthenticateRFID(out userName);
            }
            else
            {
                userName = string.Empty;
                return false;
            }
        }
        /// <summary>
        /// Logs at Info level any response whose code is not Success, with code, sub code and text;
        /// it never throws, so callers still receive the response's Id and assertion.
        /// </summary>
        private static void LogIfError(EpicAuthenticationResponse authResponse)
        {
            if (authResponse.ResponseCode != (int)VerifyAuthenticateStatusResponse.ResponseCode.Success)
            {
                var responseText = string.Format("EpicAuthentication failed. Response code:{0} sub code:{1} text:{2}", authResponse.ResponseCode, authResponse.ResponseSubCode, authResponse.ResponseText);
                _logger.Info(responseText);
            }
        }

        /// <summary>
        /// Sends the request through the shared HTTP helper with the application credentials and
        /// trace id, then returns the response Id and SAML assertion; callers store the Id in their
        /// user-name slot.
        /// </summary>
        private static async System.Threading.Tasks.Task<(string Id, string SamlAssertion)> AuthenticateAsync(EpicAuthenticationRequest request, string url, string appId, string appKey, string traceId, string serverUrl, CancellationToken token)
        {
            EpicAuthenticationResponse authResponse = await PerformHttpRequestAsync<EpicAuthenticationRequest, EpicAuthenticationResponse>(request, url, appId, appKey, traceId, serverUrl, token);
            LogIfError(authResponse);

            return (authResponse.Id, authResponse.SamlAssertion);
        }

        /// <summary>
        /// Builds the request from LocalStateManager data, taking userName from it only when the
        /// caller passed none, and blocks until the HTTP call completes. With a null state manager,
        /// domain and DNS domain stay null.
        /// </summary>
        private static (string userName, string samlAssertion) PerformEpicTwoFactor(string userName, string samlAudience)
        {
            ConfigModel config = ConfigHelper.LoadConfig();
            string url = config.ServerUrl + @"/EpicAuthentication";
            // default is CancellationToken.None, so the HTTP call cannot be cancelled from here;
            // the other HTTP paths use the same pattern.
            CancellationToken token = default;
            LocalStateManager instance = LocalStateManager.GetInstance();
            if (string.IsNullOrEmpty(userName))
            {
                userName = instance?.GetUserName();
            }
            string samlAssertion = string.Empty;
            string domain = instance?.GetDomain();
            string dnsDomain = instance?.GetDnsDomain();
            var deviceInfo = DataModels.MakeDeviceInfo(Environment.MachineName, domain);
            var request = new EpicAuthenticationRequest(userName, samlAudience, Environment.MachineName, domain, dnsDomain, deviceInfo);
            (userName, samlAssertion) = ContextHelper.JoinableTaskFactory.Run(() => AuthenticateAsync(request, url, config.ApplicationId, config.ApplicationKey, AppState.TraceId, config.ServerUrl, token));
            return (userName, samlAssertion);
        }

        /// <summary>
        /// Local-session second factor, delegated to the workstation controller; the result is an
        /// empty pair when the gate below does not let the call through.
        /// </summary>
        private static (string userName, string samlAssertion) TwoFactorAuthenticate(string userName, string samlAudience, bool reAuth = false)
        {
            string loggedOnUser = string.Empty;
            IMibeRenAgentComm agentComm = GetCommObject();
            string assertion = string.Empty;

            // Example: reAuth false, userName empty, state LockScreen: WaitIfAppSecured returns
            // false, so the result is an empty pair. When a userName is given, short-circuit
            // evaluation skips the wait, and the controller is called only if reAuth or IsUnlocked
            // holds.
            if (!reAuth && string.IsNullOrEmpty(userName) && !WaitIfAppSecured())
            {
                loggedOnUser = string.Empty;
            }
            else
            {
                if (reAuth || IsUnlocked())
                {
                    (loggedOnUser, assertion) = SubSpace.WorkStationController.GetController().Authenticate(samlAudience);
                }
            }

            return (loggedOnUser, assertion);
        }

        /// <summary>
        /// create request packet to be sent to citrix channel
        /// </summary>
        /// <param name="command">command to token helper in citrix VDA</param>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        /// <param name="param3"></param>
        /// <param name="reAuth"></param>
        /// <param name="buffersize"></param>
        /// <returns></returns>
        private static IntPtr CreateRequestPacket(CitrixCommands command, string param1, string param2, string param3, bool reAuth, out int buffersize)
        {
            // The buffer is the marshalled AuthRequestPacket header followed directly by the three
            // parameters as UTF-16 bytes, in order and without terminators; the three length
            // fields let the receiver split them.
            AuthRequestPacket packet = default;
            byte[] param1Bytes = Encoding.Unicode.GetBytes(param1);
            byte[] param2Bytes = Encoding.Unicode.GetBytes(param2);
            byte[] param3Bytes = Encoding.Unicode.GetBytes(param3);

            // Example: param1 "ab" (4 bytes) with the other two empty and a header of H bytes
            // gives buffersize H + 4; PayloadSize carries the same total, header included.
            buffersize = Marshal.SizeOf(packet) + param1Bytes.Length + param2Bytes.Length + param3Bytes.Length;
            packet.Command = command;
            packet.MagicNo = 20200804u;
            packet.PayloadSize = (uint)buffersize;
            packet.StringParam1Length = param1Bytes.Length;
            packet.StringParam2Length = param2Bytes.Length;
            packet.StringParam3Length = param3Bytes.Length;
            packet.ReAuth = (byte)(reAuth ? 1 : 0);
            // The caller owns this block and must release it with Marshal.FreeCoTaskMem, as
            // CitrixRFIDAuthenticate does.
            IntPtr ptr = Marshal.AllocCoTaskMem(buffersize);

            if (ptr != IntPtr.Zero)
            {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(packet, ptr, false);
                IntPtr ptrToStoreStrings = IntPtr.Add(ptr, Marshal.SizeOf(packet));
                // Each copy advances the cursor by its byte count, so the next string starts right
                // after the previous one; an empty string writes nothing and leaves the cursor in
                // place.
                if (param1.Length > 0)
                {
                    Marshal.Copy(param1Bytes, 0, ptrToStoreStrings, param1Bytes.Length);
                    ptrToStoreStrings = IntPtr.Add(ptrToStoreStrings, param1Bytes.Length);
                }

                if (param2.Length > 0)
                {
                    Marshal.Copy(param2Bytes, 0, ptrToStoreStrings, param2Bytes.Length);
                    ptrToStoreStrings = IntPtr.Add(ptrToStoreStrings, param2Bytes.Length);
                }

                if (param3.Length > 0)
                {
                    Marshal.Copy(param3Bytes, 0, ptrToStoreStrings, param3Bytes.Length);
                }
            }

            return ptr;
        }

        /// <summary>
        /// Writes the buffer in pieces of at most 4996 bytes and advances by the count the channel
        /// reports, so short writes are resumed. Example: 10,000 bytes go out as 4996, 4996 and 8.
        /// A failed write logs the Win32 error and returns UnableToconnect, leaving the rest
        /// unsent.
        /// </summary>
        private static VCSDKStatus WriteToCitrix(IntPtr channelHandle, IntPtr buffer, int buffersize)
        {
            VCSDKStatus result = VCSDKStatus.Success;

            var bufPtr = buffer;
            int maxPassSize = 4996; // 4996 is max in xenc
            int remainingBytes = buffersize;
            uint bytesWritten;
            bool bWritten;

            // The do-while makes at least one write call, even for a zero-length buffer.
            do
            {
                int bytesToWrite = remainingBytes >= maxPassSize ? maxPassSize : remainingBytes;
                (bWritten, bytesWritten) = WriteToChannel(channelHandle, bufPtr, (uint)bytesToWrite);
                if (!bWritten)
                {
                    _logger.Warn(string.Format("WFVirtualChannelWrite() failed. error:{0}", Marshal.GetLastWin32Error()));
                    result = VCSDKStatus.UnableToconnect;
                    break;
                }
                else
                {
                    remainingBytes -= (int)bytesWritten;
                    bufPtr += (int)bytesWritten;
                }
            } while (remainingBytes > 0);

            return result;
        }

        /// <summary>
        /// Turns the tuple from ReadFromChannel into a bool result with bytesRead as an out
        /// parameter; the timeout is in milliseconds.
        /// </summary>
        private static bool ReadFromVirtualChannel(IntPtr channelHandle, uint timeout, IntPtr receivePtr, uint length, out uint bytesRead)
        {
            bool retValue = false;

            (retValue, bytesRead) = ReadFromChannel(channelHandle, timeout, receivePtr, length);

            return retValue;
        }

        private static IntPtr ReadFromCitrix(IntPtr channelHandle)
        {
            // Uses the same 4996-byte cap as WriteToCitrix, filled by a single read.
            int responseLength = 4996; // 4996 is max in Xenc
            IntPtr receiveBuffer = Marshal.AllocCoTaskMem(responseLength);
            if (receiveBuffer != IntPtr.Zero)
            {
                // Waits up to one hour (3,600,000 ms) for the badge reply. A failed read frees the
                // buffer and gives zero, so callers free only a buffer that holds a reply.
                if (ReadFromVirtualChannel(channelHandle, 3600000, receiveBuffer, (uint)responseLength, out uint bytesRead))
                {
                    return receiveBuffer;
                }
                Marshal.FreeCoTaskMem(receiveBuffer);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Overlays AuthRfidResponsePacket on the start of the reply. When Status is Success and
        /// UserNameLength is positive, the name follows the header and is read up to its first null
        /// character; otherwise the result is an empty string.
        /// </summary>
        private static string ReadUserNameFromCitrix(IntPtr receiveBuffer)
        {
            AuthRfidResponsePacket responsePacket = (AuthRfidResponsePacket)Marshal.PtrToStructure(receiveBuffer, typeof(AuthRfidResponsePacket));
            int responsePacketSize = Marshal.SizeOf(responsePacket);
            VCSDKStatus status = (VCSDKStatus)responsePacket.Status;
            if (status == VCSDKStatus.Success && responsePacket.UserNameLength > 0)
            {
                IntPtr ptr = receiveBuffer + Marshal.SizeOf(responsePacket);
                return Marshal.PtrToStringUni(ptr);
            }

            return string.Empty;
        }

        /// <summary>
        /// Opens the virtual channel named CFYAUTH. On failure it returns zero with the Win32 error
        /// captured at once, before later calls can overwrite it.
        /// </summary>
        private static (IntPtr handle, int lastError) OpenVirtualChannel()
        {
            int lastError = 0;
            IntPtr channelHandle = OpenChannel("CFYAUTH");

            if (channelHandle == IntPtr.Zero)
            {
                lastError = Marshal.GetLastWin32Error();
                _logger.Debug(string.Format("WFVirtualChannelOpen failed. Error:{0}", lastError));
            }
            return (channelHandle, lastError);
        }

        private static void CloseVirtualChannel(IntPtr channelHandle)
        {
            CloseChannel(channelHandle);
        }

        /// <summary>
        /// Opens a channel for this one exchange, writes the request and, only if the whole write
        /// succeeded, waits for the reply, then closes the channel on either outcome. lastError is
        /// non-zero only when the open failed; a zero buffer returns (zero, 0) without touching any
        /// channel.
        /// </summary>
        private static (IntPtr retValue, int lastError) CitrixTransceive(IntPtr buffer, int buffersize)
        {
            IntPtr retValue = IntPtr.Zero;
            int lastError = 0;
            if (buffer != IntPtr.Zero)
            {
                (IntPtr channelHandle, int error) = OpenVirtualChannel();
                if (channelHandle != IntPtr.Zero)
                {
                    VCSDKStatus status = WriteToCitrix(channelHandle, buffer, buffersize);
                    if (status == VCSDKStatus.Success)
                    {
                        // The caller owns the reply buffer. Zero means the write, the read or the
                        // allocation failed.
                        retValue = ReadFromCitrix(channelHandle);
                    }
                    CloseVirtualChannel(channelHandle);
                }
                else
                {
                    _logger.Warn("WFVirtualChannelOpen() failed");
                    lastError = error;
                }
            }
            return (retValue, lastError);
        }

        /// <summary>
        /// Citrix sessions allow password authentication, while VMware sessions do not.
        /// </summary>
        private static bool CitrixPasswordAuthenticate => true;


        private static bool VmwarePasswordAuthenticate => false;

        /// <summary>
        /// Decides by session kind: local and Citrix give true, VMware gives false. IsLocal means
        /// neither Citrix nor VMware, so one of the inner branches normally applies.
        /// </summary>
        public static bool AuthenticatePassword()
        {
            if (IsLocal())
            {
                return LocalPasswordAuthenticate;
            }
            else
            {
                if (IsCitrix())
                {
                    return CitrixPasswordAuthenticate;
                }
                else
                {
                    if (IsVmWare())
                    {
                        return VmwarePasswordAuthenticate;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends an AuthRFID command with three empty strings, so the packet is the bare header,
        /// then reads the user name from the reply. Success means a non-empty name; the request
        /// buffer and any reply buffer are both freed here.
        /// </summary>
        private static bool CitrixRFIDAuthenticate(out string userName)
        {
            bool retValue = false;
            userName = string.Empty;
            IntPtr buffer;
            int bufferSize;
            buffer = CreateRequestPacket(CitrixCommands.AuthRFID, string.Empty, string.Empty, string.Empty, false, out bufferSize);
            if (buffer != IntPtr.Zero)
            {
                IntPtr receiveBuffer = CitrixTransceive(buffer, bufferSize).retValue;

                if (receiveBuffer != IntPtr.Zero)
                {
                    userName = ReadUserNameFromCitrix(receiveBuffer);
                    retValue = !string.IsNullOrEmpty(userName);
                    Marshal.FreeCoTaskMem(receiveBuffer);
                }
                Marshal.FreeCoTaskMem(buffer);
            }
            else
            {
                _logger.Warn("createRequestPacket() failed");
            }
            return retValue;
        }

        /// <summary>
        /// Always reports failure with an empty name.
        /// </summary>
        private static bool VmwareRFIDAuthenticate(out string userName)
        {
            userName = string.Empty;
            return false;
        }

        /// <summary>
        /// Dispatches badge authentication by session kind; the assignment after the branches
        /// covers the case where none matched, so userName is always set.
        /// </summary>
        public static bool AuthenticateRFID(out string userName)
        {
            if (IsLocal())
            {
                return LocalRFIDAuthenticate(out userName);
            }
            else
            {
                if (IsCitrix())
                {
                    return CitrixRFIDAuthenticate(out userName);
                }
                else
                {
                    if (IsVmWare())
                    {
                        return VmwareRFIDAuthenticate(out userName);
                    }
                }
            }

            userName = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns false at once for LockScreen or LoggingOut, and also when no state manager
        /// exists. For LoggedIn it blocks until the named unlock event is signalled or
        /// Settings.Default.Timeout passes, and returns whether the event was signalled. Any other
        /// state returns true. OpenExisting throws when no event of that name exists.
        /// </summary>
        private static bool WaitIfAppSecured()
        {
            bool retValue = false;

            LocalStateManager instance = LocalStateManager.GetInstance();
            if (instance != null)
            {
                LocalStateManager.LocalStates localState = instance.GetLocalState();
                if (localState == LocalStateManager.LocalStates.LockScreen ||
                    localState == LocalStateManager.LocalStates.LoggingOut)
                {
                    retValue = false;
                }
                else if (localState == LocalStateManager.LocalStates.LoggedIn)
                {
                    using (EventWaitHandle waitHandle = EventWaitHandle.OpenExisting(unlockEventName))
                    {
                        retValue = waitHandle.WaitOne(Settings.Default.Timeout);
                    }
                }
                else
                {
                    retValue = true;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Counts both Unlock and LockScreen as unlocked; gives false when no state manager exists.
        /// </summary>
        private static bool IsUnlocked()
        {
            bool retValue = false;

            LocalStateManager instance = LocalStateManager.GetInstance();
            if (instance != null)
            {
                WorkStationInfo state = instance.GetState();
                retValue = state.State == WorkStationLockStates.Unlock || state.State == WorkStationLockStates.LockScreen;
            }

            return retValue;
        }

        /// <summary>
        /// Uses the same entry gate as TwoFactorAuthenticate, but here reAuth only bypasses the
        /// wait: the controller is called only when IsUnlocked holds. The work runs inside
        /// ErrorHandler.CatchError with empty handlers. The pair starts empty and is returned
        /// unchanged when the controller is not reached.
        /// </summary>
        private static (string loggedOnUser, string samlAssertion) CitrixTwoFactorAuthenticate(string userName, string samlAudience, bool reAuth = false)
        {
            string samlAssertion = string.Empty;
            string loggedOnUser = string.Empty;

            ErrorHandler.CatchError(() =>
            {
                if (!reAuth && string.IsNullOrEmpty(userName) && !WaitIfAppSecured())
                {
                    loggedOnUser = string.Empty;
                    _logger.Trace("CitrixTwoFactorAuthenticate WaitIfAppSecuredFailed!!!");
                }
                else
                {
                    if (IsUnlocked())
                    {
                        (loggedOnUser, samlAssertion) = EpicAuthenticate(samlAudience);
                    }
                    else
                    {
                        _logger.Trace("CitrixTwoFactorAuthenticate local state neither unlocked nor logged on!!!");
                    }
                }
            }, () => { }, () => { });

            return (loggedOnUser, samlAssertion);
        }

        /// <summary>
        /// Always returns an empty pair.
        /// </summary>
        private static (string loggedOnUser, string samlAssertion) VmwareTwoFactorAuthenticate()
        {
            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// A non-empty user together with a non-empty assertion marks success; only then is the
        /// local agent told the workstation is unlocked, with 0 as the second argument. Without an
        /// agent object nothing is sent.
        /// </summary>
        private static void UpdateWorkstationLockState(string loggedOnUser, string samlAssertion)
        {
            if (!string.IsNullOrEmpty(loggedOnUser) && !string.IsNullOrEmpty(samlAssertion))
            {
                IMibeRenAgentComm agentComm = GetCommObject();
                if (agentComm == null)
                {
                    return;
                }

                agentComm.SetWorkStationLockStateV1((int)WorkStationLockStates.Unlock, 0);
            }

        }

        /// <summary>
        /// Passes the secured-app gate first, then takes user, domain and DNS domain from
        /// LocalStateManager. Each falls back to the process user, its domain or the USERDNSDOMAIN
        /// variable when null or empty. The caller's client machine name, not this machine's, goes
        /// into the request and the device info.
        /// </summary>
        private static (string loggedOnUser, string samlAssertion) LocalEpicAuthenticate(string samlAudience, string clientMachineName,
            string appId, string appKey, string serverUrl)
        {
            if (!WaitIfAppSecured())
            {
                return (string.Empty, string.Empty);
            }

            string url = serverUrl + @"/EpicAuthentication";
            CancellationToken token = default;
            string userName = string.Empty;
            LocalStateManager instance = LocalStateManager.GetInstance();
            userName = instance?.GetUserName();
            string domain = instance?.GetDomain();
            string dnsDomain = instance?.GetDnsDomain();
            string samlAssertion = string.Empty;

            if (string.IsNullOrEmpty(userName))
            {
                userName = Environment.UserName;
            }

            if (string.IsNullOrEmpty(domain))
            {
                domain = Environment.UserDomainName;
            }

            if (string.IsNullOrEmpty(dnsDomain))
            {
                dnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            }

            var deviceInfo = DataModels.MakeDeviceInfo(clientMachineName, domain);
            var request = new EpicAuthenticationRequest(userName, samlAudience, clientMachineName, domain, dnsDomain, deviceInfo);
            (userName, samlAssertion) = ContextHelper.JoinableTaskFactory.Run(() => AuthenticateAsync(request, url, appId, appKey, AppState.TraceId, serverUrl, token));

            return (userName, samlAssertion);
        }

        /// <summary>
        /// A null controller yields an empty pair through the ?? fallback.
        /// </summary>
        private static (string loggedOnUser, string samlAssertion) EpicAuthenticate(string samlAudience)
        {
            string loggedOnUser = string.Empty;
            string samlAssertion = string.Empty;
            (loggedOnUser, samlAssertion) = SubSpace.WorkStationController.GetController()?.Authenticate(samlAudience) ?? (string.Empty, string.Empty);

            return (loggedOnUser, samlAssertion);
        }

        /// <summary>
        /// Forwards the login result to the workstation controller when one exists; with no
        /// controller the call is skipped.
        /// </summary>
        public static (bool success, int actualResultCode) NotifyLoginResult(bool result, int resultCode)
        {
            bool wasCallSuccessful = false;
            int actualResultCode = 0;
            SubSpace.WorkStationController.GetController()?.NotifyLoginResult(result, resultCode);

            return (wasCallSuccessful, actualResultCode);
        }

        /// <summary>
        /// Passes the requested lock state to the workstation controller when one exists.
        /// </summary>
        public static (bool success, int lastError) SetWorkstationLockState(WorkStationLockStates state)
        {
            bool wasCallSuccessful = false;
            int lastError = 0;

            SubSpace.WorkStationController.GetController()?.SetWorkStationLockState(state);

            return (wasCallSuccessful, lastError);
        }

        /// <summary>
        /// Asks the controller whether the channel is open (false with no controller), and reads
        /// the current workstation state from LocalStateManager (default when none exists).
        /// </summary>
        private static (bool isOpen, int lastError, WorkStationInfo stationState) IsChannelAvailable()
        {
            bool wasCallSuccessful = false;
            int lastError = 0;
            WorkStationInfo stationState = default(WorkStationInfo);
            var controller = SubSpace.WorkStationController.GetController();
            wasCallSuccessful = controller?.IsChannelAvailable() ?? false;

            LocalStateManager manager = LocalStateManager.GetInstance();
            if (manager != null)
            {
                stationState = manager.GetState();
            }
            return (wasCallSuccessful, lastError, stationState);
        }

        /// <summary>
        /// Local sessions go through the controller path and, on success, mark the workstation
        /// unlocked. Other sessions call the HTTP endpoint directly when local configuration is
        /// available; otherwise they take the VMware stub or do nothing. Every branch yields a
        /// pair, which is empty when nothing ran.
        /// </summary>
        public static (string userName, string samlAssertion) AuthenticateNonCitrix(string userName, string samlAudience, string clientMachineName, bool reAuth)
        {
            string samlAssertion;
            string loggedOnUser;
            var configModel = AppState.ConfigModel;
            if (IsLocal())
            {
                _logger.Trace(string.Format("performing 2fa {0}", reAuth));
                (loggedOnUser, samlAssertion) = TwoFactorAuthenticate(userName, samlAudience, reAuth);
                UpdateWorkstationLockState(loggedOnUser, samlAssertion);
            }
            else
            {
                if (ConfigHelper.IsLocalMiberenConfigAvailable(configModel))
                {
                    _logger.Trace("performing local epic 2fa");
                    (loggedOnUser, samlAssertion) = LocalEpicAuthenticate(samlAudience, clientMachineName, configModel.ApplicationId, configModel.ApplicationKey, configModel.ServerUrl);
                }
                else
                {
                    if (IsVmWare())
                    {
                        _logger.Trace("performing vmware 2fa");
                        (loggedOnUser, samlAssertion) = VmwareTwoFactorAuthenticate();
                    }
                    else
                    {
                        _logger.Trace("performing nothing");
                        samlAssertion = string.Empty;
                        loggedOnUser = string.Empty;
                    }
                }
            }

            return (loggedOnUser, samlAssertion);
        }

        /// <summary>
        /// Returns an empty pair when local configuration is missing, or when an exception occurs,
        /// which is logged as a warning. Unlike LocalEpicAuthenticate, it does not wait on the
        /// unlock gate, and it uses the caller's userName, falling back to the process user only
        /// when that is empty.
        /// </summary>
        public static (string userName, string samlAssertion) AuthenticateLocal(string userName, string samlAudience, string clientMachineName)
        {
            try
            {
                var configModel = AppState.ConfigModel;
                if (ConfigHelper.IsLocalMiberenConfigAvailable(configModel))
                {
                    string url = configModel.ServerUrl + @"/EpicAuthentication";
                    CancellationToken token = default;
                    LocalStateManager instance = LocalStateManager.GetInstance();
                    string domain = instance?.GetDomain();
                    string dnsDomain = instance?.GetDnsDomain();
                    string samlAssertion = string.Empty;

                    if (string.IsNullOrEmpty(userName))
                    {
                        userName = Environment.UserName;
                    }

                    if (string.IsNullOrEmpty(domain))
                    {
                        domain = Environment.UserDomainName;
                    }

                    if (string.IsNullOrEmpty(dnsDomain))
                    {
                        dnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
                    }

                    var deviceInfo = DataModels.MakeDeviceInfo(clientMachineName, domain);
                    var request = new EpicAuthenticationRequest(userName, samlAudience, clientMachineName, domain, dnsDomain, deviceInfo);
                    (userName, samlAssertion) = ContextHelper.JoinableTaskFactory.Run(() => AuthenticateAsync(request, url, configModel.ApplicationId, configModel.ApplicationKey, AppState.TraceId, url, token));

                    return (userName, samlAssertion);
                }

            }
            catch (System.Exception ex)
            {
                _logger.Warn(ex, "Exception in AuthenticateLocal");
            }

            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// For Citrix sessions the legacy flag is checked first and sends the request down the
        /// non-Citrix path; otherwise an open channel selects the Citrix path. Example: Citrix, not
        /// legacy, channel open leads to CitrixTwoFactorAuthenticate. Non-Citrix sessions always
        /// use AuthenticateNonCitrix.
        /// </summary>
        public static (string userName, string samlAssertion) AuthenticateSecondFactor(string userName, string samlAudience, string clientMachineName, bool reAuth = false)
        {
            string samlAssertion;
            string loggedOnUser;
            if (IsCitrix())
            {
                // The channel state is queried up front, even when the legacy branch then ignores
                // it.
                var (isOpen, lastError, stationState) = IsChannelAvailable();

                if (AppState.LegacyVersion)
                {
                    _logger.Info("performing auth locally due to legacy client");
                    (loggedOnUser, samlAssertion) = AuthenticateNonCitrix(userName, samlAudience, clientMachineName, reAuth);
                }
                else if (isOpen)
                {
                    _logger.Info("performing citrix 2fa");
                    (loggedOnUser, samlAssertion) = CitrixTwoFactorAuthenticate(userName, samlAudience, reAuth);
                }
                else if (lastError != 2250 || AppState.LegacyVersion)
                {
                    _logger.Info("performing non citrix 2fa since vc not available");
                    (loggedOnUser, samlAssertion) = AuthenticateNonCitrix(userName, samlAudience, clientMachineName, reAuth);
                }
                else
                {
                    //for now we dont care about this
                    _logger.Info("not performing logon since session is disconnected or locked");
                    loggedOnUser = string.Empty;
                    samlAssertion = string.Empty;
                }
            }
            else
            {
                _logger.Info("performing non citrix 2fa for local env");
                (loggedOnUser, samlAssertion) = AuthenticateNonCitrix(userName, samlAudience, clientMachineName, reAuth);
            }

            return (loggedOnUser, samlAssertion);
        }

        /// <summary>
        /// Local means neither Citrix nor VMware; ThinClientHelper caches the Citrix check after
        /// its first run.
        /// </summary>
        private static bool IsLocal()
        {
            return !ThinClientHelper.IsCitrix() && !ThinClientHelper.IsVMWare;
        }

        private static bool IsCitrix()
        {
            return ThinClientHelper.IsCitrix();
        }

        private static bool IsVmWare()
        {
            return ThinClientHelper.IsVMWare;
        }

        /// <summary>
        /// Only local sessions ask the agent for the user's factors; otherwise, or with no agent
        /// object, the result is null.
        /// </summary>
        public static string GetUserAuthFactors()
        {
            if (IsLocal())
            {
                IMibeRenAgentComm agentComm = GetCommObject();
                if (agentComm != null)
                {
                    agentComm.GetUserAuthFactors(out StringBuilder payload);
                    return payload.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the controller's user and domain only when its lock-state query succeeds. A
        /// missing controller, a failed query or an exception (logged with its message) gives an
        /// empty pair.
        /// </summary>
        public static (string userName, string domain) GetWorkStationState()
        {
            try
            {
                var controller = SubSpace.WorkStationController.GetController();
                if (controller != null)
                {
                    (bool success, int lastError, WorkStationInfo stationState) = controller.GetWorkStationLockState();

                    if (success)
                    {
                        return (stationState.UserName, stationState.Domain);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Warn("Exception in GetWorkStationState " + ex.Message);
            }

            return (string.Empty, string.Empty);
        }
    }
}

/*
 * Talks to a remote-session client over two named virtual channels to log on, read and set the
 * workstation lock state, and drive RFID monitoring. Each public override builds a request packet
 * in unmanaged memory with one of the Create* methods and hands it to TransactWithCitrix. That
 * method holds a named mutex, opens or reuses a cached channel handle, sends the packet through
 * WriteToCitrix and reads a fixed 4996-byte reply through ReadFromCitrix. Channel handles, the
 * last error and the availability flag are static, so all instances share them. A failed read or
 * write closes the channel and clears its cache slot so the next call reopens it, and a reply that
 * is handed back must be freed with FreeMem by the caller.
 */
using MibeRen.Epic.Shared;
using NLog;
using System;
using System.Runtime.InteropServices;
using static MibeRen.Epic.Shared.ConfigHelper;
using static MibeRen.Epic.Shared.ErrorHandler;
using static MibeRen.Epic.Shared.UtilFunctions;
using static MibeRen.Epic.Shared.WinFrameApi;
using static MibeRen.Epic.Shared.LocalStateManager;
using System.Threading;
using System.Text;
using static MibeRen.Epic.Shared.ContextHelper;

namespace DrareDor.SubSpace
{
    /// <summary>
    /// Implements the WorkStationController overrides. Every request header carries magicNumber,
    /// and every reply is mapped with Marshal.PtrToStructure straight from the buffer that
    /// ReadFromCitrix returns.
    /// </summary>
    internal class CitrixController : WorkStationController
    {

        /// <summary>
        /// The ordinal values matter: WriteToCitrix compares a Win32 error code against
        /// (int)CameraNotFound, which is 1. In this class WriteToCitrix only ever returns Success
        /// or UnableToconnect.
        /// </summary>
        public enum VCSDKStatus
        {
            Success,
            CameraNotFound,
            FailedToLaunchApp,
            VCDriverNotFound,
            UserCancelledAuth,
            AuthTimeout,
            AuthError,
            InitializationFailed,
            UnableToconnect,
            InvalidRequest,
            UnknownError
        }
        /// <summary>
        /// Named mutexes are system-wide, so every instance, and any process that opens the same
        /// names, serializes on them. They start unowned. CFYAUTH traffic uses this one, and any
        /// other channel name uses _statusChannelMutex.
        /// </summary>
        private readonly System.Threading.Mutex _channelMutex = new System.Threading.Mutex(false, "AuthXVC");
        private readonly System.Threading.Mutex _statusChannelMutex = new System.Threading.Mutex(false, "AuthXVCStatus");
        /// <summary>
        /// Written into the MagicNo field of every request packet built here.
        /// </summary>
        const int magicNumber = 20230728;
        private static readonly Logger _logger = LogManager.GetLogger("sst-ctxctrl");
        /// <summary>
        /// Holds the last Win32 error from a failed open or write. It is returned to callers of the
        /// state queries, so it can reflect an older failure.
        /// </summary>
        static int _error = 0;
        /// <summary>
        /// Set false when an open fails or a write fails with error 1, and true after an open or
        /// any successful chunk write. IsChannelAvailable reports it.
        /// </summary>
        static bool _isChannelAvailable = false;
        /// <summary>
        /// Cached channel handles. Zero means not open. The read and write failure paths reset them
        /// to zero after closing.
        /// </summary>
        static IntPtr _authChannel = IntPtr.Zero;
        static IntPtr _stateChannel = IntPtr.Zero;
        /// <summary>
        /// Becomes true the first time a write succeeds and is not reset anywhere in this class.
        /// GetWorkStationLockState uses it to choose its fallback when all retries fail.
        /// </summary>
        private bool _commSuccess = false;
        /// <summary>
        /// Static, so a failed channel open is traced only once per process, however many later
        /// opens fail.
        /// </summary>
        static bool _logged = false;
        /// <summary>
        /// Zero-fills the read buffer in ReadFromCitrix before the channel read writes into it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory", SetLastError = false)]
        static extern void FillMemory(
            IntPtr destination,
            uint length,
            byte fill);

        /// <summary>
        /// Only "AXSTAT" maps to the state slot. Every other name, including "CFYAUTH", shares the
        /// auth slot.
        /// </summary>
        private static void SaveHandle(string channelName, IntPtr channelHandle)
        {
            if(channelName == "AXSTAT")
            {
                _stateChannel = channelHandle;
            }
            else
            {
                _authChannel = channelHandle;
            }
        }

        private static IntPtr GetExistingChannel( string channelName)
        {
            return channelName == "AXSTAT" ? _stateChannel : _authChannel;
        }

        /// <summary>
        /// Returns the cached handle if one exists, so the channel is opened only once until a
        /// failure clears it. The cached path leaves _isChannelAvailable unchanged, and the channel
        /// is opened and the flags updated only when the slot is zero.
        /// </summary>
        private static IntPtr OpenVirtualChannel(string channelName)
        {
            IntPtr hchannel = GetExistingChannel(channelName);
            if (hchannel != IntPtr.Zero)
                return hchannel;

            hchannel = OpenChannel(channelName);
            if (hchannel == IntPtr.Zero)
            {
                // Read right after the failed call, before logging, so that no later call can
                // replace the error.
                _error = Marshal.GetLastWin32Error();
                if (!_logged)
                {
                    string message = $"WFVirtualChannelOpen failed. Error:{_error}";
                    _logger.Trace(message);
                    _logged = true;
                }
                _isChannelAvailable = false;
            }
            else
            {
                _isChannelAvailable = true;
                SaveHandle(channelName, hchannel);
            }


            return hchannel;
        }

        /// <summary>
        /// Only closes the handle. The callers in ReadFromCitrix and WriteToCitrix zero the
        /// matching cache slot themselves so the next transaction reopens the channel.
        /// </summary>
        private static void CloseVirtualChannel(IntPtr channelHandle)
        {
            CloseChannel(channelHandle);
        }

        /// <summary>
        /// Takes ownership of requestBuffer: it is freed whether the mutex wait times out, the
        /// write fails or the read fails. The result is true only when the write and the read both
        /// succeed, and the reply buffer then belongs to the caller. "CFYAUTH" locks _channelMutex
        /// and any other name locks _statusChannelMutex. Because of this, a WaitForStatusChange
        /// read on "AXSTAT", which can block for minutes, does not hold up authentication traffic.
        /// </summary>
        private (bool, IntPtr) TransactWithCitrix(
            IntPtr requestBuffer,
            int buffersize,
            string channelName)
        {
            bool result = false;
            IntPtr responseBuffer = IntPtr.Zero;
            var mutex = channelName.Equals("CFYAUTH") ? _channelMutex : _statusChannelMutex;


            
            // Waits at most one second. On timeout it gives back (false, zero) and frees the
            // request, since the caller still expects the request to be consumed.
            if (!mutex.WaitOne(1000))
            {
                _logger.Trace("TransactWithCitrix failed to acquire mutex");
                FreeMem(requestBuffer);
                return (result, responseBuffer);
            }
            
            

            if (requestBuffer != IntPtr.Zero)
            {
                VCSDKStatus status;
                IntPtr channelHandle = OpenVirtualChannel(channelName);
                if (channelHandle != IntPtr.Zero)
                {
                    status = WriteToCitrix(channelHandle, requestBuffer, buffersize);
                    if (status == VCSDKStatus.Success)
                    {
                        // Set as soon as the write succeeds, even if the read that follows fails.
                        _commSuccess = true;
                        (result, responseBuffer) = ReadFromCitrix(channelHandle);
                        if (!result)
                        {
                            string message = $"TransactWithCitrix result:{result}";
                            _logger.Trace(message);
                            
                        }
                    }
                                        
                }
                // The request is released here on both the success and failure paths of the write.
                // The reply is a separate allocation from ReadFromCitrix.
                Marshal.FreeCoTaskMem(requestBuffer);
            }
            else
            {
                _logger.Error("createRequestPacket() failed");
 
            }
            mutex.ReleaseMutex();
            return (result, responseBuffer);
        }

        /// <summary>
        /// Lets the packet builder run only after the mutex is held, so a timed-out call never
        /// allocates a request. This overload always locks _channelMutex, whatever channelName is;
        /// every caller in this file passes "CFYAUTH". The arg value is passed to createPacket
        /// unchanged.
        /// </summary>
        private (bool, IntPtr) TransactWithCitrix(
            Func<CitrixCommands, int, (int, IntPtr)> createPacket,
            CitrixCommands command,
            int arg,
            string channelName)
        {
            bool result = false;
            IntPtr responseBuffer = IntPtr.Zero;

            if (!_channelMutex.WaitOne(1000))
            {
                _logger.Trace("TransactWithCitrix failed to acquire mutex");
                return (result, responseBuffer);
            }

            (int buffersize, IntPtr requestBuffer) = createPacket(command, arg);

            if (requestBuffer != IntPtr.Zero)
            {
                VCSDKStatus status;
                IntPtr channelHandle = OpenVirtualChannel(channelName);
                if (channelHandle != IntPtr.Zero)
                {
                    status = WriteToCitrix(channelHandle, requestBuffer, buffersize);
                    if (status == VCSDKStatus.Success)
                    {
                        _commSuccess = true;
                        (result, responseBuffer) = ReadFromCitrix(channelHandle);
                        if (!result)
                        {
                            string message = $"TransactWithCitrix result:{result}";
                            _logger.Trace(message);

                        }
                    }

                }
                Marshal.FreeCoTaskMem(requestBuffer);
            }
            else
            {
                _logger.Error("createRequestPacket() failed");

            }
            _channelMutex.ReleaseMutex();
            return (result, responseBuffer);
        }

        /// <summary>
        /// Layout is the marshalled header, then the UTF-8 audience bytes, then one zero byte. With
        /// a header of H bytes and the audience "abc", buffersize and PayloadSize are both H + 4.
        /// The audience takes bytes H to H + 2 and byte H + 3 is zero. UserNameSize stays 0, so no
        /// user name follows. If the allocation fails, the size is still returned with a zero
        /// pointer, and TransactWithCitrix logs and skips it.
        /// </summary>
        private static (int, IntPtr) CreateLegacyLogonRequest(string samlAudience)
        {
            IntPtr buffer = IntPtr.Zero;
            LogonRequestPacket requestPacket = new LogonRequestPacket();
            byte[] aud = Encoding.UTF8.GetBytes(samlAudience);

            int buffersize = Marshal.SizeOf(requestPacket);

            requestPacket.Command = CitrixCommands.CITRIX_CMD_LOGON_REQUEST;
            requestPacket.MagicNo = magicNumber;

            requestPacket.SamlAudienceSize = (uint)aud.Length;
            requestPacket.UserNameSize = 0;

            buffersize += aud.Length + 1;
            requestPacket.PayloadSize = (uint)buffersize;
            buffer = Marshal.AllocCoTaskMem(buffersize);
            if (buffer != IntPtr.Zero)
            {
                // fDeleteOld is false because the memory is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(requestPacket, buffer, false);
                IntPtr offset = buffer;
                offset = offset + Marshal.SizeOf(requestPacket);

                Marshal.Copy(aud, 0, offset, aud.Length);
                // Writes the terminator at offset + aud.Length, just after the copied audience
                // bytes.
                Marshal.WriteByte(offset, aud.Length, 0);
            }
            return (buffersize, buffer);
        }

        /// <summary>
        /// Same layout and size arithmetic as the legacy request, with the machine name and local
        /// IP address copied into the header's fixed 256- and 64-byte arrays. Shorter values are
        /// zero-padded. A name or address longer than its array makes Array.Copy throw an
        /// ArgumentException.
        /// </summary>
        private static (int, IntPtr) CreateV2LogonRequestPacket(string samlAudience)
        {
            IntPtr buffer = IntPtr.Zero;
            LogonRequestV2Packet requestPacket = new LogonRequestV2Packet();
            byte[] aud = Encoding.UTF8.GetBytes(samlAudience);
            int buffersize = Marshal.SizeOf(requestPacket);

            requestPacket.Command = CitrixCommands.CITRIX_CMD_LOGON_REQUEST;
            requestPacket.MagicNo = magicNumber;

            requestPacket.SamlAudienceSize = (uint)aud.Length;

            byte[] machineName = Encoding.UTF8.GetBytes(Environment.MachineName);
            requestPacket.MachineName = new Byte[256];
            requestPacket.IpAddress = new Byte[64];

            Array.Copy(machineName, requestPacket.MachineName, machineName.Length);
            byte[] ipaddress = Encoding.UTF8.GetBytes(GetLocalIPAddress());
            Array.Copy(ipaddress, requestPacket.IpAddress, ipaddress.Length);

            requestPacket.UserNameSize = 0;


            buffersize += aud.Length + 1;
            requestPacket.PayloadSize = (uint)buffersize;
            buffer = Marshal.AllocCoTaskMem(buffersize);
            if (buffer != IntPtr.Zero)
            {


                Marshal.StructureToPtr(requestPacket, buffer, false);

                IntPtr offset = buffer;
                offset = offset + Marshal.SizeOf(requestPacket);

                Marshal.Copy(aud, 0, offset, aud.Length);
                Marshal.WriteByte(offset, aud.Length, 0);
            }
            return (buffersize, buffer);
        }

        /// <summary>
        /// AppState.LegacyVersion chooses between the header without the machine name and IP fields
        /// and the V2 header that has them. Both put the audience after the header in the same way.
        /// </summary>
        private static (int, IntPtr) CreateLogonRequestPacket(string samlAudience)
        {
            if (AppState.LegacyVersion)
                return CreateLegacyLogonRequest(samlAudience);
            
            return CreateV2LogonRequestPacket(samlAudience);            
        }

        /// <summary>
        /// Expects the fixed-size read buffer from ReadFromCitrix. The assertion starts right after
        /// the header and ends at the first zero byte or at the buffer end. The user name is read
        /// from header + SamlAssertionSize + 1, and only when that offset lands inside the
        /// 4996-byte buffer. If SamlAssertionSize is 0, both strings come back empty.
        /// </summary>
        private static (string, string) ReadLogonResponseFromCitrix(IntPtr receiveBuffer)
        {
            string samlAssertion = string.Empty;
            string userName = string.Empty;
            const int receiveBufferSize = 4996;
            LogonResponsePacket logonResponse = Marshal.PtrToStructure<LogonResponsePacket>(receiveBuffer);
            if (logonResponse.SamlAssertionSize > 0)
            {
                int headerSize = Marshal.SizeOf(logonResponse);
                IntPtr offset = receiveBuffer;
                offset = offset + headerSize;
                // The assertion length comes from the first zero byte found, not from
                // SamlAssertionSize. That field is used only to place the user name.
                samlAssertion = PtrToStringAnsiBounded(offset, receiveBufferSize - headerSize);
                // Computed as long so a large SamlAssertionSize from the client cannot wrap the int
                // before the range check.
                long userNameOffset = (long)headerSize + (long)logonResponse.SamlAssertionSize + 1;
                // With SamlAssertionSize 100, the user name starts at headerSize + 101. A size
                // that pushes the offset to 4996 or beyond leaves userName empty.
                if (userNameOffset >= headerSize && userNameOffset < receiveBufferSize)
                {
                    offset = receiveBuffer + (int)userNameOffset;
                    userName = PtrToStringAnsiBounded(offset, receiveBufferSize - (int)userNameOffset);
                }
            }
            return (userName, samlAssertion);
        }

        /// <summary>
        /// Copies the whole bounded range into a managed array, so the zero-byte search never reads
        /// past start + maxLength. For bytes "ab\0..." with maxLength 10, length is 2 and the
        /// result is "ab". With no zero in range, all maxLength bytes are decoded. PtrToStringAnsi
        /// decodes with the system ANSI code page.
        /// </summary>
        private static string PtrToStringAnsiBounded(IntPtr start, int maxLength)
        {
            if (maxLength <= 0)
                return string.Empty;
            byte[] bytes = new byte[maxLength];
            Marshal.Copy(start, bytes, 0, maxLength);
            int length = Array.IndexOf(bytes, (byte)0);
            if (length < 0)
                length = maxLength;
            return Marshal.PtrToStringAnsi(start, length);
        }

        /// <summary>
        /// Builds a fresh packet on every attempt because each TransactWithCitrix call frees its
        /// request. Attempts run back to back with no delay. A retry count of 0 skips the loop and
        /// returns two empty strings. The pair is returned as (userName, samlAssertion), in the
        /// order ReadLogonResponseFromCitrix gives.
        /// </summary>
        public override (string, string) Authenticate(string samlAudience)
        {
            uint retryCount = GetRetryCount();
            for(uint i = 0; i < retryCount; i++)
            {
                (int buffersize, IntPtr requestBuffer) = CreateLogonRequestPacket(samlAudience);
                (bool transactready, IntPtr response) = TransactWithCitrix(requestBuffer, buffersize, "CFYAUTH");
                if (transactready && response != IntPtr.Zero)
                {
                    var logon = ReadLogonResponseFromCitrix(response);
                    FreeMem(response);
                    return logon;
                }
            }
            

            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// A failed transaction returns false, the same as a locked or unauthorized reply. The
        /// reply buffer is freed only on success, because on failure TransactWithCitrix hands back
        /// zero.
        /// </summary>
        public override bool IsWorkstationUnlocked()
        {
            (bool result, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_UNLOCK_STATE, 0, "CFYAUTH");
            if (result)
            {
                UnlockResponsePacket status = Marshal.PtrToStructure<UnlockResponsePacket>(responseBuffer);
                FreeMem(responseBuffer);
                // Status is checked against UNAUTHORIZED and WORKSTATION_LOCKED only; any other
                // status counts as unlocked.
                result = !((status.Status == (int)WorkStationLockStates.UNAUTHORIZED) || (status.Status == (int)WorkStationLockStates.WORKSTATION_LOCKED));
            }
            return result;
        }

        /// <summary>
        /// Builds a header-only request. Many queries use it with different command values: unlock
        /// state, get state, wait for lock or unlock, device check, and RFID start, get and cancel.
        /// arg is not used. PayloadSize ends up as the full struct size; the earlier 0 is
        /// overwritten.
        /// </summary>
        private static (int, IntPtr) CreateUnlockRequestPacket(CitrixCommands command, int arg)
        {
            IntPtr buffer = IntPtr.Zero;
            UnlockRequestPacket requestPacket = new UnlockRequestPacket();
            int buffersize = Marshal.SizeOf(requestPacket);

            requestPacket.Command = command;
            requestPacket.MagicNo = magicNumber;
            requestPacket.PayloadSize = 0;
            requestPacket.PayloadSize = (uint)buffersize;

            buffer = Marshal.AllocCoTaskMem(buffersize);
            if (buffer != IntPtr.Zero)
            {
                Marshal.StructureToPtr(requestPacket, buffer, false);
            }
            return (buffersize, buffer);
        }
        /// <summary>
        /// The state argument carries a different meaning for each command. It is the lock state
        /// for the set commands, 1 or 0 for tap-to-logoff, and the caller's epoch for
        /// CITRIX_CMD_WAIT_FOR_STATUS_CHANGE. lockWorkstation and slingshotMode default to 0 for
        /// callers that leave them out.
        /// </summary>
        private static (int, IntPtr) CreateSetWorkStationStatePacket(CitrixCommands cmd, int state, int lockWorkstation = 0, int slingshotMode = 0)
        {
            IntPtr buffer = IntPtr.Zero;
            SetWorkStationStateRequestPacket requestPacket = new SetWorkStationStateRequestPacket();
            int buffersize = Marshal.SizeOf(requestPacket);

            requestPacket.Command = (int)cmd;
            requestPacket.State = state;
            requestPacket.MagicNo = magicNumber;
            requestPacket.PayloadSize = buffersize;
            requestPacket.Lock = lockWorkstation;
            requestPacket.SlingShotMode = slingshotMode;

            buffer = Marshal.AllocCoTaskMem(buffersize);
            if (buffer != IntPtr.Zero)
            {
                Marshal.StructureToPtr(requestPacket, buffer, false);
            }
            return (buffersize, buffer);
        }

        /// <summary>
        /// BitConverter gives "0A-FF" for {0x0A, 0xFF}, and removing the dashes gives "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// Fills the result flag, the result code, the machine name and the IP address into fixed
        /// zero-padded arrays, with the same length limits as the V2 logon request. It then copies
        /// the marshalled packet back out and writes it to standard output as one hex string before
        /// returning.
        /// </summary>
        private static (int, IntPtr) CreateNotifyLoginResultPacket(CitrixCommands cmd, bool result, int resultCode)
        {
            IntPtr buffer = IntPtr.Zero;
            NotifyLoginResultRequestPacket requestPacket = new NotifyLoginResultRequestPacket();
            int buffersize = Marshal.SizeOf(requestPacket);

            requestPacket.Command = (int)cmd;
            requestPacket.Result = result;
            requestPacket.MagicNo = magicNumber;
            requestPacket.ResultCode = resultCode;

            string machineName = Environment.MachineName;
            byte[] mName = Encoding.UTF8.GetBytes(machineName);
            string ipaddress = GetLocalIPAddress();
            byte[] ipn = Encoding.UTF8.GetBytes(ipaddress);
            requestPacket.MachineName = new Byte[256];
            requestPacket.IpAddress = new Byte[64];

            Array.Copy(mName, requestPacket.MachineName, mName.Length);
            Array.Copy(ipn, requestPacket.IpAddress, ipn.Length);

            buffer = Marshal.AllocCoTaskMem(buffersize);
            if (buffer != IntPtr.Zero)
            {
                Marshal.StructureToPtr(requestPacket, buffer, false);
            }
            byte[] packetBytes = new byte[buffersize];
            Marshal.Copy(buffer, packetBytes, 0, packetBytes.Length);
            Console.WriteLine(ByteArrayToString(packetBytes));
            return (buffersize, buffer);
        }

        /// <summary>
        /// Allocates a 4996-byte buffer and returns it once a read succeeds, so the caller owns it;
        /// a failed read frees it and gives zero. Zero-filling first means strings in a short
        /// response stay null-terminated within the buffer.
        /// </summary>
        private static (bool, IntPtr) ReadFromCitrix(IntPtr channelHandle)
        {
            bool result = false;
            int buffersize = 4996;
            IntPtr buffer = Marshal.AllocCoTaskMem(buffersize);
            FillMemory(buffer, (uint)buffersize, 0);
            var config = LoadConfig();
            // The config value is in minutes, and zero or negative falls back to 5. At the read it
            // becomes milliseconds, so 5 gives 300000. The uint product wraps for values of 71583
            // minutes or more.
            uint timeout = config.Timeout > 0 ? (uint)config.Timeout : 5; //default is 5 minutes
            
            
            if (buffer != IntPtr.Zero)
            {
                bool readready = false;
                
                (readready , _ ) = ReadFromChannel(channelHandle, timeout * 1000 * 60, buffer, (uint)buffersize);
                if (readready)
                {
                    result = true;
                }
                else
                {
                    _logger.Warn("WFVirtualChannelRead() failed");
                }

            }
            else
            {
                _logger.Warn("WFVirtualChannelRead() failed");
            }
            
            if (!result)
            {
                // Nothing was read, so the buffer is freed here and no reply is handed on.
                FreeMem(buffer);
                buffer = IntPtr.Zero;
                // Closing here and zeroing whichever slot holds this handle makes the next
                // OpenVirtualChannel open a new channel instead of reusing the failed one.
                CloseVirtualChannel(channelHandle);
                if(channelHandle == _authChannel)
                {
                    _authChannel = IntPtr.Zero;
                }
                else if(channelHandle == _stateChannel)
                {
                    _stateChannel= IntPtr.Zero;
                }
            }


            return (result, buffer);
        }

        /// <summary>
        /// Writes the packet in chunks of at most 4996 bytes and advances by the count actually
        /// written, so a partial write carries on from where it stopped. For 6000 bytes written in
        /// full, the first chunk is 4996 and the second is 1004. The loop is a do-while, so a size
        /// of 0 still issues one write of 0 bytes. The first failure stops the loop, and the status
        /// then becomes UnableToconnect.
        /// </summary>
        private static VCSDKStatus WriteToCitrix(IntPtr channelHandle, IntPtr buffer, int buffersize)
        {
            VCSDKStatus status = VCSDKStatus.Success;
            IntPtr offset = buffer;
            int buffersection = 4996;

            int buffertoWrite = buffersize;
            do
            {
                int chunk = buffertoWrite >= buffersection ? buffersection : buffertoWrite;

                (bool success, uint written) = WriteToChannel(channelHandle, offset, (uint)chunk);
                if (!success)
                {
                    _error = Marshal.GetLastWin32Error();
                    // Only a Win32 error equal to 1 marks the channel unavailable. Other write
                    // errors still fail the call but leave the flag as it was.
                    if (_error == (int)VCSDKStatus.CameraNotFound)
                    {
                        _isChannelAvailable = false;
                    }

                    status = VCSDKStatus.UnableToconnect;
                    break;
                }
                else
                {
                    _isChannelAvailable = true;
                }
                buffertoWrite -= (int)written;
                offset += (int)written;

            } while (buffertoWrite > 0);
            
            if (status !=VCSDKStatus.Success)
            {
                string message = $"WFVirtualChannelWrite() failed. error:{_error}";
                _logger.Warn(message);
                // The handle is closed and its cache slot cleared, the same as after a failed
                // read, so the next transaction reopens the channel.
                CloseVirtualChannel(channelHandle);
                if (channelHandle == _authChannel)
                {
                    _authChannel = IntPtr.Zero;
                }
                else if (channelHandle == _stateChannel)
                {
                    _stateChannel = IntPtr.Zero;
                }

            }

            return status;
            
        }

        /// <summary>
        /// Makes up to three attempts, 50 ms apart. A reply whose Command is not the state-response
        /// value is reported as ACTIVE with empty fields. When all attempts fail, the result
        /// depends on _commSuccess. If a write has ever succeeded, it returns false with a fallback
        /// state. If none has, it returns true with a state rebuilt from LocalStateManager and the
        /// process user's identity.
        /// </summary>
        public override (bool, int, WorkStationInfo) GetWorkStationLockState()
        {

            int retry = 3;
            while (retry-- > 0)
            {
                (bool status, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_GET_WORKSTATION_STATE, 0, "CFYAUTH");
                if (status)
                {
                    // The reply is copied into a managed struct and its buffer freed inside the
                    // same delegate. After that, only the copy is used.
                    GetWorkStationStateV1ResponsePacket state = CatchError(() =>
                    {
                        var stateV1 = Marshal.PtrToStructure<GetWorkStationStateV1ResponsePacket>(responseBuffer);
                        FreeMem(responseBuffer);
                        return stateV1;
                    });

                    WorkStationInfo workstationInfo;
                    if (state.Command != (int)CitrixCommands.CITRIX_CMD_GET_WORKSTATION_STATE_RESPONSE)
                    {
                        workstationInfo = new WorkStationInfo(WorkStationLockStates.ACTIVE, SessionEndBehavior.DEFAULT, string.Empty, string.Empty, string.Empty, string.Empty, false, 0, 1, false);
                    }
                    else
                    {
                        // The UserName, Domain, Timestamp and DnsDomain byte arrays are decoded as
                        // UTF-8 with nulls removed. Epoch is always 0 on this path.
                        workstationInfo = new WorkStationInfo(
                                (WorkStationLockStates)state.State,
                                (SessionEndBehavior)state.SessionEndAction,
                                    RemoveNull(Encoding.UTF8.GetString(state.UserName)),
                                    RemoveNull(Encoding.UTF8.GetString(state.Domain)),
                                    RemoveNull(Encoding.UTF8.GetString(state.Timestamp)),
                                    RemoveNull(Encoding.UTF8.GetString(state.DnsDomain)),
                                    state.DiagnosticsEnabled != 0,
                                    0, //epoch
                                    state.Version,
                                    state.ReAuthUponTimeout==1
                                    );
                    }

                    return (status, _error, workstationInfo);
                }
                else
                {
                    // Blocks the calling thread until the 50 ms delay completes, so the retries
                    // stay synchronous.
                    JoinableTaskFactory.Run(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(50);
                    });

                }
            }
            
            WorkStationInfo savedState = new WorkStationInfo();


            if (_commSuccess)
            {
                var stateManager = LocalStateManager.GetInstance();
                if (stateManager != null)
                { 
                    savedState = stateManager.GetState();
                }


                // A saved session-end action of LOCK gives ACTIVE. Any other action, including the
                // default when no state manager exists, gives SECURED and logs a warning.
                WorkStationLockStates fallbackState = savedState.SessionEndAction == SessionEndBehavior.LOCK
                                                    ? WorkStationLockStates.ACTIVE
                                                    : WorkStationLockStates.SECURED;

                if(fallbackState == WorkStationLockStates.SECURED)
                {
                    _logger.Warn("updating status to secured due to communication failure");
                }
                return (false, _error, new WorkStationInfo(
                                    fallbackState,
                                    SessionEndBehavior.DEFAULT,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    false,
                                    0, //epoch
                                    1,
                                    false
                                    ));
            }
            else
            {
                var stateManager = LocalStateManager.GetInstance();
                if (stateManager != null)
                {
                    savedState = stateManager.GetState();
                    LocalStates localState = stateManager.GetLocalState();
                    // Only the ACTIVE, ACTIVENOTVERIFIED and CTXDISCONNECTED local states count as
                    // ACTIVE. Every other local state is reported as UNAUTHORIZED.
                    if (localState == LocalStates.ACTIVE || localState == LocalStates.ACTIVENOTVERIFIED || localState == LocalStates.CTXDISCONNECTED)
                    {
                        savedState.State = WorkStationLockStates.ACTIVE;
                    }
                    else
                    {
                        savedState.State = WorkStationLockStates.UNAUTHORIZED;
                    }

                }
                return (true, _error, new WorkStationInfo(
                                    savedState.State,
                                    SessionEndBehavior.DEFAULT,
                                    Environment.UserName,
                                    Environment.UserDomainName,
                                    string.Empty,
                                    Environment.GetEnvironmentVariable("USERDNSDOMAIN"),
                                    true,
                                    0, //epoch
                                    1,
                                    false
                                    ));
            }




        }
        /// <summary>
        /// Skips zero pointers, so callers can pass the buffer from a failed transaction without
        /// checking it first.
        /// </summary>
        private static void FreeMem(IntPtr buffer)
        {
            if (buffer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(buffer);
        }
        /// <summary>
        /// Makes up to three attempts, 1 s apart, with a new packet each time because each attempt
        /// consumes its request. The reply content is ignored and only freed. After three failures
        /// responseBuffer is zero and FreeMem does nothing, and the caller gets no signal that the
        /// call failed.
        /// </summary>
        public override void SetWorkStationLockState(WorkStationLockStates state)
        {
            bool result = false;
            IntPtr responseBuffer = IntPtr.Zero;
            int retry = 3;
            while (retry-- > 0)
            {
                (int buffersize, IntPtr requestBuffer) = CreateSetWorkStationStatePacket(CitrixCommands.CITRIX_CMD_SET_WORKSTATION_STATE, (int)state);
                (result, responseBuffer) = TransactWithCitrix(requestBuffer, buffersize, "CFYAUTH");
                if (result)
                    break;
                else
                {
                    JoinableTaskFactory.Run(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(1000);
                    });
                }
            }
            FreeMem(responseBuffer);
        }

        /// <summary>
        /// Same retry and free pattern as SetWorkStationLockState, but it sends
        /// CITRIX_CMD_SET_WORKSTATION_STATE_EX with the lockWorkstation flag in the packet's Lock
        /// field.
        /// </summary>
        public override void SetWorkStationLockStateV1(WorkStationLockStates state, int lockWorkstation = 0)
        {
            bool result = false;
            IntPtr responseBuffer = IntPtr.Zero;
            int retry = 3;
            while (retry-- > 0)
            {
                (int buffersize, IntPtr requestBuffer) = CreateSetWorkStationStatePacket(CitrixCommands.CITRIX_CMD_SET_WORKSTATION_STATE_EX, (int)state, lockWorkstation);
                (result, responseBuffer) = TransactWithCitrix(requestBuffer, buffersize, "CFYAUTH");
                if (result)
                    break;
                else
                {
                    JoinableTaskFactory.Run(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(1000);
                    });
                }
            }
            FreeMem(responseBuffer);
        }

        /// <summary>
        /// The reply can take up to the configured read timeout, and the mutex is held for all of
        /// that time. A reply status of 0 means true, and a failed transaction means false.
        /// </summary>
        public override bool WaitForLock()
        {
            (bool result, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_WAIT_FOR_LOCK, 0, "CFYAUTH");
            if (result)
            {
                UnlockResponsePacket status = Marshal.PtrToStructure<UnlockResponsePacket>(responseBuffer);
                FreeMem(responseBuffer);
                return status.Status == 0;
            }
            return false;
        }

        /// <summary>
        /// Mirrors WaitForLock with the unlock command: status 0 gives true, and any other status
        /// or a failed transaction gives false.
        /// </summary>
        public override bool WaitForUnlock()
        {
            (bool result, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_WAIT_FOR_UNLOCK, 0, "CFYAUTH");
            if (result)
            {
                UnlockResponsePacket status = Marshal.PtrToStructure<UnlockResponsePacket>(responseBuffer);
                FreeMem(responseBuffer);
                return status.Status == 0;
            }
            return false;
        }

        /// <summary>
        /// Uses the same reply shape and the same rule as the wait calls: true only for status 0 in
        /// a received reply.
        /// </summary>
        public override bool IsRfidConnected()
        {
            (bool result, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_IS_DEVICE_CONNECTED, 0, "CFYAUTH");
            if (result)
            {
                UnlockResponsePacket status = Marshal.PtrToStructure<UnlockResponsePacket>(responseBuffer);
                FreeMem(responseBuffer);
                return status.Status == 0;
            }
            return false;
        }

        /// <summary>
        /// The flag goes into the packet's State field as 1 or 0. The reply status must be 0 for
        /// the call to return true.
        /// </summary>
        public override bool EnableTapToLogoff(bool enable)
        {

            (int buffersize, IntPtr requestBuffer) = CreateSetWorkStationStatePacket(CitrixCommands.CITRIX_CMD_ENABLE_TAP_TO_LOGOFF, enable ? 1 : 0);
            (bool result, IntPtr responseBuffer) = TransactWithCitrix(requestBuffer, buffersize, "CFYAUTH");

            if (result)
            {
                UnlockResponsePacket status = Marshal.PtrToStructure<UnlockResponsePacket>(responseBuffer);
                FreeMem(responseBuffer);
                return status.Status == 0;
            }
            return false;
        }

        /// <summary>
        /// The reply is read with the GetWorkStationStateResponsePacket layout. The user name is
        /// decoded only when State is 0. A received reply with a non-zero State returns (true, "").
        /// </summary>
        public override (bool, string) GetRfidData()
        {
            string user = string.Empty;
            (bool result, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_GET_RFID, 0, "CFYAUTH");
            if (result)
            {
                GetWorkStationStateResponsePacket rfidResponse = Marshal.PtrToStructure<GetWorkStationStateResponsePacket>(responseBuffer);
                FreeMem(responseBuffer);

                if (rfidResponse.State == 0) // authorized
                {
                    user = RemoveNull(Encoding.UTF8.GetString(rfidResponse.UserName));
                }
                return (result, user);
            }
            return (false, string.Empty);
        }

        /// <summary>
        /// Only checks that a reply arrived. The reply content is discarded.
        /// </summary>
        public override bool StartRfidMonitoring()
        {
            (bool result, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_START_RFID_MONITORING, 0, "CFYAUTH");
            if (result)
            {
                FreeMem(responseBuffer);
                return true;
            }
            return false;
        }

        private async System.Threading.Tasks.Task DelayAsync()
        {
            await System.Threading.Tasks.Task.Delay(1000);
        }

        /// <summary>
        /// Makes up to three attempts, 1 s apart, and blocks on DelayAsync between them. It returns
        /// true at the first reply received.
        /// </summary>
        public override bool CancelRfidMonitoring()
        {
            int retry = 3;
            while (retry-- > 0)
            {
                (bool result, IntPtr responseBuffer) = TransactWithCitrix(CreateUnlockRequestPacket, CitrixCommands.CITRIX_CMD_CANCEL_RFID_MONITORING, 0, "CFYAUTH");
                if (result)
                {
                    FreeMem(responseBuffer);
                    return true;
                }
                else
                {
                    if (responseBuffer != IntPtr.Zero)
                    {
                        FreeMem(responseBuffer);
                    }

                    JoinableTaskFactory.Run(async () =>
                    {
                        await DelayAsync();
                    });


                }
            }
            return false;
        }

        /// <summary>
        /// Reports the shared static flag, so it reflects the last open or write made by any
        /// instance.
        /// </summary>
        public override bool IsChannelAvailable() => _isChannelAvailable;

        /// <summary>
        /// Stays true once any write has succeeded in this instance.
        /// </summary>
        public override bool IsCommSuccess() => _commSuccess;

        /// <summary>
        /// Uses the "AXSTAT" channel, so it locks _statusChannelMutex and never the auth mutex. The
        /// caller's epoch travels in the State field. Here the timestamp is decoded with
        /// DateTime.FromBinary and formatted "dd-MMM-yyyy HH:mm:ss", not read as text as in
        /// GetWorkStationLockState. The reply's Epoch is returned in the WorkStationInfo. Any
        /// failure returns false with ACTIVE defaults.
        /// </summary>
        public override (bool, int, WorkStationInfo) WaitForStatusChange(int epoch)
        {
            (int buffersize, IntPtr requestBuffer) = CreateSetWorkStationStatePacket(CitrixCommands.CITRIX_CMD_WAIT_FOR_STATUS_CHANGE, epoch);
            if (buffersize > 0 && requestBuffer != IntPtr.Zero)
            {
                (bool result, IntPtr responseBuffer) = TransactWithCitrix(requestBuffer, buffersize, "AXSTAT");
                if (result && responseBuffer != IntPtr.Zero)
                {
                    var statusResponse = CatchError(() =>
                    {
                        var state = Marshal.PtrToStructure<WaitForStatusChangeResponsePacket>(responseBuffer);
                        FreeMem(responseBuffer);
                        return state;
                    });

                    WorkStationInfo workstationInfo;
                    if (statusResponse.Command != (int)CitrixCommands.CITRIX_CMD_GET_WORKSTATION_STATE_RESPONSE)
                    {
                        workstationInfo = new WorkStationInfo(WorkStationLockStates.ACTIVE, SessionEndBehavior.DEFAULT, string.Empty, string.Empty, string.Empty, string.Empty, false, 0, 1, false);
                    }
                    else
                    {
                        workstationInfo = new WorkStationInfo(
                                (WorkStationLockStates)statusResponse.State,
                                (SessionEndBehavior)statusResponse.SessionEndAction,
                                RemoveNull(Encoding.UTF8.GetString(statusResponse.UserName)),
                                RemoveNull(Encoding.UTF8.GetString(statusResponse.Domain)),
                                DateTime.FromBinary(statusResponse.Timestamp).ToString("dd-MMM-yyyy HH:mm:ss"),
                                RemoveNull(Encoding.UTF8.GetString(statusResponse.DnsDomain)),
                                statusResponse.DiagnosticsEnabled != 0,
                                statusResponse.Epoch,
                                statusResponse.Version,
                                statusResponse.ReAuthUponTimeout == 1
                                );

                    }
                    return (result, _error, workstationInfo);
                }
            }
            return (false, _error, new WorkStationInfo(WorkStationLockStates.ACTIVE, SessionEndBehavior.DEFAULT, string.Empty, string.Empty, string.Empty, string.Empty, false, 0, 1, false));

        }

        /// <summary>
        /// Returns true only when a reply arrives, and the reply content is freed without being
        /// read. A failed allocation or transaction returns false.
        /// </summary>
        public override bool NotifyLoginResult(bool result, int resultCode)
        {
            (int buffersize, IntPtr requestBuffer) = CreateNotifyLoginResultPacket(CitrixCommands.CITRIX_CMD_NOTIFY_LOGIN_RESULT, result, resultCode);
            if (buffersize > 0 && requestBuffer != IntPtr.Zero)
            {
                (bool status, IntPtr responseBuffer) = TransactWithCitrix(requestBuffer, buffersize, "CFYAUTH");
                if (status && responseBuffer != IntPtr.Zero)
                {
                    FreeMem(responseBuffer);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same retry and free pattern as SetWorkStationLockStateV1, but it sends
        /// CITRIX_CMD_SET_WORKSTATION_STATE_EX_V2 and also fills slingshotMode into the packet's
        /// SlingShotMode field.
        /// </summary>
        public override void SetWorkStationLockStateV2(WorkStationLockStates state, int lockWorkstation = 0, int slingshotMode = 0)
        {
            bool result = false;
            IntPtr responseBuffer = IntPtr.Zero;
            int retry = 3;
            while (retry-- > 0)
            {
                (int buffersize, IntPtr requestBuffer) = CreateSetWorkStationStatePacket(CitrixCommands.CITRIX_CMD_SET_WORKSTATION_STATE_EX_V2, (int)state, lockWorkstation, slingshotMode);
                (result, responseBuffer) = TransactWithCitrix(requestBuffer, buffersize, "CFYAUTH");
                if (result)
                    break;
                else
                {
                    JoinableTaskFactory.Run(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(1000);
                    });
                }
            }
            FreeMem(responseBuffer);
        }
    }
}

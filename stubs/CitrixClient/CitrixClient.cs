// Stand-in for the Citrix client device: the peer at the far end of the virtual channels CFYAUTH
// and AXSTAT, reached through the wfapi stand-in over 127.0.0.1 (each channel one connection:
// its name, then frames of a 4-byte little-endian length and the bytes). It answers each
// CitrixCommands request with the packet layouts the plug-in defines (MibeRen.Epic.Shared
// CitrixPackets), keeping the workstation state and reading badges through the agent stand-in,
// which also fetches the assertions from the authentication server stand-in. STUB_CITRIX_VERSION
// is the client's version (default 2; 1 is a legacy client).
using MibeRen.Agent.Comm;
using MibeRen.Epic.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CitrixClient
{
    public class CitrixClient : IDisposable
    {
        private TcpListener _listener;
        private readonly AgentComm _agent = new AgentComm();

        /// <summary>
        /// Every command received, in order.
        /// </summary>
        public List<CitrixCommands> Commands { get; } = new List<CitrixCommands>();

        public (bool result, int code)? LastLoginResult { get; private set; }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public CitrixClient Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(AcceptAsync);
            return this;
        }

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient channel;
                try
                {
                    channel = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(channel));
            }
        }

        private static byte[] ReadFrame(Stream stream)
        {
            var length = new byte[4];
            if (!ReadAll(stream, length))
                return null;
            var data = new byte[BitConverter.ToInt32(length, 0)];
            return ReadAll(stream, data) ? data : null;
        }

        private static bool ReadAll(Stream stream, byte[] data)
        {
            for (int read = 0, got; read < data.Length; read += got)
            {
                got = stream.Read(data, read, data.Length - read);
                if (got <= 0)
                    return false;
            }
            return true;
        }

        private void Serve(TcpClient channel)
        {
            using (channel)
            using (var stream = channel.GetStream())
            {
                var name = ReadFrame(stream);
                for (var request = ReadFrame(stream); name != null && request != null; request = ReadFrame(stream))
                {
                    var reply = Answer(request);
                    stream.Write(BitConverter.GetBytes(reply.Length), 0, 4);
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        private static byte[] Bytes<T>(T packet, byte[] tail = null)
        {
            int size = Marshal.SizeOf<T>();
            var bytes = new byte[size + (tail?.Length ?? 0)];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(packet, buffer, false);
            Marshal.Copy(buffer, bytes, 0, size);
            Marshal.FreeHGlobal(buffer);
            tail?.CopyTo(bytes, size);
            return bytes;
        }

        private static T Packet<T>(byte[] request)
        {
            var bytes = new byte[Math.Max(request.Length, Marshal.SizeOf<T>())];
            request.CopyTo(bytes, 0);
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        private static byte[] Fixed(string text, int size)
        {
            var bytes = new byte[size];
            var data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            Array.Copy(data, bytes, Math.Min(data.Length, size - 1));
            return bytes;
        }

        private static byte[] Status(bool yes) => Bytes(new UnlockResponsePacket { Status = yes ? 0 : 1 });

        private static int Version => int.TryParse(Environment.GetEnvironmentVariable("STUB_CITRIX_VERSION"), out int version) ? version : 2;

        private byte[] Answer(byte[] request)
        {
            var command = (CitrixCommands)BitConverter.ToInt32(request, 0);
            lock (Commands)
                Commands.Add(command);
            switch (command)
            {
                case CitrixCommands.CITRIX_CMD_LOGON_REQUEST:
                    return Logon(request);
                case CitrixCommands.CITRIX_CMD_UNLOCK_STATE:
                    return Bytes(new UnlockResponsePacket { Status = (int)AgentComm.State });
                case CitrixCommands.CITRIX_CMD_WAIT_FOR_LOCK:
                    return Status(_agent.WaitForLock());
                case CitrixCommands.CITRIX_CMD_WAIT_FOR_UNLOCK:
                    return Status(_agent.WaitForUnlock());
                case CitrixCommands.CITRIX_CMD_IS_DEVICE_CONNECTED:
                    return Status(_agent.IsReaderConnected());
                case CitrixCommands.CITRIX_CMD_ENABLE_TAP_TO_LOGOFF:
                    return Status(_agent.EnableTapToLogoff(Packet<SetWorkStationStateRequestPacket>(request).State == 1));
                case CitrixCommands.CITRIX_CMD_START_RFID_MONITORING:
                    return Status(_agent.StartRfidMonitoring());
                case CitrixCommands.CITRIX_CMD_CANCEL_RFID_MONITORING:
                    return Status(_agent.CancelNarratorFlow());
                case CitrixCommands.CITRIX_CMD_GET_RFID:
                    bool tapped = _agent.GetTappedRfid(out var badge);
                    return Bytes(new GetWorkStationStateResponsePacket { State = tapped ? 0 : 1, UserName = Fixed(badge.ToString(), 256) });
                case CitrixCommands.CITRIX_CMD_SET_WORKSTATION_STATE:
                case CitrixCommands.CITRIX_CMD_SET_WORKSTATION_STATE_EX:
                case CitrixCommands.CITRIX_CMD_SET_WORKSTATION_STATE_EX_V2:
                    _agent.SetWorkStationLockState(Packet<SetWorkStationStateRequestPacket>(request).State);
                    return Status(true);
                case CitrixCommands.CITRIX_CMD_NOTIFY_LOGIN_RESULT:
                    var result = Packet<NotifyLoginResultRequestPacket>(request);
                    LastLoginResult = (result.Result, result.ResultCode);
                    return Status(true);
                case CitrixCommands.CITRIX_CMD_GET_WORKSTATION_STATE:
                    return WorkstationState();
                case CitrixCommands.CITRIX_CMD_WAIT_FOR_STATUS_CHANGE:
                    return StatusChange(Packet<SetWorkStationStateRequestPacket>(request).State);
                default:
                    return Status(false);
            }
        }

        /// <summary>
        /// The assertion for the signed-in user, then the user name after the assertion's length
        /// and one byte, both NUL-terminated.
        /// </summary>
        private byte[] Logon(byte[] request)
        {
            var header = Packet<LogonRequestPacket>(request);
            int headerSize = (int)header.PayloadSize - (int)header.SamlAudienceSize - 1;
            string audience = Encoding.UTF8.GetString(request, headerSize, (int)header.SamlAudienceSize);
            if (!_agent.AuthenticateEpic(audience, out var user, out var assertion))
                return Bytes(new LogonResponsePacket());
            var text = Encoding.ASCII.GetBytes(assertion + "\0" + user + "\0");
            return Bytes(new LogonResponsePacket { SamlAssertionSize = (uint)assertion.Length, UserNameSize = (uint)user.Length }, text);
        }

        private byte[] WorkstationState()
        {
            int state = _agent.GetWorkStationLockStateV1(out var user, out var domain, out var timestamp, out var dnsDomain, out int sessionEnd, out bool diagnostics, out int reAuth);
            return Bytes(new GetWorkStationStateV1ResponsePacket
            {
                Command = (int)CitrixCommands.CITRIX_CMD_GET_WORKSTATION_STATE_RESPONSE,
                State = state,
                SessionEndAction = sessionEnd,
                UserName = Fixed(user.ToString(), 256),
                Domain = Fixed(domain.ToString(), 64),
                Timestamp = Fixed(timestamp.ToString(), 64),
                DnsDomain = Fixed(dnsDomain.ToString(), 64),
                DiagnosticsEnabled = diagnostics ? 1 : 0,
                Version = Version,
                ReAuthUponTimeout = reAuth
            });
        }

        private byte[] StatusChange(int epoch)
        {
            _agent.WaitForStatusChange(epoch, out var info);
            return Bytes(new WaitForStatusChangeResponsePacket
            {
                Command = (int)CitrixCommands.CITRIX_CMD_GET_WORKSTATION_STATE_RESPONSE,
                State = info.State,
                SessionEndAction = info.SessionEndAction,
                UserName = Fixed(info.UserName, 256),
                Domain = Fixed(info.Domain, 64),
                DnsDomain = Fixed(info.DnsDomain, 64),
                Timestamp = info.Timestamp,
                Epoch = info.Epoch,
                Version = Version,
                ReAuthUponTimeout = info.reAuthUponTimeout
            });
        }

        /// <summary>
        /// Serves on 127.0.0.1 at STUB_CITRIX_PORT until stopped.
        /// </summary>
        public static void Main()
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("STUB_CITRIX_PORT") ?? "5081");
            using (new CitrixClient().Start(port))
            {
                Console.WriteLine("Citrix client stand-in on 127.0.0.1:" + port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

/*
 * Queries the caller's own session on the local server through the Windows Terminal Services API
 * and the Citrix WinFrame API, and wraps the Citrix virtual channel calls. A channel is opened by
 * name, read and written through its handle, then closed; the caller keeps the handle and owns it
 * throughout.
 */
using System;
using System.Runtime.InteropServices;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// The session's remoting protocol and its virtual channels. Every channel call sets the last
    /// Win32 error, so callers read it with Marshal.GetLastWin32Error after a failure.
    /// </summary>
    public static class WinFrameApi
    {
        private static readonly IntPtr WF_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        /// <summary>
        /// Passed as the session id, this value selects the session of the calling process rather
        /// than a numbered one.
        /// </summary>
        private const uint WF_CURRENT_SESSION = 0xFFFFFFFF;
        private const int WTSClientProtocolType = 16;
        private const int WFSessionId = 4;

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WFQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr WFVirtualChannelOpen(IntPtr server, uint sessionId, string virtualName);

        [DllImport("wfapi.dll", SetLastError = true)]
        private static extern bool WFVirtualChannelClose(IntPtr channelHandle);

        [DllImport("wfapi.dll", SetLastError = true)]
        private static extern bool WFVirtualChannelRead(IntPtr channelHandle, uint timeout, IntPtr buffer, uint bufferSize, out uint bytesRead);

        [DllImport("wfapi.dll", SetLastError = true)]
        private static extern bool WFVirtualChannelWrite(IntPtr channelHandle, IntPtr buffer, uint length, out uint bytesWritten);

        /// <summary>
        /// The client protocol of this session: 0 console, 1 ICA, 2 RDP.
        /// </summary>
        public static int GetSessionType()
        {
            // A failed query returns 0, which looks the same as a console session.
            if (!WTSQuerySessionInformation(WF_CURRENT_SERVER_HANDLE, WF_CURRENT_SESSION, WTSClientProtocolType, out IntPtr buffer, out _))
            {
                return 0;
            }
            // The protocol type comes back as a 16-bit value. The buffer is freed after the read,
            // and only on this success path, where it was allocated.
            int sessionType = Marshal.ReadInt16(buffer);
            WTSFreeMemory(buffer);
            return sessionType;
        }

        /// <summary>
        /// True when the Citrix session API answers for this session.
        /// </summary>
        public static bool IsCitrixSession()
        {
            try
            {
                // On a machine without wfapi.dll the first call throws DllNotFoundException, which
                // is caught below and answered with false.
                return WFQuerySessionInformation(WF_CURRENT_SERVER_HANDLE, WF_CURRENT_SESSION, WFSessionId, out _, out _);
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        public static IntPtr OpenChannel(string name)
        {
            // The name is marshalled as an ANSI string, as the import declares.
            return WFVirtualChannelOpen(WF_CURRENT_SERVER_HANDLE, WF_CURRENT_SESSION, name);
        }

        public static void CloseChannel(IntPtr channelHandle)
        {
            // The result of the close is not passed on to the caller.
            WFVirtualChannelClose(channelHandle);
        }

        public static (bool, uint) WriteToChannel(IntPtr channelHandle, IntPtr buffer, uint length)
        {
            // The flag and the count come back unchanged, so the caller compares bytesWritten with
            // length itself.
            bool written = WFVirtualChannelWrite(channelHandle, buffer, length, out uint bytesWritten);
            return (written, bytesWritten);
        }

        public static (bool, uint) ReadFromChannel(IntPtr channelHandle, uint timeout, IntPtr buffer, uint length)
        {
            // timeout is passed straight through; buffer must hold at least length bytes and stays
            // owned by the caller.
            bool read = WFVirtualChannelRead(channelHandle, timeout, buffer, length, out uint bytesRead);
            return (read, bytesRead);
        }
    }
}

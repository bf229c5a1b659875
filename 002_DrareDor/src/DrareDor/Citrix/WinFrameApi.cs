/*
 * Wraps a Citrix virtual channel named by _channelName for the current session and moves framed
 * messages over it. Open checks the session, then opens the channel into _channel. The Write
 * overloads copy structs or byte arrays into unmanaged memory and all end in Write(IntPtr, int).
 * Read fills one fixed buffer with an FpHead header and keeps reading until the payload the header
 * announces has arrived. Read creates the CancellationTokenSource and Write cancels it, while
 * Close, Dispose and the finalizer release the handle.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using NLog;

using static DrareDor.Classes.ReceiverHelper;

namespace DrareDor.Citrix
{
    public class WinFrameApi : IDisposable
    {
        private readonly ILogger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The zero handle and the session value below are passed together as the server and
        /// session arguments in every WF call.
        /// </summary>
        private static IntPtr WF_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        private static uint WF_CURRENT_SESSION = 0xFFFFFFFF;
        /// <summary>
        /// Zero means not open: Write then returns without sending, and Close skips the native
        /// close.
        /// </summary>
        private IntPtr _channel;
        private const string _channelName = "ATXFP01";
        /// <summary>
        /// Timeout value passed to every WFVirtualChannelRead call, including each read of a
        /// continuation.
        /// </summary>
        private static uint TIME_OUT = 30000;
        /// <summary>
        /// Caps a whole message, header plus payload, at 131072 bytes, because Read gathers it into
        /// a single buffer of this size.
        /// </summary>
        private const int MAX_DATA_SIZE = 131072;

        /// <summary>
        /// The session query must succeed before the channel is opened; if it fails, the method
        /// throws and _channel is left untouched.
        /// </summary>
        public void Open()
        {
            _log.Trace("Open");
            IntPtr outPtr;
            UInt32 outSize;

            if (
                !Native.WFQuerySessionInformation(
                    WF_CURRENT_SERVER_HANDLE,
                    WF_CURRENT_SESSION,
                    WF_INFO_CLASS.WFConnectState,
                    out outPtr,
                    out outSize)
            )
            {
                throw new ChannelException($"Failed to query citrix session, error={Marshal.GetLastWin32Error()}");
            }

            _channel = Native.WFVirtualChannelOpen(
                            WF_CURRENT_SERVER_HANDLE,
                            WF_CURRENT_SESSION,
                            _channelName);
            // A zero handle means the open failed, so it throws with the Win32 error code and
            // _channel stays zero.
            if (_channel == IntPtr.Zero)
            {
                throw new ChannelException($"Open error: {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Exceptions are logged, not rethrown, so Close can run from Dispose and from the
        /// finalizer.
        /// </summary>
        public void Close()
        {
            try
            {
                _log.Trace("Close enter");
                if (_channel != IntPtr.Zero)
                {
                    Native.WFVirtualChannelClose(_channel);
                }
                // Resetting to zero makes a second Close or Dispose a no-op instead of closing the
                // same handle twice.
                _channel = IntPtr.Zero;
            }
            catch (Exception e)
            {
                _log.Error(e, "Close exception");
            }
        }

        //  size = Marshal.SizeOf(typeof(FpHead)) -> type size
        public void Write<T>(T value) where T : struct
        {
            _log.Trace("Write<T> value");
            int structSize = Marshal.SizeOf(value);
            IntPtr ptr = Marshal.AllocHGlobal(structSize);
            Marshal.StructureToPtr(value, ptr, true);
            var s = string.Format("Write<T> value, size: {0}", structSize);
            _log.Trace(s);
            try
            {
                // The finally frees the unmanaged block even when the channel write throws.
                Write(ptr, structSize);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        //  size = 4 + buffer.Length -> type size + size
        public void Write<T>(T value, byte[] buffer) where T : struct
        {
            var s = string.Format("Write<T> uuid, {0} bytes", buffer.Length);
            _log.Trace(s);
            int structSize = Marshal.SizeOf(value);
            // The block holds the struct bytes followed directly by the buffer. For example, an
            // 8-byte struct and a 16-byte buffer give 24 bytes, with the buffer starting at offset
            // 8.
            IntPtr ptr = Marshal.AllocCoTaskMem(structSize + buffer.Length);
            Marshal.StructureToPtr(value, ptr, true);

            IntPtr newPtr = IntPtr.Add(ptr, structSize);
            Marshal.Copy(buffer, 0, newPtr, buffer.Length);

            s = string.Format("Write<T> uuid, size {0}", structSize + buffer.Length);
            _log.Trace(s);

            try
            {
                Write(ptr, structSize + buffer.Length);
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }
        }

        public void Write(byte[] buffer)
        {
            Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Copies count bytes starting at offset into a new unmanaged block, which is freed after
        /// the send.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            int size = count;
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(buffer, offset, ptr, size);
            try
            {
                Write(ptr, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public void Write(IntPtr ptr, int size)
        {
            var s = string.Format("Write(IntPtr) size:{0}", size);
            _log.Trace(s);
            
            // Writing before Open or after Close is silently dropped rather than reported.
            if (_channel == IntPtr.Zero)
            {
                _log.Trace("Write(IntPtr) skip, due to channel null");
                return;
            }

            // Cancels the source made by the most recent Read. The null check lets Write run
            // before any Read has happened.
            CancellationTokenSource?.Cancel();
            bool ret = Native.WFVirtualChannelWrite(_channel, ptr, (UInt32)size, out UInt32 bytesWritten);
            if (!ret)
            {
                throw new ChannelException($"Write error {Marshal.GetLastWin32Error()}");
            }
            s = string.Format("Write(IntPtr) size:{0} done", size);
            _log.Trace(s);
        }


        public CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Errors never reach the caller: each exception is caught and logged, and every failure
        /// returns (Actions.Error, empty array).
        /// </summary>
        public (Actions action, byte[] data) Read()
        {
            _log.Trace("Read enter");
            // Each call replaces the previous source, so a Write cancels only the latest one.
            CancellationTokenSource = new CancellationTokenSource();
            IntPtr receiveBuffer = Marshal.AllocHGlobal(MAX_DATA_SIZE);

            try
            {
                CancellationTokenSource.Token.ThrowIfCancellationRequested();

                // The first read may hold the header and part or all of the payload.
                bool ret = Native.WFVirtualChannelRead(_channel, TIME_OUT, receiveBuffer, MAX_DATA_SIZE, out UInt32 bytesRead);
                if (!ret)
                {
                    throw new ChannelException($"Read error {Marshal.GetLastWin32Error()}");

                }
                var s = string.Format("Read bytesRead {0}", bytesRead);
                _log.Trace(s);

                //根据receiveBuffer重新换算实际包
                //获取head
                int structSize = Marshal.SizeOf(typeof(FpHead));
                FpHead head = Marshal.PtrToStructure<FpHead>(receiveBuffer);
                Actions actions = (Actions)head.Action;
                s = string.Format("Read header action: {0}, size: {1}", head.Action, head.Length);
                _log.Trace(s);
                // A header with zero length is reported as Error with no data.
                if (head.Length == 0)
                {
                    _log.Trace("Read no data.");
                    return (Actions.Error, Array.Empty<byte>());
                }
                // Rejects payloads that would not fit after the header. With a 4-byte header, the
                // largest accepted Length is 131072 - 4 = 131068.
                if ((ulong)head.Length > (ulong)(MAX_DATA_SIZE - structSize))
                {
                    throw new ChannelException($"Read error, invalid length {head.Length}");
                }
                // Counts all bytes received so far, including the header.
                uint bufPosition = bytesRead;
                //判断是否已经读完数据，数据包长度 > 4（Integer 类型头长度）+ head.Length(包头指定的长度) 继续读数据
                while (bufPosition < head.Length + (uint)structSize)
                {
                    // Reads continue until header plus payload are present. For example, with a
                    // 4-byte header, Length 10000 and a first read of 4096 bytes, the next read
                    // writes at offset 4096, and it repeats until 10004 bytes are in.
                    IntPtr ptr = IntPtr.Add(receiveBuffer, (int)bufPosition);
                    // Each request is capped at the buffer space still free, so data never lands
                    // past the end of the allocation.
                    ret = Native.WFVirtualChannelRead(_channel, TIME_OUT, ptr, MAX_DATA_SIZE - bufPosition, out bytesRead);
                    if (!ret)
                    {
                        throw new ChannelException($"Read error {Marshal.GetLastWin32Error()}");
                    }

                    bufPosition += bytesRead;
                    s = string.Format("Read bufPosition {0}, bytesRead {1}", bufPosition, bytesRead);
                    _log.Trace(s);
                }

                // Only Length bytes after the header are copied; any extra bytes from the last
                // read are dropped.
                byte[] bytes = new byte[head.Length];
                IntPtr oPtr = IntPtr.Add(receiveBuffer, structSize);
                Marshal.Copy(oPtr, bytes, 0, (int)head.Length);
                // The payload is decoded as UTF-8 so that an Error message can be logged; in that
                // case the caller gets no data.
                var err = Encoding.UTF8.GetString(bytes);
                if (actions == Actions.Error)
                {
                    s = "Read exit with error " + err;
                    _log.Trace(s);
                    return (Actions.Error, Array.Empty<byte>());
                }
                s = "Read exit";
                _log.Trace(s);
                return (actions, bytes);
            }
            catch (AggregateException e)
            {
                // AggregateException is logged at trace level and other exceptions at error level.
                // Both fall through to the Error result below.
                _log.Trace(e, "Read cancelled.");
            }
            catch (Exception e)
            {
                _log.Error(e, "Read exception");
            }
            finally
            {
                // The receive buffer is freed on every path, whether the method returns or throws.
                Marshal.FreeHGlobal(receiveBuffer);
            }
            return (Actions.Error, Array.Empty<byte>());
        }

        /// <summary>
        /// Returns true only when wfapi.dll loads and the session-id query succeeds; otherwise it
        /// returns false.
        /// </summary>
        public static bool IsCitrixSession()
        {
            var lib_hnd = LoadLibraryWrapper("wfapi.dll");
            if (lib_hnd != IntPtr.Zero)
            {
                IntPtr buffer;
                uint bytesRead;

                if (
                    Native.WFQuerySessionInformation(
                        WF_CURRENT_SERVER_HANDLE,
                        WF_CURRENT_SESSION,
                        WF_INFO_CLASS.WFSessionId,
                        out buffer,
                        out bytesRead)
                )
                {
                    return true;
                }
            }
            return false;
        }

        #region IDisposable
        public void Dispose()
        {
            _log.Trace("Dispose");
            // https://stackoverflow.com/questions/5695473/c-sharp-dispose-pattern-requires-both-object-disposeobj-finalizer-false
            // https://learn.microsoft.com/en-us/dotnet/api/system.idisposable.dispose?view=netframework-4.8.1
            // Dispose() calls Dispose(true)
            Dispose(true);
            // Close has already run, so the finalizer is suppressed to keep it from running
            // Dispose(false) again.
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            var s = string.Format("Disposing: {0}", disposing);
            _log.Trace(s);
            // Both the disposing and the finalizer path close the native channel; Close swallows
            // exceptions, so this cannot throw from the finalizer.
            Close();
        }

        ~WinFrameApi()
        {
            // Runs only when Dispose was never called and still closes the channel handle.
            Dispose(false);
        }

        #endregion
    }
}

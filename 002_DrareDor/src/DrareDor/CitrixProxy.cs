/*
 * Carries fingerprint capture, BLE one-time-password and device-presence requests across a Citrix
 * virtual channel through WinFrameApi. SdkProxy.Create returns this class in place of SdkProxy
 * when it detects a Citrix session. Each request opens the channel, writes an FpHead frame whose
 * Action picks the operation and whose Length counts header plus payload, reads an (action,
 * buffer) reply and closes the channel. The AppState.FingerPrintOpInProgress flag makes the other
 * calls return early while a capture holds it.
 */
using DrareDor.Citrix;
using Certify.Constants;
using Certify.SDK;
using Certify.Shared;
using Epic.Core.Authentication;
using NLog;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DrareDor
{
    public class CitrixProxy : ISdkProxy
    {
        public CitrixProxy()
        {
            citrix = new WinFrameApi();
            crypto = new Crypto();
        }

        private readonly WinFrameApi citrix;
        private readonly Crypto crypto;
        public string ClientKey => crypto.OwnKey();

        public event EventHandler<Miberen.SDK.SdkEventArgs> SdkEvent;
        public event EventHandler<GuideMessageEventArgs> GuideEvent;

        private readonly ILogger _log = LogManager.GetLogger("ctx");
        private bool _cancelled = false;
        /// <summary>
        /// Manual-reset handle, recreated for every capture and set once the captured buffer has
        /// been encrypted; the previous capture's handle is disposed first.
        /// </summary>
        private EventWaitHandle _captureCompleteEvent = null;

        public void OnSdkEvent(Miberen.SDK.SdkEventArgs e)
        {
            SdkEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Only records the request; CaptureAsync checks the flag after each read from the channel
        /// returns, so the cancel takes effect once the next message arrives.
        /// </summary>
        public void Cancel()
        {
            _log.Trace("Cancel enter");
            if (_cancelled)
            {
                _log.Debug("Panic! Cancel() called again");
            }
            else
            {
                _cancelled = true;
            }
        }

        /// <summary>
        /// Asks the remote side to abort with a header-only frame, so Length is just the size of
        /// FpHead, then closes the channel.
        /// </summary>
        private void CancelCapture()
        {
            citrix.Write(new FpHead()
            {
                Action = (int)Actions.CancelCapture,
                Length = (uint)Marshal.SizeOf<FpHead>()
            });

            citrix.Close();
        }

        /// <summary>
        /// Returns the encrypted capture, null when cancelled or when the final reply is
        /// Actions.Error, and an empty array when busy or on any exception, which is logged rather
        /// than thrown.
        /// </summary>
        public Task<byte[]> CaptureAsync(DeviceSettings deviceSettings)
        {
            try
            {
                if (AppState.FingerPrintOpInProgress)
                {
                    _log.Debug("CaptureAsync returning empty since earlier fingerprint auth still in progress...");
                    return Task.FromResult(new byte[] { });
                }
                AppState.FingerPrintOpInProgress = true;
                _cancelled = false;
                _captureCompleteEvent?.Dispose();
                _captureCompleteEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

                // Keys the crypto object before any data arrives, since the final buffer is
                // encrypted with these keys; both keys are null when deviceSettings is null.
                crypto.SessionKey = deviceSettings?.SessionKey;
                crypto.SetOtherKey(deviceSettings?.ServerKey);
                GuideEvent?.Invoke(this, new GuideMessageEventArgs(GuideMessage.OpenDevice));
                citrix.Open();

                citrix.Write(new FpHead()
                {
                    Action = (int)Actions.TriggerCapture,
                    Length = (uint)Marshal.SizeOf<FpHead>()
                });

                // Guide messages carry a GuideMessage member name as UTF-8 text and are raised as
                // that value, while text that parses to no member is ignored; the first reply with
                // any other action ends the loop, and its buffer becomes the capture result.
                var (action, buffer) = citrix.Read();

                while (action == Actions.GuideMessage)
                {
                    var msg = System.Text.Encoding.UTF8.GetString(buffer);
                    if (Enum.TryParse<GuideMessage>(msg, out GuideMessage g))
                    {
                        GuideEvent?.Invoke(this, new GuideMessageEventArgs(g));
                    }
                    (action, buffer) = citrix.Read();

                    if (_cancelled)
                    {
                        CancelCapture();
                        break;
                    }
                }
                // Close is skipped when the channel's cancellation token source already reports
                // cancellation.
                if (!citrix.CancellationTokenSource.IsCancellationRequested)
                    citrix.Close();


                // After a cancel the channel is closed, so nothing more is read from it.
                while (!_cancelled && action == Actions.GuideMessage)
                {
                    var msg = System.Text.Encoding.UTF8.GetString(buffer);
                    if (Enum.TryParse<GuideMessage>(msg, out GuideMessage g))
                    {
                        GuideEvent?.Invoke(this, new GuideMessageEventArgs(g));
                    }
                    (action, buffer) = citrix.Read();

                    if (_cancelled)
                    {
                        CancelCapture();
                        break;
                    }
                }
                if (!citrix.CancellationTokenSource.IsCancellationRequested)
                    citrix.Close();

                // Encryption and the completion signal both happen before the cancel and error
                // check, so the handle is set on those paths as well.
                var e = crypto.Encrypt(buffer);

                var rslt = Task.FromResult(e);
                _captureCompleteEvent?.Set();
                if (_cancelled || action == Actions.Error)
                {
                    return Task.FromResult(default(byte[]));
                }

                return rslt;
            }
            catch (Exception exp)
            {
                _log.Error(exp, "CaptureAsync");
            }
            finally
            {
                AppState.FingerPrintOpInProgress = false;
            }
            return Task.FromResult(new byte[] { });
        }

        /// <summary>
        /// Sends the uuid as ASCII after the header, so a 36-character uuid gives Length =
        /// sizeof(FpHead) + 36. Returns null while a capture runs, the reply buffer even when its
        /// action is not BleOtp (that case is only logged), and an empty array after an exception.
        /// </summary>
        public byte[] GetBleOtp(string uuid, CancellationToken cancellationToken)
        {
            try
            {
                if (AppState.FingerPrintOpInProgress)
                {
                    _log.Debug("GetBleOtp returning false since earlier fingerprint auth still in progress...");
                    return null;
                }
                var buffer = System.Text.Encoding.ASCII.GetBytes(uuid);
                var length = (uint)(Marshal.SizeOf<FpHead>() + buffer.Length);
                var msg = string.Format("GetBleOtp {0}, {1}", uuid, length);
                _log.Trace(msg);

                citrix.Open();

                citrix.Write(new FpHead()
                {
                    Action = (int)Actions.GetBleOtp,
                    Length = length
                }, buffer);

                var (action, result) = citrix.Read();
                citrix.Close();

                if (action != Actions.BleOtp)
                {
                    msg = string.Format("GetBleOtp, invalid response {0}", action);
                    _log.Warn(msg);
                }
                return result;
            }
            catch (Exception exp)
            {
                _log.Error(exp, "GetBleOtp");
                citrix.Close();
            }
            return Array.Empty<byte>();
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                _captureCompleteEvent?.Dispose();
        }

        /// <summary>
        /// True only when the reply is FpDeviceCheckResponse with a non-empty buffer whose first
        /// byte is 1; a busy capture, another action or an empty reply give false. Exceptions are
        /// not caught here.
        /// </summary>
        public bool IsFpDeviceConnected()
        {
            if (AppState.FingerPrintOpInProgress)
            {
                _log.Debug("IsFpDeviceConnected returning false since earlier fingerprint auth still in progress...");
                return false;
            }
            var isConnected = false;
            citrix.Open();

            citrix.Write(new FpHead()
            {
                Action = (int)Actions.CheckFpDevice,
                Length = (uint)Marshal.SizeOf<FpHead>()
            });

            var (action, result) = citrix.Read();

            if ((action == Actions.FpDeviceCheckResponse) && (result != null) && (result.Length > 0))
            {
                isConnected = result[0] == 1;
            }

            citrix.Close();

            return isConnected;
        }

        ~CitrixProxy()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
    }
}

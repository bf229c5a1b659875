/*
 * Drives a locally attached fingerprint reader through the BiometricMultiFinger SDK object. A
 * capture opens a device, using either the type named in the loaded config or, for AutoSelect, the
 * first of four supported types that exists and opens. It then forwards the SDK's guide messages
 * to GuideEvent while capturing and closes the device afterwards. Cancel blocks its caller until
 * the SDK cancel and a close have run. BLE one-time passwords go to a separate wrapper, and
 * presence checks only probe DeviceExists.
 */
using Miberen.SDK;
using MibeRen.Epic.Shared;
using Certify.Constants;
using Certify.SDK;
using Certify.Shared;
using Epic.Core.Authentication;
using Microsoft.VisualStudio.Threading;
using NLog;
using Refit;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DrareDor
{
    public class SdkProxy : ISdkProxy
    {
        public virtual void OnSdkEvent(SdkEventArgs e)
        {
            SdkEvent?.Invoke(this, e);
        }

        public event EventHandler<SdkEventArgs> SdkEvent;
        public event EventHandler<GuideMessageEventArgs> GuideEvent;

        private static readonly Logger _logger = LogManager.GetLogger("axscrpt-sdkprxy");
        private BiometricMultiFinger instance;

        /// <summary>
        /// The session reference starts null; OpenAsync clears ServerKey only once it is non-empty.
        /// </summary>
        public SdkProxy() => instance = new BiometricMultiFinger()
        {
            SDKSessionReference = null
        };

        public static ISdkProxy Create()
        {
            if (WinFrameApi.IsCitrixSession())
                return new CitrixProxy();
            else
                return new SdkProxy();
        }

        public string ClientKey => instance.Key();

        private void Instance_onGuideMessage(object sender, GuideMessageEventArgs evt)
        {
            _logger.Trace(string.Format("Instance_onGuideMessage: {0}", evt.GuideMessage));
            GuideEvent?.Invoke(sender, evt);
        }

        /// <summary>
        /// Tries the types in order and stops at the first that exists and opens without throwing;
        /// an exception moves on to the next type. If OpenDevice returns null without throwing, the
        /// loop still stops there and the method throws DeviceNotFound.
        /// </summary>
        private async Task<DeviceInfo> OpenAutoSelectAsync(DeviceSettings deviceSettings)
        {
            var supportedDevices = new[]
            {
                BiometricDeviceType.DigitalPersona4500,
                BiometricDeviceType.HID,
                BiometricDeviceType.NitgenHamster5,
                BiometricDeviceType.Goodix
            };
            DeviceInfo deviceInfo = null;
            foreach (var device in supportedDevices)
            {
                try
                {
                    if (!BiometricMultiFinger.DeviceExists(device))
                    {
                        continue;
                    }
                    deviceSettings.DeviceType = device;
                    deviceInfo = await instance.OpenDevice(deviceSettings);

                    _logger.Trace("deviceInfo:" + Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo));
                }
                catch (Exception deviceEx)
                {
                    var msg = "Open " + deviceEx.Message + ", " + deviceEx.InnerException?.Message + "\n" + deviceEx.StackTrace;
                    _logger.Warn(deviceEx, msg);
                    continue;
                }
                break;
            }
            if (deviceInfo == null)
            {
                throw new SDKException(ResultCode.DeviceNotFound, "None of the supported devices could be opened");
            }
            return deviceInfo;
        }

        /// <summary>
        /// Returns null without opening when a device is already open or no config loads; otherwise
        /// returns the opened device's info or throws SDKException with DeviceNotFound.
        /// </summary>
        private async Task<DeviceInfo> OpenAsync(DeviceSettings deviceSettings)
        {
            if (await IsOpenAsync())
            {
                return null;
            }

            if (!string.IsNullOrEmpty(instance.SDKSessionReference))
            {
                deviceSettings.ServerKey = null;
            }

            var miberenSettings = ConfigHelper.LoadConfig();

            if (miberenSettings is null)
            {
                return null;
            }

            // A config without a device type falls back to auto-selection.
            miberenSettings.DeviceType ??= "AutoSelect";
            DeviceInfo deviceInfo;

            if (miberenSettings.DeviceType == "AutoSelect")
            {
                return await OpenAutoSelectAsync(deviceSettings);
            }

            var device = Util.GetDeviceType(miberenSettings.DeviceType);

            _logger.Trace(string.Format("Open SessionReference:{0}, {1}", instance.SDKSessionReference, device));

            deviceSettings.DeviceType = device;
            if (!BiometricMultiFinger.DeviceExists(device))
            {
                throw new SDKException(ResultCode.DeviceNotFound, string.Format("Device {0} could not be opened", device));
            }
            deviceInfo = await instance.OpenDevice(deviceSettings);

            if (deviceInfo == null)
            {
                throw new SDKException(ResultCode.DeviceNotFound, string.Format("Device {0} could not be opened", device));
            }

            // The guard skips the JSON serialization unless debug logging is enabled.
            if (_logger.IsDebugEnabled)
            {
                _logger.Trace("Open deviceType: " + deviceSettings.DeviceType + ", deviceInfo: " + Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo));
            }
            return deviceInfo;
        }

        /// <summary>
        /// Close failures are logged and swallowed, so the finally blocks that call this keep the
        /// capture's own result or exception.
        /// </summary>
        private async Task CloseAsync()
        {
            _logger.Trace("CloseDevice");
            try
            {
                await instance.CloseDevice();
            }
            catch (Exception cdex)
            {
                var msg = "Close=> " + cdex.Message + "\n" + cdex.StackTrace;
                _logger.Warn(cdex, msg);
            }
        }

        /// <summary>
        /// JoinableTaskFactory.Run blocks the calling thread until the cancel and close finish; a
        /// failed cancel is logged and the close is still attempted.
        /// </summary>
        public void Cancel()
        {
            _logger.Trace("Cancel");
            ContextHelper.JoinableTaskFactory.Run(async () =>
            {
                try
                {
                    await instance.Cancel();
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Cancel");
                }
                finally
                {
                    try
                    {
                        await CloseAsync();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Failures propagate to the caller: open errors do, and a null capture is raised as
        /// ResultCode.Failure. The result of OpenAsync is not checked, so the capture still
        /// proceeds when it returned null.
        /// </summary>
        public async Task<byte[]> CaptureAsync(DeviceSettings deviceSettings)
        {
            _logger.Trace("Capture");
            try
            {
                await OpenAsync(deviceSettings);

                // Passed with true here and with false in the finally block, which runs after the
                // device is closed.
                instance.EventHandler(Instance_onGuideMessage, true);
                var resp = await instance.Capture();

                if (resp == null)
                {
                    var msg = string.Format("deviceSettings {0}", deviceSettings);
                    _logger.Trace(msg);
                    throw new SDKException(ResultCode.Failure);
                }

                _logger.Trace("Capture size: " + resp.Length);

                return resp;
            }
            finally
            {
                // The device is closed on every path, even when opening threw.
                await CloseAsync();
                instance.EventHandler(Instance_onGuideMessage, false);
            }
        }

        public async Task<bool> IsOpenAsync()
        {
            return await instance.IsDeviceOpen();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Drops the SDK object reference; the finalizer passes false and leaves it in place.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                instance = null;
            }
        }

        /// <summary>
        /// A new BleWrapper is created for each request.
        /// </summary>
        public byte[] GetBleOtp(string uuid, CancellationToken cancellationToken) => new Classes.BleWrapper().GetOtp(uuid, cancellationToken);

        /// <summary>
        /// Only probes DeviceExists for the same four types that OpenAutoSelectAsync tries, without
        /// opening any of them; an exception for one type is logged and the next type is tried.
        /// </summary>
        public bool IsFpDeviceConnected()
        {
            var isConnected = false;
            var supportedDevices = new[]
            {
                BiometricDeviceType.DigitalPersona4500,
                BiometricDeviceType.HID,
                BiometricDeviceType.NitgenHamster5,
                BiometricDeviceType.Goodix
            };
            foreach (var device in supportedDevices)
            {
                try
                {
                    if (BiometricMultiFinger.DeviceExists(device))
                    {
                        isConnected = true;
                        break;
                    }
                }
                catch (Exception deviceEx)
                {
                    var msg = "Open " + deviceEx.Message + ", " + deviceEx.InnerException?.Message + "\n" + deviceEx.StackTrace;
                    _logger.Warn(deviceEx, msg);
                    continue;
                }
            }
            return isConnected;
        }

        ~SdkProxy()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
    }
}

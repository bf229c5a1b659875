// Stand-in for the fingerprint reader SDK: only the members the plug-in calls. The reader is a
// device, so the person's act comes from the environment: STUB_FINGER_READER names the device
// type that is plugged in, STUB_FINGER_SAMPLE the file whose bytes a capture returns. With
// neither set, no reader is present and nothing is captured.
using System;
using System.IO;
using System.Threading.Tasks;
using Certify.Constants;
using Certify.Shared;

namespace Certify.Constants
{
    public enum BiometricDeviceType
    {
        DigitalPersona4500,
        HID,
        NitgenHamster5,
        Goodix
    }

    public enum GuideMessage
    {
        OpenDevice,
        PLACE_FINGER_FOR_CAPTURE,
        BAD_SCAN,
        REMOVE_FINGER
    }

    public enum ResultCode
    {
        Success,
        Failure,
        DeviceNotFound
    }

    public static class SecureConfig
    {
        /// <summary>
        /// The SDK's decryption is not part of this stand-in.
        /// </summary>
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            throw new NotSupportedException("The fingerprint SDK stand-in does not decrypt.");
        }
    }
}

namespace Certify.Shared
{
    public class DeviceSettings
    {
        public BiometricDeviceType DeviceType { get; set; }
        public string ServerKey { get; set; }
        public string SessionKey { get; set; }
        public int Delay { get; set; }
        public int MatchScore { get; set; }
        public int QualityScore { get; set; }
        public int SpoofScore { get; set; }
        public int RetryCount { get; set; }
        public int TimeOut { get; set; }

        public override string ToString()
        {
            return $"DeviceType:{DeviceType} Delay:{Delay} MatchScore:{MatchScore} QualityScore:{QualityScore} SpoofScore:{SpoofScore} RetryCount:{RetryCount} TimeOut:{TimeOut}";
        }
    }
}

namespace Certify.SDK
{
    public class DeviceInfo
    {
        public BiometricDeviceType DeviceType { get; set; }
        public string SerialNumber { get; set; }
    }

    public class GuideMessageEventArgs : EventArgs
    {
        public GuideMessageEventArgs(GuideMessage guideMessage)
        {
            GuideMessage = guideMessage;
        }

        public GuideMessage GuideMessage { get; }
    }

    public class SDKException : Exception
    {
        public SDKException(ResultCode resultCode, string message = null) : base(message ?? resultCode.ToString())
        {
            ResultCode = resultCode;
        }

        public ResultCode ResultCode { get; }
    }

    public class BiometricMultiFinger
    {
        private readonly string _key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        private DeviceInfo _open;
        private EventHandler<GuideMessageEventArgs> _guide;

        public string SDKSessionReference { get; set; }

        /// <summary>
        /// This SDK instance's public key, handed to the server for the key exchange.
        /// </summary>
        public string Key()
        {
            return _key;
        }

        public static bool DeviceExists(BiometricDeviceType deviceType)
        {
            return string.Equals(Environment.GetEnvironmentVariable("STUB_FINGER_READER"), deviceType.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public Task<DeviceInfo> OpenDevice(DeviceSettings deviceSettings)
        {
            if (!DeviceExists(deviceSettings.DeviceType))
            {
                throw new SDKException(ResultCode.DeviceNotFound);
            }
            _open = new DeviceInfo { DeviceType = deviceSettings.DeviceType, SerialNumber = "stub-" + deviceSettings.DeviceType };
            return Task.FromResult(_open);
        }

        public Task CloseDevice()
        {
            _open = null;
            return Task.CompletedTask;
        }

        public Task Cancel()
        {
            return Task.CompletedTask;
        }

        public Task<bool> IsDeviceOpen()
        {
            return Task.FromResult(_open != null);
        }

        public void EventHandler(EventHandler<GuideMessageEventArgs> handler, bool subscribe)
        {
            if (subscribe)
                _guide += handler;
            else
                _guide -= handler;
        }

        /// <summary>
        /// Prompts for the finger, then returns the sample file's bytes; null when no finger
        /// (file) is given.
        /// </summary>
        public Task<byte[]> Capture()
        {
            if (_open == null)
            {
                throw new SDKException(ResultCode.DeviceNotFound);
            }
            _guide?.Invoke(this, new GuideMessageEventArgs(GuideMessage.PLACE_FINGER_FOR_CAPTURE));
            string sample = Environment.GetEnvironmentVariable("STUB_FINGER_SAMPLE");
            if (string.IsNullOrEmpty(sample) || !File.Exists(sample))
            {
                return Task.FromResult<byte[]>(null);
            }
            _guide?.Invoke(this, new GuideMessageEventArgs(GuideMessage.REMOVE_FINGER));
            return Task.FromResult(File.ReadAllBytes(sample));
        }
    }
}

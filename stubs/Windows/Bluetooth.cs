// Stand-in for the Windows Runtime Bluetooth LE GATT server types the plug-in calls, with a phone
// beside the radio. A Bluetooth LE radio is a device: STUB_BLE_RADIO set means one is present.
// The phone's act comes from STUB_BLE_PHONE_CODE: once the service advertises, the phone reads
// the characteristic (the user's id) and writes back {"otpEncrypted": code, "uniqueUserId": id}.
// With no code set, the phone never answers.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> _task;

        internal AsyncOperation(Task<TResult> task)
        {
            _task = task;
        }

        public Task<TResult> AsTask() => _task;
    }

    public class Deferral
    {
        /// <summary>
        /// In this stub completing a deferral does nothing; in Windows it signals that the event
        /// handler's deferred work has finished.
        /// </summary>
        public void Complete()
        {
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation)
        {
            return operation.AsTask().GetAwaiter();
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class Buffer : IBuffer
    {
        internal Buffer(byte[] data)
        {
            Data = data;
        }

        internal byte[] Data { get; }

        public uint Length => (uint)Data.Length;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new global::Windows.Storage.Streams.Buffer(source);
        }

        public static void CopyTo(this IBuffer source, byte[] destination)
        {
            // This stub only copies buffers made by its own AsBuffer, because it casts to that
            // type; the Windows extension accepts any IBuffer.
            Array.Copy(((global::Windows.Storage.Streams.Buffer)source).Data, destination, source.Length);
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success,
        RadioNotAvailable,
        ResourceInUse,
        DeviceNotConnected,
        OtherError,
        DisabledByPolicy,
        NotSupported,
        DisabledByUser,
        ConsentRequired,
        TransportNotSupported
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisementPublisher
    {
    }
}

namespace Windows.Devices.Bluetooth.Background
{
    internal static class NamespaceHolder
    {
    }
}

namespace Windows.Foundation.Collections
{
    internal static class NamespaceHolder
    {
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattServiceProviderAdvertisementStatus
    {
        Created,
        Stopped,
        Started,
        Aborted,
        StartedWithoutAllAdvertisementData
    }

    public enum GattProtectionLevel
    {
        Plain,
        AuthenticationRequired,
        EncryptionRequired,
        EncryptionAndAuthenticationRequired
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8
    }

    public enum GattRequestState
    {
        Pending,
        Completed,
        Canceled
    }

    public enum GattSessionStatus
    {
        Closed,
        Active
    }

    public class GattServiceProviderAdvertisementStatusChangedEventArgs
    {
        public BluetoothError Error { get; internal set; }
        public GattServiceProviderAdvertisementStatus Status { get; internal set; }
    }

    public class GattServiceProviderAdvertisingParameters
    {
        public bool IsConnectable { get; set; }
        public bool IsDiscoverable { get; set; }
    }

    public class GattServiceProviderResult
    {
        public BluetoothError Error { get; internal set; }
        public GattServiceProvider ServiceProvider { get; internal set; }
    }

    public class GattLocalCharacteristicParameters
    {
        public GattProtectionLevel WriteProtectionLevel { get; set; }
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
    }

    public class GattLocalCharacteristicResult
    {
        public BluetoothError Error { get; internal set; }
        public GattLocalCharacteristic Characteristic { get; internal set; }
    }

    public class GattSession : IDisposable
    {
        public GattSessionStatus SessionStatus { get; private set; } = GattSessionStatus.Active;

        public void Dispose()
        {
            SessionStatus = GattSessionStatus.Closed;
        }
    }

    public class GattWriteRequest
    {
        public GattRequestState State { get; internal set; }
        public IBuffer Value { get; internal set; }
    }

    public class GattReadRequest
    {
        internal IBuffer Response { get; private set; }

        /// <summary>
        /// Here the value is only stored, for the simulated phone to pick up; in Windows it is sent
        /// to the connected device.
        /// </summary>
        public void RespondWithValue(IBuffer value)
        {
            Response = value;
        }
    }

    public class GattWriteRequestedEventArgs
    {
        private readonly GattWriteRequest _request;

        internal GattWriteRequestedEventArgs(GattSession session, GattWriteRequest request)
        {
            Session = session;
            _request = request;
        }

        public GattSession Session { get; }

        public Deferral GetDeferral() => new Deferral();

        public IAsyncOperation<GattWriteRequest> GetRequestAsync() => new AsyncOperation<GattWriteRequest>(Task.FromResult(_request));
    }

    public class GattReadRequestedEventArgs
    {
        internal GattReadRequestedEventArgs(GattSession session, GattReadRequest request)
        {
            Session = session;
            Request = request;
        }

        public GattSession Session { get; }

        internal GattReadRequest Request { get; }

        public Deferral GetDeferral() => new Deferral();

        public IAsyncOperation<GattReadRequest> GetRequestAsync() => new AsyncOperation<GattReadRequest>(Task.FromResult(Request));
    }

    public class GattLocalCharacteristic
    {
        public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs> WriteRequested;
        public event TypedEventHandler<GattLocalCharacteristic, GattReadRequestedEventArgs> ReadRequested;

        internal Guid Uuid { get; set; }

        /// <summary>
        /// The phone's side: read the characteristic, then write the code back.
        /// </summary>
        internal void Connect(string code)
        {
            var session = new GattSession();
            var read = new GattReadRequest();
            ReadRequested?.Invoke(this, new GattReadRequestedEventArgs(session, read));
            // The simulated phone waits up to five seconds for the read answer, polling every 20
            // ms. With none it returns and never writes.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (read.Response == null && DateTime.UtcNow < deadline)
            {
                Task.Delay(20).Wait();
            }
            if (read.Response == null)
            {
                return;
            }
            byte[] id = new byte[read.Response.Length];
            read.Response.CopyTo(id);
            string payload = "{\"otpEncrypted\":\"" + code + "\",\"uniqueUserId\":\"" + Encoding.UTF8.GetString(id) + "\"}";
            var write = new GattWriteRequest { State = GattRequestState.Completed, Value = Encoding.UTF8.GetBytes(payload).AsBuffer() };
            WriteRequested?.Invoke(this, new GattWriteRequestedEventArgs(session, write));
        }
    }

    public class GattLocalService
    {
        internal GattLocalCharacteristic Characteristic { get; private set; }

        public IAsyncOperation<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters)
        {
            // The parameters are ignored here, and each call replaces the single characteristic
            // the service holds; Windows validates them and adds each new characteristic to the
            // service's list.
            Characteristic = new GattLocalCharacteristic { Uuid = characteristicUuid };
            var result = new GattLocalCharacteristicResult { Error = BluetoothError.Success, Characteristic = Characteristic };
            return new AsyncOperation<GattLocalCharacteristicResult>(Task.FromResult(result));
        }
    }

    public class GattServiceProvider
    {
        public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs> AdvertisementStatusChanged;

        public GattLocalService Service { get; } = new GattLocalService();

        public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; } = GattServiceProviderAdvertisementStatus.Created;

        public static IAsyncOperation<GattServiceProviderResult> CreateAsync(Guid serviceUuid)
        {
            var result = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STUB_BLE_RADIO"))
                ? new GattServiceProviderResult { Error = BluetoothError.RadioNotAvailable }
                : new GattServiceProviderResult { Error = BluetoothError.Success, ServiceProvider = new GattServiceProvider() };
            return new AsyncOperation<GattServiceProviderResult>(Task.FromResult(result));
        }

        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
        {
            // Here Started is raised at once, on the caller's thread and always without error, and
            // IsDiscoverable is ignored; in Windows advertising starts asynchronously, and the
            // event can report Aborted or an error.
            SetStatus(GattServiceProviderAdvertisementStatus.Started);
            string code = Environment.GetEnvironmentVariable("STUB_BLE_PHONE_CODE");
            var characteristic = Service.Characteristic;
            if (!string.IsNullOrEmpty(code) && characteristic != null && parameters.IsConnectable)
            {
                Task.Run(() => characteristic.Connect(code));
            }
        }

        public void StopAdvertising()
        {
            SetStatus(GattServiceProviderAdvertisementStatus.Stopped);
        }

        private void SetStatus(GattServiceProviderAdvertisementStatus status)
        {
            AdvertisementStatus = status;
            AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs { Status = status, Error = BluetoothError.Success });
        }
    }
}

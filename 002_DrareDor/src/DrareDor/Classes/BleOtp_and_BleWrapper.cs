/*
 * Runs a Windows Bluetooth LE GATT peripheral that waits for a nearby device to write a code, then
 * returns the bytes it wrote. GetOtp blocks on GattServiceAsync, which creates the service and its
 * characteristic, attaches read and write handlers, starts advertising and then waits on a
 * semaphore. A write, a call to Cancel, an advertising error, the timeout or the cancellation
 * token ends that wait. The fields _sem and _data are shared by the waiting call and the event
 * handlers. Advertising is stopped and the semaphore disposed in a finally block once the wait
 * ends.
 */
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.Background;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;

namespace DrareDor.Classes
{
	public class BleOtp
	{
		public string otpEncrypted { get;set; }
		public string uniqueUserId { get;set; }
	}

	public class BleWrapper
	{
		/// <summary>
		/// Service and characteristic UUIDs the device must look for; the peripheral advertises the
		/// service with this UUID.
		/// </summary>
		Guid _serviceGuid = Guid.Parse("BB88E89C-C2E1-4B71-BD49-24DD5CEA02D3");
		Guid _charGuid = Guid.Parse("CC88E89C-C2E1-4B71-BD49-24DD5CEA02D3");

		byte[] _data;

		const int DEFAULT_TIMEOUT = 15000;

		readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

		private System.Threading.SemaphoreSlim _sem;

		/// <summary>
		/// Wait limit in milliseconds for one GetOtp call.
		/// </summary>
		int Timeout = 0;
		private Windows.Devices.Bluetooth.GenericAttributeProfile.GattServiceProvider _gattServiceProvider;
		BluetoothLEAdvertisementPublisher advertiser;

		public BleWrapper()
		{
			_logger.Trace(".ctor {}");
			try
			{
				var config = MibeRen.Epic.Shared.ConfigHelper.LoadConfig();
				// The config holds seconds: a BleTimeout of 20 gives 20000 ms. If loading throws,
				// Timeout stays 0.
				Timeout = config.BleTimeout * 1000;
			}
			catch
			{
			}

			// A missing, zero or negative setting falls back to 15000 ms.
			if (Timeout <= 0)
			{
				Timeout = DEFAULT_TIMEOUT;
			}

			_logger.Trace($"BleWrapper ctor, timeout:{Timeout}");
		}

		public void Cancel()
		{
			try
			{
				if (_gattServiceProvider?.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started)
					_gattServiceProvider.StopAdvertising();

				// The semaphore's maximum count is 1, so it is released only when empty; a second
				// release would throw.
				if (_sem?.CurrentCount == 0)
					_sem.Release();

				// Exceptions here are swallowed, including the one when _sem is still null because
				// no GetOtp call has run.
				_sem.Dispose();
			}
			catch
			{
			}
		}

		public byte[] GetOtp(string uuid, CancellationToken token)
		{
			var logMessage = "GetOtp, uuid: " + uuid;
			_logger.Trace(logMessage);
			try
			{
				// Blocks the calling thread until the GATT session ends.
				GattServiceAsync(uuid, token).Wait();
				logMessage = "GetOtp resp: " + System.Text.Encoding.UTF8.GetString(_data ?? new byte[] { });
				_logger.Trace(logMessage);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "GetOtp");
			}

			// Returns an empty array when nothing was written, including on timeout, cancellation
			// or failure.
			return _data ?? new byte[] { };
		}

		private async Task GattServiceAsync(string uuid, CancellationToken token)
		{
			// A fresh semaphore (initial count 0, maximum 1) and a cleared _data on each call, so
			// an earlier result is not returned.
			_sem = new System.Threading.SemaphoreSlim(0, 1);
			_data = null;
			try
			{
				_gattServiceProvider = await CreateGattServiceProviderAsync();
				_gattServiceProvider.AdvertisementStatusChanged += (s, e) =>
				{
					var logMessage = $"AdvertisementStatusChanged {e.Status}";
					_logger.Trace(logMessage);
					// An advertising error ends the wait; no code can arrive.
					if (e.Error != BluetoothError.Success)
					{
						_logger.Warn($"AdvertisementStatusChanged Error {e.Error}");
						Cancel();
					}
				};
				var gattCharacteristic = await CreateCharacteristicAsync(_gattServiceProvider);

				gattCharacteristic.WriteRequested += async (sender, args) =>
				{
					var logMessage = $"WriteRequested() SessionStatus: {args.Session.SessionStatus}";
					_logger.Trace(logMessage);
					try
					{
						// The deferral keeps the write request open across the awaits below.
						var deferral = args.GetDeferral();
						var request = await args.GetRequestAsync();
						var len = request.Value?.Length ?? 0;
						_logger.Trace($"WriteRequested state: {request.State}, len: {len}, got ble otp from mobile, sem: {_sem.CurrentCount}");
						// Copies the written bytes, or leaves an empty array when no value came.
						_data = new byte[len];
						request.Value?.CopyTo(_data);
						if (_sem.CurrentCount == 0)
						{
							_logger.Trace("WriteRequested release sem");
							_sem.Release();
						}
						deferral.Complete();
					}
					finally
					{
						try
						{
							args.Session.Dispose();
						}
						catch
						{
						}

						try
						{
							_logger.Trace("WriteRequested release sem");
							// A second release attempt, guarded by the count check, so the waiting
							// thread wakes even when an exception skipped the release above.
							if (_sem.CurrentCount == 0)
								_sem.Release();
						}
						catch (Exception exs)
						{
							_logger.Error(exs, "WriteRequested release sem exception");
						}
					}
				};

				gattCharacteristic.ReadRequested += async (o, e) =>
				{
					_logger.Info("ReadRequested enter");
					var deferral = e.GetDeferral();

					var request = await e.GetRequestAsync();

					// Answers every read with the uuid passed to GetOtp, encoded as UTF-8.
					var arr = System.Text.Encoding.UTF8.GetBytes(uuid);
					request.RespondWithValue(arr.AsBuffer());

					deferral.Complete();
				};

				StartAdvertising(_gattServiceProvider);

				// The result is not checked: on timeout execution simply continues with _data
				// still null. Cancellation through the token throws OperationCanceledException,
				// which the general catch below logs.
				_sem.Wait(Timeout, token);
				_logger.Trace("GattService after sem wait");
			}
			catch (ApplicationException ex)
			{
				_logger.Warn(ex, "GattService app exception");
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "GattService exception");
			}
			finally
			{
				_logger.Trace("GattService stop advertising");
				_gattServiceProvider?.StopAdvertising();

				try
				{
					_sem.Dispose();
				}
				catch
				{
				}
			}
		}

		private async Task<GattServiceProvider> CreateGattServiceProviderAsync()
		{
			var gattProviderResult = await GattServiceProvider.CreateAsync(_serviceGuid);
			if (gattProviderResult.Error != BluetoothError.Success)
				throw new ApplicationException($"create GattServiceProvider failed, {gattProviderResult.Error}.");

			return gattProviderResult.ServiceProvider;
		}

		private async Task<GattLocalCharacteristic> CreateCharacteristicAsync(GattServiceProvider gattServiceProvider)
		{
			// Plain protection means a write needs no encryption or pairing. A peer can write
			// without a response and can read.
			GattLocalCharacteristicResult gattResult = await gattServiceProvider.Service.CreateCharacteristicAsync(_charGuid,
					  new GattLocalCharacteristicParameters()
					  {
						  WriteProtectionLevel = GattProtectionLevel.Plain,
						  CharacteristicProperties = GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Read
					  });

			if (gattResult.Error != BluetoothError.Success)
				throw new ApplicationException($"create GattLocalCharacteristic failed, {gattResult.Error}.");

			return gattResult.Characteristic;
		}

		internal static void StartAdvertising(GattServiceProvider gattServiceProvider)
		{
			GattServiceProviderAdvertisingParameters gApa = new GattServiceProviderAdvertisingParameters
			{
				IsConnectable = true,
				IsDiscoverable = true
			};
			gattServiceProvider.StartAdvertising(gApa);
		}

		/// <summary>
		/// Nested type that hides System.ApplicationException inside BleWrapper.
		/// </summary>
		class ApplicationException : Exception
		{
			public ApplicationException()
			{
			}

			public ApplicationException(string message) : base(message)
			{
			}
		}

		class DuplicateDeviceException : ApplicationException
		{
			public DuplicateDeviceException(string message) : base(message)
			{
			}
		}

		class ServiceNotFoundException : ApplicationException
		{
			internal ServiceNotFoundException(string message) : base(message)
			{
			}
		}

		class CharacteristicNotFoundException : ApplicationException
		{
			public CharacteristicNotFoundException(string message) : base(message)
			{
			}
		}
	}
}

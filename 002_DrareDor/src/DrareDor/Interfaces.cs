/*
 * Contracts for the biometric SDK proxy, the RFID reader proxy and cancelling an authentication,
 * so callers can depend on these members rather than on any concrete class.
 */
using Miberen.SDK;
using Certify.Shared;
using Certify.SDK;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace DrareDor
{
  // This is to implement the sdk
  public interface ISdkProxy
  {
    string ClientKey { get; }
    Task<byte[]> CaptureAsync(DeviceSettings deviceSettings);
    void Cancel();
    event EventHandler<SdkEventArgs> SdkEvent;
    event EventHandler<GuideMessageEventArgs> GuideEvent;

    void OnSdkEvent(SdkEventArgs e);
    /// <summary>
    /// Returns synchronously, so it blocks its caller until it finishes; the token is the way to
    /// stop it early.
    /// </summary>
    byte[] GetBleOtp(string uuid, CancellationToken cancellationToken);
    bool IsFpDeviceConnected();
  }
  public interface IRfidProxy
  {
    bool IsDeviceConnected();
    bool EnableTapToLogoff(bool enable);

    (bool isSuccess, string rfidCode) GetRfidData();
  }

  public interface ICancel
  {
    void CancelAuth();
  }
}

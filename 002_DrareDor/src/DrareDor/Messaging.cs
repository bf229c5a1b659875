/*
 * UI message kinds and SDK result kinds; in SdkEventType, Cancel is -1, so a default value reads
 * as Error.
 */
namespace DrareDor {
  public enum MessageType {
    ShowBiometric,
    ShowOtp,
    GuideMessage,
    ShowMessage,
    OtpCancel,
    BioCancel,
    CaptureCancel,
    ShowPush,
    PushCancel,
    ShowBle,
    BleCancel
  }
  public enum SdkEventType
  {
    Cancel = -1,
    Error = 0,
    Success = 1,
    Fail = 2,
    NoInternet = 3,
    GuideMessage = 4,
    UnknownUser = 5,
    NoDevice = 6,
    DeviceNotInInventory = 7,
  }
}

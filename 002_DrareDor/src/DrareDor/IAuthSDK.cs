/*
 * Outcome codes for an authentication attempt and a two-state login flag.
 */
namespace DrareDor {
  public enum AuthenticationStatus {
    Unknown,
    UserNotFound,
    Failed,
    DeviceFailure,
    Fault,
    Success
  }
  internal enum EpicStates {
    NotLoggedIn,
    LoggedIn
  }
}

using DrareDor.Classes;
using DrareDor.Citrix;
namespace DrareDor.LogonContext
{
  /// <summary>
  /// Success is 0, so a default or uninitialized status reads as success. The codes are explicit,
  /// so their numbers stay fixed.
  /// </summary>
  public enum VCSDKStatus
  {
    Success = 0,                          //SDK is executed successfully.
    CameraNotFound = 1,                   //Camera not found on the machine.
    FailedToLaunchApp = 2,                //Failed to launch biometric application.
    VCDriverNotFound = 3,                 //Virtual Channel driver is not found.
    UserCancelledAuth = 4,                //Authentication has been cancelled by the user.
    AuthTimeout = 5,                      //Authentication timed out waiting for user.
    AuthError = 6,                        //Error during authentication.
    InitializationFailed = 7,             //Initialization of SDK failed.
    UnableToconnect = 8,                  //Unable to connect with biometric application.
    InvalidRequest = 9,                   //Invalid request sent; Payload is null, invalid method to invoke the function or session ID is invalid.
    UnknownError = 10                     //Unidentified error occurred during authentication.
  }
}

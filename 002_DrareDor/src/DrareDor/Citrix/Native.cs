using System;

using System.Runtime.InteropServices;

namespace DrareDor.Citrix {
  public enum WF_VIRTUAL_CLASS {
    WFVirtualClientData = 0
  }
  /// <summary>
  /// The values are positional and must match the native enumeration. Inserting, removing or
  /// reordering a member shifts every later value, which is why RESERVED2 stays as a placeholder.
  /// </summary>
  public enum WF_INFO_CLASS {
    WFVersion,
    WFInitialProgram,
    WFWorkingDirectory,
    WFOEMId,
    WFSessionId,
    WFUserName,
    WFWinStationName,
    WFDomainName,
    WFConnectState,
    WFClientBuildNumber,
    WFClientName,
    WFClientDirectory,
    WFClientProductId,
    WFClientHardwareId,
    WFClientAddress,
    WFClientDisplay,
    WFClientCache,
    WFClientDrives,
    WFICABufferLength,
    WFLicenseEnabler,
    RESERVED2,// for internal use only. 
    WFApplicationName,
    // These values are not defined in the original implementation of this API, 
    // but are supported as of Terminal Server 4.0, Service Pack 3 and later.
    WFVersionEx,              // Datatype LPWSTR, Sessions WFA 1.0
    WFClientInfo,            // Returns a WFCLIENTINFO structure. Sessions WFA 1.0
  
    /// <summary>
    /// If you request this value, this function returns an array of strings that contains the following information, in this order:
    /// Username
    /// Domain
    /// Session name
    /// Idle time
    /// Logon time
    /// </summary>
    WFUserInfo,             // Returns an array of strings contain user info Sessions WFA 1.0
    WFAppInfo,               // Returns a WFAPPINFO structure. Sessions WFA 1.0
    
    /// <summary>
    ///The network latency (in milliseconds) between the client and the server. 
    ///If the client did not report a network latency number, this value is 0xFFFFFFFF. 
    ///This value is returned with a WF_CLIENT_LATENCY structure.
    /// </summary>
    WFClientLatency,
    /// <summary>
    /// If you request this value, this function returns the elapsed time, in milliseconds, for which the session has been active. 
    /// This value is only available via a dynamic virtual channel, and only if the server is running Terminal Server 4.0 or above, 
    /// and the client is using Internet Connection 4.0 (under NT) or Internet Connector 5.0 (under Windows 95/98). 
    /// If the client does not support dynamic virtual channels, the function fails and the GetLastError function returns ERROR_NOT_SUPPORTED.
    ///
    /// This value is returned in a LONGLONG data type that represents the elapsed time, in milliseconds, for which the session has been active.
    /// Supported with Sessions WFA 1.0 
    /// </summary>
    WFSessionTime,
    WFLicensingModel
  }

  /// <summary>
  /// Pack = 1 keeps the header at 6 bytes, 2 for Action and 4 for Length, with no padding. Default
  /// alignment would put Length at offset 4 and make the header 8 bytes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct FpHead
  {
    public ushort Action;
    public uint Length;
  }

  /// <summary>
  /// The values up to FpDeviceCheckResponse are positional, from 0 to 7, and Error is fixed at 100.
  /// </summary>
  public enum Actions {
    Capture, GuideMessage,CaptureData,Cancel,CancelResponse,BleOtp, FpDeviceCheck,
    FpDeviceCheckResponse,
    Error=100,
    // The request names CitrixProxy sends under.
    TriggerCapture = Capture,
    CancelCapture = Cancel,
    GetBleOtp = BleOtp,
    CheckFpDevice = FpDeviceCheck
  }

  static class Native
  {
    /// <summary>
    /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error after a false
    /// or zero return.
    /// </summary>
    [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WFQuerySessionInformation(
       IntPtr server,
       uint sessionId,
       WF_INFO_CLASS infoClass,
       out IntPtr sessionInfo,
       out uint bytesNeeded);

    [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool WFVirtualChannelClose(IntPtr hChannelHandle);

    /// <summary>
    /// The channel name is marshaled as an ANSI string, and a zero handle means the open failed.
    /// </summary>
    [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern IntPtr WFVirtualChannelOpen(IntPtr server, uint SessionId, string virtualName);
    [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool WFVirtualChannelQuery(IntPtr hChannelHandle, WF_VIRTUAL_CLASS virtualClass, out IntPtr buffer, out uint bytesReturned);
    /// <summary>
    /// The caller owns the buffer and must supply at least bufferSize bytes. bytesRead reports how
    /// many bytes were filled.
    /// </summary>
    [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool WFVirtualChannelRead(IntPtr hChannelHandle, uint Timeout, IntPtr buffer, uint bufferSize, out uint bytesRead);

    [DllImport("wfapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool WFVirtualChannelWrite(IntPtr channelHandle, IntPtr buffer, uint length, out uint bytesWritten);
  }
}

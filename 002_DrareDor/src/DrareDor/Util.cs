/*
 * Collects helpers: parsing biometric device-type names, finding the host's IPv4 address, shared
 * status and error types, an exception that can carry an HTTP response, and an HttpClient with a
 * five-second timeout that is released through the standard dispose pattern.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Certify.Constants;
using Microsoft.ApplicationInsights;

namespace DrareDor
{
  public class Util : IDisposable
  {
    internal static BiometricDeviceType GetDeviceType(string deviceType)
    {
      // Enum.Parse matches names case-sensitively and throws on null or on a name the enum does
      // not define.
      return (BiometricDeviceType) Enum.Parse(typeof(BiometricDeviceType), deviceType);
    }

    public TelemetryClient TelemetryClient { get; set; }

    public static string IpAddress()
    {
      var host = Dns.GetHostEntry(Dns.GetHostName());

      // Only IPv4 addresses qualify; First throws InvalidOperationException when the host has
      // none.
      return host.AddressList.First(x => x.AddressFamily == AddressFamily.InterNetwork).ToString();
    }

    public enum Status
    {
      Ok = 0,
      Error = 1
    }

    public struct Error
    {
      public int ErrorCode { get; set; }
      public string Message { get; set; }

      public static Error Success()
      {
        // Code 0 pairs with Status.Ok.
        return new Error{ErrorCode = 0, Message = ""};
      }
    }

    public class ApiException : Exception
    {
      public HttpResponseMessage Response { get; }
      
      /// <summary>
      /// Response stays null when the caller omits it.
      /// </summary>
      public ApiException(string msg, HttpResponseMessage response = null) : base(msg) => Response = response;
    }

    private readonly HttpClient client = new HttpClient();

    public Util()
    {
      // Requests that run longer than five seconds are cancelled.
      client.Timeout = TimeSpan.FromSeconds(5);
    }

    public static string Decrypt(string input)
    {
      return SecureConfig.DecryptStringAES(input, "");
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // A false argument comes from the finalizer, where the client may already be finalized, so
      // it is left untouched.
      if (disposing)
      {
        client?.Dispose();
      }
    }

    ~Util()
    {
      Dispose(false);
    }
  }
}

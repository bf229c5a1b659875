/*
 * Runs one fingerprint/RFID authentication dialog and turns its outcome into a result string for
 * the host. InitUi loads the native fingerprint libraries, reads configuration and resolves the
 * domain. It then creates the SDK proxy, shows the User dialog on a new STA thread and blocks
 * until that dialog closes. SdkResponse is the shared state. It is set by the proxy's SdkEvent,
 * which usually also stops the dialog. When no event arrived, the form's closing handler sets it
 * from the dialog's AuthenticationStatus. BuildErrorMessage reads it afterwards, and Dispose
 * detaches both handlers and disposes the dialog.
 */
using Miberen.SDK;
using MibeRen.Epic.Shared;
using Epic.Core.Authentication;
using AuthenticationCommon = Epic.Core.Authentication.AuthenticationCommon;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using NLog;
using Refit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;

namespace DrareDor.Classes
{
    public sealed class ReceiverHelper : MarshalByRefObject, IDisposable
    {
        static readonly Logger _logger = LogManager.GetLogger("axscript-rcvrhlpr");
        internal string Version = string.Format("Contoso Script v{0}", Assembly.GetExecutingAssembly().GetName().Version);
        internal User ui;
        private ISdkProxy Proxy;
        private MiberenApi api;
        
		public SdkEventArgs SdkResponse { get; set; }
        public string DomainName { get; set; }
        /// <summary>
        /// Reads as Error while no response is recorded, so callers never see a null event type.
        /// </summary>
        public SdkEventType SdkEventType { get => SdkResponse?.EventType ?? SdkEventType.Error; }
        public TelemetryClient TelemetryClient
        {
            get;
        }

        public ReceiverHelper()
        {
        }

        /// <summary>
        /// Returns false if the native libraries fail to load or any step throws. A true result
        /// only means the dialog ran and closed, so the actual outcome must be read from
        /// SdkResponse or BuildErrorMessage.
        /// </summary>
        public bool InitUi(EpicContext epicContext)
        { 
            _logger.Trace("InitUi enter");

            try
            {	
                // Each dialog reports its own result, never the previous dialog's.
                SdkResponse = null;
				// If we cannot load Idkit, we will stop here and signal app to exit
                if (LoadIdkit() == false)
                {
                    // This generic Error response becomes the "Error Occured" message in
                    // BuildErrorMessage.
                    SdkResponse = new SdkEventArgs { EventType = SdkEventType.Error, Message = "Application Error.\nPlease Contact Administrator." };
                    _logger.Error("InitUi LoadIdkit fingerprint dll load error, file not found or vc++ redist missing, draredor will stop and exit here");
                    return false;
				}

                ConfigHelper.LoadConfig();

                var domain = string.Empty;
                try
                {
                    // The session query is best-effort. Any exception leaves the domain empty, so
                    // the context's domain is used instead.
                    domain = LogonContext.LogonContextHelper.GetWorkStationState().domain;// fetch domain name from query session
                }
                catch { }

                if (string.IsNullOrEmpty(domain))
                {
                    domain = epicContext.Domain;
                }

                api = new MiberenApi(epicContext.UserId, epicContext.SAMLAudience, domain);
                Proxy = SdkProxy.Create();
                // Subscribing before the dialog starts lets an SDK result raised while it is open
                // land in SdkResponse.
                Proxy.SdkEvent += Proxy_SdkEvent;

                // With an initial count of 0 and a maximum of 1, Wait blocks the calling thread
                // until the dialog thread releases once.
                SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);

                // The RFID proxy and the User form are created on the dialog thread, so the form
                // and its message loop belong to that thread.
                var thread = new Thread(() =>
                {
                    IRfidProxy rfidProxy;

                    rfidProxy = CitrixRfidProxy.Create(api);

                    ui = new User(api, Proxy, rfidProxy, TelemetryClient, epicContext.UserIDEditable, epicContext.Context);
                    ui.FormClosing += Ui_FormClosing; //note 3.3.8, change to use closing instead of closed, otherwise sdkresponse may be null as Ui_FormClosing will be invoked at the end of GUI closed event, which sometime may later than ui has been disposed and sdkresponsse has been set to null

                    // If parent window is specified, make this window is its owner
                    // so that it will remain modal with respect to parent window.
                    if (epicContext.ParentWindowHandle != IntPtr.Zero)
                    {
                        // The host window handle is not owned here. It is only borrowed as the
                        // dialog owner and released afterwards.
                        var nativeWindow = new NativeWindow();
                        // Wrapping the host handle makes it the dialog's owner; the handle is
                        // released when the dialog closes.
                        nativeWindow.AssignHandle(epicContext.ParentWindowHandle);
                        ui.ShowDialog(nativeWindow);
                        nativeWindow.ReleaseHandle();
                    }
                    else
                        ui.ShowDialog();

                    // This runs only after ShowDialog returns, by which time the closing handler
                    // has filled SdkResponse if no event did.
                    semaphore.Release();
                });

                // WinForms dialogs need a single-threaded apartment, and the state must be set
                // before Start.
                thread.TrySetApartmentState(ApartmentState.STA);
                thread.Start();
                semaphore.Wait();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "InitUi exception");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every event type except NoInternet also stops the dialog. A NoInternet event still
        /// becomes the current response but leaves the dialog open.
        /// </summary>
        private void Proxy_SdkEvent(object sender, SdkEventArgs e)
        {
            _logger.Trace($"Proxy_SdkEvent=> sender: {sender}, message: {e} ");
            SdkResponse = e;
            if (e.EventType != SdkEventType.NoInternet)
            {
                ui?.Stop();
            }
        }

        /// <summary>
        /// Flushes telemetry, cancels pending SDK and dialog work, and fills SdkResponse only when
        /// no SDK event set it. For example, if the user closes the window after a failed attempt,
        /// the status is Failed, which gives Fail with "window closed by user". Success gives
        /// Success, and any other status gives Cancel.
        /// </summary>
        private void Ui_FormClosing(object sender, FormClosingEventArgs e)
		{
			TelemetryClient?.Flush();

			_logger.Trace($"Browser_FormClosing thread {Thread.CurrentThread.ManagedThreadId}");
			
			ui?.Proxy?.Cancel();
			ui?.Cancel();
			//this might happen when async process taking a lot of time, and this Ui_FormClosing already been called and SdkResponse has been set to null
			//There is posibility this gets called before ProxyEvent fires
			if (SdkResponse == null)
			{
				if (ui?.AuthenticationStatus == AuthenticationStatus.Success)
					SdkResponse = new SdkEventArgs { EventType = SdkEventType.Success };
				else
					SdkResponse = new SdkEventArgs { EventType = ui?.AuthenticationStatus == AuthenticationStatus.Failed ? SdkEventType.Fail : SdkEventType.Cancel, Message = "window closed by user" };
			}
		}

		// Helper method to iterate the dictionary
		internal static string DictionaryToString(IDictionary<string, string> dict) => dict?.DefaultIfEmpty(new KeyValuePair<string, string>("", "")).Select(kv => kv.Key + ": " + kv.Value + ", ").Aggregate((result, next) => result + next);

        /// <summary>
        /// Joins the numeric code and the message with a BEL character. For example, a code of
        /// value 5 with "x" gives "5", BEL, "x".
        /// </summary>
        internal static string FormatErrorMessage(AuthenticationCommon.AuthErrorCodes code,string message) => $"{(int)code}\a{message}";

        /// <summary>
        /// Maps the recorded response to the host's result string. A null response gives Unknown,
        /// and Success or any unlisted event type gives an empty string.
        /// </summary>
        internal string BuildErrorMessage()
        {
            if (SdkResponse == null)
            {
                _logger.Error("BuildErrorMessage: sdkResponse null");
                return FormatErrorMessage(AuthenticationCommon.AuthErrorCodes.Unknown, "Unknown error occured");
            }

            var errorDetails = "";

            switch (SdkResponse.EventType)
            {
                case SdkEventType.Success:
                    errorDetails = "";
                    break;
                case SdkEventType.Fail:
                    // A Fail event counts as an authentication error only when the dialog itself
                    // reports Failed. Otherwise it is Unknown.
                    var failreason = ui?.AuthenticationStatus == AuthenticationStatus.Failed
                        ? AuthenticationCommon.AuthErrorCodes.Auth
                        : AuthenticationCommon.AuthErrorCodes.Unknown;
                    errorDetails = FormatErrorMessage(failreason, SdkResponse.Message);
                    break;
                case SdkEventType.Cancel:
                    // A cancel after a failed attempt is reported as Auth rather than Cancel.
                    var cancelreason = ui?.AuthenticationStatus == AuthenticationStatus.Failed
                        ? AuthenticationCommon.AuthErrorCodes.Auth
                        : AuthenticationCommon.AuthErrorCodes.Cancel;
                    errorDetails = FormatErrorMessage(cancelreason, "User Cancelled");
                    break;
                case SdkEventType.Error:
                    errorDetails = FormatErrorMessage(AuthenticationCommon.AuthErrorCodes.Unknown, "Error Occured: " + SdkResponse.Message);
                    break;
                // Connectivity and device problems share UtilityFailed and keep the SDK's message.
                case SdkEventType.NoInternet:
                case SdkEventType.NoDevice:
                    errorDetails = FormatErrorMessage(AuthenticationCommon.AuthErrorCodes.UtilityFailed, SdkResponse.Message);
                    break;
                // Unknown users and unregistered devices are both reported as configuration
                // problems.
                case SdkEventType.UnknownUser:
                case SdkEventType.DeviceNotInInventory:
                    errorDetails = FormatErrorMessage(AuthenticationCommon.AuthErrorCodes.ConfigInvalid, SdkResponse.Message);
                    break;
            }

            return errorDetails;
        }

       
        public void Stop()
        {
            ui?.Stop();
            _logger.Trace("Stop");
        }

        
        /// <summary>
        /// Handlers are detached before the dialog is disposed, so later form or SDK events no
        /// longer reach this helper. The proxy is only dropped, not disposed.
        /// </summary>
        public void Dispose()
        {
            if (Proxy != null)
            {
                Proxy.SdkEvent -= Proxy_SdkEvent;
            }
            if (ui != null)
            {
                ui.FormClosing -= Ui_FormClosing;
            }
            ui?.Dispose();

            Proxy = null;
            ui = null;
        }

        public static void LogDebug(string message)
        {
            _logger.Debug(message);
        }
        public static void LogTrace(string message)
        {
            _logger.Trace(message);
        }
        public static void LogError(Exception ex)
        {
            _logger.Error(ex);
        }
        public static void LogTransaction(string message)
        {
            _logger.Info(message);
        }

        /// <summary>
        /// Stamps the item with the current UTC time. Nothing is sent while TelemetryClient is
        /// null.
        /// </summary>
        public void TrackException(Exception e, string problemId, SeverityLevel severityLevel)
        {
            TelemetryClient?.TrackException(new ExceptionTelemetry
            {
                Exception = e,
                Message = e?.Message,
                ProblemId = problemId,
                SeverityLevel = severityLevel,
                Timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Every request is recorded under the fixed name "PerformAction" with the caller's
        /// duration and success flag.
        /// </summary>
        public void TrackRequest(TimeSpan duration, bool success)
        {
            TelemetryClient?.TrackRequest(new RequestTelemetry
            {
                Duration = duration,
                Name = "PerformAction",
                Success = success,
                Timestamp = DateTime.UtcNow
            });
        }

        public void TrackTrace(string message, SeverityLevel severityLevel, IDictionary<string, string> properties)
        {
            TelemetryClient?.TrackTrace(message, severityLevel, properties);
        }

		/// <summary>
		/// Both DLLs must sit beside this assembly. libiomp5md is loaded first and idkit second,
		/// and the method returns true only when both loads return a handle. Missing files return
		/// false before anything is loaded.
		/// </summary>
		internal static bool LoadIdkit()
        {
			var current_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
			var iomp5Path = current_path + "\\libiomp5md.dll";
			var idkitpath = current_path + "\\idkit.dll";

            if (!File.Exists(iomp5Path))
            {
                _logger.Trace("LoadIdkit file not found error, " + iomp5Path);
                return false;
            }
			else if (!File.Exists(idkitpath))
			{
				_logger.Trace("LoadIdkit file not found error, " + idkitpath);
				return false;
			}

			var load_ret_iomp5 = LoadLibraryWrapper(iomp5Path);
			// GetLastWin32Error is read right after the call, which works because the import sets
			// SetLastError = true. The message is turned into text for the trace log.
			var load_err_iomp5 = load_ret_iomp5 == IntPtr.Zero ? new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message : "";
            _logger.Trace($"LoadIdkit iomp5Path: {iomp5Path} load ret: {load_ret_iomp5}, load error: {load_err_iomp5}");

			var load_ret_idkit = LoadLibraryWrapper(idkitpath);
			var load_err_idkit = load_ret_idkit == IntPtr.Zero ? new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message : "";
			_logger.Trace($"LoadIdkit idkitpath: {idkitpath} load ret: {load_ret_idkit}, load error: {load_err_idkit}");

			return load_ret_iomp5 != IntPtr.Zero && load_ret_idkit != IntPtr.Zero;
		}

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so it is not collected
        /// while a remote reference exists.
        /// </summary>
        public override object InitializeLifetimeService()
		{
			return null;
		}

		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
		private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpFileName);

		/// <summary>
		/// A null or empty name returns IntPtr.Zero without calling the OS, which LoadIdkit treats
		/// as a failed load.
		/// </summary>
		public static IntPtr LoadLibraryWrapper(string libraryName)
		{
			if (!string.IsNullOrEmpty(libraryName))
			{
				return LoadLibrary(libraryName);
			}

			return IntPtr.Zero;
		}
	}
}

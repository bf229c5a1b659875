/*
 * Shows a sign-in dialog that loads the authentication server's configuration, picks one
 * verification method (RFID, fingerprint, BLE handsfree or typed OTP) and swaps in the matching
 * view. Results go back to the caller only through the SDK proxy's OnSdkEvent, as success with a
 * SAML token or as cancel or failure. Buttons, views and background tasks raise ScriptEvents;
 * OnScriptEvents turns them into view changes, capture starts or proxy notifications. ShowView is
 * the single place where views are replaced: it marshals to the UI thread, disposes the old view
 * and records page-view telemetry. ConfigResponse, currentControl and _cancelAuth are shared by
 * these paths, and a one-second idle timer ends the session after 30 seconds without user input.
 */
using Miberen.API;
using Miberen.SDK;
using DrareDor.Extensions;
using DrareDor.Properties;
using DrareDor.Views;
using Certify.Constants;
using Certify.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using NLog;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
namespace DrareDor
{
    public partial class User : Form
    {
        /// <summary>
        /// Font used for the script UX
        /// </summary>
        public static readonly Font ScriptFont = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Logger _logger = LogManager.GetLogger("axscrpt-usr");

        /// <summary>
        /// Ticks every 1000 ms once InitializeWithServerConfigAsync enables it, so no idle check
        /// runs before server initialisation starts.
        /// </summary>
        private readonly System.Timers.Timer idleTimer = new System.Timers.Timer(1000);

        /// <summary>
        /// Created only by the parameterised constructor; when HasAgent is true, the client key,
        /// guide messages, capture and cancel come from it instead of Proxy.
        /// </summary>
        private DeviceApi deviceApi;
        /// <summary>
        /// MIBEREN authentication REST API gateway
        /// </summary>
        public MiberenApi api { get; set; }
        /// <summary>
        /// Every verification result and cancel is reported through this proxy; when it is null,
        /// OnLoad wires nothing up.
        /// </summary>
        public ISdkProxy Proxy { get; set; }
        /// <summary>
        /// Set by InitializeWithServerConfigAsync before any status check, so later handlers see it
        /// even after a server error; null until then, which is why handlers read it with ?.
        /// </summary>
        private ConfigResponse ConfigResponse;

        /// <summary>
        /// Status of the last authentication.
        /// </summary>
        public AuthenticationStatus AuthenticationStatus { get; set; } = AuthenticationStatus.Unknown;

        /// <summary>
        /// Authenticated user id
        /// </summary>
        public string UserId { get; internal set; } = string.Empty;

        /// <summary>
        /// The view currently on the form; ShowView disposes the previous one when replacing it,
        /// and the OTP and guide-message paths cast it to reach their views.
        /// </summary>
        private Control currentControl;
        /// <summary>
        /// Counts failed OTP verifications for the form's lifetime; VerifyOtpAsync subtracts it
        /// from 3 to get the attempts left.
        /// </summary>
        private int retryAttempt;
        public IRfidProxy _rfidProxy { get; set; }
        public TelemetryClient TelemetryClient { get; set; }

        /// <summary>
        /// Passed to the RFID view and, with _context, decides whether a user-not-found reply ends
        /// initialisation.
        /// </summary>
        private bool _userIdEditable { get; set; }
        /// <summary>
        /// The values "41" and "42" keep RFID out of method selection and change how user-not-found
        /// is handled.
        /// </summary>
        private string _context { get; set; }
        /// <summary>
        /// True once OnLoad has chosen an RFID view; Cancel acts only in that case.
        /// </summary>
        private bool _rfid = false;
        /// <summary>
        /// The current view when it implements ICancel; ShowView sets it, and the BLE cancel and
        /// Cancel call through it.
        /// </summary>
        private ICancel _cancelAuth = null;

        private IContainer components = null;
        public Panel userPanel;
        private Panel mainPanel;
        private Label label1;
        private TableLayoutPanel tableLayoutPanel1;
        private FlowLayoutPanel authFLowPanel;
        private Button Push;
        private Label label2;
        private Button Biometric;
        private Button Otp;

        public User()
        {
            Font = ScriptFont;

            InitializeComponent();
            // Runs after InitializeComponent, so ScriptFont replaces the Arial font the designer
            // gives this label.
            label1.Font = ScriptFont;
            _userIdEditable = false;
        }

        /// <summary>
        /// Runtime constructor; chaining to this() builds the designer layout before the
        /// collaborators are stored.
        /// </summary>
        public User(MiberenApi api, ISdkProxy Proxy, IRfidProxy rfidProxy, TelemetryClient telemetryClient, bool userIdEditable, string context) : this()
        {
            this.Proxy = Proxy;
            _rfidProxy = rfidProxy;
            this.api = api;
            TelemetryClient = telemetryClient;
            deviceApi = new DeviceApi();
            _userIdEditable = userIdEditable;
            _context = context;
        }

        private bool IsFpDeviceConnected()
        {
            return Proxy.IsFpDeviceConnected();
        }

        #region Form controls

        /// <summary>
        /// Wires the timer, script and guide events on the UI thread, then initialises on the
        /// thread pool and shows the first method view.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A form built with the parameterless constructor has no proxy and stays on the
            // designer's "Initializing" panel.
            if (Proxy == null)
                return;
            try
            {
                // The window title carries the executing assembly's version.
                Text = string.Format("DrareDor v{0}", Assembly.GetExecutingAssembly().GetName().Version);

                // add idle timer
                idleTimer.Elapsed += Timer_Tick;
                idleTimer.Interval = 1000;

                // register events
                ScriptEvents += OnScriptEvents;

                // Guide messages are taken from one source only: the agent when present, otherwise
                // the SDK proxy.
                if (deviceApi.HasAgent)
                {
                    deviceApi.GuideMessage += Proxy_GuideEvent;
                }
                else
                {
                    Proxy.GuideEvent += Proxy_GuideEvent;
                }

                _rfid = false;
                // Server initialisation runs off the UI thread, so every control change inside
                // this block must go through ShowView, RaiseScriptEvent or InvokeIfRequired, which
                // marshal to the form.
                Task.Run(async () =>
                {
                    // A failed initialisation has shown its message, which stays; no method view
                    // replaces it.
                    if (!await InitializeWithServerConfigAsync())
                        return;
                    // Reached only when initialisation returned true. Methods are tried in order:
                    // a connected RFID reader outside contexts "41"/"42", then fingerprint when
                    // enabled with a connected reader, then RFID when enabled, then BLE when OTP
                    // is enabled, and finally the typed OTP view.
                    _logger.Trace($"OnLoad context:{_context}, Fingerprint:{ConfigResponse.Feature.Biometric}, Rfid:{ConfigResponse.Feature.Rfid}, Otp:{ConfigResponse.Feature.Otp}");
                    // RFID logic
                    if (_context != "41" && _context != "42" && _rfidProxy.IsDeviceConnected())
                    {
                        _logger.Trace($"OnLoad RFID processing since reader is connected");
                        _rfid = true;
                        ShowView(new Rfid(api, _userIdEditable));
                    }
                    else if (ConfigResponse.Feature.Biometric && IsFpDeviceConnected())   // show biometric screen if fp enabled and device connected
                    {
                        _logger.Trace($"OnLoad FINGERPRINT processing");
                        // Raised as a script event so OnScriptEvents shows the Bio view and starts
                        // the capture loop.
                        RaiseScriptEvent(MessageType.ShowBiometric);
                    }
                    else if (_context != "41" && _context != "42" && ConfigResponse.Feature.Rfid && _rfidProxy.IsDeviceConnected())
                    {
                        _logger.Trace($"OnLoad RFID processing");
                        _rfid = true;
                        ShowView(new Rfid(api, _userIdEditable));
                    }
                    else if (ConfigResponse.Feature.Otp) // if BLE OTP is enabled then show it else OTP Entry page
                    {
                        _logger.Trace($"OnLoad BLE processing");
                        ShowView(new Ble(api, Proxy));
                    }
                    else   // show otp screen if fp not enabled, doesn't have config to check or no device is connected
                    {
                        _logger.Trace($"OnLoad OTP processing");
                        ShowView(new Otp());
                        // On the typed OTP fallback the fingerprint button is hidden, on the UI
                        // thread.
                        this.InvokeIfRequired(() => Biometric.Visible = false);
                    }
                });
            }
            catch (Exception ex)
            {
                // Covers only the synchronous setup above; the Task.Run body runs later on the
                // thread pool.
                _logger.Warn(ex, "User()");
            }
        }

        /// <summary>
        /// Returns true when the server reports a successful login, or when user-not-found is
        /// allowed for this context; each other outcome shows its message and returns false. The
        /// idle timer starts first, so the 30-second timeout also covers a slow server call.
        /// </summary>
        private async Task<bool> InitializeWithServerConfigAsync()
        {
            bool ready = false;
            try
            {
                // start idle timer
                idleTimer.Enabled = true;
                // Keeps ticking every second until Timer_Tick stops it.
                idleTimer.AutoReset = true;

                // The client key comes from the same source as the guide messages: agent if
                // present, otherwise proxy.
                string clientKey = deviceApi.HasAgent ? deviceApi.ClientKey : Proxy.ClientKey;
                ConfigResponse config = await api.InitializeAsync(clientKey);
                ConfigResponse = config;
                Feature feature = config.Feature;
                if (config.Status == Status.RequestTimeout)
                {
                    // A timeout shows the server's own text followed by the no-internet notice on
                    // the next line.
                    ShowMessage(config.Message + "\n" + Resources.NoInternet);
                }
                else if (config.Status == Status.Error)
                {
                    if (config.Message == Resources.UserIdNotFound)
                    {
                        // Example: context "41" with a fixed user id shows the not-enrolled
                        // message, and context "42" shows it whatever the flag; "41" with an
                        // editable id, or any other context, carries on as ready.
                        if ((!_userIdEditable && _context == "41") || _context == "42")
                        {
                            ShowMessage(Resources.EPCSNotEnrolled);
                        }
                        else
                        {
                            _logger.Info($"Ignoring user not found for this context");
                            ready = true;
                        }
                    }
                    else if (config.Message == "Error In Retriving EPCS Data" || config.Message == "TerminalId is invalid.")
                    {
                        // These two exact server messages are reported as a login failure rather
                        // than a server error.
                        ShowMessage(Resources.LoginFail);
                    }
                    else
                    {
                        ShowMessage(Resources.WebserverError);
                    }
                }
                else if (feature.IsLocked)
                {
                    ShowMessage(Resources.AccountLocked);
                }
                else if (feature.IsServerErrors)
                {
                    ShowMessage(Resources.WebserverError);
                }
                else if (!feature.LoginSucess)
                {
                    ShowMessage(Resources.LoginFail);
                }
                else
                {
                    ready = true;
                }
                // The window is brought to the front on the UI thread whether or not
                // initialisation succeeded.
                this.InvokeIfRequired(() => Activate());
            }
            catch (Exception ex)
            {
                _logger.Warn(ex);
                // Any exception, including a failed config call, shows the server-error message
                // and returns false.
                ShowMessage(Resources.WebserverError);
            }
            return ready;
        }

        /// <summary>
        /// Raised on a thread-pool thread each second. The idle time is system-wide, from the last
        /// keyboard or mouse input anywhere, not only in this form. Past 30000 ms (30 s) it cancels
        /// any capture, stops the timer so the timeout is shown once, and shows the session-timeout
        /// view through ShowView.
        /// </summary>
        public void Timer_Tick(object sender, EventArgs e)
        {
            var idleTime = IdleTimeout.GetIdleTime();

            if (idleTime > 30000)
            {
                _logger.Trace($"Timer_Tick idle time more than 30000");
                if (deviceApi.HasAgent)
                {
                    _logger.Trace($"Timer_Tick call cancel async");
                    deviceApi.CancelAsync();
                }
                else
                {
                    _logger.Trace($"Timer_Tick call cancel");
                    Proxy?.Cancel();
                }
                idleTimer.Stop();
                ShowView(new Messages(Resources.SessionTimeout));
            }
        }

        /// <summary>
        /// Close is marshalled to the UI thread, so Stop can be called from any thread.
        /// </summary>
        public void Stop()
        {
            this.InvokeIfRequired(() =>
            {
                Close();
            });
        }

        /// <summary>
        /// Forwards the cancel to the current view only when OnLoad chose RFID; for other methods
        /// it does nothing.
        /// </summary>
        public void Cancel()
        {
            if (_rfid)
            {
                _cancelAuth?.CancelAuth();
            }
        }

        /// <summary>
        /// Maps the SDK's guide code to display text, with "place finger" as the default for any
        /// code not listed, and passes it through a script event to the Bio view.
        /// </summary>
        private void Proxy_GuideEvent(object sender, Certify.SDK.GuideMessageEventArgs e)
        {
            _logger.Trace($"Proxy_SdkEvent=> sender: {sender}, message: {e} ");

            string msg = Resources.PLACE_FINGER_FOR_CAPTURE;
            switch (e.GuideMessage)
            {
                case GuideMessage.BAD_SCAN:
                    msg = Resources.PLACE_FINGER_FOR_CAPTURE_RETRY;
                    break;
                case GuideMessage.REMOVE_FINGER:
                    msg = Resources.REMOVE_FINGER;
                    break;
            }
            RaiseScriptEvent(MessageType.GuideMessage, msg);
        }

        #endregion Form controls

        #region Verification Methods

        /// <summary>
        /// Implements Push verification
        /// </summary>
        /// <param name="token"><seealso cref="CancellationToken"/></param>
        /// <returns></returns>
        public async Task VerifyPushAsync(CancellationToken token)
        {
            // Failure message sent both when the server rejects the push and when the call throws.
            SdkEventArgs msg = new SdkEventArgs { EventType = SdkEventType.Fail, Message = "Verification Failed" };

            try
            {
                // Push needs no code, so an empty unencrypted value is sent.
                authenticateResponse response = await api.MobileAsync(AuthenticationType.Push, "", false, token);

                // A response code of 1 means success; a null response falls to the failure branch.
                if (response?.response_code == 1)   // mobile authentication successful
                {
                    // When the server sends no id, the UserId already held is reported.
                    if (!string.IsNullOrEmpty(response.Id))
                    {
                        UserId = response.Id;
                    }
                    msg = new SdkEventArgs { EventType = SdkEventType.Success, SAMLToken = response.SamlAssertion, UserId = UserId };

                    // Signaling back through the script
                    Proxy.OnSdkEvent(msg);
                }
                else
                {
                    AuthenticationStatus = AuthenticationStatus.Failed;

                    // Signaling back through the script
                    Proxy.OnSdkEvent(msg);
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e, "VerifyPush");
                AuthenticationStatus = AuthenticationStatus.Failed;

                Proxy.OnSdkEvent(msg);
            }
        }

        /// <summary>
        /// Verify user mobile with the manually entered PIN
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task VerifyOtpAsync(string otp, bool encrypted, CancellationToken token)
        {
            // Verifies a typed or BLE-delivered code; success reports the SAML token, and failure
            // either shows the attempts left, or for BLE falls back to OTP entry, until the fourth
            // failure shows the max-retries message.
            try
            {
                // Example: " Push " trims and lowers to "push" and is sent as a push request; a
                // null otp is sent as an OTP.
                AuthenticationType type = otp?.Trim().ToLower() == "push" ? AuthenticationType.Push : AuthenticationType.Otp;
                authenticateResponse verifyResponse = await api.MobileAsync(type, otp, encrypted, token);

                if (verifyResponse?.response_code == 1)
                {
                    if (!string.IsNullOrEmpty(verifyResponse.Id))
                    {
                        UserId = verifyResponse.Id;
                    }
                    Proxy.OnSdkEvent(new SdkEventArgs { EventType = SdkEventType.Success, Message = string.Empty, SAMLToken = verifyResponse.SamlAssertion, UserId = UserId });
                }
                else
                {
                    // Post-increment uses the old count: failures give 3, 2, 1 and then 0 attempts
                    // left, so the fourth failure shows the max-retries message.
                    var attemptsLeft = 3 - retryAttempt++;
                    if (attemptsLeft <= 0)
                    {
                        ShowMessage(Resources.MaxRetries);
                    }
                    else if (encrypted)
                    {
                        // An encrypted code came through BLE: the failure text stays for 3
                        // seconds, then the typed OTP view replaces it.
                        _logger.Trace("Ble failed, " + verifyResponse?.response_text);
                        ShowView(new Messages("Handsfree authentication failed, " + verifyResponse?.response_text));
                        await Task.Delay(3000);
                        RaiseScriptEvent(MessageType.ShowOtp);
                    }
                    else
                    {
                        (currentControl as Otp)?.ShowMessage(string.Format(Resources.RetryInvalidOtp, attemptsLeft));
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e);
                // Exceptions from the call show the server-error view and send nothing to the
                // proxy.
                ShowMessage(Resources.WebserverError);
            }
        }

        /// <summary>
        /// Captures a fingerprint through the agent or the SDK proxy and verifies it with the
        /// server. A mismatch is retried up to the configured count; a missing reader or an empty
        /// capture ends the attempt with its message.
        /// </summary>
        private async Task BiometricAuthenticationAsync()
        {
            // Without configuration, default device settings are used, including their session
            // key.
            DeviceSettings deviceSettings = ConfigResponse?.DeviceSettings ?? new DeviceSettings();
            // Example: RetryAttempt 5 gives 5 tries; 0, negative or no configuration gives 3.
            int retries = ConfigResponse?.RetryAttempt > 0 ? ConfigResponse.RetryAttempt : 3;
            // The loop ends only by returning: success, no reader, empty capture or retries used
            // up.
            for (int attempt = 1; ; attempt++)
            {
                byte[] capture = null;
                try
                {
                    // No token is passed here; a capture is stopped through CancelAsync or Cancel
                    // from the idle timer, the OTP switch or the biometric cancel.
                    capture = deviceApi.HasAgent ? await deviceApi.CaptureAsync(deviceSettings, CancellationToken.None) : await Proxy.CaptureAsync(deviceSettings);
                }
                catch (Certify.SDK.SDKException ex) when (ex.ResultCode == ResultCode.DeviceNotFound)
                {
                    ShowMessage(Resources.NoDevice);
                    return;
                }
                catch (Exception ex)
                {
                    // Other capture errors are logged and leave capture null, so they end as a
                    // capture failure below.
                    _logger.Warn(ex, "BiometricAuthentication capture");
                }
                if (capture == null || capture.Length == 0)
                {
                    ShowMessage(Resources.CaptureFailed);
                    return;
                }

                BiometricResponse response = await api.VerifyBiometricAsync(capture, deviceSettings.SessionKey, CancellationToken.None);
                if (response?.ResponseCode == 1)
                {
                    if (!string.IsNullOrEmpty(response.Id))
                    {
                        UserId = response.Id;
                    }
                    Proxy.OnSdkEvent(new SdkEventArgs { EventType = SdkEventType.Success, SAMLToken = response.SamlAssertion, UserId = UserId });
                    return;
                }
                // Example with 3 retries: mismatches on attempts 1 and 2 show the retry guide text
                // and capture again; a mismatch on attempt 3 marks the status failed and shows max
                // retries.
                if (attempt >= retries)
                {
                    AuthenticationStatus = AuthenticationStatus.Failed;
                    ShowMessage(Resources.MaxRetries);
                    return;
                }
                RaiseScriptEvent(MessageType.GuideMessage, Resources.RetryInvalidBio);
            }
        }

        #endregion Verification methods

        /// <summary>
        /// Central dispatch for view and cancel requests; OnLoad subscribes OnScriptEvents, and
        /// handlers run on whichever thread raises the event.
        /// </summary>
        public event EventHandler<ScriptEventArgs> ScriptEvents;

        private void ShowMessage(string msg) => RaiseScriptEvent(MessageType.ShowMessage, msg);

        /// <summary>
        /// Turns script events into view changes, capture starts or proxy notifications; view swaps
        /// go through ShowView, which marshals to the UI thread.
        /// </summary>
        protected virtual void OnScriptEvents(object sender, ScriptEventArgs eventArgs)
        {
            _logger.Trace($"OnScriptEvents {eventArgs.MessageType}: {eventArgs.Message}");
            switch (eventArgs.MessageType)
            {
                case MessageType.ShowBiometric:
                    // The Bio view is told whether OTP is offered; the capture loop runs on the
                    // thread pool so this handler returns at once.
                    ShowView(new Bio(ConfigResponse?.Feature.Otp ?? false));
                    Task.Run(async () =>
                    {
                        await BiometricAuthenticationAsync();
                    });
                    break;
                case MessageType.ShowOtp:
                    // Any fingerprint capture still in progress is cancelled before the OTP view
                    // replaces the Bio view.
                    if (deviceApi.HasAgent)
                    {
                        _logger.Trace($"OnScriptEvents ShowOtp call cancel async");
                        deviceApi.CancelAsync();
                    }
                    else
                    {
                        Proxy?.Cancel();
                    }
                    ShowView(new Otp());
                    // The fingerprint button shows only when the configuration enables biometrics.
                    Biometric.Visible = ConfigResponse?.Feature.Biometric ?? false;
                    break;
                case MessageType.ShowMessage:
                    ShowView(new Messages(eventArgs.Message));
                    break;
                case MessageType.GuideMessage:
                    (currentControl as Bio)?.RaiseGuideEvent(sender, eventArgs);
                    break;
                // Stops the capture before telling the proxy the user cancelled.
                case MessageType.BioCancel:
                    Proxy?.Cancel();
                    Proxy?.OnSdkEvent(new SdkEventArgs { EventType = SdkEventType.Cancel, Message = Resources.BioCancel });
                    break;
                case MessageType.OtpCancel:
                    Proxy?.OnSdkEvent(new SdkEventArgs { EventType = SdkEventType.Cancel, Message = Resources.OtpCancel });
                    break;
                case MessageType.ShowPush:
                    ShowView(new Push());
                    break;
                case MessageType.PushCancel:
                    Proxy?.OnSdkEvent(new SdkEventArgs { EventType = SdkEventType.Cancel, Message = Resources.PushCancel });
                    break;
                case MessageType.BleCancel:
                    // The current view is asked to stop its BLE authentication before the cancel
                    // is reported.
                    _cancelAuth?.CancelAuth();
                    Proxy?.OnSdkEvent(new SdkEventArgs { EventType = SdkEventType.Cancel, Message = Resources.BleCancel });
                    break;
            }
        }

        /// <summary>
        /// Invokes subscribers synchronously; with none, before OnLoad or after Dispose, nothing
        /// happens.
        /// </summary>
        public void RaiseScriptEvent(MessageType messageType, string message = "")
        {
            ScriptEvents?.Invoke(this, new ScriptEventArgs
            {
                MessageType = messageType,
                Message = message
            });
        }

        /// <summary>
        /// Lets views report a result to the proxy directly.
        /// </summary>
        public void RaiseStatusEvent(SdkEventArgs message)
        {
            Proxy.OnSdkEvent(message);
        }

        public void RaiseStatusEvent(SdkEventType eventType, string message)
        {
            Proxy.OnSdkEvent(new SdkEventArgs { EventType = eventType, Message = message });
        }

        /// <summary>
        /// Swaps the visible view. The cancel target is taken first, telemetry is sent on the
        /// thread pool, and the swap itself runs on the UI thread.
        /// </summary>
        private void ShowView(UserControl userControl)
        {
            try
            {
                // A view that does not implement ICancel makes the cast throw; the exception is
                // swallowed and the earlier cancel target stays.
                _cancelAuth = (ICancel)userControl;
            }
            catch (Exception) { }
            Task.Run(() =>
            {
                // The page view is named after the control's Name, and a Messages view adds its
                // text as a property.
                PageViewTelemetry pageView = new PageViewTelemetry { Name = userControl.Name, Timestamp = DateTime.UtcNow };
                if (userControl is Messages messagesUserControl)
                {
                    pageView.Properties["Message"] = messagesUserControl.Message;
                }
                // With no telemetry client the page view is dropped.
                TelemetryClient?.TrackPageView(pageView);
            });
            this.InvokeIfRequired(() =>
            {
                // Clearing removes everything on the form, the designer panel included, before the
                // new view is added.
                var controls = Controls;
                controls.Clear();
                controls.Add(userControl);
                // The old view is disposed only after the new one is on the form, and
                // currentControl changes on the UI thread with it.
                currentControl?.Dispose();
                currentControl = userControl;
            });
        }

        #region IDisposable

        /// <summary>
        /// Drops the view reference, unsubscribes the handlers attached in OnLoad, disposes the
        /// timer and the designer panel, and clears the API before the base form disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _logger?.Debug("Dispose");
            currentControl = null;
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            if (disposing)
            {
                // Only the proxy's guide handler is removed here; the proxy itself is not
                // disposed.
                if (Proxy != null)
                    Proxy.GuideEvent -= Proxy_GuideEvent;
                ScriptEvents -= OnScriptEvents;
                if (idleTimer != null)
                    idleTimer.Elapsed -= Timer_Tick;
                idleTimer?.Dispose();
                // The first view switch takes the designer panel off the form, so it is
                // released here.
                userPanel?.Dispose();
            }
            // Runs for both disposing and finaliser calls.
            api = null;
            base.Dispose(disposing);
        }

        #endregion IDisposable event raisers

        /// <summary>
        /// The message text only reaches the trace log; the ShowPush, ShowBiometric and ShowOtp
        /// cases do not use it.
        /// </summary>
        private void Push_Click(object sender, EventArgs e)
        {
            RaiseScriptEvent(MessageType.ShowPush, Resources.SwitchToPush);
        }

        private void Biometric_Click(object sender, EventArgs e)
        {
            RaiseScriptEvent(MessageType.ShowBiometric, Resources.SwitchToBiometric);
        }

        private void Otp_Click(object sender, EventArgs e)
        {
            RaiseScriptEvent(MessageType.ShowOtp, Resources.SwitchToOtp);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays out a one-column table: the status label takes the top 68 percent and the method
        /// buttons sit in the bottom 32 percent; the form is fixed-size, topmost, centred on its
        /// parent and hidden from the taskbar.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(User));
            this.userPanel = new Panel();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.mainPanel = new Panel();
            this.label2 = new Label();
            this.authFLowPanel = new FlowLayoutPanel();
            this.Push = new Button();
            this.Biometric = new Button();
            this.Otp = new Button();
            this.label1 = new Label();
            this.userPanel.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.mainPanel.SuspendLayout();
            this.authFLowPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // userPanel
            // 
            this.userPanel.BackColor = SystemColors.Window;
            this.userPanel.Controls.Add(this.tableLayoutPanel1);
            this.userPanel.Dock = DockStyle.Fill;
            this.userPanel.Font = new Font("Arial", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.userPanel.Location = new Point(0, 0);
            this.userPanel.Margin = new Padding(0);
            this.userPanel.Name = "userPanel";
            this.userPanel.Size = new Size(434, 353);
            this.userPanel.TabIndex = 0;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.mainPanel, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 68F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 32F));
            this.tableLayoutPanel1.Size = new Size(434, 350);
            this.tableLayoutPanel1.TabIndex = 6;
            // 
            // mainPanel
            // 
            this.mainPanel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right));
            this.mainPanel.AutoSize = true;
            this.mainPanel.Controls.Add(this.label2);
            this.mainPanel.Controls.Add(this.authFLowPanel);
            this.mainPanel.Location = new Point(3, 241);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new Size(428, 106);
            this.mainPanel.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
            this.label2.AutoSize = true;
            this.label2.BackColor = Color.Transparent;
            this.label2.Font = new Font("Arial", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new Point(118, 5);
            this.label2.Margin = new Padding(0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(179, 19);
            this.label2.TabIndex = 4;
            this.label2.Text = "Try other way to sign in";
            this.label2.TextAlign = ContentAlignment.TopCenter;
            // 
            // authFLowPanel
            // 
            this.authFLowPanel.Anchor = AnchorStyles.None;
            this.authFLowPanel.AutoSize = true;
            this.authFLowPanel.BackColor = Color.Transparent;
            this.authFLowPanel.Controls.Add(this.Push);
            this.authFLowPanel.Controls.Add(this.Biometric);
            this.authFLowPanel.Controls.Add(this.Otp);
            this.authFLowPanel.Location = new Point(88, 29);
            this.authFLowPanel.Name = "authFLowPanel";
            this.authFLowPanel.Size = new Size(242, 70);
            this.authFLowPanel.TabIndex = 6;
            this.authFLowPanel.WrapContents = false;
            // 
            // Push
            // 
            this.Push.Image = ((Image)(resources.GetObject("Push.Image")));
            this.Push.Location = new Point(10, 3);
            this.Push.Margin = new Padding(10, 3, 10, 3);
            this.Push.Name = "Push";
            this.Push.Size = new Size(60, 60);
            this.Push.TabIndex = 1;
            this.Push.UseVisualStyleBackColor = true;
            this.Push.Click += new EventHandler(this.Push_Click);
            // 
            // Biometric
            // 
            this.Biometric.Image = ((Image)(resources.GetObject("Biometric.Image")));
            this.Biometric.Location = new Point(90, 3);
            this.Biometric.Margin = new Padding(10, 3, 10, 3);
            this.Biometric.Name = "Biometric";
            this.Biometric.Size = new Size(60, 60);
            this.Biometric.TabIndex = 2;
            this.Biometric.UseVisualStyleBackColor = true;
            this.Biometric.Click += new EventHandler(this.Biometric_Click);
            // 
            // Otp
            // 
            this.Otp.Image = ((Image)(resources.GetObject("Otp.Image")));
            this.Otp.Location = new Point(170, 3);
            this.Otp.Margin = new Padding(10, 3, 10, 3);
            this.Otp.Name = "Otp";
            this.Otp.Padding = new Padding(10);
            this.Otp.Size = new Size(60, 60);
            this.Otp.TabIndex = 3;
            this.Otp.UseVisualStyleBackColor = true;
            this.Otp.Click += new EventHandler(this.Otp_Click);
            // 
            // label1
            // 
            this.label1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Arial", 13F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(0, 0);
            this.label1.Margin = new Padding(0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(434, 238);
            this.label1.TabIndex = 0;
            this.label1.Text = "Initializing";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // User
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.AutoSize = true;
            this.ClientSize = new Size(434, 353);
            this.Controls.Add(this.userPanel);
            this.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "User";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.TopMost = true;
            this.userPanel.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.mainPanel.ResumeLayout(false);
            this.mainPanel.PerformLayout();
            this.authFLowPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }

    /// <summary>
    /// Carries a script event's type and an optional text, empty by default when raised through
    /// RaiseScriptEvent.
    /// </summary>
    public class ScriptEventArgs : EventArgs
    {
        public MessageType MessageType { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Measures system-wide input idle time through user32's GetLastInputInfo.
    /// </summary>
    public static class IdleTimeout
    {
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo plii);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool LockWorkStation();

        /// <summary>
        /// Sequential layout of two unsigned 32-bit fields, the shape GetLastInputInfo expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwTime;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(LastInputInfo));
        }

        /// <summary>
        /// Returns the number of milliseconds that the computer has been idle.
        /// </summary>
        /// <returns>Milliseconds idle</returns>
        public static uint GetIdleTime()
        {
            LastInputInfo lastInputInfo = new LastInputInfo();
            // The size field must be filled in before the call, as GetLastInputInfo requires.
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);

            GetLastInputInfo(ref lastInputInfo);
            // Both values are milliseconds since boot; in the default unchecked context the
            // unsigned subtraction survives wrap-around, e.g. dwTime 4294967000 and a wrapped tick
            // count of 200 give 496.
            return ((uint)Environment.TickCount - lastInputInfo.dwTime);
        }
    }
}

using System;
using System.IO;
using DrareDor;
using DrareDor.Views;
using MibeRen.Epic.Shared;
using Xunit;
using Resources = DrareDor.Properties.Resources;

namespace Security.Tests
{
    /// <summary>
    /// The re-authentication dialog, each method driven through its own controls.
    /// </summary>
    public class DialogJobTests : IDisposable
    {
        readonly TestEnvironment _env = new TestEnvironment(server: true);
        readonly string _taps = Path.GetTempFileName();
        /// <summary>
        /// Every variable a test in this class sets must be listed here, or it stays set for the
        /// tests that follow.
        /// </summary>
        static readonly string[] Settings = { "STUB_FINGER_READER", "STUB_FINGER_SAMPLE", "STUB_BLE_RADIO", "STUB_BLE_PHONE_CODE", "STUB_BADGE_FILE" };

        public void Dispose()
        {
            foreach (var name in Settings)
                Environment.SetEnvironmentVariable(name, null);
            _env.Dispose();
        }

        static string Token(string user) => $"<Assertion><Subject>{user}</Subject><Audience>aud</Audience></Assertion>";

        static void Signed(string user, (System.Collections.Generic.Dictionary<string, string> response, bool failed, string error) result)
        {
            Assert.False(result.failed, result.error);
            Assert.Equal(Token(user), result.response["SAMLToken"]);
            Assert.Equal("True", result.response["IsAuthenticated"]);
            Assert.Equal("True", result.response["Validated"]);
        }

        /// <summary>
        /// Type waits on the dialog's thread, so the code is in the box before the click is queued.
        /// Click returns without waiting, so callers wait on a view or on Result afterwards.
        /// </summary>
        static void Submit(Otp view, string code)
        {
            DialogDriver.Type(view, "txtCode", code);
            DialogDriver.Click(view, "btnSubmit");
        }

        /// <summary>
        /// Waits for the dialog's message, checks its text, presses OK and gives the answer.
        /// </summary>
        static (System.Collections.Generic.Dictionary<string, string> response, bool failed, string error) Acknowledge(DialogDriver dialog, string text)
        {
            // View blocks until a Messages view replaces the previous one, for up to 20 seconds.
            var message = dialog.View<Messages>();
            Assert.Equal(text, message.Message);
            DialogDriver.Click(message, "btnSubmit");
            return dialog.Result();
        }

        [Fact]
        public void PinEntry()
        {
            var dialog = new DialogDriver("bob", "41");
            // For bob these tests treat 5678 as the accepted PIN.
            Submit(dialog.View<Otp>(), "5678");
            var result = dialog.Result();
            Signed("bob", result);
            Assert.Equal("1002", result.response["ID"]);
        }

        [Fact]
        public void WrongPinsCountDownToTheRetryLimit()
        {
            var dialog = new DialogDriver("bob", "41");
            var view = dialog.View<Otp>();
            // Each wrong PIN lowers the count shown in the info label: 3 after the first, then 2,
            // then 1. Until needs a non-null value to stop, so the probe returns the expected text
            // or null.
            foreach (int left in new[] { 3, 2, 1 })
            {
                Submit(view, "0000");
                string expected = string.Format(Resources.RetryInvalidOtp, left);
                DialogDriver.Until(() => DialogDriver.Text(view, "info") == expected ? expected : null);
            }
            // The fourth wrong PIN reaches the limit. The dialog then shows MaxRetries and answers
            // with code 1.
            Submit(view, "0000");
            var result = Acknowledge(dialog, Resources.MaxRetries);
            Assert.True(result.failed);
            Assert.Equal("1\aError Occured: " + Resources.MaxRetries, result.error);
        }

        [Fact]
        public void ServerErrorsEndInTheirMessage()
        {
            var dialog = new DialogDriver("carol", "41");
            Assert.Equal("1\aError Occured: " + Resources.AccountLocked, Acknowledge(dialog, Resources.AccountLocked).error);

            // The server goes away while the PIN is typed.
            dialog = new DialogDriver("bob", "41");
            var view = dialog.View<Otp>();
            // The server is disposed while the PIN view is open, so the submit cannot reach it and
            // ends in WebserverError.
            _env.Server.Dispose();
            Submit(view, "5678");
            Assert.Equal("1\aError Occured: " + Resources.WebserverError, Acknowledge(dialog, Resources.WebserverError).error);
        }

        [Fact]
        public void CancelAnswersWithTheCancelCode()
        {
            var dialog = new DialogDriver("bob", "41");
            DialogDriver.Click(dialog.View<Otp>(), "btnCancel");
            var result = dialog.Result();
            Assert.True(result.failed);
            Assert.Equal("3\aUser Cancelled", result.error);
            Assert.Equal("False", result.response["IsAuthenticated"]);
        }

        [Fact]
        public void PushApproval()
        {
            var dialog = new DialogDriver("alice", "41");
            // The push for alice is approved; the same push for bob is refused with
            // "2\aVerification Failed".
            DialogDriver.Click(dialog.View<Otp>(), "btnPush");
            Signed("alice", dialog.Result());
            Assert.Contains(_env.Server.Requests, r => r.StartsWith("/Authenticate") && r.Contains("\"PushType\":6"));
        }

        [Fact]
        public void PushRefusedOrTypedInThePinBox()
        {
            var dialog = new DialogDriver("bob", "41");
            DialogDriver.Click(dialog.View<Otp>(), "btnPush");
            var result = dialog.Result();
            Assert.True(result.failed);
            Assert.Equal("2\aVerification Failed", result.error);

            dialog = new DialogDriver("alice", "41");
            // Typing "Push" into the PIN box sends a push as well, instead of checking a PIN.
            Submit(dialog.View<Otp>(), "Push");
            Signed("alice", dialog.Result());
        }

        [Fact]
        public void Fingerprint()
        {
            Environment.SetEnvironmentVariable("STUB_FINGER_READER", "HID");
            Environment.SetEnvironmentVariable("STUB_FINGER_SAMPLE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "alice.fp"));
            var dialog = new DialogDriver("alice", "41");
            Signed("alice", dialog.Result());
            Assert.Contains(_env.Server.Requests, r => r.StartsWith("/ProcessBiometric"));
        }

        [Fact]
        public void FingerprintMismatchAndMissingReader()
        {
            string other = Path.GetTempFileName();
            // A sample that is not alice's fails every attempt until MaxRetries.
            File.WriteAllText(other, "someone-else");
            Environment.SetEnvironmentVariable("STUB_FINGER_READER", "HID");
            Environment.SetEnvironmentVariable("STUB_FINGER_SAMPLE", other);
            var dialog = new DialogDriver("alice", "41");
            Assert.True(Acknowledge(dialog, Resources.MaxRetries).failed);

            // The configured reader is not the one plugged in.
            var config = ConfigHelper.LoadConfig();
            config.DeviceType = "Goodix";
            ConfigHelper.SaveConfig(config);
            dialog = new DialogDriver("alice", "41");
            Assert.Equal("4\a" + Resources.NoDevice, Acknowledge(dialog, Resources.NoDevice).error);
        }

        [Fact]
        public void Badge()
        {
            Environment.SetEnvironmentVariable("STUB_BADGE_FILE", _taps);
            // The tap is written before the dialog opens, and with context 481 the dialog reads it
            // without any click.
            File.WriteAllText(_taps, "BADGE-ALICE\n");
            var dialog = new DialogDriver("alice", "481");
            Signed("alice", dialog.Result());
            Assert.Contains(_env.Server.Requests, r => r.StartsWith("/AuthenticateRFID") && r.Contains("BADGE-ALICE"));
        }

        [Fact]
        public void BadgeLookupUnknownBadgeAndPinButton()
        {
            Environment.SetEnvironmentVariable("STUB_BADGE_FILE", _taps);
            File.WriteAllText(_taps, "BADGE-ALICE\n");
            // With an editable user ID the badge is first used to look the user up by RFID.
            var dialog = new DialogDriver("alice", "481", editable: true);
            Assert.False(dialog.Result().failed);
            Assert.Contains(_env.Server.Requests, r => r.StartsWith("/getUserDetailsByRFID"));

            // A badge the server does not know fails with code 1 and no message view to
            // acknowledge.
            File.WriteAllText(_taps, "BADGE-NOBODY\n");
            dialog = new DialogDriver("alice", "481");
            var result = dialog.Result();
            Assert.True(result.failed);
            Assert.Equal("1\aBadge Authentication Failed.", result.error);

            dialog = new DialogDriver("bob", "481");
            // The badge view's btnOtp switches to PIN entry, which then works as in PinEntry.
            DialogDriver.Click(dialog.View<Rfid>(), "btnOtp");
            Submit(dialog.View<Otp>(), "5678");
            Signed("bob", dialog.Result());
        }

        [Fact]
        public void BluetoothCode()
        {
            Environment.SetEnvironmentVariable("STUB_BLE_RADIO", "1");
            Environment.SetEnvironmentVariable("STUB_BLE_PHONE_CODE", "482913");
            var dialog = new DialogDriver("alice", "41");
            Signed("alice", dialog.Result());
            Assert.Contains(_env.Server.Requests, r => r.StartsWith("/NotifyUserForOTP"));
        }

        [Fact]
        public void BluetoothCancel()
        {
            // No phone code is set, so the phone never answers and only Cancel ends the wait.
            Environment.SetEnvironmentVariable("STUB_BLE_RADIO", "1");
            var dialog = new DialogDriver("alice", "41");
            DialogDriver.Click(dialog.View<Ble>(), "btnCancel");
            Assert.Equal("3\aUser Cancelled", dialog.Result().error);
        }

        [Fact]
        public void ASecondDialogReportsItsOwnResult()
        {
            // One plug-in serves both dialogs. The second dialog must report its own cancel, not
            // the first dialog's success.
            Epic.Core.Authentication.AuthenticationInterfaces.IAuthenticationNET plugin = new LogonContextWrapper();
            plugin.Initialize(new RecordingHost(), new System.Collections.Generic.Dictionary<string, string>(), out _, out _);
            var dialog = new DialogDriver("bob", "41", plugin: plugin);
            Submit(dialog.View<Otp>(), "5678");
            Signed("bob", dialog.Result());

            dialog = new DialogDriver("bob", "41", plugin: plugin);
            var form = dialog.Form;
            dialog.View<Otp>();
            // The form is closed on its own thread. Closing it counts as a cancel.
            form.BeginInvoke(new Action(form.Close));
            Assert.Equal("3\aUser Cancelled", dialog.Result().error);
            plugin.Destroy();
        }

        [Fact]
        public void IdleTimeout()
        {
            // Nothing is entered; DialogDriver reset the display's idle timer on opening, so the
            // timeout counts from then.
            var dialog = new DialogDriver("bob", "41");
            var form = dialog.Form;
            // Up to 45 seconds are allowed for the idle timeout message, instead of the usual 20.
            var message = dialog.View<Messages>(45);
            Assert.Equal(Resources.SessionTimeout, message.Message);
            form.BeginInvoke(new Action(form.Close));
            Assert.Equal("3\aUser Cancelled", dialog.Result().error);
        }
    }
}

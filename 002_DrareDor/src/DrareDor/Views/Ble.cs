/*
 * A control that runs the BLE (Bluetooth Low Energy) OTP step when it loads. It logs in, asks the
 * API to notify the user, then fetches an OTP payload from the phone through the SDK proxy on a
 * pool thread. It passes the decoded encrypted OTP to the parent User form for checking. If the
 * user is not notified, no data arrives or the data cannot be parsed, it asks the parent form to
 * show manual OTP entry. Cancellation goes through the shared tokenSource, which only exists once
 * loading has begun.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.Json;
using System.Threading.Tasks;
using Miberen.SDK;

namespace DrareDor.Views
{
    /// <summary>
    /// Handles the BLE OTP by establishing a communication with the mobile
    /// app using BLE and displays the results once completes
    /// </summary>
    public class Ble : UserControl, ICancel
    {
        private Miberen.SDK.MiberenApi api;
        private ISdkProxy _sdkProxy;
        /// <summary>
        /// Created again each time a load sequence starts; CancelAuth cancels whichever source is
        /// current, and every later step of that load reads its token.
        /// </summary>
        private System.Threading.CancellationTokenSource tokenSource;
        private TableLayoutPanel tableLayoutPanel1;
        private Label info;
        private Button btnCancel;
        private readonly static NLog.Logger _logger = NLog.LogManager.GetLogger("axscrpt-ble");

        public string Message { get; set; }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Construction does no network work; the BLE sequence starts only when the Load event
        /// fires.
        /// </summary>
        public Ble(Miberen.SDK.MiberenApi api, ISdkProxy proxy)
        {
            this.Font = User.ScriptFont;
            InitializeComponent();
            this.api = api;
            _sdkProxy = proxy;
            Load += Ble_Load;
        }

        /// <summary>
        /// Returns (false, null) when login fails or throws; a failing notification only leaves the
        /// flag false and still returns the login response.
        /// </summary>
        private async Task<(bool notified,LoginResponse resp)> OnBleLoadAsync()
        {
            try
            {
                tokenSource = new System.Threading.CancellationTokenSource();
                var loginResponse = await api.LoginAsync();
                if (loginResponse == null || string.IsNullOrEmpty(loginResponse.UniqueUserId))
                {
                    _logger.Info("OnBleLoadAsync login response null or uuid empty");
                    return (false, null);
                }

                var notified = false;
                try
                {
                    var notifyResp = await api.NotifyUserForOtpAsync(loginResponse.UniqueUserId,tokenSource.Token);
                    _logger.Info($"OnBleLoadAsync notify response code {notifyResp?.response_code}");
                    // True only for response code 1; a null response or any other code counts as
                    // not notified.
                    notified = notifyResp?.response_code == 1;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "OnBleLoadAsync exception");
                }
                return (notified, loginResponse);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "OnBleLoadAsync exception");
                return (false, null);
            }
        }

        /// <summary>
        /// Being async void, this handler catches everything itself, because an escaping exception
        /// would go to the UI message loop rather than to any caller.
        /// </summary>
        private async void Ble_Load(object sender, EventArgs e)
        {

            try
            {
                byte[] data = null;
                tokenSource = new System.Threading.CancellationTokenSource();
                // ConfigureAwait(true) keeps each continuation on the UI thread, which the later
                // ParentForm and form calls need.
                var loginResponse = await api.LoginAsync().ConfigureAwait(true);
                if (loginResponse == null || string.IsNullOrEmpty(loginResponse.UniqueUserId))
                {
                    _logger.Info("Ble_Load login response null or uuid empty");
                    return;
                }

                var notified = false;
                try
                {
                    var notifyResp = await api.NotifyUserForOtpAsync(loginResponse.UniqueUserId, tokenSource.Token).ConfigureAwait(true);
                    _logger.Info($"Ble_Load notify response code {notifyResp?.response_code}");
                    notified = notifyResp?.response_code == 1;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "NotifyUserForOtp exception");
                }

                // Checked after notification, so a CancelAuth during the notify call stops here
                // before any BLE work or fallback screen.
                if (tokenSource?.IsCancellationRequested ?? false)
                {
                    _logger.Info("Ble_Load task cancelled");
                    return;
                }

                // Without a confirmed notification, the user is sent to manual OTP entry instead
                // of waiting on the phone.
                if (!notified)
                {
                    var usr = ParentForm as User;
                    usr?.RaiseScriptEvent(MessageType.ShowOtp, "");
                    return;
                }

                //begin task to communciate with the phone
                await Task.Run(() => data = _sdkProxy.GetBleOtp(loginResponse.UniqueUserId, tokenSource.Token), tokenSource.Token).ConfigureAwait(true);

                // The parent form is read after the BLE call returns; if the control is no longer
                // hosted by a User form, frm is null and nothing is raised.
                var frm = ParentForm as User;
                try
                {
                    if (data == null || data.Length == 0)
                    {
                        _logger.Info("Ble_Load otp response empty");
                        frm?.RaiseScriptEvent(MessageType.ShowOtp, "");
                    }
                    else
                    {
                        // The bytes are treated as UTF-8 JSON carrying an otpEncrypted field; bad
                        // JSON, or a literal null payload that leaves bleOtp null, throws into the
                        // catch below and falls back to manual entry.
                        var response_value = System.Text.Encoding.UTF8.GetString(data);
                        _logger.Info("Ble_Load response received, {0} bytes", data.Length);
                        var bleOtp = Newtonsoft.Json.JsonConvert.DeserializeObject<DrareDor.Classes.BleOtp>(response_value);
                        frm?.VerifyOtpAsync(bleOtp.otpEncrypted, true, tokenSource.Token);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Info($"Ble_Load inner exception {ex.Message}, going to show otp");
                    frm?.RaiseScriptEvent(MessageType.ShowOtp, "");
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ble_Load");
            }
        }

        /// <summary>
        /// Cancels the token first, then the proxy; if loading never started, tokenSource is null
        /// and only the proxy is cancelled. Failures are logged, not rethrown.
        /// </summary>
        public void CancelAuth()
        {
            try
            {
                _logger.Trace("CancelAuth enter");
                tokenSource?.Cancel();
                _sdkProxy?.Cancel();
            }
            catch (Exception ex)
            {
                _logger.Error($"CancelAuth exception, {ex.Message}");    
            }
        }

        /// <summary>
        /// Does not cancel anything itself; it raises BleCancel on the parent User form, which
        /// decides what happens. If the control is hosted elsewhere, the click does nothing.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                if (ParentForm is User usrFrm)
                {
                    usrFrm.RaiseScriptEvent(MessageType.BleCancel, "");
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("An exception occurred:" + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a single-column table filling the 450x280 control, with the status label in row 0
        /// and the Cancel button in row 2, below an empty 40-pixel spacing row.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.info = new Label();
            this.btnCancel = new Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.info, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 0, 2);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Margin = new Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new Size(450, 280);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // info
            // 
            this.info.AutoSize = true;
            this.info.Dock = DockStyle.Fill;
            this.info.Location = new Point(20, 20);
            this.info.Margin = new Padding(20);
            this.info.Name = "info";
            this.info.Size = new Size(410, 100);
            this.info.TabIndex = 0;
            this.info.Text = "Communicating to your device...";
            this.info.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = Color.FromArgb(221, 221, 221);
            this.btnCancel.BackgroundImageLayout = ImageLayout.None;
            this.btnCancel.Dock = DockStyle.Top;
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.Font = new Font("Microsoft Sans Serif", 11.25F);
            this.btnCancel.Location = new Point(160, 183);
            this.btnCancel.Margin = new Padding(160, 3, 150, 0);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(140, 40);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // Ble
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(0);
            this.Name = "Ble";
            this.Size = new Size(450, 280);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}

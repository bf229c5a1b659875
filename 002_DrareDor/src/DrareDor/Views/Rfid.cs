/*
 * A WinForms control that waits for a badge read on a pool thread and reports the outcome to the
 * parent User form. It polls the workstation controller until a card value appears, 180 seconds
 * pass or the shared _cancelled flag is set. A card value is sent to the API, and the response
 * raises Success or Fail on the form. The Cancel button, the Otp button and CancelAuth all set the
 * flag, which stops polling and keeps Fail from being raised. Any exception switches the form to
 * passcode entry through ShowOtp.
 */
using Miberen.SDK;
using DrareDor.Extensions;
using DrareDor.SubSpace;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrareDor.Views
{
    public class Rfid : UserControl, ICancel
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("axscrpt-rfid");
        private MiberenApi api;
        private bool _userIdEditable;
        /// <summary>
        /// Set on the UI thread by the buttons and CancelAuth, and read on the pool thread by the
        /// poll loop and the Fail check.
        /// </summary>
        private bool _cancelled = false;

        private TableLayoutPanel tableLayoutPanel1;
        private Button btnCancel;
        private Label label1;
        private Button btnOtp;
        private IContainer components = null;

        /// <summary>
        /// With this constructor api stays null, so CaptureRFIDAsync returns at once and no polling
        /// happens.
        /// </summary>
        public Rfid()
        {
            InitializeComponent();
        }

        public Rfid(MiberenApi api, bool userIdEditable)
        {
            InitializeComponent();

            this.api = api;
            _userIdEditable = userIdEditable;
        }

        protected override void OnLoad(EventArgs e)
        {
            // The flag is cleared before the pool thread starts, so a cancel that comes once the
            // control has loaded is kept.
            _cancelled = false;
            // Not awaited; CaptureRFIDAsync catches its own exceptions.
            Task.Run(() => CaptureRFIDAsync());
        }

        private async Task<(bool, string)> GetRfidDataAsync()
        {
            var status = false;
            var rfid = string.Empty;

            // With no controller nothing is polled and (false, empty) is returned, which leads to
            // Fail unless cancelled.
            var controller = WorkStationController.GetController();

            if (controller != null)
            {
                var start = DateTime.UtcNow;
                // Monitoring is stopped after the loop however it ends: on a read, a timeout or a
                // cancel.
                controller.StartRfidMonitoring();
                while (!_cancelled)
                {
                    (status, rfid) = controller.GetRfidData();

                    if (!string.IsNullOrEmpty(rfid))
                        break;

                    var cur = DateTime.UtcNow;
                    var diff = cur - start;

                    // Time is measured from start, so a read still empty at 180.1 s ends the loop
                    // with the last empty value.
                    if (diff.TotalSeconds > 180)
                        break;

                    // A 100 ms wait gives about 1800 polls over the full timeout.
                    await Task.Delay(100);
                }
                controller.CancelRfidMonitoring();
            }

            return (status, rfid);
        }

        private async Task CaptureRFIDAsync()
        {
            if (api == null)
                return;

            try {
                _logger.Trace("CaptureRFID-entry");

                (var result, var cardData) = await GetRfidDataAsync();

                // The prompt changes whenever polling ends, including a timeout or cancel.
                this.InvokeIfRequired(() => label1.Text = "Remove Badge.");

                bool success = false;
                string userId = string.Empty;
                string samlAssertion = string.Empty;
                // An empty read from a timeout leaves success false, so the Fail branch runs; after
                // Cancel or the switch to passcode entry, no Fail follows.
                if (!string.IsNullOrEmpty(cardData))
                {
                    // If the user id is not editable the card is verified and a SAML assertion is
                    // taken; otherwise only user details are looked up.
                    if (!_userIdEditable)
                    {
                        var resp = await api.VerifyRFIDAsync(cardData);
                        // Success needs a response_code of exactly 1, so a null response counts as
                        // failure.
                        success = resp?.response_code == 1;
                        var responseData = JsonConvert.DeserializeObject<AuthenticateRfidResponseData>(resp?.response_data);
                        userId = responseData?.UserName;
                        // A non-empty Id overrides the user name from the response data.
                        if (!string.IsNullOrEmpty(resp?.Id))
                        {
                            userId = resp.Id;
                        }
                        samlAssertion = resp?.SamlAssertion;
                    }
                    else
                    {
                        var resp = await api.GetUserDetailsByRFIDAsync(cardData);
                        success = resp?.response_code == 1;
                        userId = resp?.response_data?.Username;
                        if (!string.IsNullOrEmpty(resp?.Id))
                        {
                            userId = resp.Id;
                        }
                    }
                }

                var userFrm = this.ParentForm as User;

                if (success)
                {
                    // On the user-details path samlAssertion stays empty.
                    userFrm.RaiseStatusEvent(new SdkEventArgs { EventType = SdkEventType.Success, UserId = userId, SAMLToken = samlAssertion });
                }
                else if (!_cancelled)
                {
                    var message = "Badge Authentication Failed.";
                    this.InvokeIfRequired(() => label1.Text = message);
                    userFrm.RaiseStatusEvent(new SdkEventArgs { EventType = SdkEventType.Fail, Message = message});
                }
            }
            catch(Exception ex) {
                _logger.Warn(ex, "CaptureRFID failed.");
                (this.ParentForm as User).RaiseScriptEvent(MessageType.ShowOtp, "");
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            _cancelled = true;
            var userFrm = this.ParentForm as User;
            // Raised on a pool thread so the click handler returns without waiting for the event
            // handlers.
            _ = Task.Run(() => userFrm.RaiseStatusEvent(new SdkEventArgs
            {
                EventType = SdkEventType.Cancel,
                Message = "User Cancelled RFID Authentication."
            }));
        }

        private void btnOtp_Click(object sender, EventArgs e)
        {
            // Stops polling, and no Fail event follows the switch to passcode entry.
            _cancelled = true;
            (this.ParentForm as User).RaiseScriptEvent(MessageType.ShowOtp, "");
        }

        /// <summary>
        /// Stops polling without raising a Cancel event.
        /// </summary>
        public void CancelAuth()
        {
            _cancelled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The label spans both columns of the 140 px top row, and Cancel and Otp share the 40 px
        /// second row.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.label1 = new Label();
            this.btnCancel = new Button();
            this.btnOtp = new Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            //
            // tableLayoutPanel1
            //
            this.tableLayoutPanel1.BackColor = Color.Transparent;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.btnOtp, 1, 1);
            this.tableLayoutPanel1.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Margin = new Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.Size = new Size(450, 280);
            this.tableLayoutPanel1.TabIndex = 0;
            //
            // label1
            //
            this.label1.BackColor = Color.Transparent;
            this.tableLayoutPanel1.SetColumnSpan(this.label1, 2);
            this.label1.Dock = DockStyle.Fill;
            this.label1.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label1.Location = new Point(0, 0);
            this.label1.Margin = new Padding(0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(450, 140);
            this.label1.TabIndex = 1;
            this.label1.Text = "Tap Your Badge";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            this.label1.UseMnemonic = false;
            //
            // btnCancel
            //
            this.btnCancel.BackColor = Color.FromArgb(221, 221, 221);
            this.btnCancel.Dock = DockStyle.Right;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnCancel.Location = new Point(90, 140);
            this.btnCancel.Margin = new Padding(0, 0, 5, 0);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.RightToLeft = RightToLeft.No;
            this.btnCancel.Size = new Size(130, 40);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            //
            // btnOtp
            //
            this.btnOtp.BackColor = Color.FromArgb(35, 107, 220);
            this.btnOtp.Dock = DockStyle.Left;
            this.btnOtp.FlatStyle = FlatStyle.Flat;
            this.btnOtp.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnOtp.ForeColor = Color.White;
            this.btnOtp.Location = new Point(230, 140);
            this.btnOtp.Margin = new Padding(5, 0, 0, 0);
            this.btnOtp.Name = "btnOtp";
            this.btnOtp.Size = new Size(130, 40);
            this.btnOtp.TabIndex = 2;
            this.btnOtp.Text = "Otp";
            this.btnOtp.UseVisualStyleBackColor = false;
            this.btnOtp.Click += new EventHandler(this.btnOtp_Click);
            //
            // Rfid
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(0);
            this.Name = "Rfid";
            this.Size = new Size(450, 280);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}

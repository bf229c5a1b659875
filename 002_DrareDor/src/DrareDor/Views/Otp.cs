/*
 * A code-entry view hosted in the User form. Submit hands the typed text to the form's
 * VerifyOtpAsync with the view's token. Cancel raises OtpCancel and cancels that token. Push asks
 * the form to switch to the push view.
 */
using DrareDor.Extensions;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DrareDor.Views
{
    /// <summary>
    /// PIN or one-time code entry. The form verifies the code and, on a wrong one, shows its retry
    /// text here through ShowMessage. Typing "push" asks for a push approval instead; the Push
    /// button switches to waiting for the approval, since showing a view removes the form's own
    /// method buttons.
    /// </summary>
    public class Otp : UserControl
    {
        private readonly static NLog.Logger _logger = NLog.LogManager.GetLogger("axscrpt-otp");
        /// <summary>
        /// There is one source for the view's life, and once Cancel fires it stays cancelled, so
        /// any later Submit passes a token that is already cancelled.
        /// </summary>
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();
        private TableLayoutPanel tableLayoutPanel1;
        private Label info;
        private TextBox txtCode;
        private Button btnCancel;
        private Button btnSubmit;
        private Button btnPush;

        public Otp()
        {
            this.Font = User.ScriptFont;
            InitializeComponent();
        }

        public void ShowMessage(string message)
        {
            this.InvokeIfRequired(() => info.Text = message);
        }

        private async void btnSubmit_Click(object sender, EventArgs e)
        {
            var code = txtCode.Text;
            // The box is emptied before verification starts, so after a wrong code the user types
            // afresh.
            txtCode.Text = string.Empty;
            // Submit stays disabled while the check runs, so one code cannot go twice; the finally
            // re-enables it whatever the outcome, including an exception.
            btnSubmit.Enabled = false;
            try
            {
                // Outside a User form nothing is verified, and the button is simply re-enabled.
                if (ParentForm is User usrFrm)
                {
                    await usrFrm.VerifyOtpAsync(code, false, tokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Submit");
            }
            finally
            {
                this.InvokeIfRequired(() => btnSubmit.Enabled = true);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            (ParentForm as User)?.RaiseScriptEvent(MessageType.OtpCancel);
            // Cancelling also ends any verification still awaiting in btnSubmit_Click, which
            // passed this source's token.
            tokenSource.Cancel();
        }

        private void btnPush_Click(object sender, EventArgs e)
        {
            (ParentForm as User)?.RaiseScriptEvent(MessageType.ShowPush, Properties.Resources.SwitchToPush);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tokenSource.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.info = new Label();
            this.txtCode = new TextBox();
            this.btnCancel = new Button();
            this.btnSubmit = new Button();
            this.btnPush = new Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.info, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.txtCode, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.btnSubmit, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.btnPush, 1, 3);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Margin = new Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            this.tableLayoutPanel1.Size = new Size(450, 280);
            // 
            // info
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.info, 2);
            this.info.Dock = DockStyle.Fill;
            this.info.Margin = new Padding(20);
            this.info.Name = "info";
            this.info.Text = "Enter your PIN";
            this.info.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // txtCode
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.txtCode, 2);
            this.txtCode.Anchor = AnchorStyles.None;
            this.txtCode.Name = "txtCode";
            this.txtCode.Size = new Size(280, 26);
            this.txtCode.UseSystemPasswordChar = true;
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = Color.FromArgb(221, 221, 221);
            this.btnCancel.Dock = DockStyle.Right;
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.Margin = new Padding(0, 0, 5, 0);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(130, 40);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // btnSubmit
            // 
            this.btnSubmit.BackColor = Color.FromArgb(35, 107, 220);
            this.btnSubmit.Dock = DockStyle.Left;
            this.btnSubmit.FlatStyle = FlatStyle.Flat;
            this.btnSubmit.ForeColor = Color.White;
            this.btnSubmit.Margin = new Padding(5, 0, 0, 0);
            this.btnSubmit.Name = "btnSubmit";
            this.btnSubmit.Size = new Size(130, 40);
            this.btnSubmit.Text = "Submit";
            this.btnSubmit.UseVisualStyleBackColor = false;
            this.btnSubmit.Click += new EventHandler(this.btnSubmit_Click);
            // 
            // btnPush
            // 
            this.btnPush.Dock = DockStyle.Left;
            this.btnPush.FlatStyle = FlatStyle.Flat;
            this.btnPush.Margin = new Padding(5, 10, 0, 0);
            this.btnPush.Name = "btnPush";
            this.btnPush.Size = new Size(130, 40);
            this.btnPush.Text = "Push";
            this.btnPush.Click += new EventHandler(this.btnPush_Click);
            // 
            // Otp
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(0);
            this.Name = "Otp";
            this.Size = new Size(450, 280);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}

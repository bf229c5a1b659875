/*
 * A waiting view that starts the form's push verification as soon as it loads; Cancel raises
 * PushCancel and cancels that verification through the view's token.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrareDor.Views
{
    /// <summary>
    /// Waits for the user to approve the sign-in on the phone. The form sends the push and
    /// reports its result; Cancel stops the wait.
    /// </summary>
    public class Push : UserControl
    {
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();
        private TableLayoutPanel tableLayoutPanel1;
        private Label info;
        private Button btnCancel;

        public Push()
        {
            this.Font = User.ScriptFont;
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The parent is read here on the UI thread; with no User parent the task does nothing.
            var usrFrm = ParentForm as User;
            // The push request waits for the phone, so it runs off the UI thread.
            Task.Run(() => usrFrm?.VerifyPushAsync(tokenSource.Token));
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            (ParentForm as User)?.RaiseScriptEvent(MessageType.PushCancel);
            // Cancelling the token handed to VerifyPushAsync ends the wait, and the source stays
            // cancelled for this view's life.
            tokenSource.Cancel();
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
            this.btnCancel = new Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.info, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Margin = new Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.tableLayoutPanel1.Size = new Size(450, 280);
            // 
            // info
            // 
            this.info.Dock = DockStyle.Fill;
            this.info.Margin = new Padding(20);
            this.info.Name = "info";
            this.info.Text = "Approve the sign-in on your phone.";
            this.info.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.None;
            this.btnCancel.BackColor = Color.FromArgb(221, 221, 221);
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(140, 40);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // Push
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(0);
            this.Name = "Push";
            this.Size = new Size(450, 280);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}

/*
 * Shows a fingerprint prompt with a guide label and Cancel and Use PIN buttons, and reports each
 * button press to the hosting User form as a script event.
 */
using DrareDor.Extensions;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrareDor.Views
{
    /// <summary>
    /// Fingerprint prompt. The form runs the capture and forwards the reader's guide messages
    /// through RaiseGuideEvent, which may arrive on any thread.
    /// </summary>
    public class Bio : UserControl
    {
        private TableLayoutPanel tableLayoutPanel1;
        private Label info;
        private Button btnCancel;
        private Button btnOtp;

        /// <summary>
        /// showOtp offers the switch to PIN entry.
        /// </summary>
        public Bio(bool showOtp)
        {
            this.Font = User.ScriptFont;
            InitializeComponent();
            // This is set after InitializeComponent, because that call creates the button.
            btnOtp.Visible = showOtp;
        }

        public void RaiseGuideEvent(object sender, ScriptEventArgs e)
        {
            this.InvokeIfRequired(() => info.Text = e.Message);
        }

        /// <summary>
        /// Nothing is raised when the control sits in a form other than User.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            (ParentForm as User)?.RaiseScriptEvent(MessageType.BioCancel);
        }

        private void btnOtp_Click(object sender, EventArgs e)
        {
            (ParentForm as User)?.RaiseScriptEvent(MessageType.ShowOtp);
        }

        /// <summary>
        /// Cancel docks right in the left column and Use PIN docks left in the right column, so the
        /// two buttons meet at the centre.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.info = new Label();
            this.btnCancel = new Button();
            this.btnOtp = new Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.info, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.btnOtp, 1, 1);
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
            this.tableLayoutPanel1.SetColumnSpan(this.info, 2);
            this.info.Dock = DockStyle.Fill;
            this.info.Margin = new Padding(20);
            this.info.Name = "info";
            this.info.Text = Properties.Resources.PLACE_FINGER_FOR_CAPTURE;
            this.info.TextAlign = ContentAlignment.MiddleCenter;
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
            // btnOtp
            // 
            this.btnOtp.BackColor = Color.FromArgb(35, 107, 220);
            this.btnOtp.Dock = DockStyle.Left;
            this.btnOtp.FlatStyle = FlatStyle.Flat;
            this.btnOtp.ForeColor = Color.White;
            this.btnOtp.Margin = new Padding(5, 0, 0, 0);
            this.btnOtp.Name = "btnOtp";
            this.btnOtp.Size = new Size(130, 40);
            this.btnOtp.Text = "Use PIN";
            this.btnOtp.UseVisualStyleBackColor = false;
            this.btnOtp.Click += new EventHandler(this.btnOtp_Click);
            // 
            // Bio
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(0);
            this.Name = "Bio";
            this.Size = new Size(450, 280);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}

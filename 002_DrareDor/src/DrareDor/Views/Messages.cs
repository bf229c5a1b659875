/*
 * A control that shows a message with an Ok button. Pressing Ok maps the displayed text to an SDK
 * event type and hands that event to the parent User form's proxy.
 */
using Miberen.SDK;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrareDor.Views
{
    public class Messages : UserControl
    {
        private TableLayoutPanel tableLayoutPanel1;
        private Label info;
        private Button btnSubmit;
        private readonly static NLog.Logger _logger = NLog.LogManager.GetLogger("axscrpt-msgs");
        public string Message { get; set; }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The label text is what the click handler later compares, so it must match a resource
        /// string exactly to map to a specific event.
        /// </summary>
        public Messages(string message)
        {
            this.Font = User.ScriptFont;
            InitializeComponent();
            info.Text = message;
            Message = message;
        }

        /// <summary>
        /// The event type defaults to Error and is chosen by exact string equality, so a NoDevice
        /// resource text gives NoDevice while any text that differs by even one character stays
        /// Error.
        /// </summary>
        private void btnSubmit_Click(object sender, EventArgs e)
        {
            var usr = ParentForm as User;
            var msg = info.Text;
            var evnt = SdkEventType.Error;
            if (msg == Properties.Resources.EPCSNotEnabled || msg == Properties.Resources.EPCSNotEnrolled)
            {
                evnt = SdkEventType.UnknownUser;
            }
            if (msg == Properties.Resources.NoDevice)
                evnt = SdkEventType.NoDevice;
            if (msg == Properties.Resources.DeviceNotInInventory)
                evnt = SdkEventType.DeviceNotInInventory;

            var args = new SdkEventArgs { EventType = evnt, Message = info.Text };
            // Nothing is sent if the control is not hosted in a User form or that form has no
            // proxy.
            usr?.Proxy?.OnSdkEvent(args);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.info = new Label();
            this.btnSubmit = new Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.info, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnSubmit, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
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
            // info
            // 
            this.info.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.info, 2);
            this.info.Dock = DockStyle.Fill;
            this.info.Location = new Point(20, 20);
            this.info.Margin = new Padding(20);
            this.info.Name = "info";
            this.info.Size = new Size(410, 100);
            this.info.TabIndex = 0;
            this.info.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnSubmit
            // 
            this.btnSubmit.Anchor = AnchorStyles.None;
            this.btnSubmit.BackColor = Color.FromArgb(35, 107, 220);
            this.btnSubmit.BackgroundImageLayout = ImageLayout.Center;
            this.btnSubmit.FlatStyle = FlatStyle.Flat;
            this.btnSubmit.ForeColor = Color.White;
            this.btnSubmit.Location = new Point(157, 140);
            this.btnSubmit.Margin = new Padding(5, 0, 0, 0);
            this.btnSubmit.Name = "btnSubmit";
            this.btnSubmit.Size = new Size(140, 40);
            this.btnSubmit.TabIndex = 3;
            this.btnSubmit.Text = "Ok";
            this.btnSubmit.UseVisualStyleBackColor = false;
            this.btnSubmit.Click += new EventHandler(this.btnSubmit_Click);
            // 
            // Messages
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(0);
            this.Name = "Messages";
            this.Size = new Size(450, 280);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}

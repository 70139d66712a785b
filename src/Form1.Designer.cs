namespace ControllerUpgrader
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.status_label = new System.Windows.Forms.Label();
            this.firmware_date_label = new System.Windows.Forms.Label();
            this.programming_progress = new System.Windows.Forms.ProgressBar();
            this.notice_label = new System.Windows.Forms.Label();
            this.input_label = new System.Windows.Forms.Label();
            this.motor_left_label = new System.Windows.Forms.Label();
            this.motor_left_trackbar = new System.Windows.Forms.TrackBar();
            this.motor_right_label = new System.Windows.Forms.Label();
            this.motor_right_trackbar = new System.Windows.Forms.TrackBar();
            ((System.ComponentModel.ISupportInitialize)(this.motor_left_trackbar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.motor_right_trackbar)).BeginInit();
            this.SuspendLayout();
            //
            // status_label
            //
            this.status_label.Location = new System.Drawing.Point(12, 9);
            this.status_label.Name = "status_label";
            this.status_label.Size = new System.Drawing.Size(420, 20);
            //
            // firmware_date_label
            //
            this.firmware_date_label.Location = new System.Drawing.Point(12, 32);
            this.firmware_date_label.Name = "firmware_date_label";
            this.firmware_date_label.Size = new System.Drawing.Size(420, 20);
            //
            // programming_progress
            //
            this.programming_progress.Location = new System.Drawing.Point(12, 55);
            this.programming_progress.Maximum = 1000;
            this.programming_progress.Name = "programming_progress";
            this.programming_progress.Size = new System.Drawing.Size(420, 23);
            //
            // notice_label
            //
            this.notice_label.Location = new System.Drawing.Point(12, 84);
            this.notice_label.Name = "notice_label";
            this.notice_label.Size = new System.Drawing.Size(420, 20);
            //
            // input_label
            //
            this.input_label.Location = new System.Drawing.Point(12, 110);
            this.input_label.Name = "input_label";
            this.input_label.Size = new System.Drawing.Size(420, 120);
            //
            // motor_left_label
            //
            this.motor_left_label.Location = new System.Drawing.Point(12, 240);
            this.motor_left_label.Name = "motor_left_label";
            this.motor_left_label.Size = new System.Drawing.Size(100, 20);
            this.motor_left_label.Text = "Left motor";
            //
            // motor_left_trackbar
            //
            this.motor_left_trackbar.Location = new System.Drawing.Point(112, 236);
            this.motor_left_trackbar.Maximum = 255;
            this.motor_left_trackbar.Name = "motor_left_trackbar";
            this.motor_left_trackbar.Size = new System.Drawing.Size(320, 45);
            this.motor_left_trackbar.TickFrequency = 16;
            this.motor_left_trackbar.ValueChanged += new System.EventHandler(this.motor_trackbar_ValueChanged);
            //
            // motor_right_label
            //
            this.motor_right_label.Location = new System.Drawing.Point(12, 290);
            this.motor_right_label.Name = "motor_right_label";
            this.motor_right_label.Size = new System.Drawing.Size(100, 20);
            this.motor_right_label.Text = "Right motor";
            //
            // motor_right_trackbar
            //
            this.motor_right_trackbar.Location = new System.Drawing.Point(112, 286);
            this.motor_right_trackbar.Maximum = 255;
            this.motor_right_trackbar.Name = "motor_right_trackbar";
            this.motor_right_trackbar.Size = new System.Drawing.Size(320, 45);
            this.motor_right_trackbar.TickFrequency = 16;
            this.motor_right_trackbar.ValueChanged += new System.EventHandler(this.motor_trackbar_ValueChanged);
            //
            // Form1
            //
            this.ClientSize = new System.Drawing.Size(444, 340);
            this.Controls.Add(this.status_label);
            this.Controls.Add(this.firmware_date_label);
            this.Controls.Add(this.programming_progress);
            this.Controls.Add(this.notice_label);
            this.Controls.Add(this.input_label);
            this.Controls.Add(this.motor_left_label);
            this.Controls.Add(this.motor_left_trackbar);
            this.Controls.Add(this.motor_right_label);
            this.Controls.Add(this.motor_right_trackbar);
            this.Name = "Form1";
            this.Text = "Controller Upgrader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.motor_left_trackbar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.motor_right_trackbar)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label status_label;
        private System.Windows.Forms.Label firmware_date_label;
        private System.Windows.Forms.ProgressBar programming_progress;
        private System.Windows.Forms.Label notice_label;
        private System.Windows.Forms.Label input_label;
        private System.Windows.Forms.Label motor_left_label;
        private System.Windows.Forms.TrackBar motor_left_trackbar;
        private System.Windows.Forms.Label motor_right_label;
        private System.Windows.Forms.TrackBar motor_right_trackbar;
    }
}

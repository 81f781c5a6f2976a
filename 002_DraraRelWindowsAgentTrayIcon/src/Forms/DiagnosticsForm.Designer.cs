namespace DraraRel.WindowsAgent.TrayIcon.Forms
{
    partial class DiagnosticsForm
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

        private void InitializeComponent()
        {
            this._reasonLabel = new System.Windows.Forms.Label();
            this._reasonTextBox = new System.Windows.Forms.TextBox();
            this._shareResultCheckBox = new System.Windows.Forms.CheckBox();
            this._progressBar = new System.Windows.Forms.ProgressBar();
            this._messageLabel = new System.Windows.Forms.Label();
            this._runButton = new System.Windows.Forms.Button();
            this._cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // _reasonLabel
            //
            this._reasonLabel.AutoSize = true;
            this._reasonLabel.Location = new System.Drawing.Point(12, 12);
            this._reasonLabel.Name = "_reasonLabel";
            this._reasonLabel.Text = "Why are you running the diagnostics?";
            //
            // _reasonTextBox
            //
            this._reasonTextBox.Location = new System.Drawing.Point(12, 32);
            this._reasonTextBox.Multiline = true;
            this._reasonTextBox.Name = "_reasonTextBox";
            this._reasonTextBox.Size = new System.Drawing.Size(416, 80);
            this._reasonTextBox.TabIndex = 0;
            this._reasonTextBox.TextChanged += new System.EventHandler(this.ReasonTextBoxTextChanged);
            //
            // _shareResultCheckBox
            //
            this._shareResultCheckBox.AutoSize = true;
            this._shareResultCheckBox.Checked = true;
            this._shareResultCheckBox.Location = new System.Drawing.Point(12, 120);
            this._shareResultCheckBox.Name = "_shareResultCheckBox";
            this._shareResultCheckBox.TabIndex = 1;
            this._shareResultCheckBox.Text = "Share the results with support";
            //
            // _progressBar
            //
            this._progressBar.Location = new System.Drawing.Point(12, 148);
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new System.Drawing.Size(416, 16);
            //
            // _messageLabel
            //
            this._messageLabel.Location = new System.Drawing.Point(12, 170);
            this._messageLabel.Name = "_messageLabel";
            this._messageLabel.Size = new System.Drawing.Size(416, 40);
            //
            // _runButton
            //
            this._runButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._runButton.Location = new System.Drawing.Point(246, 218);
            this._runButton.Name = "_runButton";
            this._runButton.Size = new System.Drawing.Size(88, 28);
            this._runButton.TabIndex = 2;
            this._runButton.Text = "Run";
            this._runButton.Click += new System.EventHandler(this.RunButtonClick);
            //
            // _cancelButton
            //
            this._cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._cancelButton.FlatAppearance.BorderColor = global::DraraRel.WindowsAgent.TrayIcon.Properties.Settings.Default.CancelButtonBorderColor;
            this._cancelButton.ForeColor = global::DraraRel.WindowsAgent.TrayIcon.Properties.Settings.Default.CancelButtonForeColor;
            this._cancelButton.Location = new System.Drawing.Point(340, 218);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(88, 28);
            this._cancelButton.TabIndex = 3;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
            //
            // DiagnosticsForm
            //
            this.AcceptButton = this._runButton;
            this.ClientSize = new System.Drawing.Size(440, 258);
            this.Controls.Add(this._reasonLabel);
            this.Controls.Add(this._reasonTextBox);
            this.Controls.Add(this._shareResultCheckBox);
            this.Controls.Add(this._progressBar);
            this.Controls.Add(this._messageLabel);
            this.Controls.Add(this._runButton);
            this.Controls.Add(this._cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DiagnosticsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Run Diagnostics";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DiagnosticsFormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label _reasonLabel;
        private System.Windows.Forms.TextBox _reasonTextBox;
        private System.Windows.Forms.CheckBox _shareResultCheckBox;
        private System.Windows.Forms.ProgressBar _progressBar;
        private System.Windows.Forms.Label _messageLabel;
        private System.Windows.Forms.Button _runButton;
        private System.Windows.Forms.Button _cancelButton;
    }
}

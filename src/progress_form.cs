/*
 * Small dialog with a progress bar and an ETA line. create sets the caption text and the maximum,
 * and set_value throttles updates and keeps the form hidden until there is real data, then shows
 * it once.
 */
using log4net;
using System;
using System.Net.Http;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using static outlook_dav.ThisAddIn;
using Google.Apis.Auth.OAuth2;
using System.Runtime.Serialization.Json;
using System.IO.Compression;

class progress_form : System.Windows.Forms.Form {
    private System.Windows.Forms.ProgressBar _progressBar;
    private System.Windows.Forms.Label _statusLabel;
    private System.Windows.Forms.Label _explLabel;
    private bool visible = false;

    private void InitializeComponent() {
        this._explLabel = new System.Windows.Forms.Label();
        this._progressBar = new System.Windows.Forms.ProgressBar();
        this._statusLabel = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // _explLabel
        // 
        this._explLabel.AutoSize = true;
        this._explLabel.Location = new System.Drawing.Point(16, 8);
        this._explLabel.Name = "_explLabel";
        this._explLabel.Size = new System.Drawing.Size(0, 20);
        this._explLabel.TabIndex = 0;
        // 
        // _progressBar
        // 
        this._progressBar.Location = new System.Drawing.Point(16, 40);
        this._progressBar.Name = "_progressBar";
        this._progressBar.Size = new System.Drawing.Size(400, 16);
        this._progressBar.TabIndex = 1;
        // 
        // _statusLabel
        // 
        this._statusLabel.AutoSize = true;
        this._statusLabel.Location = new System.Drawing.Point(16, 64);
        this._statusLabel.Name = "_statusLabel";
        this._statusLabel.Size = new System.Drawing.Size(0, 20);
        this._statusLabel.TabIndex = 2;
        // 
        // progress_form
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.SystemColors.Window;
        this.ClientSize = new System.Drawing.Size(454, 132);
        this.ControlBox = false;
        this.Controls.Add(this._explLabel);
        this.Controls.Add(this._progressBar);
        this.Controls.Add(this._statusLabel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Name = "progress_form";
        this.ShowIcon = false;
        this.Text = "pelbeFen Outlook DAV";
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    private DateTime start_time = DateTime.Now;
    private DateTime last_time = DateTime.Now;

    public progress_form() {
        InitializeComponent();
    }

    public void set_value(int value) {
        var now = DateTime.Now;
        // At most one update per 500 ms; last_time advances even when the next check returns
        // early, and start_time dates from construction.
        if((now - last_time).TotalMilliseconds < 500) return;
        last_time = now;
        var elapsed = (now - start_time).TotalSeconds;
        if(elapsed < 2 || value == 0) return;
        this._progressBar.Value = value;
        // Linear extrapolation: 10 s elapsed at 25 of 100 gives 10/25*100 - 10 = 30 s left, shown
        // as "ETA: 30 secs"; 150 s shows "2 mins, 30 secs".
        var est = ((elapsed / value * this._progressBar.Maximum) - elapsed);
        if(!visible) {
            Show();
            visible = true;
        }
        string text = "ETA: ";
        if(est > 60) {
            text += Math.Floor(est / 60) + " mins, ";
        }
        text += Math.Floor(est % 60) + " secs";
        set_status(text);
    }

    private void set_status(string msg) {
        _statusLabel.Text = msg;
        Refresh();
    }

    public void set_maximun(int value) {
        _progressBar.Minimum = 0;
        _progressBar.Maximum = value;
    }

    public static progress_form create(int max_value, string expl) {
        progress_form pf = new progress_form();
        pf._explLabel.Text = expl;
        pf.set_maximun(max_value);
        return pf;
    }

}

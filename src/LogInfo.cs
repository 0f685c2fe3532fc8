/*
 * Opens a window with a read-only snapshot of the whole log file that Logger.Log writes; lines
 * added later appear only in a newly created LogInfo.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Broadcaster
{
    /* окно с журналом программы */
    public class LogInfo : Form
    {
        private System.ComponentModel.IContainer components = null;
        private TextBox textBoxLog;

        public LogInfo()
        {
            InitializeComponent();

            Text = _T.Get(Text);
            if (File.Exists(Logger.Log.strLogFile))
                textBoxLog.Text = File.ReadAllText(Logger.Log.strLogFile);
            // Puts the caret after the last character; if the file is missing, the box stays
            // empty.
            textBoxLog.Select(textBoxLog.Text.Length, 0);
        }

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
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBoxLog
            // 
            this.textBoxLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxLog.TabIndex = 0;
            this.textBoxLog.WordWrap = false;
            // 
            // LogInfo
            // 
            this.ClientSize = new System.Drawing.Size(700, 450);
            this.Controls.Add(this.textBoxLog);
            this.Name = "LogInfo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Log";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

/*
 * Fixed-size dialog showing MainForm.Title and a version line; its caption and the word "Version"
 * go through _T.Get.
 */
using System;
using System.Windows.Forms;

namespace Broadcaster
{
    /* окно "О программе": название и версия */
    public class About : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label labelName;
        private Label labelVersion;

        public About()
        {
            InitializeComponent();

            // InitializeComponent has to run first, because it sets the caption text that _T.Get
            // receives here.
            Text = _T.Get(Text);
            labelName.Text = MainForm.Title;
            labelVersion.Text = _T.Get("Version") + " " + ProductVersion;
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
            this.labelName = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelName
            // 
            this.labelName.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelName.Location = new System.Drawing.Point(20, 30);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(320, 30);
            this.labelName.TabIndex = 0;
            this.labelName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelVersion
            // 
            this.labelVersion.Location = new System.Drawing.Point(20, 70);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(320, 20);
            this.labelVersion.TabIndex = 1;
            this.labelVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // About
            // 
            this.ClientSize = new System.Drawing.Size(360, 130);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.labelVersion);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About the program";
            this.ResumeLayout(false);
        }
    }
}

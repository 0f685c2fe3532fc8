/*
 * Startup screen that signs in with the login and password stored by LoginForm. On success it
 * either restores the stored station and calls MainForm.ConnectListStation, or shows the station
 * form. On failure it logs the error and returns to the login form. The parent must be a MainForm,
 * since the callbacks cast Parent to it.
 */
using System;
using System.Windows.Forms;

namespace Broadcaster
{
    /* экран "Вход...": вход по сохранённому логину при запуске */
    public class LoggingIn : UserControl
    {
        protected VClient vcTalnotra;

        private System.ComponentModel.IContainer components = null;
        private Label labelLoggingIn;

        public LoggingIn()
        {
            InitializeComponent();

            labelLoggingIn.Text = _T.Get(labelLoggingIn.Text);
            vcTalnotra = new VClient(Broadcaster.Properties.Settings.Default.Protocol);
        }

        /* в реестре есть логин и пароль */
        public bool CanLogIn()
        {
            // Returns false when either stored value is missing or empty.
            return !string.IsNullOrEmpty(AI.GetRegValue("login")) && !string.IsNullOrEmpty(AI.GetRegValue("password"));
        }

        public void LogIn(bool stationSelected)
        {
            // The stored password is the hash LoginForm saved, so it is sent without hashing
            // again.
            AI.SetLoginAndPassword(AI.GetRegValue("login"), AI.GetRegValue("password"));
            vcTalnotra.GetAuthInfo(AI.GetLogin(), AI.GetPassword(), (strResponse) =>
            {
                Logger.Log.Info("Login " + AI.GetLogin());
                if (stationSelected)
                {
                    // станция, выбранная до перезапуска
                    BroadcastForm.station[0] = AI.GetRegValue("stationID");
                    // The static BroadcastForm.station is filled before the screen switch; its id
                    // is what BroadcastForm.InitBroadcast requests.
                    BroadcastForm.station[1] = AI.GetRegValue("stationName");
                    ((MainForm)this.Parent).ConnectListStation();
                }
                else
                {
                    ((MainForm)this.Parent).ShowStationForm();
                }
                return true;
            }, (strError) =>
            {
                Logger.Log.Error("Login failed: " + strError);
                ((MainForm)this.Parent).ShowLoginForm(true);
                return true;
            });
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
            this.labelLoggingIn = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelLoggingIn
            // 
            this.labelLoggingIn.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelLoggingIn.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelLoggingIn.Name = "labelLoggingIn";
            this.labelLoggingIn.TabIndex = 0;
            this.labelLoggingIn.Text = "Logging in...";
            this.labelLoggingIn.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LoggingIn
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelLoggingIn);
            this.Name = "LoggingIn";
            this.Size = new System.Drawing.Size(934, 581);
            this.ResumeLayout(false);
        }
    }
}
